/*
 * Narrows the target-independent type system for the LLVM target. Each predeclared type comes back
 * as an ILLVMType, which carries its LLVM type reference and debug information. The runtime's
 * interface-table entry, array-bounds and static-bounds array structures are offered as their
 * concrete classes. Pointer, byte-pointer and alias types can be created here, and types can be
 * registered and looked up by name.
 */
using System.Collections.Generic;
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;

namespace EVRARO.Target.LLVM.Builder
{
    /// <summary>
    /// The type system of the LLVM target: the predeclared types as <see cref="ILLVMType"/> and the runtime's types.
    /// </summary>
    internal interface ILLVMTypeSystem : ITypeSystem
    {
        /// <summary>
        /// Each of these members hides the ITypeSystem member of the same name with the narrower
        /// type, so code holding this interface gets the LLVM type without a cast.
        /// </summary>
        new ILLVMType Bool { get; }
        new ILLVMType Byte8 { get; }
        new ILLVMType Byte16 { get; }
        new ILLVMType Byte32 { get; }
        new ILLVMType Byte64 { get; }
        new ILLVMType Int8 { get; }
        new ILLVMType Int16 { get; }
        new ILLVMType Int32 { get; }
        new ILLVMType Int64 { get; }
        new ILLVMType UInt8 { get; }
        new ILLVMType UInt16 { get; }
        new ILLVMType UInt32 { get; }
        new ILLVMType UInt64 { get; }
        new ILLVMType Float { get; }
        new ILLVMType Double { get; }
        new ILLVMType Char { get; }
        new ILLVMType WChar { get; }

        [NotNull]
        OOP.LLVMInterfaceTableEntry InterfaceTableEntryType { get; }

        [NotNull]
        LLVMArrayBounds ArrayBoundsType { get; }

        [NotNull]
        LLVMArrayWithBoundsStat ArrayWithBoundsStaticType { get; }

        [NotNull]
        ILLVMType CreatePointerType([NotNull] ILLVMType type);

        [NotNull]
        ILLVMType CreateBytePtr();

        /// <summary>
        /// This lookup may give null, unlike the factories around it, so callers must check the
        /// result before use.
        /// </summary>
        [CanBeNull]
        new ILLVMType GetType(in FullyQualifiedName name);

        void AddType([NotNull] ILLVMType type);

        [NotNull]
        ILLVMType CreateAliasType(in FullyQualifiedName name, [NotNull] ILLVMType baseType);

        [NotNull, ItemNotNull]
        IEnumerable<LLVMStruct> GetStructsWithClassDescriptor();
    }
}
