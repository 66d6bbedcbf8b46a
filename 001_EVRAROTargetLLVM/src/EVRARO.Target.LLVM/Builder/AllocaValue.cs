/*
 * Wraps an LLVM value with two extra settings, a byte order flag and a bit offset, that the base
 * value class does not carry.
 */
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    internal class AllocaValue : LLVMValue
    {
        public AllocaValue(LLVMValueRef @ref, [NotNull] ILLVMType type, bool doImplicitDeref = false, bool useReferenceSemantic = false) : base(@ref, type, doImplicitDeref, useReferenceSemantic)
        {
            UseBigEndian = false;
            // The short constructor yields little-endian order and -1 as the bit offset, matching
            // the longer constructor's defaults.
            BitOffset    = -1;
        }

        public AllocaValue(LLVMValueRef @ref, [NotNull] ILLVMType type, bool useBigEndian, int bitOffset = -1, bool doImplicitDeref = false, bool useReferenceSemantic = false) : base(@ref, type, doImplicitDeref, useReferenceSemantic)
        {
            UseBigEndian = useBigEndian;
            BitOffset    = bitOffset;
        }

        public bool UseBigEndian { get; }
        public int BitOffset { get; }
    }
}
