using System.Diagnostics;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    /// <summary>
    /// The instance of an interface descriptor. Contains the vTable instance
    /// as well as the actual LLVM value instance
    /// </summary>
    [DebuggerDisplay("{ImplementingType.Name} : {Descriptor.Name}")]
    internal partial class InterfaceDescriptorInstance
    {
        /// <summary>
        /// The type which explicitly implements the interface
        /// </summary>
        [NotNull]
        public LLVMStruct ImplementingType { get; }

        /// <summary>
        /// The LLVM ref
        /// </summary>
        public LLVMValueRef Instance { get; set; }

        /// <inheritdoc />
        public InterfaceDescriptorInstance([NotNull] LLVMStruct implementingType, [NotNull] LLVMInterfaceDescriptor descriptor, [NotNull] VTableType vTable)
        {
            ImplementingType = implementingType;
            Descriptor = descriptor;
            VTable = vTable;
        }
    }
}
