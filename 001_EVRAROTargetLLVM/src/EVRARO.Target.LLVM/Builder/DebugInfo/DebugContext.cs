/*
 * Sets up what LLVM needs before debug metadata can be emitted for a module, and bundles it into
 * one object. Create marks the module with debug-info and DWARF version flags, makes a DIBuilder
 * and a C++ compile unit, initializes the code generation target and obtains the target data
 * layout. It then returns a DebugContext holding these handles. Scopes and type builders read
 * DIBuilder, DICompileUnit and TargetData from it, so Create has to run before any of them.
 */
using System;
using System.ComponentModel;
using System.IO;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
   using LLVM = LLVMSharp.Interop.LLVM;

   internal class DebugContext
   {
      /// <summary>
      /// Private, so instances come only from Create, which fills the handle properties through the
      /// object initializer after construction.
      /// </summary>
      private DebugContext([NotNull] ILLVMTypeSystem typeSystem)
      {
         this.TypeSystem = typeSystem;
      }
      public LLVMModuleRef Module { get; private set; }
      public LLVMDIBuilderRef DIBuilder { get; private set; }
      public LLVMMetadataRef DICompileUnit { get; private set; }
      public LLVMTargetDataRef TargetData { get; private set; }
      [NotNull]
      public ILLVMTypeSystem TypeSystem { get; }
      [NotNull]
      public static unsafe DebugContext Create(LLVMModuleRef module, [NotNull] ILLVMTypeSystem typeSystem, NativeTarget target)
      {
         // Rejects integers cast to NativeTarget that are not defined members before any LLVM
         // object is created, so a bad value leaves the module untouched.
         if (!Enum.IsDefined(typeof(NativeTarget), target)) {
            throw new InvalidEnumArgumentException(nameof(target), (int)target, typeof(NativeTarget));
         }

         LLVMOpaqueDIBuilder* diBuilder = LLVM.CreateDIBuilder(module);

         using (var debugVersion = new MarshaledString("Debug Info Version")) {
            LLVMMetadataRef metadata = LLVM.ValueAsMetadata(LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (ulong)LLVM.DebugMetadataVersion(), false));
            // The flag carries the debug metadata version of the loaded LLVM library; the Warning
            // behavior means conflicting values from linked modules produce a warning rather than
            // an error.
            LLVM.AddModuleFlag(module, LLVMModuleFlagBehavior.LLVMModuleFlagBehaviorWarning, debugVersion, debugVersion.Length, metadata);
         }

         LLVMValueRef dwarfVersionRef = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, 4);
         using (var dwarfVersion = new MarshaledString("Dwarf Version")) {
            LLVM.AddModuleFlag(module, LLVMModuleFlagBehavior.LLVMModuleFlagBehaviorWarning, dwarfVersion, dwarfVersion.Length, LLVM.ValueAsMetadata(dwarfVersionRef));
         }

         // The compile unit's file comes from DebugLocation.None, split into directory and name by
         // GetFile.
         LLVMOpaqueMetadata* file = DebugLocation.None.GetFile(diBuilder);

         LLVMMetadataRef diCompileUnit;
         using (var producer = new MarshaledString("EVRARO.Target.LLVM 2.4.4+7807b892ac"))
         using (var emptyString = new MarshaledString(string.Empty)) {
            // Described as a non-optimized C++ unit with full emission, so debuggers treat the
            // output as C++ and keep all type and variable records.
            diCompileUnit = LLVM.DIBuilderCreateCompileUnit(
                 diBuilder,
                 LLVMDWARFSourceLanguage.LLVMDWARFSourceLanguageC_plus_plus,
                 file,
                 producer,
                 producer.Length,
                 0, // not optimized
                 emptyString,
                 emptyString.Length,
                 0,
                 emptyString,
                 emptyString.Length,
                 LLVMDWARFEmissionKind.LLVMDWARFEmissionFull,
                 0,
                 0,
                 0);
         }

         // Only wasm32_wasi uses the WebAssembly target; every other defined value initializes the
         // host target.
         if (target == NativeTarget.wasm32_wasi) {
            LLVM.InitializeWebAssemblyTarget();
         }
         else {
            LLVM.InitializeNativeTarget();
         }

         LLVM.InitializeNativeAsmParser();
         LLVM.InitializeNativeAsmPrinter();

         var options = LLVMMCJITCompilerOptions.Create();

         options.NoFramePointerElim = 1; // "true"
         options.CodeModel = LLVMCodeModel.LLVMCodeModelDefault;

         LLVMOpaqueTargetData* targetData;
         // For WebAssembly the layout comes from a fixed data layout string; otherwise an MCJIT
         // compiler is created on the module and its target data is used, which DebugScope later
         // queries for type sizes and alignments.
         if (target == NativeTarget.wasm32_wasi) {
            using var marshaledString = new MarshaledString("e-m:e-p:32:32-i64:64-n32:64-S128");
            targetData = LLVM.CreateTargetData((sbyte*)marshaledString);
         }
         else {
            targetData = LLVM.GetExecutionEngineTargetData(module.CreateMCJITCompiler(ref options));
         }

         return new DebugContext(typeSystem) { 
            DIBuilder = diBuilder, 
            DICompileUnit = diCompileUnit, 
            Module = module, 
            TargetData = targetData 
         };
      }
   }
}
