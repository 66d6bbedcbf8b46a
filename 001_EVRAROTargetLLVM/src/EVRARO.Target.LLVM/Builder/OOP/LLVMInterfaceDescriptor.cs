/*
 * Describes an interface descriptor struct together with the inheritance relations used to lay out
 * and search interfaces. Construction takes two steps: New creates the object on a struct type
 * with no body. Only SetBody gives it its two fields (a byte pointer to a class descriptor and an
 * embedded vtable), the vtable, the lattice and the default value. Until SetBody runs, VTable,
 * Members and DefaultInitializer are not set. The query methods walk BaseInterfaces, which callers
 * set directly.
 */
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    internal partial class LLVMInterfaceDescriptor : LLVMStruct, IVTableHolder
    {
        [NotNull]
        public static LLVMInterfaceDescriptor New(in FullyQualifiedName name, long typeId, LLVMTypeRef structType)
        {
            return new LLVMInterfaceDescriptor(in name, typeId, structType);
        }

        private LLVMInterfaceDescriptor(in FullyQualifiedName name, long typeId, LLVMTypeRef @struct) : base(in name, @struct)
        {
            TypeId = typeId;
        }

        public long TypeId { get; }

        [NotNull, ItemNotNull]
        public IReadOnlyList<LLVMInterfaceDescriptor> BaseInterfaces { get; set; } = new LLVMInterfaceDescriptor[0];

        public VTableType VTable { get; private set; }

        [NotNull, ItemNotNull]
        public IReadOnlyList<LLVMInterfaceDescriptor> MultiInheritanceLattice { get; private set; } = new LLVMInterfaceDescriptor[0];

        /// <summary>
        /// Calling SetBody more than once rebuilds Members and the default initializer, then calls
        /// StructSetBody on the same LLVM type again.
        /// </summary>
        public void SetBody([NotNull] ILLVMTypeSystem typeSystem,
            [NotNull] VTableType vTable,
            [NotNull, ItemNotNull] IReadOnlyList<LLVMInterfaceDescriptor> inheritanceLattice)
        {
            VTable = vTable;

            var bytePtr = typeSystem.CreateBytePtr();
            Members = new LLVMStructField[]
            {
                new((FullyQualifiedName)"$cd", bytePtr, 0, bytePtr.DefaultInitializer),
                new((FullyQualifiedName)"$vTable", vTable, 1, vTable.DefaultInitializer)
            };
            var llvmStructType = Ref;
            llvmStructType.StructSetBody(Members.Select(m => m.Type.Ref()).ToArray(), false);
            // The lattice is stored as given; the lookup below matches entries by reference, not
            // by name.
            MultiInheritanceLattice = inheritanceLattice;

            DefaultInitializer = new LLVMValueInitializer(LLVMValueRef.CreateConstStruct(Members.Select(m => m.Initializer.InitialValue).ToArray(), false));
        }


        /// <summary>
        /// Returns the 1-based position of the member in the lattice, or null if it is not there.
        /// For a lattice [A, B], B gives 2 and A gives 1.
        /// </summary>
        public uint? GetRelativeIndexOfInheritanceLatticeMember([NotNull] LLVMInterfaceDescriptor latticeMember)
        {
            for (var i = 0; i < MultiInheritanceLattice.Count; i++)
            {
                if (ReferenceEquals(latticeMember, MultiInheritanceLattice[i]))
                {
                    return (uint)(i + 1);
                }
            }

            return null;
        }

        /// <summary>
        /// Follows only the first base at each level. For C with bases [B, X], where B has bases
        /// [A], this yields B and then A, and never X.
        /// </summary>
        public IEnumerable<LLVMInterfaceDescriptor> GetBaseInterfacesSingleInheritance()
        {
            if (BaseInterfaces.Count == 0)
            {
                yield break;
            }

            var singleInheritanceBase = BaseInterfaces[0];
            yield return singleInheritanceBase;

            foreach (var baseInterface in singleInheritanceBase.GetBaseInterfacesSingleInheritance())
            {
                yield return baseInterface;
            }
        }

        /// <summary>
        /// Depth-first and transitive over every base, comparing by reference. An interface is not
        /// reported as derived from itself.
        /// </summary>
        public bool IsDerivedFrom([NotNull] LLVMInterfaceDescriptor other)
        {
            foreach (var baseInterface in BaseInterfaces)
            {
                if (ReferenceEquals(baseInterface, other) || baseInterface.IsDerivedFrom(other))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The descriptor serves as its own vtable holder.
        /// </summary>
        public override IVTableHolder VTableHolder => this;
        public ILLVMType Type => this;

        public LLVMStructField ClassDescriptorMember => GetMember("$cd");

        public LLVMStructField VTableMember => GetMember("$vTable");
    }
}
