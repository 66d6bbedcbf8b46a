// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. A context: named structs, metadata kinds, parsing, builders.

using System;

namespace LLVMSharp.Interop
{
    public unsafe partial struct LLVMContextRef
    {
        public IntPtr Handle;

        public LLVMContextRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMContextRef(LLVMOpaqueContext* value) => new LLVMContextRef((IntPtr)value);

        public static implicit operator LLVMOpaqueContext*(LLVMContextRef value) => (LLVMOpaqueContext*)value.Handle;

        /// <summary>LLVMStructCreateNamed: an opaque named struct whose body is set later.</summary>
        public LLVMTypeRef CreateNamedStruct(string Name)
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.StructCreateNamed(this, (sbyte*)name);
            }
        }

        /// <summary>LLVMGetMDKindIDInContext over the first <paramref name="SLen"/> bytes of the name.</summary>
        public uint GetMDKindID(string Name, uint SLen)
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.GetMDKindIDInContext(this, (sbyte*)name, SLen);
            }
        }

        /// <summary>
        /// LLVMParseBitcodeInContext: bitcode to a module in this context; the buffer stays the caller's.
        /// It is used rather than LLVMParseBitcodeInContext2, which raises a failure through the context's
        /// diagnostic handler (by default: print and end the process) instead of handing a message back.
        /// The message is copied and LLVM's freed with LLVMDisposeMessage.
        /// </summary>
        public bool TryParseBitcode(LLVMMemoryBufferRef MemBuf, out LLVMModuleRef OutModule, out string OutMessage)
        {
            LLVMOpaqueModule* module = null;
            sbyte* message = null;
            var failed = LLVM.ParseBitcodeInContext(this, MemBuf, &module, &message) != 0;
            OutModule = module;
            OutMessage = Utf8.TakeMessage(message);
            return !failed;
        }

        /// <summary>
        /// LLVMParseIRInContext: textual IR (or bitcode) to a module in this context. LLVM takes the
        /// buffer over, so it must not be disposed afterwards. The message is copied and LLVM's freed
        /// with LLVMDisposeMessage.
        /// </summary>
        public bool TryParseIR(LLVMMemoryBufferRef MemBuf, out LLVMModuleRef OutM, out string OutMessage)
        {
            LLVMOpaqueModule* module = null;
            sbyte* message = null;
            var failed = LLVM.ParseIRInContext(this, MemBuf, &module, &message) != 0;
            OutM = module;
            OutMessage = Utf8.TakeMessage(message);
            return !failed;
        }

        /// <summary>LLVMCreateBuilderInContext (for function bodies); free it with LLVMBuilderRef.Dispose.</summary>
        public LLVMBuilderRef CreateBuilder() => LLVM.CreateBuilderInContext(this);
    }
}
