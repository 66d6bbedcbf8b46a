using JetBrains.Annotations;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    /// <summary>
    /// A descriptor holding a vTable: the class descriptor of a class, or an interface descriptor.
    /// </summary>
    internal interface IVTableHolder
    {
        /// <summary>
        /// Both implementations shown return the holder itself.
        /// </summary>
        [NotNull]
        ILLVMType Type { get; }

        [NotNull]
        VTableType VTable { get; }

        [NotNull]
        LLVMStructField VTableMember { get; }
    }
}
