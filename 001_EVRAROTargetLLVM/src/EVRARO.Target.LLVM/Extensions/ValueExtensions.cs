/*
 * Gets the LLVM handle behind an IValue; a value not derived from LLVMValue throws
 * InvalidCastException.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using EVRARO.Target.LLVM.Builder;

namespace EVRARO.Target.LLVM.Extensions
{
    internal static class ValueExtensions
    {
        public static LLVMValueRef Ref([NotNull] this IValue value) => ((LLVMValue)value).Ref;
    }
}
