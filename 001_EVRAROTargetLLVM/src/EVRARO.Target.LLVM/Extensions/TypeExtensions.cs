/*
 * Bridges the builder's abstract IType to LLVM type handles and answers kind questions about them.
 * Every IType overload casts to ILLVMType first, so a type from another implementation throws
 * InvalidCastException. The LLVMTypeRef overloads only compare the type kind.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using LLVMSharp.Interop;
using EVRARO.Target.LLVM.Builder;

namespace EVRARO.Target.LLVM.Extensions
{
    internal static class TypeExtensions
    {
        public static ILLVMType AsLLVMType(this IType type) => (ILLVMType)type;

        public static LLVMTypeRef Ref(this IType type) => type.AsLLVMType().Ref;

        public static bool IsSigned([NotNull] this IType type) => type.AsLLVMType().IsSigned;

        public static bool IsInteger([NotNull] this IType type) => IsInteger(Ref(type));

        public static bool IsAnyFloat([NotNull] this IType type) => IsAnyFloat(Ref(type));

        public static bool IsArray([NotNull] this IType type) => IsArray(type.Ref());

        /// <summary>
        /// Integer types get an integer constant zero; every other type is given a real constant
        /// 0.0 through CreateConstReal.
        /// </summary>
        public static LLVMValueInitializer GetDefaultInitializerOfElementary(this LLVMTypeRef type)
        {
            if (IsInteger(type))
            {
                return new LLVMValueInitializer(LLVMValueRef.CreateConstInt(type, 0, false));
            }

            return new LLVMValueInitializer(LLVMValueRef.CreateConstReal(type, 0));
        }

        /// <summary>
        /// Returns the minimum signed value as its two's-complement bit pattern in a ulong: width 8
        /// gives -128, stored as 0xFFFFFFFFFFFFFF80. Width 1 gives 0, and any width other than 1,
        /// 8, 16, 32 or 64 throws BuilderException.
        /// </summary>
        public static ulong GetMinValueSignedInt(this LLVMTypeRef type)
        {
            switch (type.IntWidth)
            {
                case 1:
                    return 0;
                case 8:
                    return unchecked((ulong)sbyte.MinValue);
                case 16:
                    return unchecked((ulong)short.MinValue);
                case 32:
                    return unchecked((ulong)int.MinValue);
                case 64:
                    return unchecked((ulong)long.MinValue);
                default:
                    throw new BuilderException(string.Format("Unsupported bit width {0}", type.IntWidth));
            }
        }

        public static bool IsArray(this LLVMTypeRef type) => type.Kind == LLVMTypeKind.LLVMArrayTypeKind;

        public static bool IsInteger(this LLVMTypeRef type) => type.Kind == LLVMTypeKind.LLVMIntegerTypeKind;

        /// <summary>
        /// Only the 32-bit float and 64-bit double kinds count; other floating-point kinds return
        /// false.
        /// </summary>
        public static bool IsAnyFloat(this LLVMTypeRef type) => IsFloat(type) || IsDouble(type);

        public static bool IsFloat(this LLVMTypeRef type) => type.Kind == LLVMTypeKind.LLVMFloatTypeKind;

        public static bool IsDouble(this LLVMTypeRef type) => type.Kind == LLVMTypeKind.LLVMDoubleTypeKind;

        public static bool IsPointer(this LLVMTypeRef type) => type.Kind == LLVMTypeKind.LLVMPointerTypeKind;
    }
}
