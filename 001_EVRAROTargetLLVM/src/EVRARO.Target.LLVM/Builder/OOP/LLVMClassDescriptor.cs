/*
 * Describes the run-time class descriptor as an LLVM struct. Its fields are a byte pointer to the
 * base class descriptor, an i64 instance size, an i16 interface count, a pointer to the interface
 * table and the vtable held by value. New fills the body of a struct type the caller has already
 * created and builds a constant default from each field's default. The member accessors find
 * fields by the same names New gives them.
 */
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    internal partial class LLVMClassDescriptor : LLVMStruct, IVTableHolder
    {
        [NotNull]
        public static LLVMClassDescriptor New([NotNull] ILLVMTypeSystem typeSystem,
            [NotNull] string name,
            [NotNull] VTableType vTable,
            [NotNull] LLVMInterfaceTable interfaceTable,
            LLVMTypeRef structType)
        {
            var llvmStructType = structType;
            
            // The pre-increments give indices 0 through 4, in the same order as Members.
            uint i = 0;
            var bytePtr = typeSystem.CreateBytePtr();
            // The base descriptor is stored as an untyped byte pointer, not as a pointer to this
            // struct type.
            var baseClassDescriptor = new LLVMStructField((FullyQualifiedName)"$base_cd", bytePtr, i, bytePtr.DefaultInitializer);
            var instanceByteSize = new LLVMStructField((FullyQualifiedName)"$inst_byte_size", typeSystem.Int64, ++i, typeSystem.Int64.DefaultInitializer);
            var numInterfaces = new LLVMStructField((FullyQualifiedName)"$num_itf", typeSystem.Int16, ++i, typeSystem.Int16.DefaultInitializer);
            var interfaceTablePtrType = typeSystem.CreatePointerType(interfaceTable);
            var interfacesPtr = new LLVMStructField((FullyQualifiedName)"$itf_table", interfaceTablePtrType, ++i, interfaceTablePtrType.DefaultInitializer);
            // The member's type is the vtable type itself, not a pointer, so the vtable is
            // embedded inside the descriptor.
            var vTableMember = new LLVMStructField((FullyQualifiedName)"$vTable", vTable, ++i, vTable.DefaultInitializer);

            var llvmClassDescriptor = new LLVMClassDescriptor(name, llvmStructType, vTable)
            {
                Members = new[]
                {
                    baseClassDescriptor,
                    instanceByteSize,
                    numInterfaces,
                    interfacesPtr,
                    vTableMember
                },
            };
            llvmStructType.StructSetBody(llvmClassDescriptor.Members.Select(m => m.Type.Ref()).ToArray(), false);
            llvmClassDescriptor.DefaultInitializer = new LLVMValueInitializer(LLVMValueRef.CreateConstStruct(llvmClassDescriptor.Members.Select(m => m.Initializer.InitialValue).ToArray(), false));

            return llvmClassDescriptor;
        }

        private LLVMClassDescriptor(in FullyQualifiedName name, LLVMTypeRef @struct, [NotNull] VTableType vTable) : base(in name, @struct)
        {
            VTable = vTable;
        }

        public VTableType VTable { get; }

        /// <summary>
        /// Returns this object, which satisfies IVTableHolder.
        /// </summary>
        public ILLVMType Type => this;

        /// <summary>
        /// Each accessor does a name lookup, so renaming a field in New without changing it here
        /// breaks the lookup.
        /// </summary>
        public LLVMStructField BaseClassDescriptorMember => GetMember("$base_cd");

        public LLVMStructField InstanceByteSizeMember => GetMember("$inst_byte_size");

        public LLVMStructField NumInterfacesMember => GetMember("$num_itf");

        public LLVMStructField InterfaceTableMember => GetMember("$itf_table");

        public LLVMStructField VTableMember => GetMember("$vTable");
    }
}
