/*
 * Collects the enumerators of one enum type and turns them into LLVM enumeration metadata.
 * AddValue records name/value pairs in call order. Build converts them into enumerator nodes,
 * creates the enumeration type in the parent scope and stores it on the enum type's TypeDebugInfo.
 * Build has to follow all AddValue calls; values added later are not included unless Build runs
 * again, which creates and stores a new enumeration node.
 */
using System;
using System.Collections.Generic;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
   using LLVM = LLVMSharp.Interop.LLVM;

   internal class EnumDIBuilder : IEnumDIBuilder
   {
      public EnumDIBuilder([NotNull] ILLVMType enumType, [NotNull] DebugContext debugContext, LLVMMetadataRef parentScope, [NotNull] DebugLocation debugLocation)
      {
         this.DebugContext = debugContext;
         this.EnumType = enumType;
         this.ParentScope = parentScope;
         this.DebugLocation = debugLocation;
      }

      [NotNull]
      private DebugContext DebugContext { get; }
      [NotNull]
      private ILLVMType EnumType { get; }
      private LLVMMetadataRef ParentScope { get; }
      [NotNull]
      private DebugLocation DebugLocation { get; }
      /// <summary>
      /// Keeps insertion order and duplicates; that order becomes the enumerator order in the
      /// metadata.
      /// </summary>
      private IList<(string Name, long Value)> EnumValues { get; } = new List<(string Name, long Value)>();

      public void AddValue(string name, long value, DebugLocation location)
      {
         if (name == null) {
            throw new ArgumentNullException(nameof(name));
         }

         if (location is null) {
            throw new ArgumentNullException(nameof(location));
         }

         this.EnumValues.Add((name, value));
      }

      public unsafe void Build()
      {
         // A managed array of raw pointers, so it can be pinned with fixed and passed to LLVM as a
         // contiguous list.
         var enumeratorDiArr = new LLVMOpaqueMetadata*[this.EnumValues.Count];
         for (int i = 0; i < this.EnumValues.Count; i++) {
            (string enumValueName, long value) = this.EnumValues[i];
            using var marshaledName = new MarshaledString(enumValueName);
            // Values are always emitted as signed, e.g. -1 stays -1 rather than becoming a large
            // unsigned number.
            enumeratorDiArr[i] = LLVM.DIBuilderCreateEnumerator(this.DebugContext.DIBuilder, marshaledName, marshaledName.Length, value, IsUnsigned: 0); // false
         }

         LLVMMetadataRef file = this.DebugLocation.GetFile(this.DebugContext.DIBuilder);
         using var enumTypeFqNameStr = new MarshaledString(this.EnumType.Name.ToString());
         fixed (LLVMOpaqueMetadata** elements = enumeratorDiArr) {
            // Size and alignment are fixed at 16 bits for every enum, whatever the underlying LLVM
            // type; with no values added, the enumeration has zero elements.
            this.EnumType.TypeDebugInfo = LLVM.DIBuilderCreateEnumerationType(
               Builder: this.DebugContext.DIBuilder,
               Scope: this.ParentScope,
               Name: enumTypeFqNameStr,
               NameLen: enumTypeFqNameStr.Length,
               File: file,
               LineNumber: (uint)this.DebugLocation.StartLine,
               SizeInBits: 16,
               AlignInBits: 16,
               Elements: elements,
               NumElements: (uint)enumeratorDiArr.Length,
               ClassTy: null);
         }
      }
   }
}
