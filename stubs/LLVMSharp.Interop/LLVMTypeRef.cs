// Stand-in for LLVMSharp.Interop over Debian's LLVM 14 (libLLVM-14.so.1): the package registry
// does not serve LLVMSharp. A type: the global context's basic types, derived types, struct bodies.

using System;

namespace LLVMSharp.Interop
{
    public unsafe partial struct LLVMTypeRef : IEquatable<LLVMTypeRef>
    {
        public IntPtr Handle;

        public LLVMTypeRef(IntPtr handle)
        {
            Handle = handle;
        }

        public static implicit operator LLVMTypeRef(LLVMOpaqueType* value) => new LLVMTypeRef((IntPtr)value);

        public static implicit operator LLVMOpaqueType*(LLVMTypeRef value) => (LLVMOpaqueType*)value.Handle;

        public static bool operator ==(LLVMTypeRef left, LLVMTypeRef right) => left.Handle == right.Handle;

        public static bool operator !=(LLVMTypeRef left, LLVMTypeRef right) => left.Handle != right.Handle;

        public override bool Equals(object obj) => obj is LLVMTypeRef other && Equals(other);

        public bool Equals(LLVMTypeRef other) => Handle == other.Handle;

        public override int GetHashCode() => Handle.GetHashCode();

        public static LLVMTypeRef Int1 => LLVM.Int1Type();

        public static LLVMTypeRef Int8 => LLVM.Int8Type();

        public static LLVMTypeRef Int16 => LLVM.Int16Type();

        public static LLVMTypeRef Int32 => LLVM.Int32Type();

        public static LLVMTypeRef Int64 => LLVM.Int64Type();

        public static LLVMTypeRef Float => LLVM.FloatType();

        public static LLVMTypeRef Double => LLVM.DoubleType();

        public static LLVMTypeRef Void => LLVM.VoidType();

        public static LLVMTypeRef CreateArray(LLVMTypeRef ElementType, uint ElementCount) => LLVM.ArrayType(ElementType, ElementCount);

        public static LLVMTypeRef CreateFunction(LLVMTypeRef ReturnType, LLVMTypeRef[] ParamTypes, bool IsVarArg = false)
        {
            fixed (LLVMTypeRef* types = ParamTypes)
            {
                return LLVM.FunctionType(ReturnType, (LLVMOpaqueType**)types, (uint)ParamTypes.Length, IsVarArg ? 1 : 0);
            }
        }

        /// <summary>LLVMPointerType: a typed pointer, as LLVM 14 makes by default.</summary>
        public static LLVMTypeRef CreatePointer(LLVMTypeRef ElementType, uint AddressSpace) => LLVM.PointerType(ElementType, AddressSpace);

        /// <summary>LLVMStructType: a literal struct in the global context.</summary>
        public static LLVMTypeRef CreateStruct(LLVMTypeRef[] ElementTypes, bool Packed)
        {
            fixed (LLVMTypeRef* types = ElementTypes)
            {
                return LLVM.StructType((LLVMOpaqueType**)types, (uint)ElementTypes.Length, Packed ? 1 : 0);
            }
        }

        /// <summary>LLVMGetElementType: the pointee of a typed pointer, the element of an array or vector.</summary>
        public LLVMTypeRef ElementType => LLVM.GetElementType(this);

        /// <summary>LLVMGetIntTypeWidth, which LLVM defines for integer types.</summary>
        public uint IntWidth => LLVM.GetIntTypeWidth(this);

        public LLVMTypeKind Kind => LLVM.GetTypeKind(this);

        /// <summary>LLVMSizeOf: the size as a constant expression.</summary>
        public LLVMValueRef SizeOf => LLVM.SizeOf(this);

        /// <summary>LLVMGetStructName (copied; LLVM keeps its own).</summary>
        public string StructName => Utf8.Copy(LLVM.GetStructName(this));

        public void StructSetBody(LLVMTypeRef[] ElementTypes, bool Packed)
        {
            fixed (LLVMTypeRef* types = ElementTypes)
            {
                LLVM.StructSetBody(this, (LLVMOpaqueType**)types, (uint)ElementTypes.Length, Packed ? 1 : 0);
            }
        }

        /// <summary>The type as IR text (LLVMPrintTypeToString).</summary>
        public override string ToString() => Handle == IntPtr.Zero ? string.Empty : Utf8.TakeMessage(LLVM.PrintTypeToString(this));
    }
}
