/*
 * Describes one struct field: its local and qualified name, its type, its position and an
 * initializer that stays writable after construction, so builders can set values such as the
 * instance size later.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using JetBrains.Annotations;
using Itf = EVRARO.Target.Builder.Itf;

namespace EVRARO.Target.LLVM.Builder
{
    internal class LLVMStructField
    {
        public string Name { get; }

        public FullyQualifiedName FullyQualifiedName { get; }
        
        public Itf.IType Type { get; }

        /// <summary>
        /// Position in the owning struct's body; builders pass 0 until the final layout is known.
        /// </summary>
        public uint Idx { get; }
            
        public LLVMValueInitializer Initializer { get; set; }

        public LLVMStructField(in FullyQualifiedName name, [NotNull] Itf.IType type, uint idx, LLVMValueInitializer initializer)
        {
            Name = name.LocalName;
            FullyQualifiedName = name;
            Type = type;
            Idx = idx;
            Initializer = initializer;
        }

        /// <summary>
        /// Recognises a field holding an interface descriptor either directly or through a pointer,
        /// as the $iDesc_ fields do; any other type yields null.
        /// </summary>
        [CanBeNull]
        public LLVMInterfaceDescriptor AsInterfaceDescriptor()
        {
            switch (Type)
            {
                case LLVMPointer ptr when ptr.PointeeType is LLVMInterfaceDescriptor descriptor:
                    return descriptor;
                case LLVMInterfaceDescriptor descriptor:
                    return descriptor;
                default:
                    return null;
            }
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString() => Name;
    }
}
