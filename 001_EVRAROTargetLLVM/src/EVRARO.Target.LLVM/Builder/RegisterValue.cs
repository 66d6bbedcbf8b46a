/*
 * Wraps an LLVM value produced by an instruction or a constant, optionally with its type and a
 * reference-semantic flag. NewImmediate turns a raw byte buffer into an LLVM constant of the given
 * integer or floating-point type by matching that type against a fixed set. Null builds a typed
 * null-pointer constant that is marked with reference semantics.
 */
using System;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    /// <summary>
    /// A value representing a constant. Most likely the result of an instruction
    /// </summary>
    internal class RegisterValue : LLVMValue
    {
        /// <inheritdoc />
        public RegisterValue(LLVMValueRef @ref, bool useReferenceSemantic = false) : base(@ref, null, false, useReferenceSemantic)
        {
        }
        
        /// <inheritdoc />
        public RegisterValue(LLVMValueRef @ref, [NotNull] ILLVMType type, bool useReferenceSemantic = false) : base(@ref, type, false, useReferenceSemantic)
        {
        }

        /// <summary>
        /// This reads the LLVM type of the wrapped value itself, not the type passed to the
        /// constructor.
        /// </summary>
        public bool IsPointerValue => Ref.TypeOf.IsPointer();
        
        /// <summary>
        /// Creates a new immediate value from bytes
        /// </summary>
        /// <param name="type">The type of the immediate</param>
        /// <param name="bytes">The bytes of the immediate</param>
        /// <returns></returns>
        [NotNull]
        public static RegisterValue NewImmediate([NotNull] ILLVMType type, [NotNull] byte[] bytes)
        {
            return new RegisterValue(FromBytes(type, bytes), type);
        }

        /// <summary>
        /// Creates a new null pointer
        /// </summary>
        /// <param name="type">The pointee type</param>
        /// <returns>The null pointer</returns>
        public static RegisterValue Null(IType type)
        {
            return new RegisterValue(LLVMValueRef.CreateConstPointerNull(type.Ref()), type.AsLLVMType(), useReferenceSemantic: true);
        }
        
        [NotNull]
        private static LLVMValueRef FromBytes([NotNull] ILLVMType type, byte[] bytes)
        {
            if (type.Ref.Equals(LLVMTypeRef.Int1))
            {
                // Only the first byte is read, and any nonzero value becomes 1.
                return bytes[0] == 0 ? LLVMValueRef.CreateConstInt(type.Ref, 0, type.IsSigned) : LLVMValueRef.CreateConstInt(type.Ref, 1, type.IsSigned);
            }
            if (type.Ref.Equals(LLVMTypeRef.Int8))
            {
                return LLVMValueRef.CreateConstInt(type.Ref, bytes[0], type.IsSigned);
            }
            if (type.Ref.Equals(LLVMTypeRef.Int16))
            {
                // BitConverter reads in the host's byte order, so on a little-endian machine the
                // bytes 0x01, 0x02 give 513. The buffer must hold at least as many bytes as the
                // type is wide, or BitConverter throws.
                return LLVMValueRef.CreateConstInt(type.Ref, BitConverter.ToUInt16(bytes, 0), type.IsSigned);
            }
            if (type.Ref.Equals(LLVMTypeRef.Int32))
            {
                return LLVMValueRef.CreateConstInt(type.Ref, BitConverter.ToUInt32(bytes, 0), type.IsSigned);
            }
            if (type.Ref.Equals(LLVMTypeRef.Int64))
            {
                return LLVMValueRef.CreateConstInt(type.Ref, BitConverter.ToUInt64(bytes, 0), type.IsSigned);
            }
            if (type.Ref.Equals(LLVMTypeRef.Float))
            {
                // The four bytes are reinterpreted as a float and then widened to double for
                // CreateConstReal, which preserves the value exactly.
                return LLVMValueRef.CreateConstReal(type.Ref, BitConverter.ToSingle(bytes, 0));
            }
            if (type.Ref.Equals(LLVMTypeRef.Double))
            {
                return LLVMValueRef.CreateConstReal(type.Ref, BitConverter.ToDouble(bytes, 0));
            }
            // Any type outside i1, i8, i16, i32, i64, float and double, such as a pointer or a
            // struct, ends up here.
            throw new BuilderException("Unexpected type for immediate type");
        }
    }
}
