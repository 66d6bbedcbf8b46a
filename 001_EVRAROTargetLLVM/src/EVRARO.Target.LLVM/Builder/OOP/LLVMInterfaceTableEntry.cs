/*
 * Declares the LLVM struct used for each interface table row: two 64-bit integers, for descriptor
 * offset and type id, followed by a byte pointer to the interface descriptor. Declare creates the
 * struct, describes its three fields in order with their indices and defaults, then sets the
 * struct body from those fields and builds a constant struct of all defaults. The three properties
 * look fields up by name, so those names must match the ones given at declaration.
 */
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    internal class LLVMInterfaceTableEntry : LLVMStruct
    {
        [NotNull]
        public static LLVMInterfaceTableEntry Declare([NotNull] ILLVMTypeSystem typeSystem)
        {
            var structType = LLVMTypeRef.CreateStruct(new[]
            {
                LLVMTypeRef.Int64,
                LLVMTypeRef.Int64,
                LLVMTypeRef.CreatePointer(LLVMTypeRef.Int8, 0),
            }, false);
            
            // Pre-incrementing gives indices 0, 1 and 2, which must match the element positions in
            // structType.
            uint index = 0;
            var bytePtrType = typeSystem.CreateBytePtr();
            var descriptorOffset = new LLVMStructField((FullyQualifiedName) "$offset", typeSystem.Int64, index, typeSystem.Int64.DefaultInitializer);
            var typeInfo = new LLVMStructField((FullyQualifiedName) "$type_id", typeSystem.Int64, ++index, typeSystem.Int64.DefaultInitializer);
            var descriptorInstance = new LLVMStructField((FullyQualifiedName) "$itf_desc", bytePtrType, ++index, bytePtrType.DefaultInitializer);
            
            var type = new LLVMInterfaceTableEntry("$InterfaceTableEntry", structType)
            {
                Members = new[] {descriptorOffset, typeInfo, descriptorInstance,}
            };
            
            // The body is set again from the members' own types, so the layout follows the field
            // declarations.
            structType.StructSetBody(type.Members.Select(m => m.Type.Ref()).ToArray(), false);
            // Defaults are taken from each member in order, here two Int64 defaults and one
            // byte-pointer default.
            type.DefaultInitializer = new LLVMValueInitializer(LLVMValueRef.CreateConstStruct(type.Members.Select(m => m.Initializer.InitialValue).ToArray(), false));
            return type;
        }

        private LLVMInterfaceTableEntry(in FullyQualifiedName name, LLVMTypeRef @struct) : base(in name, @struct)
        {
        }

        /// <summary>
        /// Renaming a field in Declare without changing its getter would break this lookup.
        /// </summary>
        [NotNull] public LLVMStructField DescriptorOffset => GetMember("$offset");
        [NotNull] public LLVMStructField TypeInfo => GetMember("$type_id");
        [NotNull] public LLVMStructField DescriptorInstance => GetMember("$itf_desc");
    }
}
