// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. An IR builder: the instructions the LLVM target emits.

using System;

namespace LLVMSharp.Interop
{
    public unsafe partial struct LLVMBuilderRef
    {
        public IntPtr Handle;

        public LLVMBuilderRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMBuilderRef(LLVMOpaqueBuilder* value) => new LLVMBuilderRef((IntPtr)value);

        public static implicit operator LLVMOpaqueBuilder*(LLVMBuilderRef value) => (LLVMOpaqueBuilder*)value.Handle;

        public LLVMValueRef BuildAdd(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildAdd(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildAdd(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildAdd(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildAlloca(LLVMTypeRef Ty, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildAlloca(this, Ty, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildAnd(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildAnd(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildAShr(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildAShr(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildBitCast(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildBitCast(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildBr(LLVMBasicBlockRef Dest) => LLVM.BuildBr(this, Dest);

        /// <summary>LLVMBuildCall: the typed-pointer form that LLVM 14 still has (the function type comes from the callee).</summary>
        public LLVMValueRef BuildCall(LLVMValueRef Fn, LLVMValueRef[] Args, string Name = "")
        {
            fixed (LLVMValueRef* args = Args)
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildCall(this, Fn, (LLVMOpaqueValue**)args, (uint)Args.Length, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildCondBr(LLVMValueRef If, LLVMBasicBlockRef Then, LLVMBasicBlockRef Else) => LLVM.BuildCondBr(this, If, Then, Else);

        public LLVMValueRef BuildFAdd(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFAdd(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFAdd(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildFAdd(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildFCmp(LLVMRealPredicate Op, LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFCmp(this, Op, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFDiv(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFDiv(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFDiv(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildFDiv(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildFMul(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFMul(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFMul(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildFMul(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildFPCast(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFPCast(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFPExt(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFPExt(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFPTrunc(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFPTrunc(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFSub(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildFSub(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildFSub(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildFSub(LHS, RHS, Name.ToString());

        /// <summary>LLVMBuildGEP: the typed-pointer form that LLVM 14 still has.</summary>
        public LLVMValueRef BuildGEP(LLVMValueRef Pointer, LLVMValueRef[] Indices, string Name = "")
        {
            fixed (LLVMValueRef* indices = Indices)
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildGEP(this, Pointer, (LLVMOpaqueValue**)indices, (uint)Indices.Length, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildICmp(LLVMIntPredicate Op, LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildICmp(this, Op, LHS, RHS, (sbyte*)name);
            }
        }

        /// <summary>LLVMBuildInBoundsGEP: the typed-pointer form that LLVM 14 still has.</summary>
        public LLVMValueRef BuildInBoundsGEP(LLVMValueRef Pointer, LLVMValueRef[] Indices, string Name = "")
        {
            fixed (LLVMValueRef* indices = Indices)
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildInBoundsGEP(this, Pointer, (LLVMOpaqueValue**)indices, (uint)Indices.Length, (sbyte*)name);
            }
        }

        /// <summary>LLVMBuildIntCast: a signed cast.</summary>
        public LLVMValueRef BuildIntCast(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildIntCast(this, Val, DestTy, (sbyte*)name);
            }
        }

        /// <summary>LLVMBuildLoad: the typed-pointer form that LLVM 14 still has.</summary>
        public LLVMValueRef BuildLoad(LLVMValueRef PointerVal, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildLoad(this, PointerVal, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildMul(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildMul(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildMul(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildMul(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildNot(LLVMValueRef V, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildNot(this, V, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildOr(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildOr(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildPointerCast(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildPointerCast(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildPtrToInt(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildPtrToInt(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildRet(LLVMValueRef V) => LLVM.BuildRet(this, V);

        public LLVMValueRef BuildRetVoid() => LLVM.BuildRetVoid(this);

        public LLVMValueRef BuildSExt(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildSExt(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildShl(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildShl(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildSIToFP(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildSIToFP(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildStore(LLVMValueRef Val, LLVMValueRef Ptr) => LLVM.BuildStore(this, Val, Ptr);

        /// <summary>LLVMBuildStructGEP: the typed-pointer form that LLVM 14 still has.</summary>
        public LLVMValueRef BuildStructGEP(LLVMValueRef Pointer, uint Idx, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildStructGEP(this, Pointer, Idx, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildSub(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildSub(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildSub(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildSub(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildSwitch(LLVMValueRef V, LLVMBasicBlockRef Else, uint NumCases) => LLVM.BuildSwitch(this, V, Else, NumCases);

        public LLVMValueRef BuildTruncOrBitCast(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildTruncOrBitCast(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildUDiv(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildUDiv(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildUDiv(LLVMValueRef LHS, LLVMValueRef RHS, ReadOnlySpan<char> Name) => BuildUDiv(LHS, RHS, Name.ToString());

        public LLVMValueRef BuildUIToFP(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildUIToFP(this, Val, DestTy, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildXor(LLVMValueRef LHS, LLVMValueRef RHS, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildXor(this, LHS, RHS, (sbyte*)name);
            }
        }

        public LLVMValueRef BuildZExt(LLVMValueRef Val, LLVMTypeRef DestTy, string Name = "")
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.BuildZExt(this, Val, DestTy, (sbyte*)name);
            }
        }

        /// <summary>
        /// This stub's property is read-only and calls LLVM even when Handle is zero. LLVMSharp's
        /// property also has a setter that calls SetCurrentDebugLocation, and its getter gives
        /// default on a zero handle.
        /// </summary>
        public LLVMValueRef CurrentDebugLocation => LLVM.GetCurrentDebugLocation(this);

        public void PositionAtEnd(LLVMBasicBlockRef Block) => LLVM.PositionBuilderAtEnd(this, Block);

        /// <summary>LLVMDisposeBuilder, once.</summary>
        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                LLVM.DisposeBuilder(this);
                Handle = IntPtr.Zero;
            }
        }
    }
}
