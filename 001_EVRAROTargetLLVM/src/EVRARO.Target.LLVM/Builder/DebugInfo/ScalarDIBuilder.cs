/*
 * Builds LLVM debug types for scalars, pointers and typedefs through the DebugContext's DIBuilder
 * and target data. It also maps an LLVM type's char, integer and sign traits to the encoding code
 * given to a basic type.
 */
using System;
using EVRARO.Target.Builder.Itf.DebugInfo;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder.DebugInfo
{
    using LLVM = LLVMSharp.Interop.LLVM;

    internal static class ScalarDIBuilder
    {
        public static unsafe LLVMMetadataRef CreateScalarTypeDI([NotNull] DebugContext debugContext, [NotNull] ILLVMType type)
        {
            string name = type.Name.ToString();
            // A 16-bit char type is named wchar_t in the debug info, while all other types keep
            // their own name.
            if (type.IsChar)
            {
                if (type.Ref.IntWidth == 16u)
                {
                    name = "wchar_t";
                }
            }
            using MarshaledString n = new MarshaledString(name);
            uint encoding;
            encoding = ToDwarfTypeKind(type);
            LLVMTargetDataRef dl = debugContext.TargetData;
            ulong bits = LLVM.SizeOfTypeInBits(dl, type.Ref);
            // Sizes below a byte are raised to 8 bits, so a 1-bit integer is described as 8 bits
            // wide.
            return LLVM.DIBuilderCreateBasicType(debugContext.DIBuilder, n.Value, n.Length, Math.Max(8uL, bits), encoding, LLVMDIFlags.LLVMDIFlagZero);
        }
        
        public static unsafe LLVMMetadataRef CreatePointerTypeDI([NotNull] DebugContext debugContext, [NotNull] LLVMPointer pointer)
        {
             // Size and alignment come from an i8 pointer in address space 0, so every pointer
             // shares them; the ABI values are in bytes, hence the multiplication by 8, so 8 bytes
             // gives 64 bits.
             LLVMTypeRef llvmCharPointer = LLVMTypeRef.CreatePointer(LLVMTypeRef.Int8, 0);
             ulong pointerSize = LLVM.ABISizeOfType(debugContext.TargetData, llvmCharPointer) * 8;
             uint pointerAlignment = LLVM.ABIAlignmentOfType(debugContext.TargetData, llvmCharPointer) * 8;
             // The pointee's metadata is read as it stands and is not built here.
             LLVMMetadataRef pointeeType = pointer.PointeeType.TypeDebugInfo;
            return LLVM.DIBuilderCreatePointerType(debugContext.DIBuilder, pointeeType, pointerSize, pointerAlignment, 0, null, UIntPtr.Zero);
        }

        public static unsafe LLVMMetadataRef BuildTypedef(LLVMMetadataRef fromType, [NotNull] string aliasName, [NotNull] DebugContext debugContext, LLVMMetadataRef parentScope, [CanBeNull] DebugLocation location, uint alignmentInBits)
        {
            using MarshaledString marshaledAliasName = new MarshaledString(aliasName);
            return LLVM.DIBuilderCreateTypedef(debugContext.DIBuilder, fromType, marshaledAliasName.Value, marshaledAliasName.Length, location?.GetFile(debugContext.DIBuilder) ?? default, (uint) (location?.StartLine ?? 0), parentScope, alignmentInBits);
        }
        
        /// <summary>
        /// Chars of 8 bits get their own code, while wider chars share the code of signed integers.
        /// 1-bit integers and unsigned integers each get a separate code, and every non-char,
        /// non-integer type falls through to 4.
        /// </summary>
        private static uint ToDwarfTypeKind([NotNull] ILLVMType llvmType)
        {
            if (llvmType.IsChar)
            {
                if (llvmType.Ref.IntWidth == 8u)
                {
                    return 6u;
                }

                return 5u;
            }

            if (llvmType.IsInteger)
            {
                if (llvmType.Ref.IntWidth == 1u)
                {
                    return 2u;
                }

                if (!llvmType.IsSigned)
                {
                    return 7u;
                }

                return 5u;
            }

            return 4u;
        }
    }
}
