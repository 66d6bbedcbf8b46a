/*
 * Builds a function's symbol from its printed name so that overloads get distinct symbols. For
 * each parameter it appends the separator $$, a direction code, a passing code and the type's
 * printed name. For example, F in namespace A with one input passed by value, of a type printed T,
 * becomes A.F$$IVT. A second parameter that is a by-reference output of type U adds $$ORU. Null or
 * empty parameters leave just A.F.
 */
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    /// <summary>
    /// Makes the symbol of a function from its name and its parameters, so that overloads do not clash:
    /// the printed name and, per parameter, <c>$$</c>, its direction and passing codes and its type name.
    /// </summary>
    [PublicAPI]
    public static class Mangling
    {
        private const string ParameterSeparator = "$$";

        /// <summary>
        /// Only name.ToString() is read, so the caller's name is not changed through the ref.
        /// </summary>
        [NotNull]
        public static string MangleFunction(ref FullyQualifiedName name, [CanBeNull, ItemNotNull] IEnumerable<Parameter> parameters)
        {
            var symbol = new StringBuilder(name.ToString());
            if (parameters == null)
            {
                return symbol.ToString();
            }

            foreach (var parameter in parameters)
            {
                symbol.Append(ParameterSeparator)
                    .Append(DirectionCode(parameter.Direction))
                    .Append(PassingCode(parameter.Passing))
                    .Append(parameter.Type.Name.ToString());
            }

            return symbol.ToString();
        }

        private static char DirectionCode(ParameterDirection direction)
        {
            switch (direction)
            {
                case ParameterDirection.Input:
                    return 'I';
                case ParameterDirection.Output:
                    return 'O';
                case ParameterDirection.CopyInOut:
                    return 'C';
                default:
                    // A direction outside the three named values, which a cast from an integer can
                    // produce, throws BuilderException instead of adding a code.
                    throw new BuilderException($"Unknown parameter direction {direction}.");
            }
        }

        private static char PassingCode(ParameterPassing passing)
        {
            switch (passing)
            {
                case ParameterPassing.None:
                    return 'N';
                case ParameterPassing.ByValue:
                    return 'V';
                case ParameterPassing.ByReference:
                    return 'R';
                default:
                    throw new BuilderException($"Unknown parameter passing {passing}.");
            }
        }
    }

    /// <summary>
    /// Takes the name by value and passes that copy by ref. This lets it work on names that cannot
    /// be passed by ref, such as one converted from a string.
    /// </summary>
    [PublicAPI]
    public static class FullyQualifiedNameExtensions
    {
        /// <inheritdoc cref="Mangling.MangleFunction"/>
        [NotNull]
        public static string MangleFunction(this FullyQualifiedName name, [CanBeNull, ItemNotNull] IEnumerable<Parameter> parameters)
            => Mangling.MangleFunction(ref name, parameters);
    }
}
