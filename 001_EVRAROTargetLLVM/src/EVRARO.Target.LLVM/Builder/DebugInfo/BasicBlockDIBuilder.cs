/*
 * Sets the source location that one LLVM instruction builder attaches to the instructions it emits
 * next, scoped to a single function's debug info. SetCurrentInstructionLocation turns a
 * DebugLocation's start line and column into location metadata, wraps it as a value in the
 * module's context and installs it on the builder. A null location installs an empty value
 * instead.
 */
using EVRARO.Target.Builder.Itf.DebugInfo;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

    internal class BasicBlockDIBuilder
    {
        [NotNull]
        private DebugContext DebugContext { get; }
        private LLVMBuilderRef BasicBlockBuilder { get; }
        private LLVMMetadataRef FunctionDI { get; }
        
        public BasicBlockDIBuilder([NotNull] DebugContext debugContext, LLVMBuilderRef basicBlockBuilder, LLVMMetadataRef functionDI)
        {
            DebugContext = debugContext;
            BasicBlockBuilder = basicBlockBuilder;
            FunctionDI = functionDI;
        }

        public unsafe void SetCurrentInstructionLocation(DebugLocation location)
        {
            // The default value stays when location is null, which clears the builder's location
            // so that the instructions that follow carry none.
            var diLocation = default(LLVMValueRef);
            if (location != null)
            {
                var di = CreateLLVMStartDebugLocation(location);
                var llvmModule = DebugContext.Module;
                diLocation = LLVM.MetadataAsValue(llvmModule.Context, di);
            }
            
            LLVM.SetCurrentDebugLocation(BasicBlockBuilder, diLocation);
        }

        private unsafe LLVMMetadataRef CreateLLVMStartDebugLocation([NotNull] DebugLocation debugLocation)
        {
            // Only the start line and column are used, cast to uint, and no inlined-at location is
            // given.
            return LLVM.DIBuilderCreateDebugLocation(
                DebugContext.Module.Context, 
                (uint) debugLocation.StartLine, 
                (uint) debugLocation.StartColumn, 
                FunctionDI, 
                null);
        }
    }
}
