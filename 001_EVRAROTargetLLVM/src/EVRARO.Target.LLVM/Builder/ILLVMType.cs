using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    /// <summary>
    /// A type of the LLVM target with its LLVM type and debug information.
    /// </summary>
    internal interface ILLVMType : IType
    {
        LLVMTypeRef Ref { get; }

        bool IsSigned { get; }

        bool IsInteger { get; }

        bool IsChar { get; }

        bool IsScalar { get; }

        [CanBeNull]
        new LLVMValueInitializer DefaultInitializer { get; }

        LLVMMetadataRef TypeDebugInfo { get; set; }
    }
}
