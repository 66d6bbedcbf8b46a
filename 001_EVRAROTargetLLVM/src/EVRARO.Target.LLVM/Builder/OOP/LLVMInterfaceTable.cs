/*
 * Builds a named LLVM array type of interface table entries, one per (descriptor offset, type id,
 * descriptor instance) tuple, along with a constant default initializer holding those values. The
 * row layout comes from the type system's InterfaceTableEntryType, and each tuple becomes a
 * structured initializer keyed by that entry type's field names.
 */
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.OOP
{
    internal class LLVMInterfaceTable : LLVMArray
    {
        [NotNull]
        public static LLVMInterfaceTable New([NotNull] ILLVMTypeSystem typeSystem, [NotNull] string name,
            [NotNull] IReadOnlyList<(LLVMValueRef descriptorOffset, long typeId, InterfaceDescriptorInstance descriptorInstance)> entries)
        {
            var entryType = typeSystem.InterfaceTableEntryType;
            var arrayType = LLVMTypeRef.CreateArray(entryType.Ref, (uint) entries.Count);
            // Bounds are inclusive, so three entries give indices 0 to 2, and an empty list gives
            // 0 to -1 with a zero-length array type.
            var dimensions = new LLVMArrayDimension(0, entries.Count - 1, null);
            var tableType = new LLVMInterfaceTable(name, arrayType, entryType, dimensions);
            // Each value is matched to its struct member by fully qualified name. The type id
            // becomes a zero-extended integer constant of the TypeInfo field's type, and the
            // descriptor instance is pointer-cast to that field's type.
            var initializer = typeSystem.CreateArrayInitializer(tableType, entries
                .Select(e => typeSystem.CreateStructuredTypeInitializer(entryType, new[]
                {
                    (entryType.DescriptorOffset.FullyQualifiedName, new LLVMValueInitializer(e.descriptorOffset) as IInitializer),
                    (entryType.TypeInfo.FullyQualifiedName, new LLVMValueInitializer(LLVMValueRef.CreateConstInt(entryType.TypeInfo.Type.Ref(), (ulong) e.typeId, false))),
                    (entryType.DescriptorInstance.FullyQualifiedName, new LLVMValueInitializer(LLVMValueRef.CreateConstPointerCast(e.descriptorInstance.Instance, entryType.DescriptorInstance.Type.Ref()))),
                })));

            // The cast requires the type system to return an LLVMValueInitializer for the array.
            tableType.DefaultInitializer = (LLVMValueInitializer) initializer;
            // EntryCount is set only here, so it matches the array length.
            tableType.EntryCount = entries.Count;
            return tableType;
        }

        private LLVMInterfaceTable(in FullyQualifiedName name, LLVMTypeRef arrayType, [NotNull] ILLVMType entryType, [NotNull] LLVMArrayDimension dimension)
            : base(in name, arrayType, entryType, dimension)
        {
        }

        public int EntryCount { get; private set; }
    }
}
