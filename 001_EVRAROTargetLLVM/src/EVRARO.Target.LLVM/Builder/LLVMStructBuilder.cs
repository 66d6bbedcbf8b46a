/*
 * Builds an LLVM named struct type member by member and, for class-like types, the runtime
 * metadata that goes with it. The constructor creates the struct opaque, so GetForwardDeclaration
 * can return it before any member is known. Build later fills its body from Members and seals the
 * builder. The nested ClassDescriptorBuilder, reached through GetClassDescriptorBuilder, collects
 * a base class, interfaces and a virtual function count. Its Build then emits the interface
 * descriptor, interface table and class descriptor globals and prepends header fields to Members.
 * That Build must run before the outer Build, which reads StructDecl.ClassDescriptor to set the
 * instance size, because both throw once Finished is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using Itf = EVRARO.Target.Builder.Itf;

namespace EVRARO.Target.LLVM.Builder
{
    internal class LLVMStructBuilder : IStructuredTypeBuilder
    {
        /// <summary>
        /// Fields in declaration order, each carrying a placeholder index of 0;
        /// ClassDescriptorBuilder.Build inserts its header fields at the front, and Build renumbers
        /// everything by final position.
        /// </summary>
        [NotNull]
        private List<LLVMStructField> Members { get; } = new List<LLVMStructField>();        
        private LLVMModuleRef Module { get; }
        /// <summary>
        /// Set only at the end of Build; after that every modifying call throws through
        /// CheckBuildingFinished.
        /// </summary>
        private bool Finished { get; set; }
        /// <summary>
        /// The same object is returned before and after Build, so anything holding the forward
        /// declaration sees the body once it is set.
        /// </summary>
        private LLVMStruct StructDecl { get; }
        [NotNull]
        private ILLVMTypeSystem TypeSystem { get; }

        public LLVMStructBuilder(in FullyQualifiedName name, LLVMModuleRef module, [NotNull] ILLVMTypeSystem typeSystem)
        {
            Module = module;
            TypeSystem = typeSystem;
            // The named struct starts without a body; it stays opaque until Build calls
            // StructSetBody.
            StructDecl = new LLVMStruct(name, Module.Context.CreateNamedStruct(name.ToString()));
        }
        
        public IStructuredTypeBuilder AddAttribute(in Itf.Attribute attribute)
        {
            CheckBuildingFinished();
            return this;
        }

        /// <summary>
        /// Each call returns a new descriptor builder with its own state; only the one whose Build
        /// runs changes this struct.
        /// </summary>
        public IClassDescriptorBuilder GetClassDescriptorBuilder()
        {
            CheckBuildingFinished();
            return new ClassDescriptorBuilder(this);
        }

        /// <summary>
        /// Must be called while Members is empty, which includes header fields already inserted by
        /// a ClassDescriptorBuilder.Build; once any member exists it throws BuilderException. The
        /// finished check happens inside AddMember.
        /// </summary>
        public IStructuredTypeBuilder AddStartMember(string name, Itf.IType memberType, Itf.IInitializer defaultInitializer = null)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (memberType == null)
            {
                throw new ArgumentNullException(nameof(memberType));
            }
            if (Members.Count > 0)
            {
                throw new Itf.BuilderException($"{name} is not the first member in type {StructDecl.Name}.");
            }
            AddMember(name, memberType, defaultInitializer);
            return this;
        }
        
        public IStructuredTypeBuilder AddMember(string name, Itf.IType memberType, Itf.IInitializer defaultInitializer = null)
        {
            CheckBuildingFinished();
            // Duplicates are detected by local name only, so adding "x" twice throws even when
            // types or initializers differ.
            if (Members.FindIndex(f => f.Name == name) >= 0)
            {
                throw new Itf.BuilderException($"Member with name {name} already exists at type {StructDecl.Name}");
            }
            LLVMStructField member = NewStructField(name, memberType, defaultInitializer);
            Members.Add(member);
            return this;
        }

        public IStructuredTypeBuilder AddMemberAttribute(in Itf.Attribute attribute, string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            
            CheckBuildingFinished();
            return this;
        }

        public Itf.IType GetForwardDeclaration() => StructDecl;

        /// <summary>
        /// Any ClassDescriptorBuilder.Build must already have run, because its header fields have
        /// to be in Members before indices and the LLVM body are fixed here.
        /// </summary>
        public Itf.IType Build()
        {
            CheckBuildingFinished();
            // Fields are recreated with their final position as Idx; for example header $cd
            // followed by members a and b gets indices 0, 1 and 2.
            StructDecl.Members = Members.Select((m, i) => new LLVMStructField(m.FullyQualifiedName, m.Type, (uint) i, m.Initializer)).ToArray();
            LLVMTypeRef[] types = Members.Select(f => f.Type.Ref()).ToArray();
            // The body is not packed, so LLVM applies normal alignment and padding.
            StructDecl.Ref.StructSetBody(types, false);
            if (StructDecl.ClassDescriptor != null)
            {
                // The instance size becomes LLVM's constant sizeof expression of the now complete
                // struct, which is only meaningful after StructSetBody.
                StructDecl.ClassDescriptor.InstanceByteSizeMember.Initializer = new LLVMValueInitializer(StructDecl.Ref.SizeOf);
            }
            // No per-field overrides are passed; this runs after the body is set, so the
            // initializer sees all fields.
            StructDecl.DefaultInitializer = (LLVMValueInitializer) TypeSystem.CreateStructuredTypeInitializer(StructDecl, Array.Empty<(FullyQualifiedName, Itf.IInitializer)>());
            Finished = true;
            return StructDecl;
        }
        
        [NotNull]
        private LLVMStructField NewStructField([NotNull] string name, [NotNull] Itf.IType memberType, [CanBeNull] Itf.IInitializer defaultInitializer)
        {
            ILLVMType type = memberType.AsLLVMType();
            // The cast binds before ??, so a null initializer casts to null and falls back to the
            // type's default, while a non-null initializer of another IInitializer class throws
            // InvalidCastException. Idx stays 0 until Build renumbers.
            return new LLVMStructField(new FullyQualifiedName(name, StructDecl.Name.Parts), type, 0, (LLVMValueInitializer) defaultInitializer ?? type.DefaultInitializer);
        }

        /// <summary>
        /// Shared guard for both builders; once Build has set Finished, every further modifying
        /// call throws.
        /// </summary>
        private void CheckBuildingFinished()
        {
            if (Finished)
            {
                throw new Itf.BuilderException("Type has already been built. TypeBuilder is invalid.");
            }
        }
        
        #region DomainSpecific
        /// <summary>
        /// Calls made through the interface are routed to the public members, so both paths behave
        /// the same.
        /// </summary>
        Itf.IStructuredTypeBuilder Itf.IStructuredTypeBuilder.AddAttribute(in Itf.Attribute attribute)
        {
            return AddAttribute(attribute);
        }

        Itf.IStructuredTypeBuilder Itf.IStructuredTypeBuilder.AddMemberAttribute(in Itf.Attribute attribute, string name)
        {
            return AddMemberAttribute(attribute, name);
        }
        #endregion
        
        /// <summary>
        /// Holds class metadata in its own lists until Build, the only method here that changes the
        /// enclosing struct's members and declaration.
        /// </summary>
        private sealed class ClassDescriptorBuilder : IClassDescriptorBuilder
        {
            /// <summary>
            /// Header fields that end up at the front of the struct: first $base or $cd, then one
            /// pointer field per interface descriptor this struct implements itself.
            /// </summary>
            [NotNull, ItemNotNull]
            private IList<LLVMStructField> ClassDescriptorMembers { get; } = new List<LLVMStructField>();

            /// <summary>
            /// One lattice per AddInterface call; BuildInterfaceTable tracks already emitted
            /// interfaces per lattice, so the same interface can appear in several lattices.
            /// </summary>
            [NotNull]
            private List<InterfaceLattice> InterfaceLattices { get; } = new List<InterfaceLattice>();

            [CanBeNull]
            private LLVMStruct BaseClass { get; set; }

            [NotNull]
            private LLVMStructBuilder StructBuilder { get; }

            /// <summary>
            /// Number of byte-pointer slots in the class vtable; stays 0 when
            /// SetVirtualFunctionCount is never called.
            /// </summary>
            private int VirtualFunctionCount { get; set; }
            
            [NotNull]
            private ILLVMTypeSystem TypeSystem => StructBuilder.TypeSystem;

            public ClassDescriptorBuilder([NotNull] LLVMStructBuilder structBuilder)
            {
                StructBuilder = structBuilder;
            }

            /// <summary>
            /// Only LLVMStruct bases are accepted and a later call replaces the earlier base. Call
            /// this before AddInterface, which consults BaseClass to decide whether an interface is
            /// inherited.
            /// </summary>
            public IClassDescriptorBuilder SetBaseClass(Itf.IType baseClass)
            {
                if (baseClass == null)
                {
                    throw new ArgumentNullException(nameof(baseClass));
                }
                if (!(baseClass is LLVMStruct baseStruct))
                {
                    throw new Itf.BuilderException($"{baseClass} is no struct");
                }

                StructBuilder.CheckBuildingFinished();
                
                BaseClass = baseStruct;
                return this;
            }

            public IImplementationResolver AddInterface(Itf.IType interfaceType)
            {
                if (interfaceType == null)
                {
                    throw new ArgumentNullException(nameof(interfaceType));
                }
                if (!(interfaceType is LLVMInterfaceDescriptor interfaceDescriptor))
                {
                    throw new Itf.BuilderException($"{interfaceType} is no valid interface");
                }
                StructBuilder.CheckBuildingFinished();

                string fieldName = $"$iDesc_{interfaceType.Name}";
                LLVMStruct baseType = BaseClass;
                // If the base class chain already has a $iDesc_ field for this interface, the
                // instance belongs to the struct that GetMemberRecursive reports and is reached
                // through $base; otherwise this struct gets its own descriptor field.
                LLVMStruct implementingType = baseType?.GetMemberRecursive(fieldName).Item2 ?? StructBuilder.StructDecl;

                VTableType interfaceVTable = interfaceDescriptor.VTable;
                // The copy keeps the interface vtable's local name and slot count but types every
                // slot as a byte pointer.
                VTableType shortenedVTable = VTableType.New(interfaceVTable.Name.LocalName, TypeSystem.CreateBytePtr(), interfaceVTable.Count);
                var instance = new InterfaceDescriptorInstance(implementingType, interfaceDescriptor, shortenedVTable);
                var lattice = new InterfaceLattice();
                lattice.AddMember(instance);
                // Each interface in the descriptor's multi-inheritance lattice gets its own
                // instance attributed to the same implementing type, so one AddInterface can yield
                // several descriptor globals.
                foreach (LLVMInterfaceDescriptor bi in interfaceDescriptor.MultiInheritanceLattice)
                {
                    interfaceVTable = bi.VTable;
                    shortenedVTable = VTableType.New(interfaceVTable.Name.LocalName, TypeSystem.CreateBytePtr(), interfaceVTable.Count);
                    instance = new InterfaceDescriptorInstance(implementingType, bi, shortenedVTable);
                    lattice.AddMember(instance);
                }

                InterfaceLattices.Add(lattice);
                return new InterfaceImplementationResolver(lattice.InterfaceDescriptorInstances);
            }

            /// <summary>
            /// The count is not validated here; it sizes the vtable created in
            /// BuildClassDescriptor.
            /// </summary>
            public IClassDescriptorBuilder SetVirtualFunctionCount(int count)
            {
                StructBuilder.CheckBuildingFinished();
                VirtualFunctionCount = count;
                return this;
            }

            /// <summary>
            /// Steps run in a fixed order: header fields, descriptor globals and their fields, the
            /// interface table whose offsets are computed from those fields, the class descriptor,
            /// then insertion of the header into the struct.
            /// </summary>
            public IVirtualFunctionResolver Build()
            {
                StructBuilder.CheckBuildingFinished();
                
                if (BaseClass != null)
                {
                    // The base struct is embedded by value as field 0, so the base's fields start
                    // at offset 0 of this struct.
                    ClassDescriptorMembers.Add(new LLVMStructField((FullyQualifiedName) "$base", BaseClass, 0, BaseClass.DefaultInitializer));
                    StructBuilder.StructDecl.BaseType = BaseClass;
                }
                else
                {
                    ILLVMType byteptr = TypeSystem.CreateBytePtr();
                    // Without a base class, field 0 is a plain byte pointer named $cd.
                    ClassDescriptorMembers.Add(new LLVMStructField((FullyQualifiedName) "$cd", byteptr, 0, byteptr.DefaultInitializer));
                }
                InstantiateInterfaceDescriptors();

                LLVMInterfaceTable iTbl = BuildInterfaceTable();
                LLVMValueRef iTblInstance = StructBuilder.Module.AddGlobal(iTbl.Ref(), $"$itf_table_{StructBuilder.StructDecl.Name}");
                // LinkOnceODR with hidden visibility lets every module that emits this type define
                // the same global, with the linker keeping one copy and not exporting it from a
                // shared object.
                iTblInstance.Linkage = LLVMLinkage.LLVMLinkOnceODRLinkage;
                iTblInstance.Visibility = LLVMVisibility.LLVMHiddenVisibility;
                iTblInstance.Initializer = iTbl.DefaultInitializer.InitialValue;

                LLVMClassDescriptor cd = BuildClassDescriptor(iTbl, iTblInstance);
                LLVMValueRef cdInstance = StructBuilder.Module.AddGlobal(cd.Ref(), $"$cd_{StructBuilder.StructDecl.Name}");
                cdInstance.Linkage = LLVMLinkage.LLVMLinkOnceODRLinkage;
                cdInstance.Visibility = LLVMVisibility.LLVMHiddenVisibility;
                if (BaseClass != null)
                {
                    // The base's class descriptor global is bitcast to the member's pointer type,
                    // so the base's class descriptor must already have been built.
                    cd.BaseClassDescriptorMember.Initializer = new LLVMValueInitializer(LLVMValueRef.CreateConstBitCast(BaseClass.ClassDescriptorInstance, cd.BaseClassDescriptorMember.Type.Ref()));
                }
                // Counts table entries, which include base interfaces added by
                // BuildInterfaceTable, stored as an i16.
                cd.NumInterfacesMember.Initializer = new LLVMValueInitializer(LLVMValueRef.CreateConstInt(LLVMTypeRef.Int16, (ulong) iTbl.EntryCount));

                // Inserting at index 0 from the last field backwards keeps the header in its
                // original order at the front of Members.
                for (int i = ClassDescriptorMembers.Count - 1; i >= 0; i--)
                {
                    StructBuilder.Members.Insert(0, ClassDescriptorMembers[i]);
                }
                StructBuilder.StructDecl.ClassDescriptor = cd;
                StructBuilder.StructDecl.ClassDescriptorInstance = cdInstance;
                
                return new VTableResolver(cd.VTable);
            }

            private void InstantiateInterfaceDescriptors()
            {
                InterfaceDescriptorInstance[] descriptorInstances = InterfaceLattices.SelectMany(l => l.InterfaceDescriptorInstances).ToArray();

                // Each global is named from both the descriptor and this struct, so different
                // structs get distinct instances of the same interface descriptor.
                LLVMValueRef Instantiate(LLVMInterfaceDescriptor descriptor)
                {
                    LLVMValueRef v = StructBuilder.Module.AddGlobal(descriptor.Ref(), $"${descriptor.Name}_{StructBuilder.StructDecl.Name}");
                    v.Linkage = LLVMLinkage.LLVMLinkOnceODRLinkage;
                    v.Visibility = LLVMVisibility.LLVMHiddenVisibility;
                    return v;
                }
                
                foreach (InterfaceDescriptorInstance descriptorInstance in descriptorInstances)
                {
                    LLVMInterfaceDescriptor descriptor = descriptorInstance.Descriptor;
                    descriptorInstance.Instance = Instantiate(descriptor);
                    string name = $"$iDesc_{descriptor.Name}";
                    // Only instances implemented by this struct get a field; inherited ones are
                    // reached through $base.
                    if (descriptorInstance.ImplementingType == StructBuilder.StructDecl)
                    {
                        ILLVMType type = TypeSystem.CreatePointerType(descriptor);
                        // The field's local name matches the $iDesc_ name that AddInterface looks
                        // up on base classes, which lets a derived struct detect the inherited
                        // implementation.
                        ClassDescriptorMembers.Add(new LLVMStructField(new FullyQualifiedName(name, (IEnumerable<string>) null), type, 0, type.DefaultInitializer));
                    }
                }

                StructBuilder.StructDecl.InterfaceDescriptorInstances = descriptorInstances;
            }

            [NotNull]
            private LLVMClassDescriptor BuildClassDescriptor([NotNull] LLVMInterfaceTable interfaceTable, LLVMValueRef interfaceTableInstance)
            {
                FullyQualifiedName name = StructBuilder.StructDecl.Name;
                ILLVMType byteptr = TypeSystem.CreateBytePtr();
                VTableType rVTable = VTableType.New($"$VTable_{name}", byteptr, VirtualFunctionCount);
                string cdName = $"$CD_{name}";
                LLVMTypeRef cd = StructBuilder.Module.Context.CreateNamedStruct(cdName);
                LLVMClassDescriptor classDescriptor = LLVMClassDescriptor.New(StructBuilder.TypeSystem, cdName, rVTable, interfaceTable, cd);
                classDescriptor.InterfaceTableMember.Initializer = new LLVMValueInitializer(interfaceTableInstance);
                return classDescriptor;
            }
            [NotNull]
            private LLVMInterfaceTable BuildInterfaceTable()
            {
                LLVMStructField[] members = ClassDescriptorMembers.ToArray();
                // An anonymous struct of only the header fields; since the header becomes a prefix
                // of the final struct, offsets computed on it match the full layout.
                LLVMTypeRef classStub = LLVMTypeRef.CreateStruct(members.Select(m => m.Type.Ref()).ToArray(), false);
                var interfaceTableEntries = new List<(LLVMValueRef DescriptorOffset, long TypeId, InterfaceDescriptorInstance DescriptorInstance)>();
                // Emits base interfaces depth first before the interface itself, skipping any
                // already emitted in this lattice. Every entry, base interfaces included, uses the
                // offset of the descriptor instance being processed, so a base interface shares
                // that slot.
                void AddTableEntries(InterfaceDescriptorInstance descriptorInstance, LLVMInterfaceDescriptor interfaceDescriptor, ICollection<LLVMInterfaceDescriptor> createdInterfaces)
                {
                    if (createdInterfaces.Contains(interfaceDescriptor))
                    {
                        return;
                    }

                    foreach (LLVMInterfaceDescriptor bi in interfaceDescriptor.GetBaseInterfacesSingleInheritance())
                    {
                        AddTableEntries(descriptorInstance, bi, createdInterfaces);
                    }
                    
                    LLVMValueRef offsetToInterfaceDesc = GetOffsetToInterfaceDescriptorInstance(classStub, members, descriptorInstance);
                    interfaceTableEntries.Add((offsetToInterfaceDesc, interfaceDescriptor.TypeId, descriptorInstance));
                    createdInterfaces.Add(interfaceDescriptor);
                }

                // Example: a lattice with interface B whose base is A yields entries A then B,
                // both with B's instance offset; a second lattice whose interface also derives
                // from A emits A again.
                foreach (InterfaceLattice lattice in InterfaceLattices)
                {
                    var createdInterfaces = new HashSet<LLVMInterfaceDescriptor>();
                    foreach (InterfaceDescriptorInstance descriptorInstance in lattice.InterfaceDescriptorInstances)
                    {
                        AddTableEntries(descriptorInstance, descriptorInstance.Descriptor, createdInterfaces);
                    }
                }
                
                string name = $"$ITbl_{StructBuilder.StructDecl.Name}";
                return LLVMInterfaceTable.New(TypeSystem, name, interfaceTableEntries);
            }
            /// <summary>
            /// Computes a byte offset with the null-pointer GEP pattern: indices are applied to a
            /// classStub pointer made from integer 0 and the result is turned into an i64. An own
            /// field at header index 2 gives indices [0, 2]; an inherited one with base path [3]
            /// gives [0, 0, 3], the middle 0 selecting $base.
            /// </summary>
            private LLVMValueRef GetOffsetToInterfaceDescriptorInstance(LLVMTypeRef classStub, [ItemNotNull] LLVMStructField[] members, [NotNull] InterfaceDescriptorInstance descriptorInstance)
            {
                var routeOfGEP = new List<LLVMValueRef>();
                LLVMValueRef null32 = LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, 0);
                if (descriptorInstance.ImplementingType == StructBuilder.StructDecl)
                {
                    LLVMStructField iDescMember = members.GetFieldOfInterfaceType(descriptorInstance.Descriptor);
                    if (iDescMember != null)
                    {
                        routeOfGEP.Add(LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, (uint) Array.IndexOf(members, iDescMember)));
                    }
                }
                else
                {
                    if (BaseClass != null)
                    {
                        IReadOnlyList<uint> baseRoute = BaseClass.GetPathToInterfaceDescriptorInstance(descriptorInstance);
                        routeOfGEP.AddRange(baseRoute.Select(i => LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, i)));
                        // An empty base path stays empty so the check below reports it instead of
                        // pointing at $base itself.
                        if (routeOfGEP.Count > 0)
                        {
                            routeOfGEP.Insert(0, null32);
                        }
                    }
                }

                // Throws when this struct has no matching field, or when the instance is inherited
                // and no base path is found.
                if (routeOfGEP.Count == 0)
                {
                    throw new BuilderException($"Cannot get path to interface descriptor in {StructBuilder.StructDecl.Name}.");
                }
                // The leading 0 steps over the pointer itself, as the first GEP index does.
                routeOfGEP.Insert(0, null32);
                return LLVMValueRef.CreateConstPtrToInt(LLVMValueRef.CreateConstGEP(LLVMValueRef.CreateConstIntToPtr(null32, LLVMTypeRef.CreatePointer(classStub, 0)),
                                                                                    routeOfGEP.ToArray()), LLVMTypeRef.Int64);
            }

            /// <summary>
            /// An ordered list of the descriptor instances created by one AddInterface call.
            /// </summary>
            private sealed class InterfaceLattice
            {
                [NotNull, ItemNotNull]
                public List<InterfaceDescriptorInstance> InterfaceDescriptorInstances { get; } = new List<InterfaceDescriptorInstance>();

                public void AddMember([NotNull] InterfaceDescriptorInstance member)
                {
                    InterfaceDescriptorInstances.Add(member);
                }
            }
        }
    }
}
