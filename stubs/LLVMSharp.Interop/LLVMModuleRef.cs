// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. A module: globals, functions, target, linking, verification, bitcode, MCJIT.

using System;
using System.Runtime.InteropServices;

namespace LLVMSharp.Interop
{
    public unsafe partial struct LLVMModuleRef
    {
        public IntPtr Handle;

        public LLVMModuleRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMModuleRef(LLVMOpaqueModule* value) => new LLVMModuleRef((IntPtr)value);

        public static implicit operator LLVMOpaqueModule*(LLVMModuleRef value) => (LLVMOpaqueModule*)value.Handle;

        /// <summary>LLVMModuleCreateWithName: a module in the global context.</summary>
        public static LLVMModuleRef CreateWithName(string ModuleID)
        {
            fixed (byte* id = Utf8.Encode(ModuleID))
            {
                return LLVM.ModuleCreateWithName((sbyte*)id);
            }
        }

        public LLVMContextRef Context => LLVM.GetModuleContext(this);

        /// <summary>LLVMGetDataLayoutStr (copied) and LLVMSetDataLayout.</summary>
        public string DataLayout
        {
            get => Utf8.Copy(LLVM.GetDataLayoutStr(this));

            set
            {
                fixed (byte* layout = Utf8.Encode(value))
                {
                    LLVM.SetDataLayout(this, (sbyte*)layout);
                }
            }
        }

        /// <summary>LLVMGetTarget (copied) and LLVMSetTarget: the target triple.</summary>
        public string Target
        {
            get => Utf8.Copy(LLVM.GetTarget(this));

            set
            {
                fixed (byte* triple = Utf8.Encode(value))
                {
                    LLVM.SetTarget(this, (sbyte*)triple);
                }
            }
        }

        public LLVMValueRef AddFunction(string Name, LLVMTypeRef FunctionTy)
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.AddFunction(this, (sbyte*)name, FunctionTy);
            }
        }

        public LLVMValueRef AddGlobal(LLVMTypeRef Ty, string Name)
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.AddGlobal(this, Ty, (sbyte*)name);
            }
        }

        /// <summary>LLVMGetNamedGlobal: the global of that name, or a null handle if there is none.</summary>
        public LLVMValueRef GetNamedGlobal(string Name)
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.GetNamedGlobal(this, (sbyte*)name);
            }
        }

        /// <summary>
        /// LLVMLinkModules2: links <paramref name="Other"/> into this module and destroys it. True on
        /// success; LLVM reports a failure through the context's diagnostic handler.
        /// </summary>
        public bool Link(LLVMModuleRef Other) => LLVM.LinkModules2(this, Other) == 0;

        /// <summary>
        /// LLVMCreateMCJITCompilerForModule, after LLVMLinkInMCJIT (MCJIT is only there once that has
        /// been called). The engine takes the module over. Throws with LLVM's message if LLVM fails.
        /// </summary>
        public LLVMExecutionEngineRef CreateMCJITCompiler(ref LLVMMCJITCompilerOptions Options)
        {
            LLVM.LinkInMCJIT();

            LLVMOpaqueExecutionEngine* engine;
            sbyte* error;
            fixed (LLVMMCJITCompilerOptions* options = &Options)
            {
                if (LLVM.CreateMCJITCompilerForModule(&engine, this, options, (nuint)sizeof(LLVMMCJITCompilerOptions), &error) != 0)
                {
                    throw new ExternalException(Utf8.TakeMessage(error));
                }
            }

            return engine;
        }

        /// <summary>LLVMVerifyModule; the message is copied and LLVM's freed with LLVMDisposeMessage.</summary>
        public bool TryVerify(LLVMVerifierFailureAction Action, out string OutMessage)
        {
            sbyte* message = null;
            var failed = LLVM.VerifyModule(this, Action, &message) != 0;
            OutMessage = Utf8.TakeMessage(message);
            return !failed;
        }

        /// <summary>LLVMWriteBitcodeToMemoryBuffer; free the buffer with LLVM.DisposeMemoryBuffer.</summary>
        public LLVMMemoryBufferRef WriteBitcodeToMemoryBuffer() => LLVM.WriteBitcodeToMemoryBuffer(this);

        /// <summary>LLVMDisposeModule, once.</summary>
        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                LLVM.DisposeModule(this);
                Handle = IntPtr.Zero;
            }
        }

        /// <summary>The module as IR text (LLVMPrintModuleToString).</summary>
        public override string ToString() => Handle == IntPtr.Zero ? string.Empty : Utf8.TakeMessage(LLVM.PrintModuleToString(this));
    }
}
