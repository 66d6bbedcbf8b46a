/*
 * Builds LLVM debug type metadata for a struct in two phases, so that other debug info can refer
 * to the type before it is complete. The constructor creates a replaceable structure-type
 * placeholder and stores it as the struct's TypeDebugInfo. Callers may then record a source
 * location for each member name with AddMemberDI. Build lays out the member entries with computed
 * bit offsets and asks the subclass for the final type through CreateTypeDI. It then replaces
 * every use of the placeholder with that type and stores the result on the struct.
 */
using System;
using System.Collections.Generic;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

    internal abstract unsafe class CompositeTypeDIBuilder
    {
        [NotNull]
        private DebugContext DebugContext { get; }
        [NotNull]
        protected LLVMStruct Struct { get; }
        private LLVMMetadataRef ParentScope { get; }
        [NotNull]
        private DebugLocation DebugLocation { get; }
        [NotNull]
        private IDictionary<string, DebugLocation> MemberDebugLocations { get; } = new Dictionary<string, DebugLocation>();
        /// <summary>
        /// The placeholder node. Member entries use it as their scope, and CreateStructTypeDI swaps
        /// it for the final type.
        /// </summary>
        protected LLVMMetadataRef ReplaceableType { get; }

        protected CompositeTypeDIBuilder([NotNull] DebugContext debugContext, [NotNull] LLVMStruct @struct, LLVMMetadataRef parentScope, [NotNull] DebugLocation debugLocation)
        {
            DebugContext = debugContext;
            Struct = @struct;
            ParentScope = parentScope;
            DebugLocation = debugLocation;
            // The placeholder is published on the struct at construction time, so anything built
            // before Build can already reference this type.
            Struct.TypeDebugInfo = ReplaceableType = BuildReplaceableType();
        }
        
        public void AddMemberDI(string name, DebugLocation location)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            MemberDebugLocations[name] = location ?? throw new ArgumentNullException(nameof(location));
        }

        public void Build()
        {
            var (members, maxAlignment) = CreateMemberDIs();
            Struct.TypeDebugInfo = CreateStructTypeDI(members, maxAlignment);
        }
        
        private (LLVMOpaqueMetadata*[] fieldDis, uint maxAlignment) CreateMemberDIs()
        {
            // Entries are stored by field.Idx rather than by iteration order, so every Idx must be
            // distinct and lie in 0..Count-1.
            var members = new LLVMOpaqueMetadata*[Struct.Members.Count];
            var offset = 0ul;
            var maxAlignment = 0u;
            foreach (var field in Struct.Members)
            {
                MemberDebugLocations.TryGetValue(field.Name, out var fieldDebugLoc);
                
                using (var name = new MarshaledString(field.Name))
                {
                    // calculate alignment. This is necessary, so that llvm knows the actual offset
                    var llvmType = field.Type.AsLLVMType();
                    var align =  LLVM.ABIAlignmentOfType(DebugContext.TargetData, llvmType.Ref) * 8;
                    offset = GetAlignAwareOffsetInBits(offset, align);

                    var size = GetDISizeOfTypeInBits(llvmType);
                    
                    var file = fieldDebugLoc != null ? fieldDebugLoc.GetFile(DebugContext.DIBuilder) : DebugLocation.GetFile(DebugContext.DIBuilder);
                    var line = fieldDebugLoc?.StartLine ?? 0;
                    var flags = default(LLVMDIFlags);
                    if (fieldDebugLoc == null)
                    {
                        flags |= LLVMDIFlags.LLVMDIFlagArtificial;
                    }

                    members[field.Idx] = LLVM.DIBuilderCreateMemberType(DebugContext.DIBuilder, ReplaceableType, name.Value, name.Length, file,
                        (uint) line,
                        size,
                        align,
                        offset,
                        flags, 
                        llvmType.TypeDebugInfo);
                    
                    // The offset advances by the field's size only; any trailing padding is
                    // accounted for by the total size taken from target data in
                    // CreateStructTypeDI.
                    offset += size;
                    // This is the largest member alignment in bits, and it stays 0 for a struct
                    // with no members.
                    if (maxAlignment < align) maxAlignment = align;
                }
            }

            return (members, maxAlignment);
        }

        private LLVMMetadataRef CreateStructTypeDI(LLVMOpaqueMetadata*[] members, uint maxAlignment)
        {
            using var name = new MarshaledString(Struct.Name.LocalName);
            
            // The total size comes from the target's layout of the LLVM struct, so it includes
            // padding that the member offsets do not show.
            var sizeInBits = LLVM.SizeOfTypeInBits(DebugContext.TargetData, Struct.Ref);
            var structDI = CreateTypeDI(ReplaceableType, name, members, sizeInBits, maxAlignment);
            // The rewrite has to follow creation of the final node, because member entries and
            // method scopes were all built against the placeholder.
            LLVM.MetadataReplaceAllUsesWith(ReplaceableType, structDI);
            return structDI;
        }

        protected abstract LLVMMetadataRef CreateTypeDI(LLVMMetadataRef thisScope, MarshaledString name, LLVMOpaqueMetadata*[] members, ulong sizeInBits, uint maxAlignment);

        private LLVMMetadataRef BuildReplaceableType()
        {
            using var name = new MarshaledString(Struct.Name.LocalName);
            var file = DebugLocation.GetFile(DebugContext.DIBuilder);
            // Size, alignment and offset are left at 0 because the final type created in Build
            // supplies the real values.
            return LLVM.DIBuilderCreateReplaceableCompositeType(
                DebugContext.DIBuilder,
                0x13, // DW_TAG_structure_type
                name.Value,
                name.Length,
                ParentScope,
                file,
                (uint) DebugLocation.StartLine,
                0,
                0,
                0,
                LLVMDIFlags.LLVMDIFlagZero,
                null,
                default);
        }
        
        /// <summary>
        /// Rounds up to the next multiple of the alignment. For example, offset 40 with alignment
        /// 32 gives (40/32+1)*32 = 64, while offset 64 is returned unchanged. An alignment of 0
        /// would divide by zero.
        /// </summary>
        private static ulong GetAlignAwareOffsetInBits(ulong offset, uint alignment)
        {
            if (offset % alignment == 0)
            {
                return offset;
            }
            
            return (offset / alignment + 1) * alignment;
        }

        private ulong GetDISizeOfTypeInBits(ILLVMType type)
        {
            return LLVM.SizeOfTypeInBits(DebugContext.TargetData, type.Ref);
        }
    }
}
