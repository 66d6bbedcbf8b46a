/*
 * Produces LLVM debug metadata for an array type and stores it back on the array. Build reads the
 * element type's existing debug info and turns each dimension into a subrange from its lower bound
 * and count. It creates an array type from those subranges and wraps it in a typedef named after
 * the array's local name through ScalarDIBuilder.BuildTypedef. The element type's TypeDebugInfo
 * must already be set before Build runs.
 */
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

    internal static class ArrayDIBuilder
    {
        public static unsafe void Build(
            [NotNull] DebugContext debugContext,
            [NotNull] LLVMArray array,
            LLVMMetadataRef parentScope,
            [NotNull] DebugLocation debugLocation)
        {
            // 1. build element type DITy
            var elementTypeDebugInfo = array.ElementType.TypeDebugInfo;

            // 2. build subranges
            var subrangesDebugInfo = new LLVMOpaqueMetadata*[array.DimensionCount];
            // Dimensions must yield exactly DimensionCount items, because the slot array is sized
            // from that count and its full length is passed to LLVM.
            var i = 0;
            foreach (var dimension in array.Dimensions)
            {
                subrangesDebugInfo[i++] = LLVM.DIBuilderGetOrCreateSubrange(debugContext.DIBuilder, (long)dimension.Lower, (long)dimension.Count);
            }
            
            // 3. build array type di
            fixed (void* subVals = subrangesDebugInfo)
            {
                // The size covers the whole array type, but the alignment is the element type's
                // ABI alignment converted from bytes to bits, so 4 bytes becomes 32.
                var mdArray = LLVM.DIBuilderCreateArrayType(debugContext.DIBuilder,
                    LLVM.SizeOfTypeInBits(debugContext.TargetData, array.Ref),
                    LLVM.ABIAlignmentOfType(debugContext.TargetData, array.ElementType.AsLLVMType().Ref) * 8,
                    (LLVMOpaqueMetadata*) elementTypeDebugInfo,
                    (LLVMOpaqueMetadata**) subVals,
                    (uint) subrangesDebugInfo.Length);
                
                // The typedef instead gets the alignment of the whole array type.
                var align = LLVM.ABIAlignmentOfType(debugContext.TargetData, array.AsLLVMType().Ref) * 8;
                array.TypeDebugInfo = ScalarDIBuilder.BuildTypedef((LLVMMetadataRef) mdArray, array.Name.LocalName, debugContext, parentScope, debugLocation, align);
            }
        }
    }
}
