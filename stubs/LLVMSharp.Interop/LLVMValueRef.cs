// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. A value: constants, globals, functions, instructions.

using System;

namespace LLVMSharp.Interop
{
    public unsafe partial struct LLVMValueRef : IEquatable<LLVMValueRef>
    {
        public IntPtr Handle;

        public LLVMValueRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMValueRef(LLVMOpaqueValue* value) => new LLVMValueRef((IntPtr)value);

        public static implicit operator LLVMOpaqueValue*(LLVMValueRef value) => (LLVMOpaqueValue*)value.Handle;

        public static bool operator ==(LLVMValueRef left, LLVMValueRef right) => left.Handle == right.Handle;

        public static bool operator !=(LLVMValueRef left, LLVMValueRef right) => left.Handle != right.Handle;

        public override bool Equals(object obj) => obj is LLVMValueRef other && Equals(other);

        public bool Equals(LLVMValueRef other) => Handle == other.Handle;

        public override int GetHashCode() => Handle.GetHashCode();

        public static LLVMValueRef CreateConstArray(LLVMTypeRef ElementTy, LLVMValueRef[] ConstantVals)
        {
            fixed (LLVMValueRef* values = ConstantVals)
            {
                return LLVM.ConstArray(ElementTy, (LLVMOpaqueValue**)values, (uint)ConstantVals.Length);
            }
        }

        public static LLVMValueRef CreateConstBitCast(LLVMValueRef ConstantVal, LLVMTypeRef ToType) => LLVM.ConstBitCast(ConstantVal, ToType);

        /// <summary>LLVMConstGEP: the typed-pointer form that LLVM 14 still has (the element type comes from the pointer).</summary>
        public static LLVMValueRef CreateConstGEP(LLVMValueRef ConstantVal, LLVMValueRef[] ConstantIndices)
        {
            fixed (LLVMValueRef* indices = ConstantIndices)
            {
                return LLVM.ConstGEP(ConstantVal, (LLVMOpaqueValue**)indices, (uint)ConstantIndices.Length);
            }
        }

        public static LLVMValueRef CreateConstInt(LLVMTypeRef IntTy, ulong N, bool SignExtend = false) => LLVM.ConstInt(IntTy, N, SignExtend ? 1 : 0);

        public static LLVMValueRef CreateConstIntToPtr(LLVMValueRef ConstantVal, LLVMTypeRef ToType) => LLVM.ConstIntToPtr(ConstantVal, ToType);

        public static LLVMValueRef CreateConstNamedStruct(LLVMTypeRef StructTy, LLVMValueRef[] ConstantVals)
        {
            fixed (LLVMValueRef* values = ConstantVals)
            {
                return LLVM.ConstNamedStruct(StructTy, (LLVMOpaqueValue**)values, (uint)ConstantVals.Length);
            }
        }

        public static LLVMValueRef CreateConstPointerCast(LLVMValueRef ConstantVal, LLVMTypeRef ToType) => LLVM.ConstPointerCast(ConstantVal, ToType);

        public static LLVMValueRef CreateConstPointerNull(LLVMTypeRef Ty) => LLVM.ConstPointerNull(Ty);

        public static LLVMValueRef CreateConstPtrToInt(LLVMValueRef ConstantVal, LLVMTypeRef ToType) => LLVM.ConstPtrToInt(ConstantVal, ToType);

        public static LLVMValueRef CreateConstReal(LLVMTypeRef RealTy, double N) => LLVM.ConstReal(RealTy, N);

        /// <summary>LLVMConstStruct: a literal struct in the global context.</summary>
        public static LLVMValueRef CreateConstStruct(LLVMValueRef[] ConstantVals, bool Packed)
        {
            fixed (LLVMValueRef* values = ConstantVals)
            {
                return LLVM.ConstStruct((LLVMOpaqueValue**)values, (uint)ConstantVals.Length, Packed ? 1 : 0);
            }
        }

        public LLVMBasicBlockRef EntryBasicBlock => LLVM.GetEntryBasicBlock(this);

        /// <summary>
        /// In this stub Initializer, IsGlobalConstant, Linkage, Visibility and Volatile can only be
        /// set, while LLVMSharp also gives each of them a getter that reads the value back from
        /// LLVM.
        /// </summary>
        public LLVMValueRef Initializer
        {
            set => LLVM.SetInitializer(this, value);
        }

        public bool IsGlobalConstant
        {
            set => LLVM.SetGlobalConstant(this, value ? 1 : 0);
        }

        public LLVMLinkage Linkage
        {
            set => LLVM.SetLinkage(this, value);
        }

        /// <summary>LLVMGetValueName2 (copied; LLVM keeps its own) and LLVMSetValueName2.</summary>
        public string Name
        {
            get
            {
                if (Handle == IntPtr.Zero)
                {
                    return string.Empty;
                }

                nuint length;
                var name = LLVM.GetValueName2(this, &length);
                return Utf8.Copy(name, length);
            }

            set
            {
                var bytes = Utf8.Encode(value);
                fixed (byte* name = bytes)
                {
                    LLVM.SetValueName2(this, (sbyte*)name, (nuint)(bytes.Length - 1));
                }
            }
        }

        public LLVMTypeRef TypeOf => LLVM.TypeOf(this);

        public LLVMVisibility Visibility
        {
            set => LLVM.SetVisibility(this, value);
        }

        /// <summary>LLVMSetVolatile, which LLVM defines for loads, stores and atomic instructions.</summary>
        public bool Volatile
        {
            set => LLVM.SetVolatile(this, value ? 1 : 0);
        }

        /// <summary>LLVMAppendBasicBlock (for function bodies): a new block at the end of this function.</summary>
        public LLVMBasicBlockRef AppendBasicBlock(string Name)
        {
            fixed (byte* name = Utf8.Encode(Name))
            {
                return LLVM.AppendBasicBlock(this, (sbyte*)name);
            }
        }

        public LLVMValueRef GetParam(uint Index) => LLVM.GetParam(this, Index);

        /// <summary>The value as IR text (LLVMPrintValueToString).</summary>
        public override string ToString() => Handle == IntPtr.Zero ? string.Empty : Utf8.TakeMessage(LLVM.PrintValueToString(this));
    }
}
