/*
 * Implements the builder's basic block interface by carrying only the label it was created with.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    internal class BasicBlock : IBasicBlock
    {
        public BasicBlock([NotNull] ILabel label)
        {
            Label = label;
        }

        public ILabel Label { get; }
    }
}
