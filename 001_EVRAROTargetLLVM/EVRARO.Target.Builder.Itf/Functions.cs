/*
 * Declares how code is emitted. A Parameter describes a function's signature and an Argument the
 * values of a call. An IFunction makes block builders, named values and immediates, and a block
 * builder emits instructions into one block and yields an IBasicBlock through Build. The Label
 * property sits on both the builder and the built block, so branches, gotos and switches can name
 * a block before that block is built. Values are opaque IValue handles that these calls take and
 * return, and intrinsic calls are named by the constants of KnownIntrinsics.
 */
using System;
using System.Collections.Generic;
using EVRARO.Target.Builder.Itf.DebugInfo;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    [PublicAPI]
    public enum ParameterDirection
    {
        /// <summary>
        /// Mangling writes Input, Output and CopyInOut as the codes I, O and C in a function's
        /// symbol.
        /// </summary>
        Input,
        Output,
        CopyInOut,
    }

    [PublicAPI]
    public enum ParameterPassing
    {
        /// <summary>
        /// Mangling writes these as N, V and R, right after the direction code.
        /// </summary>
        None,
        ByValue,
        ByReference,
    }

    [PublicAPI]
    public class Parameter
    {
        /// <summary>
        /// Type and name throw ArgumentNullException when null. The other arguments default to an
        /// input parameter with passing None, not the instance, and no default value. Mangling
        /// reads only the direction, the passing and the type's name, so two parameters that differ
        /// only in name or default value give the same symbol.
        /// </summary>
        public Parameter([NotNull] IType type, [NotNull] string name,
            ParameterDirection direction = ParameterDirection.Input,
            ParameterPassing passing = ParameterPassing.None,
            bool isInstance = false,
            [CanBeNull] IInitializer defaultValue = null)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Direction = direction;
            Passing = passing;
            IsInstance = isInstance;
            DefaultValue = defaultValue;
        }

        [NotNull]
        public IType Type { get; }

        [NotNull]
        public string Name { get; }

        public ParameterDirection Direction { get; }

        public ParameterPassing Passing { get; }

        /// <summary>Whether the parameter is the instance ("this") of a method.</summary>
        public bool IsInstance { get; }

        [CanBeNull]
        public IInitializer DefaultValue { get; }
    }

    /// <summary>A value handed to the parameter with the given name in a call.</summary>
    [PublicAPI]
    public readonly struct Argument
    {
        /// <summary>
        /// A null parameter name throws ArgumentNullException, but the value may be null.
        /// </summary>
        public Argument([NotNull] string parameterName, [CanBeNull] IValue value)
        {
            ParameterName = parameterName ?? throw new ArgumentNullException(nameof(parameterName));
            Value = value;
        }

        [NotNull]
        public string ParameterName { get; }

        [CanBeNull]
        public IValue Value { get; }
    }

    /// <summary>
    /// Both IModule and IFunction extend this, so each is ended by its own Finish.
    /// </summary>
    [PublicAPI]
    public interface IFinishable
    {
        void Finish();
    }

    [PublicAPI]
    public interface IValue
    {
    }

    [PublicAPI]
    public interface ILabel
    {
    }

    [PublicAPI]
    public interface IBasicBlock
    {
        [NotNull]
        ILabel Label { get; }
    }

    /// <summary>
    /// Blocks come from CreateBasicBlockBuilder or CreateAssemblerBlock and enter the function
    /// through AddBasicBlock. Attributes and Finish come from the two base interfaces.
    /// </summary>
    [PublicAPI]
    public interface IFunction : IAttributable, IFinishable
    {
        [NotNull]
        IBasicBlockBuilder CreateBasicBlockBuilder();

        /// <summary>
        /// Makes a block from assembler text without a block builder. The result is an IBasicBlock
        /// like those that IBasicBlockBuilder.Build returns.
        /// </summary>
        [NotNull]
        IBasicBlock CreateAssemblerBlock([NotNull] string assembler);

        void AddBasicBlock([NotNull] IBasicBlock basicBlock);

        [NotNull]
        IValue CreateNamedValue([NotNull] string name, [NotNull] IType type, [CanBeNull] IInitializer initializer = null);

        [NotNull]
        IValue CreateStaticNamedValue([NotNull] string name, [NotNull] IType type, [CanBeNull] IInitializer initializer = null);

        [NotNull]
        IValue CreateRetentiveNamedValue([NotNull] string name, [NotNull] IType type, [CanBeNull] IInitializer initializer = null);

        /// <summary>
        /// The other named values take a local string, but the extern one is named by a
        /// FullyQualifiedName.
        /// </summary>
        [NotNull]
        IValue CreateExternNamedValue(FullyQualifiedName name, [NotNull] IType type);

        /// <summary>
        /// The constant comes as raw bytes, the same form that ITypeSystem.CreateScalarInitializer
        /// takes.
        /// </summary>
        [NotNull]
        IValue CreateImmediate([NotNull] IType type, [NotNull] IReadOnlyList<byte> value);

        void SetValueInitializer([NotNull] string name, [NotNull] IInitializer initializer);

        /// <summary>The stack slot of a parameter or the return value, or a named value, by its name.</summary>
        [NotNull]
        IValue GetValue([NotNull] string name);
    }

    [PublicAPI]
    public interface IBasicBlockBuilder
    {
        [NotNull]
        ILabel Label { get; }

        [NotNull]
        IValue CreateNullValue([NotNull] IType type);

        [NotNull]
        IValue CreateValue([NotNull] IType type);

        [NotNull]
        IValue CreateAdd([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateSub([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateMul([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateDiv([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateMod([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        /// <summary>
        /// This is the only arithmetic operation with two types: one for the result and a separate
        /// one for the exponent. The other arithmetic operations use one type for the operands and
        /// the result.
        /// </summary>
        [NotNull]
        IValue CreateExpt([NotNull] IType resultType, [NotNull] IType rhsType, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateOr([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateAnd([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateXOr([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateBitwiseNegation([NotNull] IType type, [NotNull] IValue lhs);

        /// <summary>
        /// Rotations and shifts give the count its own type, apart from the type of the input.
        /// </summary>
        [NotNull]
        IValue CreateRotateLeft([NotNull] IType inputType, [NotNull] IValue inputValue, [NotNull] IType countType, [NotNull] IValue countValue);

        [NotNull]
        IValue CreateRotateRight([NotNull] IType inputType, [NotNull] IValue inputValue, [NotNull] IType countType, [NotNull] IValue countValue);

        [NotNull]
        IValue CreateShiftLeft([NotNull] IType inputType, [NotNull] IValue inputValue, [NotNull] IType countType, [NotNull] IValue countValue);

        [NotNull]
        IValue CreateShiftRight([NotNull] IType inputType, [NotNull] IValue inputValue, [NotNull] IType countType, [NotNull] IValue countValue);

        [NotNull]
        IValue CreateCompareEqual([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateCompareNotEqual([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateCompareGreaterThan([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateCompareGreaterEqualThan([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateCompareLessThan([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        [NotNull]
        IValue CreateCompareLessEqualThan([NotNull] IType type, [NotNull] IValue lhs, [NotNull] IValue rhs);

        /// <summary>
        /// Conversions list the target type before the source type.
        /// </summary>
        [NotNull]
        IValue CreateConvert([NotNull] IType toType, [NotNull] IType fromType, [NotNull] IValue fromValue);

        [NotNull]
        IValue CreateDynamicConvert([NotNull] IType resultType, [NotNull] IType inputType, [NotNull] IValue inputValue);

        [NotNull]
        IValue CreateUnsafeConvert([NotNull] IType resultType, [NotNull] IType inputType, [NotNull] IValue inputValue);

        [NotNull]
        IValue CreateAddressOf([NotNull] IType type, [NotNull] IValue operand);

        [NotNull]
        IValue CreateDereference([NotNull] IType type, [NotNull] IValue operand);

        [NotNull]
        IValue CreateMemberAccess([NotNull] IType type, [NotNull] IValue instance, [NotNull] string memberName);

        /// <summary>
        /// Takes one (type, value) pair per index, so a single call addresses an element of a
        /// multi-dimensional array.
        /// </summary>
        [NotNull]
        IValue CreateArrayAccess([NotNull] IType arrayType, [NotNull] IValue arrayInstance, [NotNull] IEnumerable<(IType, IValue)> indices);

        void CreateAssign([NotNull] IType type, [NotNull] IValue target, [NotNull] IValue source);

        /// <returns>The returned value, or null when the function returns nothing.</returns>
        [CanBeNull]
        IValue CreateCall([NotNull] IFunction calledFunction, [NotNull] IReadOnlyCollection<Argument> arguments);

        /// <returns>The returned value, or null when the function returns nothing.</returns>
        [CanBeNull]
        IValue CreateVirtualCall([NotNull] IFunction calledFunction, [NotNull] IReadOnlyCollection<Argument> arguments);

        /// <param name="intrinsicName">One of <see cref="KnownIntrinsics"/>.</param>
        [CanBeNull]
        IValue CreateIntrinsicCall([NotNull] string intrinsicName, [NotNull] IReadOnlyCollection<Argument> arguments);

        void AddInlineAssembler([NotNull] string assembler);

        void CreateIfThenElse([NotNull] IValue conditionValue, [NotNull] ILabel thenBlockLabel, [NotNull] ILabel elseBlockLabel);

        /// <summary>
        /// Maps each case value to the label of its block. A selector that matches no key goes to
        /// defaultBlockLabel.
        /// </summary>
        void CreateSwitch([NotNull] IType typeOfSelector, [NotNull] IValue selector, [NotNull] IDictionary<IValue, ILabel> dictValue2Label, [NotNull] ILabel defaultBlockLabel);

        void CreateGoto([NotNull] ILabel label);

        /// <summary>
        /// Takes no value. The function's return value lives in the slot that IFunction.GetValue
        /// gives for the return parameter's name.
        /// </summary>
        void CreateReturn();

        /// <summary>
        /// Accepts null, unlike the other parameters of this builder.
        /// </summary>
        void SetCurrentInstructionLocation([CanBeNull] DebugLocation location);

        /// <summary>
        /// Ends the block builder and gives the block to pass to IFunction.AddBasicBlock.
        /// </summary>
        [NotNull]
        IBasicBlock Build();
    }

    /// <summary>Names of the intrinsics that <see cref="IBasicBlockBuilder.CreateIntrinsicCall"/> knows.</summary>
    [PublicAPI]
    public static class KnownIntrinsics
    {
        /// <summary>
        /// These names are passed as intrinsicName to IBasicBlockBuilder.CreateIntrinsicCall. The
        /// get and set pairs exist once for String and once for WString.
        /// </summary>
        public const string StringGetAt = "ax_GetAtST_String";
        public const string WStringGetAt = "ax_GetAtST_WString";
        public const string StringSetAt = "ax_SetAtST_String";
        public const string WStringSetAt = "ax_SetAtST_WString";
        public const string LowerBound = "ax_LowerBound";
        public const string UpperBound = "ax_UpperBound";
    }
}
