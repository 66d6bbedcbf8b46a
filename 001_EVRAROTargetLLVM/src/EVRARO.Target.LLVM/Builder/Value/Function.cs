/*
 * Builds one LLVM function with a body. The constructor declares the function, opens an entry
 * block and gives each parameter and the return value a stack slot there. Local named values also
 * get entry-block slots, while static, retentive and extern values become module globals. Each
 * basic block comes from CreateBasicBlockBuilder with its own LLVM builder, and must be registered
 * with AddBasicBlock. Finish makes the entry block branch to the first registered block, then
 * disposes every builder. After Finish, CreateBasicBlockBuilder, AddBasicBlock and
 * CreateNamedValue throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Builder.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.Value
{
    /// <summary>
    /// A function with a body. Its entry block holds the stack slots (allocas) of the parameters, the return value
    /// and the named values; it branches to the first added basic block when the function is finished.
    /// </summary>
    internal sealed class Function : AbstractFunction, IFunction, IFinishable
    {
        /// <summary>
        /// Handed on to every basic block builder this function creates.
        /// </summary>
        [NotNull]
        private Intrinsics Intrinsics { get; }
        /// <summary>
        /// Null when no debug information is made; blocks then get no debug builder.
        /// </summary>
        [CanBeNull]
        private DebugContext DebugContext { get; }
        /// <summary>
        /// Stays positioned at the end of the entry block for the function's whole life. Every
        /// alloca, parameter store and initializer store goes here, so each slot is allocated once
        /// per call, however often a loop body runs. It is disposed in Finish.
        /// </summary>
        private LLVMBuilderRef EntryBuilder { get; }
        /// <summary>
        /// Maps each label made by CreateBasicBlockBuilder to its LLVM block. The map's count also
        /// numbers the labels bb0, bb1 and so on.
        /// </summary>
        [NotNull]
        private IDictionary<ILabel, LLVMBasicBlockRef> Label2BasicBlock { get; } = new Dictionary<ILabel, LLVMBasicBlockRef>();
        /// <summary>
        /// Labels in the order AddBasicBlock received them; Finish uses only the first.
        /// </summary>
        [NotNull, ItemNotNull]
        private IList<ILabel> AddedBlocks { get; } = new List<ILabel>();
        /// <summary>
        /// Kept only so that Finish can dispose each block's builder.
        /// </summary>
        [NotNull]
        private IList<LLVMBuilderRef> BlockBuilders { get; } = new List<LLVMBuilderRef>();
        /// <summary>
        /// Holds both stack slots and globals by name; a later value with the same name replaces
        /// the earlier entry.
        /// </summary>
        [NotNull]
        private IDictionary<string, LLVMValue> NamedValues { get; } = new Dictionary<string, LLVMValue>();
        /// <summary>
        /// Names whose value is a global; for these, SetValueInitializer sets the global's
        /// initializer instead of emitting a store.
        /// </summary>
        [NotNull]
        private ISet<string> StaticValues { get; } = new HashSet<string>();

        /// <summary>
        /// Blocks created while this still has a zero handle get no debug builder, so it has to be
        /// set before CreateBasicBlockBuilder is called.
        /// </summary>
        public LLVMMetadataRef DebugInfo { get; set; }

        public Function(in FullyQualifiedName name, [NotNull] string mangledName, [CanBeNull] Parameter returnParameter,
            [NotNull, ItemNotNull] IReadOnlyList<Parameter> parameters, [NotNull] ILLVMTypeSystem typeSystem,
            [NotNull] Intrinsics intrinsics, [NotNull] Module module, [CanBeNull] DebugContext debugContext)
            : base(in name, mangledName, typeSystem, module.Ref)
        {
            Intrinsics = intrinsics;
            DebugContext = debugContext;

            // passingTypes[i] belongs to parameters[i]. A passing type that is not the same object
            // as the declared type marks a parameter passed as a pointer.
            var passingTypes = DeclareFunction(returnParameter, parameters);
            EntryBuilder = ModuleRef.Context.CreateBuilder();
            EntryBuilder.PositionAtEnd(Ref.AppendBasicBlock("entry"));

            if (returnParameter != null)
            {
                ILLVMType returnType = returnParameter.Type.AsLLVMType();
                ReturnParameter = new CallParameter(returnParameter, 0, returnType,
                    CreateSlot(returnParameter.Name, returnType, returnType.DefaultInitializer?.InitialValue ?? default));
            }

            for (var i = 0; i < parameters.Count; i++)
            {
                Parameter parameter = parameters[i];
                ILLVMType passingType = passingTypes[i];
                LLVMValueRef incoming = Ref.GetParam((uint)i);
                incoming.Name = parameter.Name;

                // by reference and STRING parameters come as pointers: their slot holds the pointer
                bool isPointer = !ReferenceEquals(passingType, parameter.Type);
                ILLVMType type = parameter.Type.AsLLVMType();
                // Example: a by-reference DINT comes in as an i32*, so its slot is an i32**
                // holding that pointer; a DINT passed by value gets an i32 slot holding the value.
                LLVMTypeRef slotType = isPointer ? LLVMTypeRef.CreatePointer(type.Ref, 0) : type.Ref;
                LLVMValueRef slot = EntryBuilder.BuildAlloca(slotType, parameter.Name);
                // The bitcast lets an incoming value typed by the passing type be stored into a
                // slot typed from the declared type. When both LLVM types are the same, LLVM
                // returns the value unchanged.
                EntryBuilder.BuildStore(EntryBuilder.BuildBitCast(incoming, slotType), slot);

                // doImplicitDeref is set exactly when the slot holds a pointer rather than the
                // value itself.
                var callParameter = new CallParameter(parameter, (uint)i, passingType, new AllocaValue(slot, type, doImplicitDeref: isPointer));
                Parameters[parameter.Name] = callParameter;
                if (parameter.IsInstance)
                {
                    // If several parameters are marked as instance parameters, the last one is
                    // kept.
                    Instance = callParameter;
                }
            }
        }

        public IBasicBlockBuilder CreateBasicBlockBuilder()
        {
            CheckNotFinished();
            // Example: the third block created is labelled bb2, because the map then holds two
            // labels.
            var label = new LLVMLabel { Label = $"bb{Label2BasicBlock.Count}" };
            LLVMBasicBlockRef basicBlock = Ref.AppendBasicBlock(label.Label);
            Label2BasicBlock[label] = basicBlock;

            // Each block gets its own LLVM builder, so blocks can be filled in any order,
            // independently of the entry builder.
            LLVMBuilderRef builder = ModuleRef.Context.CreateBuilder();
            BlockBuilders.Add(builder);
            BasicBlockDIBuilder diBuilder = DebugContext != null && DebugInfo.Handle != IntPtr.Zero
                ? new BasicBlockDIBuilder(DebugContext, builder, DebugInfo)
                : null;
            // GetBasicBlock is passed in so the block builder can find the LLVM block of any label
            // of this function.
            return new BasicBlockBuilder(builder, basicBlock, TypeSystem, label, this, Intrinsics, GetBasicBlock, diBuilder);
        }

        public IBasicBlock CreateAssemblerBlock(string assembler)
        {
            throw new BuilderException("LLVM target does not support inline assembler.");
        }

        public void AddBasicBlock(IBasicBlock basicBlock)
        {
            if (basicBlock == null)
            {
                throw new ArgumentNullException(nameof(basicBlock));
            }

            CheckNotFinished();
            // This call is made only for its check: a label that this function never created
            // throws BuilderException before anything is recorded.
            GetBasicBlock(basicBlock.Label);
            AddedBlocks.Add(basicBlock.Label);
        }

        public IValue CreateNamedValue(string name, IType type, IInitializer initializer = null)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));

            CheckNotFinished();
            ILLVMType llvmType = type.AsLLVMType();
            // An explicit initializer must be an LLVMValueInitializer, or the cast throws. With no
            // initializer the type's default is used, and with no default either, CreateSlot emits
            // no store.
            var init = (LLVMValueInitializer)initializer ?? llvmType.DefaultInitializer;
            AllocaValue value = CreateSlot(name, llvmType, init?.InitialValue ?? default);
            NamedValues[name] = value;
            return value;
        }

        public IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (type == null) throw new ArgumentNullException(nameof(type));

            ILLVMType llvmType = type.AsLLVMType();
            // The global is named after the function and the value, for example "Gcd.t" for value
            // t in function Gcd. Internal linkage keeps it to this module, and as a global it
            // keeps its value between calls.
            LLVMValueRef global = ModuleRef.AddGlobal(llvmType.Ref, $"{Name}.{name}");
            global.Linkage = LLVMLinkage.LLVMInternalLinkage;
            global.Initializer = ((LLVMValueInitializer)initializer ?? llvmType.DefaultInitializer)?.InitialValue ?? default;

            var value = new AllocaValue(global, llvmType);
            NamedValues[name] = value;
            StaticValues.Add(name);
            return value;
        }

        public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null)
        {
            // Retentive values are made exactly like static ones here.
            return CreateStaticNamedValue(name, type, initializer);
        }

        public IValue CreateExternNamedValue(FullyQualifiedName name, IType type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));

            ILLVMType llvmType = type.AsLLVMType();
            // A global the module already has under the full printed name is reused, so several
            // functions naming the same extern value share one global. Otherwise the global is
            // declared with external linkage and no initializer.
            LLVMValueRef global = ModuleRef.GetNamedGlobal(name.ToString());
            if (global.Handle == IntPtr.Zero)
            {
                global = ModuleRef.AddGlobal(llvmType.Ref, name.ToString());
                global.Linkage = LLVMLinkage.LLVMExternalLinkage;
            }

            var value = new AllocaValue(global, llvmType);
            // Registered under the printed full name, for example "Lib.Counter" for parts Lib and
            // Counter, so GetValue needs that exact string.
            NamedValues[name.ToString()] = value;
            StaticValues.Add(name.ToString());
            return value;
        }

        public IValue CreateImmediate(IType type, IReadOnlyList<byte> value)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (value == null) throw new ArgumentNullException(nameof(value));

            // ToArray copies the bytes, so later changes to the caller's list do not reach the
            // immediate.
            return RegisterValue.NewImmediate(type.AsLLVMType(), value.ToArray());
        }

        public void SetValueInitializer(string name, IInitializer initializer)
        {
            if (initializer == null) throw new ArgumentNullException(nameof(initializer));

            // The name must come from one of the Create...NamedValue methods. An unknown name
            // throws KeyNotFoundException, and parameters cannot be reached this way.
            LLVMValue value = NamedValues[name];
            if (StaticValues.Contains(name))
            {
                value.SetInitializer((LLVMValueInitializer)initializer);
            }
            else
            {
                // The store goes to the current end of the entry block, after any store made when
                // the slot was created, so it wins on each call.
                EntryBuilder.BuildStore(((LLVMValueInitializer)initializer).InitialValue, value.Ref);
            }
        }

        /// <summary>
        /// The named value, parameter or return value of that name.
        /// </summary>
        [NotNull]
        public IValue GetValue([NotNull] string name)
        {
            // Named values are looked up first, so a named value shadows a parameter with the same
            // name.
            if (NamedValues.TryGetValue(name, out LLVMValue value))
            {
                return value;
            }

            if (TryGetCallParameter(name, out CallParameter callParameter))
            {
                // A parameter resolves to its stack slot, not to the incoming LLVM argument, so
                // assignments to it last for the rest of the call.
                return callParameter.StackValue;
            }

            throw new BuilderException($"Unknown value '{name}' in function '{Name}'.");
        }

        public void Finish()
        {
            CheckNotFinished();
            if (AddedBlocks.Count > 0)
            {
                EntryBuilder.BuildBr(GetBasicBlock(AddedBlocks[0]));
            }
            else if (ReturnParameter is CallParameter returnParameter)
            {
                // A function without blocks returns whatever its return slot holds: the type's
                // default if one was stored at creation.
                EntryBuilder.BuildRet(EntryBuilder.BuildLoad(returnParameter.StackValue.Ref()));
            }
            else
            {
                EntryBuilder.BuildRetVoid();
            }

            // Builders are released only here, so a function that is never finished keeps all of
            // them.
            EntryBuilder.Dispose();
            foreach (LLVMBuilderRef builder in BlockBuilders)
            {
                builder.Dispose();
            }

            // Set only after every step above has succeeded.
            IsFinished = true;
        }

        public override string ToString()
        {
            // Gives the function's LLVM IR as text.
            return Ref.ToString();
        }

        private LLVMBasicBlockRef GetBasicBlock([NotNull] ILabel label)
        {
            // A label with no entry in the map is reported as a BuilderException naming the label
            // and the function.
            if (!Label2BasicBlock.TryGetValue(label, out LLVMBasicBlockRef basicBlock))
            {
                throw new BuilderException($"Unknown label '{label}' in function '{Name}'.");
            }

            return basicBlock;
        }

        [NotNull]
        private AllocaValue CreateSlot([NotNull] string name, [NotNull] ILLVMType type, LLVMValueRef initialValue)
        {
            LLVMValueRef slot = EntryBuilder.BuildAlloca(type.Ref, name);
            // A zero handle means no initial value. In that case no store is emitted and the slot
            // starts undefined.
            if (initialValue.Handle != IntPtr.Zero)
            {
                EntryBuilder.BuildStore(initialValue, slot);
            }

            return new AllocaValue(slot, type);
        }

        private void CheckNotFinished()
        {
            if (IsFinished)
            {
                throw new InvalidOperationException($"{nameof(Function)} '{Name}' is already finished.");
            }
        }
    }
}
