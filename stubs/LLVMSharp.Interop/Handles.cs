// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. The opaque C types, the handles without members of their own, and
// LLVMMCJITCompilerOptions (llvm-c/ExecutionEngine.h).

using System;

namespace LLVMSharp.Interop
{
    public partial struct LLVMOpaqueValue
    {
    }

    public partial struct LLVMOpaqueType
    {
    }

    public partial struct LLVMOpaqueModule
    {
    }

    public partial struct LLVMOpaqueContext
    {
    }

    public partial struct LLVMOpaqueBuilder
    {
    }

    public partial struct LLVMOpaqueBasicBlock
    {
    }

    public partial struct LLVMOpaqueMetadata
    {
    }

    public partial struct LLVMOpaqueDIBuilder
    {
    }

    public partial struct LLVMOpaqueTargetData
    {
    }

    public partial struct LLVMOpaqueMemoryBuffer
    {
    }

    public partial struct LLVMOpaquePassManager
    {
    }

    public partial struct LLVMOpaqueExecutionEngine
    {
    }

    public partial struct LLVMOpaqueMCJITMemoryManager
    {
    }

    public unsafe partial struct LLVMMetadataRef
    {
        /// <summary>
        /// LLVMSharp's handles also declare == and Equals over Handle, but this stub declares
        /// neither, so code compares the Handle field itself, as the target does against
        /// IntPtr.Zero.
        /// </summary>
        public IntPtr Handle;

        public LLVMMetadataRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMMetadataRef(LLVMOpaqueMetadata* value) => new LLVMMetadataRef((IntPtr)value);

        public static implicit operator LLVMOpaqueMetadata*(LLVMMetadataRef value) => (LLVMOpaqueMetadata*)value.Handle;
    }

    public unsafe partial struct LLVMDIBuilderRef
    {
        public IntPtr Handle;

        public LLVMDIBuilderRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMDIBuilderRef(LLVMOpaqueDIBuilder* value) => new LLVMDIBuilderRef((IntPtr)value);

        public static implicit operator LLVMOpaqueDIBuilder*(LLVMDIBuilderRef value) => (LLVMOpaqueDIBuilder*)value.Handle;
    }

    public unsafe partial struct LLVMTargetDataRef
    {
        public IntPtr Handle;

        public LLVMTargetDataRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMTargetDataRef(LLVMOpaqueTargetData* value) => new LLVMTargetDataRef((IntPtr)value);

        public static implicit operator LLVMOpaqueTargetData*(LLVMTargetDataRef value) => (LLVMOpaqueTargetData*)value.Handle;
    }

    public unsafe partial struct LLVMMemoryBufferRef
    {
        public IntPtr Handle;

        public LLVMMemoryBufferRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMMemoryBufferRef(LLVMOpaqueMemoryBuffer* value) => new LLVMMemoryBufferRef((IntPtr)value);

        public static implicit operator LLVMOpaqueMemoryBuffer*(LLVMMemoryBufferRef value) => (LLVMOpaqueMemoryBuffer*)value.Handle;
    }

    public unsafe partial struct LLVMPassManagerRef
    {
        public IntPtr Handle;

        public LLVMPassManagerRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMPassManagerRef(LLVMOpaquePassManager* value) => new LLVMPassManagerRef((IntPtr)value);

        public static implicit operator LLVMOpaquePassManager*(LLVMPassManagerRef value) => (LLVMOpaquePassManager*)value.Handle;
    }

    public unsafe partial struct LLVMBasicBlockRef
    {
        public IntPtr Handle;

        public LLVMBasicBlockRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMBasicBlockRef(LLVMOpaqueBasicBlock* value) => new LLVMBasicBlockRef((IntPtr)value);

        public static implicit operator LLVMOpaqueBasicBlock*(LLVMBasicBlockRef value) => (LLVMOpaqueBasicBlock*)value.Handle;
    }

    public unsafe partial struct LLVMExecutionEngineRef
    {
        public IntPtr Handle;

        public LLVMExecutionEngineRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMExecutionEngineRef(LLVMOpaqueExecutionEngine* value) => new LLVMExecutionEngineRef((IntPtr)value);

        public static implicit operator LLVMOpaqueExecutionEngine*(LLVMExecutionEngineRef value) => (LLVMOpaqueExecutionEngine*)value.Handle;
    }

    public unsafe partial struct LLVMMCJITCompilerOptions
    {
        public uint OptLevel;
        /// <summary>
        /// LLVMInitializeMCJITCompilerOptions sets this to LLVMCodeModelJITDefault, which this
        /// stub's LLVMCodeModel does not name, so after Create it holds an unnamed value, whereas
        /// LLVMSharp's enum names it.
        /// </summary>
        public LLVMCodeModel CodeModel;
        public int NoFramePointerElim;
        public int EnableFastISel;
        public LLVMOpaqueMCJITMemoryManager* MCJMM;

        /// <summary>The defaults of LLVMInitializeMCJITCompilerOptions.</summary>
        public static LLVMMCJITCompilerOptions Create()
        {
            LLVMMCJITCompilerOptions options;
            LLVM.InitializeMCJITCompilerOptions(&options, (nuint)sizeof(LLVMMCJITCompilerOptions));
            return options;
        }
    }
}
