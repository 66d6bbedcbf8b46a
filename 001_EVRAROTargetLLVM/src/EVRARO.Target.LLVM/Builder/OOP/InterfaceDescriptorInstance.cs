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
        /// The implemented interface
        /// </summary>
        [NotNull]
        public LLVMInterfaceDescriptor Descriptor { get; }

        /// <summary>
        /// The vTable of the implementing type for the interface
        /// </summary>
        [NotNull]
        public VTableType VTable { get; }

        /// <summary>
        /// The LLVM ref
        /// </summary>
        public LLVMValueRef Instance { get; set; }

        /// <inheritdoc />
        public InterfaceDescriptorInstance([NotNull] LLVMStruct implementingType, [NotNull] LLVMInterfaceDescriptor descriptor, [NotNull] VTableType vTable)
        {
            // ImplementingType and Descriptor are compared by reference when instances are looked
            // up. Instance is set later, and LLVMInterfaceTable.New casts it to a byte pointer, so
            // it must be set before that table is built.
            ImplementingType = implementingType;
            Descriptor = descriptor;
            VTable = vTable;
        }
    }
}
