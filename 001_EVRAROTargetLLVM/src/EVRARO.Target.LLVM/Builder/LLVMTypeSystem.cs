/*
 * Keeps a name-keyed registry of LLVM-backed types, creates derived types, and builds constant
 * LLVM initializers for them. The constructor copies the elementary types into the registry before
 * it creates the interface-table-entry and array-bounds helper types. Pointer, string, array,
 * struct, interface and alias types are created on request, but only AddType puts a type into the
 * registry that GetType reads. Every initializer method returns an LLVMValueInitializer that wraps
 * a constant LLVMValueRef. String initializers are assembled as struct initializers that contain
 * an array initializer, and struct initializers recurse through base structs to fill the
 * descriptor members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.OOP;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder {
    internal partial class LLVMTypeSystem : ILLVMTypeSystem {
        public LLVMTypeSystem(LLVMModuleRef module) {
            Module = module;
            // Copies the elementary types into DeclaredTypes first, because the Bool to WChar
            // properties read them from there by name.
            foreach (var (name, type) in PredeclaredTypes) {
                DeclaredTypes.Add(name, type);
            }
            
            // These helper types receive this type system while it is still being built, so at
            // this point the registry holds only the elementary types.
            InterfaceTableEntryType = LLVMInterfaceTableEntry.Declare(this);
            ArrayBoundsType = LLVMArrayBounds.New(this, Module.Context.CreateNamedStruct("$ax.ArrayBounds"));
            ArrayWithBoundsStaticType = LLVMArrayWithBoundsStat.New(this, Module.Context.CreateNamedStruct("$ax.ArrayWithBound"));
            // This uses Dictionary.Add rather than AddType, so the LLVM type check is skipped, and
            // a name clash with an elementary type throws ArgumentException instead of
            // BuilderException.
            DeclaredTypes.Add(InterfaceTableEntryType.Name, InterfaceTableEntryType);
        }
        
        
        /// <summary>
        /// Several names share one LLVM width and differ only in the constructor flags. For
        /// example, Byte8, UInt8, Int8 and Char all map to i8: Int8 sets the first flag, Char sets
        /// the second, and Byte8 and UInt8 set neither. The property initializer runs once per
        /// instance, so each type system gets its own LLVMType objects.
        /// </summary>
        private (FullyQualifiedName, LLVMType)[] PredeclaredTypes { get; } = {
            ("Int1", new LLVMType("Int1", LLVMTypeRef.Int1, LLVMTypeRef.Int1.GetDefaultInitializerOfElementary(), false, false, true)),
            ("Byte8",new LLVMType("Byte8", LLVMTypeRef.Int8, LLVMTypeRef.Int8.GetDefaultInitializerOfElementary(), false, false, true)),
            ("Byte16",new LLVMType("Byte16", LLVMTypeRef.Int16, LLVMTypeRef.Int16.GetDefaultInitializerOfElementary(), false, false, true)),
            ("Byte32",new LLVMType("Byte32", LLVMTypeRef.Int32, LLVMTypeRef.Int32.GetDefaultInitializerOfElementary(), false, false, true)),
            ("Byte64", new LLVMType("Byte64", LLVMTypeRef.Int64, LLVMTypeRef.Int64.GetDefaultInitializerOfElementary(), false, false, true)),
            ("Int8",new LLVMType("Int8", LLVMTypeRef.Int8, LLVMTypeRef.Int8.GetDefaultInitializerOfElementary(), true, false, true)),
            ("Int16",new LLVMType("Int16", LLVMTypeRef.Int16, LLVMTypeRef.Int16.GetDefaultInitializerOfElementary(), true, false, true)),
            ("Int32",new LLVMType("Int32", LLVMTypeRef.Int32, LLVMTypeRef.Int32.GetDefaultInitializerOfElementary(), true, false, true)),
            ("Int64",new LLVMType("Int64", LLVMTypeRef.Int64, LLVMTypeRef.Int64.GetDefaultInitializerOfElementary(), true, false, true)),
            ("UInt8",new LLVMType("UInt8", LLVMTypeRef.Int8, LLVMTypeRef.Int8.GetDefaultInitializerOfElementary(), false, false, true)),
            ("UInt16",new LLVMType("UInt16", LLVMTypeRef.Int16, LLVMTypeRef.Int16.GetDefaultInitializerOfElementary(), false, false, true)),
            ("UInt32",new LLVMType("UInt32", LLVMTypeRef.Int32, LLVMTypeRef.Int32.GetDefaultInitializerOfElementary(), false, false, true)),
            ("UInt64", new LLVMType("UInt64", LLVMTypeRef.Int64, LLVMTypeRef.Int64.GetDefaultInitializerOfElementary(), false, false, true)),
            ("Float",new LLVMType("Float", LLVMTypeRef.Float, LLVMTypeRef.Float.GetDefaultInitializerOfElementary(), true, false, true)),
            ("Double",new LLVMType("Double", LLVMTypeRef.Double, LLVMTypeRef.Double.GetDefaultInitializerOfElementary(), true, false, true)),
            ("Char",new LLVMType("Char", LLVMTypeRef.Int8, LLVMTypeRef.Int8.GetDefaultInitializerOfElementary(), false, true, true)),
            ("WChar", new LLVMType("WChar", LLVMTypeRef.Int16, LLVMTypeRef.Int16.GetDefaultInitializerOfElementary(), false,
                true, true)),
        };
        
        private LLVMModuleRef Module { get; }

        public LLVMInterfaceTableEntry InterfaceTableEntryType { get; }

        public LLVMArrayBounds ArrayBoundsType { get; }

        public LLVMArrayWithBoundsStat ArrayWithBoundsStaticType { get; }
        
        /// <summary>
        /// The string keys used by the properties below depend on the same
        /// string-to-FullyQualifiedName conversion as PredeclaredTypes; a missing key makes the
        /// indexer throw KeyNotFoundException.
        /// </summary>
        private IDictionary<FullyQualifiedName, ILLVMType> DeclaredTypes { get; } = new Dictionary<FullyQualifiedName, ILLVMType>();
         
        /// <summary>
        /// Bool is stored under "Int1". The explicit interface members return the same registered
        /// instances as the public properties.
        /// </summary>
        IType ITypeSystem.Bool => Bool;
        public ILLVMType Bool => DeclaredTypes["Int1"];

        IType ITypeSystem.Byte8 => Byte8;
        public ILLVMType Byte8 => DeclaredTypes["Byte8"];

        IType ITypeSystem.Byte16 => Byte16;
        public ILLVMType Byte16 => DeclaredTypes["Byte16"];

        IType ITypeSystem.Byte32 => Byte32;
        public ILLVMType Byte32 => DeclaredTypes["Byte32"];

        IType ITypeSystem.Byte64 => Byte64;
        public ILLVMType Byte64 => DeclaredTypes["Byte64"];

        IType ITypeSystem.Int8 => Int8;
        public ILLVMType Int8 => DeclaredTypes["Int8"];

        IType ITypeSystem.Int16 => Int16;
        public ILLVMType Int16 => DeclaredTypes["Int16"];

        IType ITypeSystem.Int32 => Int32;
        public ILLVMType Int32 => DeclaredTypes["Int32"];

        IType ITypeSystem.Int64 => Int64;
        public ILLVMType Int64 => DeclaredTypes["Int64"];

        IType ITypeSystem.UInt8 => UInt8;
        public ILLVMType UInt8 => DeclaredTypes["UInt8"];

        IType ITypeSystem.UInt16 => UInt16;
        public ILLVMType UInt16 => DeclaredTypes["UInt16"];

        IType ITypeSystem.UInt32 => UInt32;
        public ILLVMType UInt32 => DeclaredTypes["UInt32"];

        IType ITypeSystem.UInt64 => UInt64;
        public ILLVMType UInt64 => DeclaredTypes["UInt64"];

        IType ITypeSystem.Float => Float;
        public ILLVMType Float => DeclaredTypes["Float"];

        IType ITypeSystem.Double => Double;
        public ILLVMType Double => DeclaredTypes["Double"];

        IType ITypeSystem.Char => Char;
        public ILLVMType Char => DeclaredTypes["Char"];

        IType ITypeSystem.WChar => WChar;
        public ILLVMType WChar => DeclaredTypes["WChar"];
        
        /// <summary>
        /// Creates a named pointer in address space 0. The pointee is converted with AsLLVMType,
        /// and the result is not registered.
        /// </summary>
        public IType CreatePointerType(in FullyQualifiedName name, IType pointeeType) {
            if (pointeeType == null)
                throw new ArgumentNullException(nameof(pointeeType));
            return new LLVMPointer(
                LLVMTypeRef.CreatePointer(pointeeType.Ref(), 0),
                pointeeType.AsLLVMType(),
                name
            );
        }

        public IType CreateStringType(FullyQualifiedName name, IType charType, uint capacity) {
            if (charType == null)
                throw new ArgumentNullException(nameof(charType));
            // Compares by reference, so only this instance's Char or WChar objects are accepted;
            // an alias of Char is rejected.
            if ((ReferenceEquals(charType, WChar) == false) && (ReferenceEquals(charType, Char) == false))
                throw new BuilderException($"Type {charType.Name} is not supported.");
            return new LLVMString(this, name, (ILLVMType)charType, capacity);
        }

        /// <summary>
        /// Unnamed pointer overload; CreateBytePtr uses it to get the i8 pointer needed for class
        /// descriptor members.
        /// </summary>
        public ILLVMType CreatePointerType(ILLVMType type) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            return new LLVMPointer(LLVMTypeRef.CreatePointer(type.Ref(), 0), type);
        }

        public IStructuredTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name) =>
            new LLVMStructBuilder(name, Module, this);

        public IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType) {
            if (elementType == null)
                throw new ArgumentNullException(nameof(elementType));
            return new LLVMArrayBuilder(name, elementType.AsLLVMType(), this);
        }

        public IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name) =>
            new LLVMInterfaceTypeBuilder(name, this, Module.Context);

        /// <summary>
        /// A dimension count of zero or less is rejected before the bounds-carrying array type is
        /// built on ArrayWithBoundsStaticType.
        /// </summary>
        public IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, IType elementType) {
            if (elementType == null)
                throw new ArgumentNullException(nameof(elementType));
            if (dimensions <= 0)
                throw new ArgumentOutOfRangeException(nameof(dimensions));
            return LLVMArrayWithBounds.New(name, elementType.AsLLVMType(), ArrayWithBoundsStaticType);
        }

        /// <summary>
        /// Rejects foreign IType implementations before it casts and delegates to the public
        /// AddType.
        /// </summary>
        void ITypeSystem.AddType(IType type) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            CheckIsLLVMType(type);
            AddType((ILLVMType) type);
        }

        IType ITypeSystem.GetType(in FullyQualifiedName name) => GetType(name);

        public IInitializer CreateScalarInitializer(IType type, IReadOnlyList<byte> bytes) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            // Builds an immediate constant of the given type from raw bytes; the list is copied
            // into an array first.
            return new LLVMValueInitializer(RegisterValue.NewImmediate(type.AsLLVMType(), bytes.ToArray()).Ref);
        }

        public IInitializer CreateArrayInitializer(IType type, IEnumerable<IInitializer> elementInitializers) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (elementInitializers == null)
                throw new ArgumentNullException(nameof(elementInitializers));

            if (type is not LLVMArray array)
                throw new BuilderException("No array type");

            // One enumerator is shared by every level of the recursion, so a flat list of
            // initializers fills the array in row-major order. The using statement disposes it
            // after the constant is built.
            using (var enumerator = elementInitializers.GetEnumerator())
            {
                return new LLVMValueInitializer(CreateArrayInitializers(enumerator, array.FirstDimension, array).value);
            }
        }
        

        public IInitializer CreateStructuredTypeInitializer(IType type,
            IReadOnlyList<(FullyQualifiedName name, IInitializer initializer)> memberInitializers) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (memberInitializers == null)
                throw new ArgumentNullException(nameof(memberInitializers));
            if (type is not LLVMStruct leafStruct)
                throw new BuilderException("No struct type");

            // The requested struct is both the starting struct and the leaf, so descriptor lookups
            // during base-struct recursion always refer to the most derived type.
            return new LLVMValueInitializer(CreateStructInitializers(leafStruct, leafStruct, memberInitializers));
        }
        public IInitializer CreateReferenceInitializer(IType type, IValue globalValue) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            if (globalValue == null)
                throw new ArgumentNullException(nameof(globalValue));

            // A pointer to a bounds-carrying array needs the global to be an array. The constant
            // is then built by FromArray from the global and the array type.
            if (type is LLVMPointer {PointeeType: LLVMArrayWithBounds ptrType})
            {
                // The cast to LLVMValue throws InvalidCastException if globalValue is some other
                // IValue implementation.
                if (((LLVMValue) globalValue).Type is not LLVMArray arrayType)
                    throw new BuilderException("Initializer value is no array");
                return new LLVMValueInitializer(ptrType.FromArray(Module, this, globalValue.Ref(), 
                    arrayType, ptrType));
            }
            
            // Any other type uses the global's reference unchanged as the initializer.
            return new LLVMValueInitializer(globalValue.Ref());
        }

        public IInitializer CreateStringInitializer(IType stringType, [NotNull] byte[] initialValue) {
            if (stringType == null)
                throw new ArgumentNullException(nameof(stringType));
            if (initialValue == null)
                throw new ArgumentNullException(nameof(initialValue));

            if (!(stringType is LLVMString llvmStringType))
                throw new BuilderException($"{stringType.Name} is no string type.");
            var membInit = new List<(FullyQualifiedName, IInitializer)>();

            // The character element type is also used to build the capacity and current-length
            // constants below.
            var elementType = llvmStringType.ElementType.Ref();
            membInit.Add((llvmStringType.MaxCapacity.FullyQualifiedName,
                new LLVMValueInitializer(LLVMValueRef.CreateConstInt(elementType, llvmStringType.Capacity)))
            );
            var dataArrayType = llvmStringType.DataArray.Type;
            if (llvmStringType.IsChar) {
                // The length is clamped to the capacity: capacity 10 with 15 input bytes gives n =
                // 10, and the remaining 5 bytes are dropped.
                var n = Math.Min(llvmStringType.Capacity, (uint) initialValue.Length);
                membInit.Add((llvmStringType.CurrentLength.FullyQualifiedName,
                    new LLVMValueInitializer(LLVMValueRef.CreateConstInt(elementType, n)))
                );

                IEnumerable<LLVMValueInitializer> arrayInit = initialValue.Take((int) n).Select(v
                    => new LLVMValueInitializer(LLVMValueRef.CreateConstInt(elementType, v)));
                // Appends a zero terminator after the n characters. Data array slots beyond it are
                // filled with the element default by CreateArrayInitializers.
                arrayInit = arrayInit.Append(new LLVMValueInitializer(LLVMValueRef.CreateConstInt(elementType,0)));

                membInit.Add((llvmStringType.DataArray.FullyQualifiedName, CreateArrayInitializer(dataArrayType, arrayInit)));
            }
            else {
                // Wide strings consume the input in byte pairs, so an odd byte count cannot form
                // whole characters.
                if (initialValue.Length % 2 != 0)
                    throw new BuilderException("Invalid initial value for WSTRING.");
                // For example, 6 bytes with capacity 10 gives n = 3 characters.
                var n = Math.Min(llvmStringType.Capacity, (uint) initialValue.Length / 2);
                membInit.Add((llvmStringType.CurrentLength.FullyQualifiedName,
                    new LLVMValueInitializer(LLVMValueRef.CreateConstInt(elementType, n)))
                );

                // The array is sized from the full input length plus one terminator. Only indices
                // 0 to n are assigned below.
                var arrayInit = new LLVMValueInitializer[initialValue.Length / 2 + 1];
                // Each pair is read with BitConverter.ToUInt16, which uses the host byte order;
                // bytes 0x41 0x00 give 0x0041 on a little-endian host.
                for (var i = 0; i < 2 * n; i += 2) {
                    arrayInit[i / 2] =
                        new LLVMValueInitializer(
                            LLVMValueRef.CreateConstInt(elementType, BitConverter.ToUInt16(initialValue, i))
                        );
                }

                // The zero terminator goes right after the last copied character, at index n.
                arrayInit[n] = new LLVMValueInitializer(LLVMValueRef.CreateConstInt(elementType, 0));

                membInit.Add(
                    (llvmStringType.DataArray.FullyQualifiedName, CreateArrayInitializer(dataArrayType, arrayInit))
                );
            }

            // Members are matched by fully qualified name against the struct view of the string,
            // so the order of membInit does not matter.
            return CreateStructuredTypeInitializer(llvmStringType.StringAsStruct, membInit);
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public ILLVMType GetType(in FullyQualifiedName name) => DeclaredTypes.TryGetValue(name, out var value) ? value : null;

        public void AddType(ILLVMType type) {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            // Duplicate names are rejected before the type check, so re-adding a registered type
            // always fails.
            if (DeclaredTypes.ContainsKey(type.Name))
                throw new BuilderException($"Type with name {type.Name} already exists");
            CheckIsLLVMType(type);
            DeclaredTypes[type.Name] = type;
        }

        public ILLVMType CreateAliasType(in FullyQualifiedName name, ILLVMType baseType) {
            if (baseType == null)
                throw new ArgumentNullException(nameof(baseType));

            // The alias is only created here; it is not registered unless it is passed to AddType.
            return new LLVMAliasType(name, baseType);
        }

        /// <summary>
        /// Selects registered structs whose ClassDescriptorInstance is not the default value.
        /// Structs that were created but never added are not included.
        /// </summary>
        public IEnumerable<LLVMStruct> GetStructsWithClassDescriptor() => DeclaredTypes.Values.OfType<LLVMStruct>().Where(
            s => s.ClassDescriptorInstance != default);

        public ILLVMType CreateBytePtr() => CreatePointerType(Byte8);

        IType ITypeSystem.CreateAliasType(FullyQualifiedName name, IType baseType) =>
            CreateAliasType(name, baseType.AsLLVMType());

        /// <summary>
        /// Checks whether the given type is an ILLVMType. Throws BuilderException, if this is not the case
        /// </summary>
        /// <param name="type">The type to check</param>
        /// <exception cref="BuilderException">Thrown, when the given type is no ILLVMType</exception>
        private static void CheckIsLLVMType(IType type) {
            if (type is not ILLVMType)
                throw new BuilderException("Invalid runtime type " + type.GetType().Name + " for LLVM type.");
        }

        /// <inheritdoc />
        ILLVMType ILLVMTypeSystem.GetType(in FullyQualifiedName name) => GetType(name);

        /// <inheritdoc />
        ILLVMType ILLVMTypeSystem.CreateAliasType(in FullyQualifiedName name, ILLVMType baseType) =>
            CreateAliasType(name, baseType);
        
        IType ITypeSystem.CreatePointerType(in FullyQualifiedName name, IType pointeeType) =>
            CreatePointerType(name, pointeeType);
        
        IStructuredTypeBuilder ITypeSystem.CreateStructuredTypeBuilder(in FullyQualifiedName name) =>
            CreateStructuredTypeBuilder(name);
        
        IArrayTypeBuilder ITypeSystem.CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType) =>
            CreateArrayTypeBuilder(name, elementType);
        
        IInterfaceTypeBuilder ITypeSystem.CreateInterfaceTypeBuilder(in FullyQualifiedName name) =>
            CreateInterfaceTypeBuilder(name);

        (LLVMTypeRef type, LLVMValueRef value) CreateArrayInitializers(IEnumerator<IInitializer> initializers, LLVMArrayDimension dimension, LLVMArray array)
        {
            // For each slot in this dimension, it either recurses into the next dimension or takes
            // the next flat initializer. For example, a 2x3 array with 4 initializers gives rows
            // [a,b,c] and [d,default,default] with type [2 x [3 x T]]. Initializers beyond the
            // total element count are never consumed.
            var values = new LLVMValueRef[dimension.Count];
            LLVMTypeRef elementType = array.ElementType.Ref;
            for (int i = 0; i < dimension.Count; i++)
            {
                if (dimension.NextDimension != null)
                {
                    var (innerType, value) = CreateArrayInitializers(initializers, dimension.NextDimension, array);
                    // After recursion, the element type becomes the inner array type, so the
                    // constant array below is typed as an array of arrays.
                    elementType = innerType;
                    values[i] = value;
                }
                else
                {
                    if (initializers.MoveNext())
                        values[i] = ((LLVMValueInitializer) initializers.Current).InitialValue;
                    else
                    {
                        // When the initializers run out, the element type's default initializer
                        // fills the slot.
                        values[i] = array.ElementType.DefaultInitializer.InitialValue;
                    }
                }
            }

            var arrayValue = LLVMValueRef.CreateConstArray(elementType, values);
            // Returns the array type of this level so that the caller one dimension up can use it
            // as its element type.
            elementType = LLVMTypeRef.CreateArray(elementType, dimension.Count);
            return (elementType, arrayValue);
        }

        private LLVMValueRef CreateStructInitializers(LLVMStruct @struct, LLVMStruct leafStruct,
            IReadOnlyList<(FullyQualifiedName name, IInitializer initializer)> memberInitializers)
        {
            // Slots are written by member.Idx, so each member lands at its declared position
            // whatever order Members enumerates.
            var initializers = new LLVMValueRef[@struct.Members.Count];
            foreach (var member in @struct.Members)
            {
                switch (member.Name)
                {
                    case "$base":
                        // Builds the embedded base struct with the same member initializer list
                        // and the same leaf, so members inherited from a base can also be set by
                        // the caller.
                        var baseInit = CreateStructInitializers(@struct.BaseType, leafStruct, memberInitializers);
                        initializers[member.Idx] = baseInit;
                        continue;
                    case "$cd":
                        // Only non-interface-descriptor structs get the leaf's class descriptor
                        // here, cast to an i8 pointer. Interface descriptors break out and handle
                        // $cd like an ordinary member.
                        if (@struct is not LLVMInterfaceDescriptor)
                        {
                            var bytePtr = CreateBytePtr();
                            var classDescriptor = LLVMValueRef.CreateConstBitCast(leafStruct.ClassDescriptorInstance, bytePtr.Ref);
                            initializers[member.Idx] = classDescriptor;
                            continue;
                        }
                        break;
                }

                if (member.Name.StartsWith("$iDesc"))
                {
                    // Interface descriptor slots are resolved against the leaf class, with the
                    // current struct as context, so each level of the hierarchy gets the matching
                    // instance.
                    var interfaceDescriptor = member.AsInterfaceDescriptor();
                    InterfaceDescriptorInstance interfaceDescriptorInstance = null;
                    if (interfaceDescriptor != null)
                    {
                        interfaceDescriptorInstance = leafStruct.GetInterfaceDescriptorInstance(interfaceDescriptor, @struct);
                    }
                
                    // A missing descriptor instance is an error rather than a null slot. The
                    // message uses the member name when the member has no interface descriptor.
                    if (interfaceDescriptorInstance == null)
                    {
                        throw new BuilderException(
                            $"Class {leafStruct.Name} has no interface descriptor instance for {interfaceDescriptor?.Name ?? member.Name}.");
                    }

                    var interfaceDescriptorInitializer = LLVMValueRef.CreateConstBitCast(interfaceDescriptorInstance.Instance,
                        member.Type.Ref());
                    initializers[member.Idx] = interfaceDescriptorInitializer;
                }
                else
                {
                    // An explicit initializer matched by fully qualified name takes precedence;
                    // otherwise the member's own initializer is used. Both are cast to
                    // LLVMValueInitializer.
                    var memberInitializer =
                        memberInitializers.FirstOrDefault(mi => mi.name == member.FullyQualifiedName).initializer ??
                        member.Initializer;
                    initializers[member.Idx] = ((LLVMValueInitializer) memberInitializer).InitialValue;
                }
            }

            // The constant is typed as the named struct of the current level, which the $base case
            // above relies on when it nests base constants.
            return LLVMValueRef.CreateConstNamedStruct(@struct.Ref, initializers.ToArray());
        }
    }
}
