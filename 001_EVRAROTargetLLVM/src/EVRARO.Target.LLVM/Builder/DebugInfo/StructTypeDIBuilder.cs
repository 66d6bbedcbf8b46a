/*
 * Builds LLVM debug metadata for structures and for STRING/WSTRING types. StructTypeDIBuilder
 * keeps the context, parent scope and location it also gives its composite base, and its
 * CreateTypeDI hands the member metadata it receives to LLVM's struct-type call.
 * StringDIBuilder.Build describes a string's character type and data array before its structure.
 */
using System;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

    internal class StructTypeDIBuilder : CompositeTypeDIBuilder, IStructDIBuilder
    {
        [NotNull]
        private DebugContext DebugContext { get; }
        private LLVMMetadataRef ParentScope { get; }
        [NotNull]
        private DebugLocation DebugLocation { get; }

        public StructTypeDIBuilder([NotNull] DebugContext debugContext, [NotNull] LLVMStruct @struct, LLVMMetadataRef parentScope, [NotNull] DebugLocation debugLocation)
            : base(debugContext, @struct, parentScope, debugLocation)
        {
            DebugContext = debugContext;
            ParentScope = parentScope;
            DebugLocation = debugLocation;
        }

        protected override unsafe LLVMMetadataRef CreateTypeDI(LLVMMetadataRef thisScope, MarshaledString name, LLVMOpaqueMetadata*[] members, ulong sizeInBits, uint maxAlignment)
        {
            // Pinning gives LLVM a contiguous pointer array that stays valid only inside this
            // block, so the call must stay here.
            fixed (LLVMOpaqueMetadata** elements = members)
            {
                // Passes no flags, base type, vtable holder or unique identifier, runtime language
                // 0, and the array length as member count.
                return LLVM.DIBuilderCreateStructType(DebugContext.DIBuilder, ParentScope, name.Value, name.Length,
                    DebugLocation.GetFile(DebugContext.DIBuilder), (uint) DebugLocation.StartLine, sizeInBits, maxAlignment,
                    LLVMDIFlags.LLVMDIFlagZero, null, elements, (uint) members.Length, 0, null, null, UIntPtr.Zero);
            }
        }
    }

    internal static class StringDIBuilder
    {
        /// <summary>
        /// Builds the debug information of a STRING or WSTRING: the structure of capacity, length and characters.
        /// </summary>
        public static void Build([NotNull] DebugContext debugContext, [NotNull] LLVMString stringType, LLVMMetadataRef parentScope, [NotNull] DebugLocation debugLocation)
        {
            ILLVMType charType = stringType.ElementType;
            // A zero handle means no debug info yet, so a scalar one is made and stored on the
            // type; an existing one is kept.
            if (charType.TypeDebugInfo.Handle == IntPtr.Zero)
            {
                charType.TypeDebugInfo = ScalarDIBuilder.CreateScalarTypeDI(debugContext, charType);
            }

            ArrayDIBuilder.Build(debugContext, (LLVMArray) stringType.DataArray.Type, parentScope, debugLocation);
            new StructTypeDIBuilder(debugContext, stringType.StringAsStruct, parentScope, debugLocation).Build();
        }
    }
}
