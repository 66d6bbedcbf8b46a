/*
 * Pairs an LLVM type reference with a qualified name, signedness, character and scalar flags, a
 * replaceable default initializer and optional debug metadata, exposing them through ILLVMType.
 */
using System.Diagnostics.CodeAnalysis;
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;
using JetBrains.Annotations;
using LLVMSharp.Interop;

namespace EVRARO.Target.LLVM.Builder
{
    internal class LLVMType : ILLVMType
    {
        /// <summary>
        /// Unset flags default to false; the string name converts implicitly to FullyQualifiedName.
        /// </summary>
        public LLVMType([NotNull] string name, LLVMTypeRef type, [NotNull] LLVMValueInitializer initializer, bool signed = false, bool isChar = false, bool isScalar = false)
        {
            Name = name;
            Ref = type;
            DefaultInitializer = initializer;
            IsScalar = isScalar;
            IsSigned = signed;
            IsChar = isChar;
        }

        public FullyQualifiedName Name { get; }

        public bool IsSigned { get; }

        public bool IsChar { get; }

        public bool IsInteger => Ref.IsInteger();

        public bool IsScalar { get; }


        public LLVMValueInitializer DefaultInitializer { get; set; }

        public LLVMMetadataRef TypeDebugInfo { get; set; }


        /// <summary>
        /// Returns the same settable initializer, so replacing it also changes what IType callers
        /// get.
        /// </summary>
        IInitializer IType.DefaultInitializer => DefaultInitializer;


        public LLVMTypeRef Ref { get; }

        [ExcludeFromCodeCoverage]
        public override string ToString() { return Name.ToString(); }
    }
}
