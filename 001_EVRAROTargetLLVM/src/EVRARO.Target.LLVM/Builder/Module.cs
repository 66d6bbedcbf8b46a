/*
 * Builds and emits one LLVM module. The constructor fixes the target triple and data layout, sets
 * up debug info if asked, and, unless a library is being built, creates three 64 KiB zero-filled
 * byte arrays for the Input, Output and Memory areas. Callers then add functions, extern
 * prototypes and global variables, which are recorded by name so their initializers can be set or
 * looked up later. Finish must be the last call. It fills class and interface descriptors,
 * generating cast thunks, then links runtime modules, libraries and extra IR files, finalises
 * debug info, optionally optimises, writes the outputs and verifies the module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Builder.DebugInfo;
using EVRARO.Target.LLVM.Builder.OOP;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using SemanticVersioning;
using Attribute = EVRARO.Target.Builder.Itf.Attribute;
using Version = SemanticVersioning.Version;

namespace EVRARO.Target.LLVM.Builder
{
    using LLVM = LLVMSharp.Interop.LLVM;

    /// <summary>
    /// Owns the native module handle through Ref. The type system, the intrinsics and every
    /// function created here are bound to that handle, so Dispose must come after all use, Finish
    /// included.
    /// </summary>
    internal sealed class Module : IModule, IFinishable, IDisposable
    {
        [NotNull]
        public FullyQualifiedName Name { get; }
        [NotNull]
        public ITypeSystem TypeSystem => LLVMTypeSystem;

        [NotNull]
        public LLVMModuleRef Ref { get; }

        public IDebugInfoBuilder GetDebugInfoBuilder() => DebugInfoBuilder;

        [NotNull]
        public BuilderParams BuilderParams { get; }

        /// <summary>
        /// Used both as the element count of the shared constant initializer array and as the
        /// length of each area's array type, so the two always agree.
        /// </summary>
        private const uint GlobalMemorySizeBytes = 65536; // 64Kb

        /// <summary>
        /// Each data layout constant is paired in the constructor with its matching target triple.
        /// </summary>
        [NotNull] 
        public const string DataLayoutWindows = "e-m:w-p270:32:32-p271:32:32-p272:64:64-i64:64-f80:128-n8:16:32:64-S128";
        [NotNull] 
        public const string DataLayoutLinux = "e-m:e-p270:32:32-p271:32:32-p272:64:64-i64:64-f80:128-n8:16:32:64-S128";
        [NotNull]
        public const string DataLayoutWasm = "e-m:e-p:32:32-i64:64-n32:64-S128";

        [NotNull]
        private Intrinsics Intrinsics { get; }
        [NotNull] 
        private IStreamFactory StreamFactory { get; }
        [NotNull]
        private ILLVMTypeSystem LLVMTypeSystem { get; }
        /// <summary>
        /// Keyed by fully qualified name. Every registration path assigns through the indexer, so a
        /// second variable with the same name replaces the first entry. Lookups by an unknown name
        /// throw KeyNotFoundException.
        /// </summary>
        [NotNull, ItemNotNull] 
        private IDictionary<FullyQualifiedName, LLVMValue> GlobalVariables { get; } = new Dictionary<FullyQualifiedName, LLVMValue>();

        /// <summary>
        /// Stays null when debug information is off. Finish checks it before finalising the debug
        /// builder.
        /// </summary>
        [CanBeNull]
        private DebugContext DebugContext { get; }
        [NotNull]
        private IDebugInfoBuilder DebugInfoBuilder { get; }
        /// <summary>
        /// Describes the host process, not the output target. It is read only to resolve
        /// NativeTarget.Independent in the constructor.
        /// </summary>
        private bool IsWindows { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Input, Output and Memory are assigned only when CompileToLib is false. Otherwise they
        /// stay at their default values.
        /// </summary>
        private AllocaValue Input { get; }
        private AllocaValue Output { get; }
        private AllocaValue Memory { get; }

        private bool IsFinished { get; set; }

        public Module(FullyQualifiedName name, [NotNull] IStreamFactory streamFactory, [NotNull] BuilderParams builderParams)
        {
            Name = name;
            StreamFactory = streamFactory;
            BuilderParams = builderParams;
            // The native module is created before the type system and the intrinsics, because both
            // take this module or its handle in their constructors.
            Ref = LLVMModuleRef.CreateWithName(name.ToString());
            LLVMTypeSystem = new LLVMTypeSystem(Ref);
            Intrinsics = new Intrinsics(this);
            
            // LLVMModuleRef is a struct, and Ref is a get-only property. Assigning Target or
            // DataLayout through Ref directly is a compile error, so a local copy is used; its
            // setters still write to the same native module.
            LLVMModuleRef moduleRef = Ref; 
            // No default case exists, so a target value not listed below leaves the module's
            // triple and data layout unset.
            switch (builderParams.NativeTarget)
            {
                case NativeTarget.Independent:
                    // Independent falls through to the host platform's triple. For example, on a
                    // Linux host it becomes x86_64-pc-linux-gnu with the Linux layout.
                    if (!IsWindows) goto case NativeTarget.x86_64_pc_linux_gnu; 
                    else goto case NativeTarget.x86_64_pc_windows_msvc;
                case NativeTarget.x86_64_pc_windows_msvc:
                    moduleRef.Target = "x86_64-pc-windows-msvc";
                    moduleRef.DataLayout = DataLayoutWindows;
                    break;
                case NativeTarget.x86_64_pc_linux_gnu:
                    moduleRef.Target = "x86_64-pc-linux-gnu"; 
                    moduleRef.DataLayout = DataLayoutLinux; 
                    break;
                case NativeTarget.wasm32_wasi:
                    moduleRef.Target = "wasm32-unknown-wasi";
                    moduleRef.DataLayout = DataLayoutWasm;
                    break;
            }

            if (builderParams.GenerateDebugInformation)
            {
                // Debug context creation needs the type system and the native target, so it comes
                // after both are set.
                DebugContext = DebugContext.Create(Ref, LLVMTypeSystem, BuilderParams.NativeTarget); 
                DebugInfoBuilder = new DebugInfoBuilder(DebugContext, this);
            }
            else
            {
                DebugInfoBuilder = NullDebugInfoBuilder.Instance;
            }

            if (!builderParams.CompileToLib)
            {
                // Builds 65536 copies of the default Int8 initializer. The one constant array is
                // reused as the initial value of all three areas.
                LLVMValueRef[] defaultInitValues =
                    Enumerable.Repeat(TypeExtensions.GetDefaultInitializerOfElementary(LLVMTypeRef.Int8).InitialValue,
                        (int)GlobalMemorySizeBytes).ToArray();
                LLVMValueRef constArray = LLVMValueRef.CreateConstArray(LLVMTypeRef.Int8, defaultInitValues);

                // Names each area global after the enum member's ToString, for example "Input". It
                // passes true for useDifferentEndian, unlike ordinary globals, which pass false.
                AllocaValue createGlobalArea(GlobalMemoryArea area, LLVMValueRef defaultsValueRef)
                {
                    return CreateGlobalVariableInternal(
                        (FullyQualifiedName)area.ToString(),
                        new LLVMType($"{TypeSystem.Int8.Name}[{GlobalMemorySizeBytes}]",
                            LLVMTypeRef.CreateArray(LLVMTypeRef.Int8, GlobalMemorySizeBytes),
                            new LLVMValueInitializer(defaultsValueRef), false, false, false), true);
                }

                Input = createGlobalArea(GlobalMemoryArea.Input, constArray);
                Output = createGlobalArea(GlobalMemoryArea.Output, constArray);
                Memory = createGlobalArea(GlobalMemoryArea.Memory, constArray);
            }
        }

        public ICompileTimeBuilder GetCompileTimeBuilder() => CompileTimeBuilder.Instance;

        /// <summary>
        /// Scheduling is accepted but not used. Entry functions are ordinary functions created
        /// through AddFunction with mangling.
        /// </summary>
        public IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null,
            AttributeContainer attributes = new AttributeContainer()) => AddFunction(name, returnParameter, parameters, attributes);

        /// <summary>
        /// The task configuration is ignored here as well; this simply forwards to AddFunction.
        /// </summary>
        public IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name, TaskConfiguration taskConfiguration, Parameter returnParameter = null,
            IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer()) => AddFunction(name, returnParameter, parameters, attributes);

        public IFunction AddFunction(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
        {
            return AddFunctionMangleControl(fullyQualifiedName, returnParameter, parameters, attributes, doMangle: true);
        }

        /// <summary>
        /// An llvm:externC attribute takes precedence over doMangle: its value becomes the literal
        /// external symbol name and no mangling is applied. Without the attribute, a full Function
        /// with a body is created, named either by the mangled name (which takes the parameters
        /// into account) or by the plain name. Attributes are applied in both cases.
        /// </summary>
        private IFunction AddFunctionMangleControl(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, 
            IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = default,
            bool doMangle = true)
        { 
            AbstractFunction function;
            Attribute stdAttribute = default;
            if (attributes.TryGet("llvm:externC", ref stdAttribute))
            {
                // An attribute that is present but empty cannot name a symbol, so it is rejected
                // before any prototype is created.
                if (string.IsNullOrEmpty(stdAttribute.Value))
                {
                    throw new BuilderException("Missing value in llvm:externC attribute.");
                }

                function = AddExternFunctionNonMangling(stdAttribute.Value, returnParameter, parameters);
            }
            else
            {
                string mangledName = doMangle
                    ? fullyQualifiedName.MangleFunction(parameters)
                    : fullyQualifiedName.ToString();
                function = new Function(fullyQualifiedName, mangledName,
                    returnParameter, parameters ?? Array.Empty<Parameter>(),
                    LLVMTypeSystem, Intrinsics, this, DebugContext);
            }
            function.SetAttributes(attributes);
            return (IFunction)function;
        }

        /// <summary>
        /// Declares a function defined elsewhere. With llvm:externC, the given string is used
        /// verbatim. Otherwise the mangled name is used, the same way AddFunction builds it, so
        /// calls resolve to a body defined by mangled name in another linked module.
        /// </summary>
        public IFunction AddExternFunction(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, 
            AttributeContainer attributes = new AttributeContainer())
        {
            AbstractFunction function;
            Attribute stdAttribute = default;
            if (attributes.TryGet("llvm:externC", ref stdAttribute))
            {
                if (string.IsNullOrEmpty(stdAttribute.Value))
                {
                    throw new BuilderException("Missing value in llvm:externC attribute.");
                }

                function = AddExternFunctionNonMangling(stdAttribute.Value, returnParameter, parameters);
            }
            else
            {
                var prototype = new FunctionPrototype(fullyQualifiedName, returnParameter,
                    parameters ?? Array.Empty<Parameter>(), LLVMTypeSystem, Ref,
                    fullyQualifiedName.MangleFunction(parameters));
                LLVMValueRef prototypeRef = prototype.Ref;
                // External linkage leaves the symbol unresolved here, to be bound when other
                // modules are linked in.
                prototypeRef.Linkage = LLVMLinkage.LLVMExternalLinkage;
                function = prototype;
            }
            function.SetAttributes(attributes);
            return (IFunction)function;
        }

        [NotNull]
        public FunctionPrototype AddExternFunctionNonMangling([NotNull] string name, Parameter returnParameter = null,
            IReadOnlyList<Parameter> parameters = null)
        {
            // The raw string is wrapped as a qualified name. No mangled name is passed, so the
            // symbol uses the name exactly as given.
            var functionPrototype = new FunctionPrototype(new FullyQualifiedName(name), returnParameter,
                parameters ?? Array.Empty<Parameter>(), LLVMTypeSystem, Ref);
            LLVMValueRef prototypeRef = functionPrototype.Ref;
            prototypeRef.Linkage = LLVMLinkage.LLVMExternalLinkage;
            return functionPrototype;
        }

        /// <summary>
        /// Convenience overload: the params array is passed on as the read-only list.
        /// </summary>
        [NotNull]
        public FunctionPrototype AddExternFunctionNonMangling([NotNull] string name, Parameter returnParameter, params Parameter[] parameters)
            => AddExternFunctionNonMangling(name, returnParameter, (IReadOnlyList<Parameter>)parameters);

        /// <summary>
        /// Both branches of AddExternFunction create a FunctionPrototype, so this downcast matches
        /// what that method builds.
        /// </summary>
        public IFunction AddPrototypeFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null,
            AttributeContainer attributes = new AttributeContainer())
            => (FunctionPrototype)AddExternFunction(name, returnParameter, parameters, attributes);

        /// <summary>
        /// Variables tagged "io" get no storage of their own. Only a constant, NUL-terminated ASCII
        /// copy of their name is emitted, wrapped in an IoValue together with the variable type.
        /// The initializer argument is not used on that path.
        /// </summary>
        public IValue CreateGlobalVariable(FullyQualifiedName name, IType type, IInitializer initializer = null,
            AttributeContainer attributes = default)
        {
            if (type is null) throw new ArgumentNullException(nameof(type));

            Attribute ioAttribute = default;
            if (attributes.TryGet("io", ref ioAttribute))
            {
                // Appends a zero terminator. For example, the name "a.b" becomes the four bytes
                // 'a', '.', 'b', 0, giving a Char array of length 4.
                byte[]? bytesOfString = Encoding.ASCII.GetBytes(name.ToString()).Append((byte)0x00).ToArray();
                LLVMTypeRef charT = TypeSystem.Char.Ref();
                LLVMValueRef nameStrArray = LLVMValueRef.CreateConstArray(charT, 
                    bytesOfString.Select(c => LLVMValueRef.CreateConstInt(charT, c)).ToArray());

                // The name string global is prefixed "$io_", so it cannot collide with the
                // variable's own fully qualified name.
                LLVMValueRef nameStrVar = Ref.AddGlobal(
                    LLVMTypeRef.CreateArray(charT, (uint)bytesOfString.Length),
                    $"$io_{name}");
                nameStrVar.Initializer = nameStrArray;
                nameStrVar.IsGlobalConstant = true;
                nameStrVar.Linkage = LLVMLinkage.LLVMInternalLinkage;
                // Bit-casts the array global to a byte pointer, so the IoValue holds a plain
                // string pointer rather than an array address.
                LLVMValue nameStr =
                    new RegisterValue(LLVMValueRef.CreateConstBitCast(nameStrVar, LLVMTypeSystem.CreateBytePtr().Ref()), false);

                var ioValue = new IoValue(type.AsLLVMType(), nameStr);
                GlobalVariables[name] = ioValue;
                return ioValue;
            }

            // Ordinary globals go through the shared helper. A non-null initializer must be an
            // LLVMValueInitializer; a null one leaves the choice to the type's default.
            return CreateGlobalVariableInternal(name, type, false, initializer: (LLVMValueInitializer?) initializer);
        }

        /// <summary>
        /// Places a variable inside one of the three memory areas. No storage is allocated; a
        /// pointer-typed global is emitted whose initial value is the address at the given byte
        /// offset in the chosen area. The returned value dereferences that pointer implicitly.
        /// Calling this with a library build relies on the area fields, which are only set for
        /// non-library builds.
        /// </summary>
        public IValue CreateGlobalVariable(FullyQualifiedName name, IType type, GlobalMemoryArea globalMemory, Offset offset)
        {
            if (type is null) throw new ArgumentNullException(nameof(type));

            LLVMValueRef globalMemoryPointer;
            switch (globalMemory)
            {
                case GlobalMemoryArea.Input:
                    globalMemoryPointer = Input.Ref;
                    break;
                case GlobalMemoryArea.Output:
                    globalMemoryPointer = Output.Ref;
                    break;
                case GlobalMemoryArea.Memory:
                    globalMemoryPointer = Memory.Ref;
                    break;
                default:
                    throw new BuilderException($"Unknown global memory {globalMemory}");
            }

            LLVMTypeRef llvmType = type.Ref();
            // One-bit integers are addressed as whole bytes. The bit position inside that byte is
            // then kept by the AllocaValue instead.
            if (llvmType.IntWidth == 1)
            {
                llvmType = LLVMTypeRef.Int8;
            }

            (ulong byteOffset, ulong bitOffset) = offset;
            // A single i32 index on an i8 pointer counts in bytes. For example, offset (10, 3)
            // addresses area byte 10, and bit 3 is used only if the type is a one-bit integer.
            LLVMValueRef[] indices = {LLVMValueRef.CreateConstInt(LLVMTypeRef.Int32, byteOffset)};
            LLVMValueRef castGep = LLVMValueRef.CreateConstGEP(
                LLVMValueRef.CreateConstPointerCast(globalMemoryPointer, LLVMTypeRef.CreatePointer(LLVMTypeRef.Int8, 0)),
                indices);
            LLVMTypeRef pointerType = LLVMTypeRef.CreatePointer(llvmType, 0);
            LLVMValueRef typedPointer = LLVMValueRef.CreateConstPointerCast(castGep, pointerType);

            // The global holds only a pointer and is initialised to the constant address computed
            // above, so its value is fixed at link time.
            LLVMValueRef globalVar = Ref.AddGlobal(pointerType, name.ToString());
            globalVar.Initializer = typedPointer;
            AllocaValue globalAlloca;
            // Only one-bit types receive the bit offset. For wider types, the bit part of the
            // offset is dropped.
            if (type.Ref().IntWidth == 1)
            {
                globalAlloca = new AllocaValue(globalVar, type.AsLLVMType(), true, (int)bitOffset, doImplicitDeref: true);
            }
            else
            {
                globalAlloca = new AllocaValue(globalVar, type.AsLLVMType(), true, doImplicitDeref: true);
            }
            GlobalVariables[name] = globalAlloca;
            return globalAlloca;
        }

        /// <summary>
        /// Retentive variables are created exactly like ordinary globals with the same initializer
        /// rules; there is no separate storage class here.
        /// </summary>
        public IValue CreateRetentiveVariable(FullyQualifiedName fullyQualifiedName, IType type, IInitializer initializer = null)
        {
            return CreateGlobalVariable(fullyQualifiedName, type, initializer);
        }

        public void SetVariableInitializer(FullyQualifiedName name, [NotNull] IInitializer initializer)
        {
            if (initializer is null) throw new ArgumentNullException(paramName: nameof(initializer));

            // The name must already have been registered by one of the create methods, or the
            // indexer throws. The initializer must be an LLVMValueInitializer.
            GlobalVariables[name].SetInitializer((LLVMValueInitializer) initializer);
        }

        public LLVMValue GetGlobalValue(FullyQualifiedName name)
        {
            // Throws KeyNotFoundException for names that were never created in this module.
            return GlobalVariables[name];
        }
        
        /// <summary>
        /// Copies the IR bytes into unmanaged memory and creates an LLVM memory buffer from a copy
        /// of that range, which is why the unmanaged block can be freed in the finally block as
        /// soon as the call returns. The supplied parse function decides whether bitcode or textual
        /// IR is expected. On failure, its error text is raised as a BuilderException.
        /// </summary>
        private static unsafe LLVMModuleRef Parse(string moduleName, byte[] irBytes, [NotNull] ParseFunc parseFunc)
        {
            IntPtr mallocPointer = IntPtr.Zero;
            try
            {
                mallocPointer = Marshal.AllocHGlobal(irBytes.Length);
                Marshal.Copy(irBytes, 0, mallocPointer, irBytes.Length);
                var dataLength = new UIntPtr((uint)irBytes.Length);

                using (var managedModuleName = new MarshaledString(moduleName))
                {
                    LLVMMemoryBufferRef inMemoryIr = LLVM.CreateMemoryBufferWithMemoryRangeCopy((sbyte*)mallocPointer.ToPointer(),
                        dataLength, (sbyte*)managedModuleName);
                    if (!parseFunc(inMemoryIr, out LLVMModuleRef module, out string error))
                    {
                        throw new BuilderException($"IR parsing failed with: {error}");
                    }
                    return module;
                }
            }
            finally
            {
                if (mallocPointer != IntPtr.Zero)
                    Marshal.FreeHGlobal(mallocPointer);
            }
        }

        /// <summary>
        /// Reads the whole stream into memory, then parses it in this module's own LLVM context so
        /// that the parsed module can be linked into Ref. A failed parse or link throws a
        /// BuilderException naming the module.
        /// </summary>
        private void LinkModule([NotNull] string moduleName, [NotNull] Stream stream, StreamType streamType)
        {
            byte[] irBytes;
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                irBytes = memoryStream.ToArray();
            }

            LLVMContextRef context = Ref.Context;
            LLVMModuleRef module = Parse(moduleName, irBytes,
                streamType == StreamType.Bitcode ? (ParseFunc) context.TryParseBitcode : context.TryParseIR);
            if (!Ref.Link(module))
            {
                throw new BuilderException($"Linking module '{moduleName}' failed.");
            }
        }

        /// <summary>
        /// The steps run in a fixed order for these reasons. Descriptor thunks are generated first,
        /// so they are part of the module that gets optimised and written. Runtime modules and
        /// libraries are linked only for non-library builds, while explicit IR files are always
        /// linked. Debug info is finalised before optimising and writing. IsFinished is set only
        /// after verification succeeds, so a repeated call after a successful Finish throws.
        /// </summary>
        public unsafe void Finish()
        {
            if (IsFinished)
            {
                throw new InvalidOperationException($"Module '{Name}' is already finished.");
            }

            InitializeClassAndInterfaceDescriptors();

            if (!BuilderParams.CompileToLib)
            {
                LinkSystemModule();
                LinkDynCastModule();
                LinkStringModule();
                LinkMathModule();

                LinkDependentLibraries(BuilderParams.Libraries);
            }
            LinkDependentIrFiles(BuilderParams.StaticLinkIr);
            
            if (DebugContext != null)
            {
                LLVM.DIBuilderFinalize(DebugContext.DIBuilder);
            }
            
            if (BuilderParams.Optimizations == Optimizations.Full)
            {
              Optimize();
            }
            
            // With Independent, the output is written as just the module name. Any explicit target
            // instead prefixes the runtime folder, for example "x86_64_pc_linux_gnu/Name.ll".
            string path = $"{Name}";
            if (BuilderParams.NativeTarget != NativeTarget.Independent)
            {
                path = GetRuntimeFolder() + "/" + path;
            }

            if (BuilderParams.OutputFormat.HasFlag(OutputFormat.Text))
            {
                // The text output is the same textual IR that ToString returns.
                using var stream = new StreamWriter(StreamFactory.Create(path + ".ll"));
                stream.Write(Ref.ToString());
            }

            if (BuilderParams.OutputFormat.HasFlag(OutputFormat.Binary))
            {
                using Stream stream = StreamFactory.Create(path + ".bc");
                WriteToStream(stream);
            }

            using Stream metaStream = StreamFactory.Create(LLVMTargetMeta.ResourceName);
            
            // Records the current ABI version together with the module's actual triple and data
            // layout, which may have been resolved from Independent in the constructor.
            LLVMTargetMetaWriter.Write(new LLVMTargetMeta() {AbiVersion = LLVMBuilder.CurrentAbiVersion, Target = Ref.Target, DataLayout = Ref.DataLayout}, 
                metaStream);

            // Verification runs after the outputs are written. A failure therefore throws even
            // though the files already exist.
            if (!Ref.TryVerify(LLVMVerifierFailureAction.LLVMPrintMessageAction, out string error))
            {
                throw new BuilderException("Failed to generate LLVM IR: " + error);
            }
            IsFinished = true;
        }

        /// <summary>
        /// Serialises the module to bitcode in an LLVM-owned buffer, exposes that native memory
        /// through an UnmanagedMemoryStream, copies it into the target stream, and then disposes
        /// the LLVM buffer.
        /// </summary>
        private unsafe void WriteToStream([NotNull] Stream stream)
        {
            LLVMMemoryBufferRef memoryBuffer = Ref.WriteBitcodeToMemoryBuffer();
            uint bufferSize = ((UIntPtr)LLVM.GetBufferSize(memoryBuffer)).ToUInt32();
            byte* dataPtr = (byte*)LLVM.GetBufferStart(memoryBuffer);

            var unmanagedStream = new UnmanagedMemoryStream(dataPtr, bufferSize);
            
            unmanagedStream.CopyTo(stream);
            
            LLVM.DisposeMemoryBuffer(memoryBuffer);
        }

        /// <summary>
        /// Visits each struct that the type system reports as having a class descriptor. Interface
        /// descriptors are filled only for classes whose list is non-null.
        /// </summary>
        private void InitializeClassAndInterfaceDescriptors()
        {
            foreach (LLVMStruct @class in LLVMTypeSystem.GetStructsWithClassDescriptor())
            {
                InitializeClassDescriptor(@class);

                if (@class.InterfaceDescriptorInstances != null)
                {
                    InitializeInterfaceDescriptors(@class);
                }
            }
        }

        /// <summary>
        /// Fills the class descriptor global's vtable member. The array is sized by the vtable's
        /// Count, and each virtual function is bit-cast to the vtable's common function pointer
        /// type. Only the vtable field is given in the struct initializer.
        /// </summary>
        private void InitializeClassDescriptor([NotNull] LLVMStruct @class)
        {
            IVTableHolder classDescriptor = @class.ClassDescriptor;
            VTableType vTableType = classDescriptor.VTable;

            var functionPointer = new LLVMValueInitializer[vTableType.Count];
            for (int i = 0; i < vTableType.VirtualFunctions.Length; i++)
            {
                AbstractFunction virtualFunction = vTableType.VirtualFunctions[i];
                functionPointer[i] = new LLVMValueInitializer(LLVMValueRef.CreateConstBitCast(virtualFunction.Ref, vTableType.FuncPtrType.Ref));
            }

            LLVMStructField vTableMember = classDescriptor.VTableMember;
            IInitializer array = TypeSystem.CreateArrayInitializer(vTableType, functionPointer);

            var fields = new[]
            {
                (vTableMember.FullyQualifiedName, array)
            };
            IInitializer @struct =
                TypeSystem.CreateStructuredTypeInitializer(@class.ClassDescriptor, fields);
            LLVMValueRef classDescriptorInstance = @class.ClassDescriptorInstance;
            classDescriptorInstance.Initializer = ((LLVMValueInitializer) @struct).InitialValue;
        }

        private void InitializeInterfaceDescriptors([NotNull] LLVMStruct @class)
        {
            // Returns early on a null list, so this can also be called without the caller's own
            // check.
            if (@class.InterfaceDescriptorInstances == null)
            {
                return;
            }

            foreach (InterfaceDescriptorInstance interfaceDescriptorInstance in @class.InterfaceDescriptorInstances)
            {
                InitializeInterfaceDescriptor(@class, interfaceDescriptorInstance);
            }
        }

        /// <summary>
        /// Each interface descriptor struct gets two fields: a pointer to the class descriptor
        /// global, bit-cast to the member's declared type, and a vtable of generated thunks that
        /// adapt interface calls to the class implementation.
        /// </summary>
        private void InitializeInterfaceDescriptor([NotNull] LLVMStruct @class,
            [NotNull] InterfaceDescriptorInstance descriptorInstance)
        {
            LLVMInterfaceDescriptor descriptor = descriptorInstance.Descriptor;
            IEnumerable<LLVMValueInitializer> intermediateFunctions =
                CreateIntermediateFunctionsForInterface(@class, descriptorInstance);
            var classDescriptorReferenced =
                new LLVMValueInitializer(LLVMValueRef.CreateConstBitCast(@class.ClassDescriptorInstance, descriptor
                    .ClassDescriptorMember.Type.Ref()));

            IInitializer intermediateFunctionArray =
                TypeSystem.CreateArrayInitializer(descriptorInstance.VTable, intermediateFunctions);

            var fields = new[]
            {
                (descriptor.ClassDescriptorMember.FullyQualifiedName, (IInitializer) classDescriptorReferenced),
                (descriptor.VTableMember.FullyQualifiedName, intermediateFunctionArray)
            };
            var actualInitializer =
                (LLVMValueInitializer) TypeSystem.CreateStructuredTypeInitializer(descriptor, fields);
            LLVMValueRef initializedDescriptor = descriptorInstance.Instance;
            initializedDescriptor.Initializer = actualInitializer.InitialValue;
        }

        /// <summary>
        /// For each interface slot i, generates a thunk with the interface function's parameters
        /// and return type. The thunk converts the interface instance to a class pointer and calls
        /// the class's implementation in slot i. The thunk's address, bit-cast to a byte pointer,
        /// becomes array entry i. The two vtables are matched by index, so slot i of the interface
        /// must correspond to slot i of the implementing class.
        /// </summary>
        [NotNull, ItemNotNull]
        private IEnumerable<LLVMValueInitializer> CreateIntermediateFunctionsForInterface(
            [NotNull] LLVMStruct @class, [NotNull] InterfaceDescriptorInstance descriptorInstance)
        {
            IDebugInfoBuilder debugBuilder = GetDebugInfoBuilder();
            
            VTableType interfaceVTable = descriptorInstance.Descriptor.VTable;
            VTableType implementingVTable = descriptorInstance.VTable;
            var intermediateFns = new LLVMValueInitializer[interfaceVTable.Count];
            
            for (int i = 0; i < implementingVTable.VirtualFunctions.Length; i++)
            {
                AbstractFunction originalFn = interfaceVTable.VirtualFunctions[i];

                Parameter[] parameters = originalFn.Parameters.Select(p => p.Value.Parameter).ToArray();
                // The name combines interface function and class. For example, interface function
                // "I.Foo" and class "C" give "$I.Foo_C", which AddFunction then mangles with the
                // parameters.
                var intermediateName =
                    new FullyQualifiedName($"${originalFn.Name}_{@class.Name}");
                Function function = (Function) AddFunction(intermediateName, originalFn.ReturnParameter?.Parameter, parameters);
                AbstractFunction implementingFn = implementingVTable.VirtualFunctions[i];
                // The thunk's debug entry has no source location of its own. Instead, every block
                // below tags its instructions with the implementing function's location.
                debugBuilder.GetRootScope().AddFunctionDI(function, DebugLocation.None).Build();
                
                LLVMValueRef functionRef = function.Ref;
                // linkonce_odr allows identical thunks emitted by several modules for the same
                // class and interface to be merged at link time instead of clashing.
                functionRef.Linkage = LLVMLinkage.LLVMLinkOnceODRLinkage;
                CallParameter instanceParameter = function.Instance.Value;
                LLVMValue untypedInstance = (LLVMValue)instanceParameter.StackValue;
                ILLVMType classPointerType = LLVMTypeSystem.CreatePointerType(@class);
                
                // A local slot that will hold the class pointer. Only the non-null branch stores
                // into it.
                var bitCastedItfInstance = (AllocaValue)function.CreateNamedValue("$castedItf", classPointerType, null);
                IBasicBlockBuilder entryBuilder = function.CreateBasicBlockBuilder();
                entryBuilder.SetCurrentInstructionLocation(implementingFn.DebugLocation);
               
                var thenBuilder = (BasicBlockBuilder) function.CreateBasicBlockBuilder();
                thenBuilder.SetCurrentInstructionLocation(implementingFn.DebugLocation);
                IBasicBlockBuilder elseBuilder = function.CreateBasicBlockBuilder();
                elseBuilder.SetCurrentInstructionLocation(implementingFn.DebugLocation);
                IBasicBlockBuilder finallyBuilder = function.CreateBasicBlockBuilder();
                finallyBuilder.SetCurrentInstructionLocation(implementingFn.DebugLocation);
                
                // If is not null, then do cast.
                IValue condition = entryBuilder.CreateCompareNotEqual(instanceParameter.Type, (IValue)untypedInstance, 
                    entryBuilder.CreateNullValue(instanceParameter.Type));
                // The entry block branches on whether the incoming interface instance is null.
                // Both the then and else branches rejoin in the finally block.
                entryBuilder.CreateIfThenElse(condition, thenBuilder.Label, elseBuilder.Label);
                function.AddBasicBlock(entryBuilder.Build());

                // The instance parameter is dereferenced before casting, because the
                // interface-to-class cast works on the loaded interface value, not on the
                // parameter's storage.
                untypedInstance = (LLVMValue)thenBuilder.CreateDereference(instanceParameter.Type, untypedInstance);
                LLVMValue convertedInstance = thenBuilder.CreateCastInterfaceToClass(@class, descriptorInstance, 
                    untypedInstance);
                thenBuilder.CreateAssign(classPointerType, bitCastedItfInstance, 
                    new RegisterValue(convertedInstance.Ref(), convertedInstance.Type, true));
                thenBuilder.CreateGoto(finallyBuilder.Label);
                function.AddBasicBlock(thenBuilder.Build());
                
                // If is null, then do nothing
                elseBuilder.CreateGoto(finallyBuilder.Label);
                function.AddBasicBlock(elseBuilder.Build());

                // Switched on only after the then block has been built to store into the slot. The
                // later convert in the finally block therefore reads the stored pointer.
                bitCastedItfInstance.DoImplicitDeref = true;
                IValue castedToFormalParam =
                    finallyBuilder.CreateConvert(implementingFn.Instance.Value.PassingType, classPointerType,
                        bitCastedItfInstance);
                IValue result = finallyBuilder.CreateCall((IFunction)implementingFn,
                    function.Parameters.Select(p =>
                    {
                        // Only the parameter flagged as the instance is replaced with the
                        // converted class pointer; every other parameter is forwarded unchanged
                        // from the thunk's own stack value.
                        IValue arg = p.Value.Parameter.IsInstance ? castedToFormalParam : p.Value.StackValue;
                        return new Argument(p.Key, arg);
                    }).ToArray());
                // The call's result is stored into the thunk's return slot only when the function
                // has a return parameter. A bare return follows in both cases.
                if (function.ReturnParameter != null)
                {
                    finallyBuilder.CreateAssign(function.ReturnParameter.Value.Type, function.ReturnParameter.Value.StackValue,
                        result);   
                }
                finallyBuilder.CreateReturn();
                function.AddBasicBlock(finallyBuilder.Build());
                
                // The thunk is finished before its Ref is bit-cast into the initializer array.
                function.Finish();

                ILLVMType bytePtrType = LLVMTypeSystem.CreateBytePtr();
                intermediateFns[i] = new LLVMValueInitializer(LLVMValueRef.CreateConstBitCast(function.Ref, bytePtrType.Ref));
            }

            return intermediateFns;
        }

        /// <summary>
        /// The lower-cased extension selects the parser, so ".LL" and ".Bc" are accepted too. Any
        /// other extension throws before the file is opened. The module name passed to LinkModule
        /// is the file name without its extension.
        /// </summary>
        private void LinkDependentIrFiles([NotNull, ItemNotNull] IEnumerable<string> irFiles)
        {
            foreach (string irFile in irFiles)
            {
                StreamType streamType;
                switch (Path.GetExtension(irFile).ToLowerInvariant())
                {
                    case ".ll":
                        streamType = StreamType.Ll;
                        break;
                    case ".bc":
                        streamType = StreamType.Bitcode;
                        break;
                    default:
                        throw new BuilderException(
                            "Unsupported LLVM input file '" + irFile + "'. Expected either ll or bc file.");
                }

                using (FileStream resourceStream = File.OpenRead(irFile))
                {
                    LinkModule(Path.GetFileNameWithoutExtension(irFile), resourceStream, streamType);
                }
            }
        }

        /// <summary>
        /// Each library's ABI is checked before its IR is opened, so an incompatible library fails
        /// without being read.
        /// </summary>
        private void LinkDependentLibraries([NotNull] [ItemNotNull] IEnumerable<ILibrary> libraries)
        {
            string runtimeFolder = GetRuntimeFolder();
            foreach (ILibrary library in libraries)
            {
                CheckAbiVersion(library);

                (Stream resourceStream, StreamType type) = ReadResource(runtimeFolder, library);
                using (resourceStream)
                {
                    LinkModule(library.Name, resourceStream, type);
                }
            }
        }

        /// <summary>
        /// Bitcode is preferred: the .ll file is looked for only when no .bc resource was found. If
        /// neither exists, a BuilderException is thrown.
        /// </summary>
        private static (Stream resourceStream, StreamType type) ReadResource(string runtimeFolder, ILibrary library)
        {
            Stream resourceStream;
            resourceStream = TryReadRuntimeResource(runtimeFolder, library, library.Name + ".bc");
            if (resourceStream != null)
            {
                return (resourceStream, StreamType.Bitcode);    
            }
            resourceStream = TryReadRuntimeResource(runtimeFolder, library, library.Name + ".ll");
            if (resourceStream != null)
            {
                return (resourceStream, StreamType.Ll);
            }

            throw new BuilderException(
                $"Missing library file '{library.Name} as ll or bc file'.");
        }

        /// <summary>
        /// Tries the target-specific path first, then the bare file name. For example, runtime
        /// folder "x86_64_pc_linux_gnu" and file "std.bc" are tried as "x86_64_pc_linux_gnu/std.bc"
        /// and then "std.bc".
        /// </summary>
        private static Stream TryReadRuntimeResource(string runtimeFolder, ILibrary library, string filename)
        {
            Stream resourceStream = library.OpenResource(runtimeFolder + "/" + filename);
            if (resourceStream == null)
            {
                resourceStream = library.OpenResource(filename);
            }

            return resourceStream;
        }

        /// <summary>
        /// A library with no metadata resource is treated as ABI 1.0.0. Only a higher major version
        /// is rejected. For example, library 3.0.0 against current 2.5.0 throws, while 2.9.0 or
        /// 1.0.0 passes.
        /// </summary>
        private static void CheckAbiVersion([NotNull] ILibrary library)
        {
            using Stream? stream = library.OpenResource(LLVMTargetMeta.ResourceName);
            Version libraryAbiVersion = stream == null
                ? new Version(1, 0, 0)
                : LLVMTargetMetaReader.Read(stream).AbiVersion;

            if (libraryAbiVersion.Major > LLVMBuilder.CurrentAbiVersion.Major)
            {
                throw new BuilderException(
                    $"ABI version '{libraryAbiVersion}' of library '{library.Name}' is incompatible with this ABI version '{LLVMBuilder.CurrentAbiVersion}'.");
            }
        }

        /// <summary>
        /// Looks up an embedded resource named "EVRARO.Target.LLVM.Sources.&lt;runtime
        /// folder&gt;.&lt;resource&gt;" with a .bc or .ll suffix and takes the first match in
        /// manifest order. The suffix of the match then decides the parser. A missing resource
        /// throws.
        /// </summary>
        private void LinkInternalModule(string resourceName, string moduleName)
        {
            var asm = typeof(Intrinsics).Assembly;
            string runtimeFolder = GetRuntimeFolder();
            string baseName = "EVRARO.Target.LLVM.Sources." + runtimeFolder + "." + resourceName;
            string resourceId =
                asm.GetManifestResourceNames().FirstOrDefault(name =>
                    name.Equals(baseName + ".bc") || name.Equals(baseName + ".ll"));
            using Stream resourceStream = resourceId == null ? null : asm.GetManifestResourceStream(resourceId);
            if (resourceStream == null)
            {
                throw new BuilderException($"Missing intrinsic library '{resourceName}'.");
            }

            LinkModule(moduleName, resourceStream, resourceId.EndsWith(".ll") ? StreamType.Ll : StreamType.Bitcode);
        }

        /// <summary>
        /// Each of these four methods links one fixed embedded runtime module under the given
        /// internal module name; Finish calls them in turn for non-library builds.
        /// </summary>
        private void LinkSystemModule()
        {
            LinkInternalModule("system", "$ax.system");
        }

        private void LinkDynCastModule()
        {
            LinkInternalModule("dyn_cast", "$ax.intrinsic_dyn_cast");
        }

        private void LinkStringModule()
        {
            LinkInternalModule("st_strings", "$ax.st_string");
        }

        private void LinkMathModule()
        {
            LinkInternalModule("math", "$ax.llvm_math");
        }

        /// <summary>
        /// Builds a legacy pass manager with the passes in the order listed, runs it once over the
        /// whole module and disposes it. It is called only when Optimizations is Full.
        /// </summary>
        private unsafe void Optimize()
        {
           
            LLVMPassManagerRef pass = LLVM.CreatePassManager();
            
            LLVM.AddConstantPropagationPass(pass); // ConstProp
            LLVM.AddEarlyCSEPass(pass); // EarlyCSE
            LLVM.AddInstructionCombiningPass(pass); // InstCombine
            
            LLVM.AddReassociatePass(pass); // Reassociate
            LLVM.AddGVNPass(pass); // GVN
            LLVM.AddCFGSimplificationPass(pass); // SimplifyCFG
            LLVM.AddPromoteMemoryToRegisterPass(pass); // Mem2Reg
            LLVM.AddDeadStoreEliminationPass(pass); // DSE

            
            LLVM.AddLoopIdiomPass(pass); // LoopIdiom
            LLVM.AddLoopDeletionPass(pass); // LoopDeletion
            LLVM.AddLoopUnrollPass(pass); // LoopUnrol
            LLVM.AddLoopUnswitchPass(pass); // LoopUnswitch
            LLVM.AddLoopVectorizePass(pass); // LoopVectorize
            LLVM.AddGlobalOptimizerPass(pass); // GlobalOpt
            
            LLVM.AddFunctionInliningPass(pass); // Inline
            LLVM.AddAlwaysInlinerPass(pass); // AlwaysInline
            LLVM.AddGlobalDCEPass(pass); // GlobalDCE

            LLVM.RunPassManager(pass, Ref);
            LLVM.DisposePassManager(pass);
        }

        [NotNull]
        private string GetRuntimeFolder()
        {
            // Turns the triple into a folder-safe segment, for example "x86_64-pc-linux-gnu" into
            // "x86_64_pc_linux_gnu" or "wasm32-unknown-wasi" into "wasm32_unknown_wasi". The same
            // string serves as an output directory, a library resource prefix and part of an
            // embedded resource name.
            return Ref.Target.Replace("-", "_");
        }

        public override string ToString()
        {
            // Returns the module's current textual IR, the same text that Finish writes as the .ll
            // output.
            return Ref.ToString();
        }

        public void Dispose()
        {
            // Releases the native module, which the functions, globals and type system created
            // through this class all refer to.
            Ref.Dispose();
        }
        
        /// <summary>
        /// Selects which parser Parse uses: bitcode, or textual IR with the .ll extension.
        /// </summary>
        private enum StreamType
        {
            Bitcode,
            Ll
        }

        /// <summary>
        /// Adds a mutable global and registers it by name. The initial value is chosen in this
        /// order: the explicit initializer, then the type's default initializer, then a default
        /// value handle when the type has none. useBitOffset is -1 unless a bit position is given.
        /// </summary>
        private AllocaValue CreateGlobalVariableInternal(FullyQualifiedName name, [NotNull] IType type,
            bool useDifferentEndian, int useBitOffset = -1, LLVMValueInitializer? initializer = default)
        {

            LLVMValueRef v = Ref.AddGlobal(type.Ref(), name.ToString());
            v.IsGlobalConstant = false;
            v.Initializer = initializer?.InitialValue ?? type.AsLLVMType().DefaultInitializer?.InitialValue ?? default;
            v.Volatile = true;

            var alloca = new AllocaValue(v, type.AsLLVMType(), useDifferentEndian, useBitOffset);
            GlobalVariables[name] = alloca;
            return alloca;
        }
        
        /// <summary>
        /// Matches the shape of the context's TryParseBitcode and TryParseIR, so LinkModule can
        /// pass either one to Parse.
        /// </summary>
        private delegate bool ParseFunc(LLVMMemoryBufferRef buffer, out LLVMModuleRef module, out string error);
    }
}
