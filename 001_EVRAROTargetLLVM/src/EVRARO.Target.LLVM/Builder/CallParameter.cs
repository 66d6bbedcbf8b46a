/*
 * Bundles a call's Parameter with its zero-based argument position, the LLVM type used to pass it
 * and an optional stack value; Name, Type, Passing and Direction are read through from the
 * Parameter, with Type converted by AsLLVMType.
 */
using EVRARO.Target.Builder.Itf;
using EVRARO.Target.LLVM.Extensions;

using JetBrains.Annotations;

namespace EVRARO.Target.LLVM.Builder
{
    internal struct CallParameter
    {
        public CallParameter([NotNull] Parameter parameter, uint position0Based, [NotNull] ILLVMType passingType, [CanBeNull] IValue stackValue = null)
        {
            Parameter = parameter;
            Position0Based = position0Based;
            PassingType = passingType;
            StackValue = stackValue;
        }


        [NotNull]
        public Parameter Parameter { get; }

        [NotNull]
        public string Name => Parameter.Name;

        [NotNull]
        public ILLVMType Type => Parameter.Type.AsLLVMType();

        public ParameterPassing Passing => Parameter.Passing;

        public ParameterDirection Direction => Parameter.Direction;

        public uint Position0Based { get; }

        [NotNull]
        public ILLVMType PassingType { get; }

        /// <summary>
        /// This is the only settable member, and since this is a struct, assigning it on a copy
        /// leaves other copies unchanged.
        /// </summary>
        [CanBeNull]
        public IValue StackValue { get; set; }
    }
}
