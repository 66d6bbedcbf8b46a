/*
 * Wraps an LLVMSharp value handle with an optional type and two flags, and sets the value's
 * initializer from a separate initializer object.
 */
using System;
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;

namespace EVRARO.Target.LLVM.Builder
{
    internal abstract class LLVMValue : IValue
    {
        /// <summary>
        /// Not readonly, so derived classes can replace the handle; Ref always reads its current
        /// value.
        /// </summary>
        protected LLVMSharp.Interop.LLVMValueRef @ref;

        protected LLVMValue(LLVMSharp.Interop.LLVMValueRef @ref, [CanBeNull] ILLVMType type, bool doImplicitDeref = false, bool useReferenceSemantic = false)
        {
            this.@ref = @ref;
            Type = type;
            DoImplicitDeref = doImplicitDeref;
            UseReferenceSemantic = useReferenceSemantic;
        }

        public LLVMSharp.Interop.LLVMValueRef Ref => @ref;

        [CanBeNull]
        public ILLVMType Type { get; }
        /// <summary>
        /// Unlike UseReferenceSemantic, this flag can change after construction.
        /// </summary>
        public bool DoImplicitDeref { get; set; }
        public bool UseReferenceSemantic { get; }
        /// <summary>
        /// Copies the initializer's stored handle onto the wrapped value; a null initializer throws
        /// NullReferenceException.
        /// </summary>
        public void SetInitializer([NotNull] LLVMValueInitializer initializer) => @ref.Initializer = initializer.InitialValue;
    }

    internal class LLVMValueInitializer : IInitializer
    {
        public LLVMValueInitializer(LLVMSharp.Interop.LLVMValueRef initialValue) => InitialValue = initialValue;

        public LLVMSharp.Interop.LLVMValueRef InitialValue { get; }
    }
}
