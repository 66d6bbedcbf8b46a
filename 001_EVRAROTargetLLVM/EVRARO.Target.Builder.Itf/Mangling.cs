using System.Collections.Generic;
using System.Globalization;
using System.Text;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    /// <summary>
    /// Makes the symbol of a function from its name and its parameters, so that overloads do not clash.
    /// </summary>
    /// <remarks>
    /// The symbol is the printed name, escaped, and, when there are parameters, <c>$$</c> and per
    /// parameter its direction, its passing and its escaped type name, joined by <c>$$</c>.
    /// Escaping keeps ASCII letters, digits, <c>_</c> and <c>.</c> (a leading digit excepted) and writes
    /// every other UTF-16 unit as <c>$</c> and four hex digits. An escaped text holds a <c>$</c> only before
    /// a hex digit, so <c>$$</c> separates unambiguously, and the symbol uses only characters that LLVM
    /// takes in an unquoted name. Parameter names and the return type do not take part.
    /// </remarks>
    [PublicAPI]
    public static class Mangling
    {
        private const string ParameterSeparator = "$$";

        [NotNull]
        public static string MangleFunction(ref FullyQualifiedName name, [CanBeNull, ItemNotNull] IEnumerable<Parameter> parameters)
        {
            var symbol = new StringBuilder();
            AppendEscaped(symbol, name.ToString());
            if (parameters == null)
            {
                return symbol.ToString();
            }

            foreach (var parameter in parameters)
            {
                symbol.Append(ParameterSeparator)
                    .Append(DirectionCode(parameter.Direction))
                    .Append(PassingCode(parameter.Passing));
                AppendEscaped(symbol, parameter.Type.Name.ToString());
            }

            return symbol.ToString();
        }

        private static void AppendEscaped([NotNull] StringBuilder symbol, [NotNull] string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                var isDigit = c >= '0' && c <= '9';
                var keep = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || c == '.' || (isDigit && i > 0);
                if (keep)
                {
                    symbol.Append(c);
                }
                else
                {
                    symbol.Append('$').Append(((int) c).ToString("X4", CultureInfo.InvariantCulture));
                }
            }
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

    [PublicAPI]
    public static class FullyQualifiedNameExtensions
    {
        /// <inheritdoc cref="Mangling.MangleFunction"/>
        [NotNull]
        public static string MangleFunction(this FullyQualifiedName name, [CanBeNull, ItemNotNull] IEnumerable<Parameter> parameters)
            => Mangling.MangleFunction(ref name, parameters);
    }
}
