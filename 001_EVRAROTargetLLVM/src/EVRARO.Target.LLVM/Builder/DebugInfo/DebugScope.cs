/*
 * Represents one LLVM debug scope, either the compile unit or a namespace, and attaches debug
 * metadata for what is declared in it. Each entry point validates its arguments. It then either
 * builds metadata directly through the shared DIBuilder or hands this scope's Ref to a dedicated
 * builder for functions, classes, structs, arrays, strings or enums. Scalar and enum descriptions
 * are stored in the type's TypeDebugInfo, which variable descriptions later read, so types should
 * be described before the variables that use them. Namespaces produce new DebugScope instances
 * that share the same module and context.
 */
using System;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
   using LLVM = LLVMSharp.Interop.LLVM;

   internal class DebugScope : IDebugScope
   {
      public DebugScope([NotNull] Module module, [NotNull] DebugContext debugContext, LLVMMetadataRef llvmScopeRef)
      {
         this.Module = module;
         this.DebugContext = debugContext;
         this.Ref = llvmScopeRef;
      }

      /// <summary>
      /// Metadata node of this scope, used as the parent scope for every entity created through it.
      /// </summary>
      public LLVMMetadataRef Ref { get; }
      [NotNull]
      private DebugContext DebugContext { get; }
      [NotNull]
      private Module Module { get; }

      public IDebugScope AddNamespaceDI(string name)
      {
         if (name == null) {
            throw new ArgumentNullException(nameof(name));
         }

         // The namespace is nested under this scope's Ref, and the returned scope nests its own
         // declarations under the new node.
         LLVMMetadataRef ns = this.CreateNamespaceDI(name);
         return new DebugScope(this.Module, this.DebugContext, ns);
      }

      /// <summary>
      /// Builds a global variable expression for the given LLVM global and attaches it to that
      /// global; it uses the type's existing TypeDebugInfo as the variable type, so that type must
      /// have been described beforehand.
      /// </summary>
      private unsafe void CreateGlobalVariableDI([NotNull] string name, [NotNull] IType type, [NotNull] DebugLocation location, LLVMValueRef value)
      {
         LLVMMetadataRef file = location.GetFile(this.DebugContext.DIBuilder);

         using var marshaledName = new MarshaledString(name);
         LLVMOpaqueMetadata* diVariableExpression = LLVM.DIBuilderCreateGlobalVariableExpression(
            Builder: this.DebugContext.DIBuilder,
            Scope: this.Ref,
            Name: marshaledName,
            NameLen: marshaledName.Length,
            Linkage: null,
            LinkLen: UIntPtr.Zero,
            File: file,
            LineNo: (uint)location.StartLine,
            Ty: type.AsLLVMType().TypeDebugInfo,
            LocalToUnit: 0, // false
            Expr: null,
            Decl: null,
            AlignInBits: 0);

         // Attaches the expression under the dbg metadata kind; the 3 passed is the length of the
         // kind name.
         LLVM.GlobalSetMetadata(value, this.DebugContext.Module.Context.GetMDKindID("dbg", 3), diVariableExpression);
      }

      /// <summary>
      /// Retentive variables get the same global variable debug info as ordinary globals, including
      /// the same argument checks.
      /// </summary>
      public void AddRetentiveVariableDI(string name, IType type, DebugLocation location) 
         => this.AddGlobalVariableDI(name, type, location);

      public IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location)
      {
         if (function is null) {
            throw new ArgumentNullException(nameof(function));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         // The cast throws InvalidCastException if the interface instance is not the LLVM Function
         // implementation.
         return new FunctionDIBuilder(this.DebugContext, (Function)function, this.Ref, location);
      }

      public IClassDIBuilder AddClassDI(IType classType, DebugLocation location)
      {
         if (classType is null) {
            throw new ArgumentNullException(nameof(classType));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         // The cast throws InvalidCastException unless the type is an LLVMStruct.
         return new ClassDIBuilder(this.DebugContext, (LLVMStruct)classType, this.Ref, location);
      }

      public IStructDIBuilder AddStructDI(IType structType, DebugLocation location)
      {
         if (structType is null) {
            throw new ArgumentNullException(nameof(structType));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         return new StructTypeDIBuilder(this.DebugContext, (LLVMStruct)structType, this.Ref, location);
      }

      public void AddArrayDI(IType arrayType, DebugLocation location)
      {
         if (arrayType is null) {
            throw new ArgumentNullException(nameof(arrayType));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         // Arrays with bounds are described as a pointer to their element type rather than as an
         // array, and the result is stored on the type directly; other arrays go to
         // ArrayDIBuilder.
         if (arrayType is LLVMArrayWithBounds arrayWithBounds) {
            arrayWithBounds.TypeDebugInfo = this.CreateArrayWithBoundsDI(arrayWithBounds);
            return;
         }

         ArrayDIBuilder.Build(this.DebugContext, (LLVMArray)arrayType, this.Ref, location);
      }

      public void AddStringDI(IType stringType, DebugLocation location)
      {
         if (stringType is null) {
            throw new ArgumentNullException(nameof(stringType));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         // Only LLVMString instances are accepted; any other string type throws ArgumentException.
         if (!(stringType is LLVMString s)) {
            throw new ArgumentException(nameof(stringType));
         }

         StringDIBuilder.Build(this.DebugContext, s, this.Ref, location);
      }

      public IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location)
      {
         if (enumType is null) {
            throw new ArgumentNullException(nameof(enumType));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         return new EnumDIBuilder(enumType.AsLLVMType(), this.DebugContext, this.Ref, location);
      }

      public unsafe void AddScalarDI(IType scalarType, string typeName)
      {
         if (scalarType is null) {
            throw new ArgumentNullException(nameof(scalarType));
         }

         if (typeName == null) {
            throw new ArgumentNullException(nameof(typeName));
         }

         ILLVMType type = scalarType.AsLLVMType();
         LLVMMetadataRef typedefDebugInfo;
         // Pointers and other scalars get their alignment differently: for pointers it is the ABI
         // size of an i8 pointer in bits, e.g. 8 bytes on a 64-bit target gives 64; for others it
         // is the ABI alignment of the type in bits, e.g. a 4-byte-aligned integer gives 32.
         if (type is LLVMPointer llvmPointer) {
            LLVMTypeRef int8PointerType = LLVMTypeRef.CreatePointer(LLVMTypeRef.Int8, 0);
            uint alignment = ((uint)LLVM.ABISizeOfType(this.DebugContext.TargetData, int8PointerType)) * 8;

            typedefDebugInfo = ScalarDIBuilder.CreatePointerTypeDI(this.DebugContext, llvmPointer);
            // Each scalar is wrapped in a typedef named typeName, with no source location, inside
            // this scope.
            typedefDebugInfo = ScalarDIBuilder.BuildTypedef(typedefDebugInfo, typeName, this.DebugContext, this.Ref, location: null, alignment);
         }
         else {
            uint alignment = LLVM.ABIAlignmentOfType(this.DebugContext.TargetData, type.Ref) * 8;

            typedefDebugInfo = ScalarDIBuilder.CreateScalarTypeDI(this.DebugContext, type);
            // A 16-bit character type is renamed wchar_t whatever name was requested; other char
            // widths keep typeName.
            if (type.IsChar) {
               if (type.Ref.IntWidth == 16) {
                  typeName = "wchar_t";
               }
            }
            typedefDebugInfo = ScalarDIBuilder.BuildTypedef(typedefDebugInfo, typeName, this.DebugContext, this.Ref, location: null, alignment);
         }

         // Stored on the type so that CreateGlobalVariableDI and other readers of TypeDebugInfo
         // can refer to it.
         type.TypeDebugInfo = typedefDebugInfo;
      }

      public void AddGlobalVariableDI(string name, IType type, DebugLocation location)
      {
         if (name == null) {
            throw new ArgumentNullException(nameof(name));
         }

         if (type is null) {
            throw new ArgumentNullException(nameof(type));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         // Names with no global value, or whose global is not an AllocaValue, are skipped silently
         // and get no debug info.
         if (!(this.Module.GetGlobalValue(name) is AllocaValue allocaValue)) {
            return;
         }

         IType t = type;
         // An implicitly dereferenced global holds a pointer to the declared type, so the variable
         // is described with a fresh pointer type whose pointee is the declared type.
         if (allocaValue.DoImplicitDeref) {
            var implicitDereferencingType = new LLVMPointer(type.AsLLVMType().Ref, type.AsLLVMType());
            LLVMMetadataRef derefTypeDebugInfo = ScalarDIBuilder.CreatePointerTypeDI(this.DebugContext, implicitDereferencingType);
            implicitDereferencingType.TypeDebugInfo = derefTypeDebugInfo;
            t = implicitDereferencingType;
         }

         this.CreateGlobalVariableDI(name, t, location, allocaValue.Ref);
      }

      private unsafe LLVMMetadataRef CreateNamespaceDI([NotNull] string name)
      {
         using var ns = new MarshaledString(name);
         // ExportSymbols set to 1 marks the namespace's symbols as visible in the enclosing scope,
         // like a C++ inline namespace.
         return LLVM.DIBuilderCreateNameSpace(this.DebugContext.DIBuilder, this.Ref, ns, ns.Length, ExportSymbols: 1);
      }

      private LLVMMetadataRef CreateArrayWithBoundsDI([NotNull] LLVMArrayWithBounds arrayWithBounds)
      {
         // The pointer's LLVM type is built from the element type in address space 0.
         LLVMTypeRef elementPointerType = LLVMTypeRef.CreatePointer(arrayWithBounds.ElementType.Ref, 0);
         return ScalarDIBuilder.CreatePointerTypeDI(this.DebugContext, new LLVMPointer(elementPointerType, arrayWithBounds.ElementType));
      }
   }
}
