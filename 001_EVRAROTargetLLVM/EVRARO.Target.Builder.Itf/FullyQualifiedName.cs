using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    /// <summary>
    /// The name of a module, type, function or variable: its parent parts and its local name, printed
    /// joined by <see cref="Separator"/>. A string converts to a name of one part, taken as it is.
    /// Two names are equal when their printed forms are equal (ordinal), so a name built from parts
    /// finds the entry stored under its printed string and vice versa.
    /// </summary>
    [PublicAPI]
    public readonly struct FullyQualifiedName : IEquatable<FullyQualifiedName>
    {
        public const string Separator = ".";

        [CanBeNull, ItemNotNull]
        private readonly string[] parts;

        [CanBeNull]
        private readonly string fullName;

        public FullyQualifiedName([NotNull] string localName)
            : this(localName, null)
        {
        }

        public FullyQualifiedName([NotNull] string localName, [CanBeNull, ItemNotNull] IEnumerable<string> parentParts)
        {
            if (localName == null)
            {
                throw new ArgumentNullException(nameof(localName));
            }

            var all = (parentParts ?? Enumerable.Empty<string>()).Append(localName).ToArray();
            if (all.Any(p => p == null))
            {
                throw new ArgumentException("A part of a name is null.", nameof(parentParts));
            }

            parts = all;
            fullName = string.Join(Separator, all);
        }

        /// <summary>All parts, the parents' first and the local name last.</summary>
        [NotNull, ItemNotNull]
        public IReadOnlyList<string> Parts => parts ?? Array.Empty<string>();

        [NotNull]
        public string LocalName => parts == null ? string.Empty : parts[parts.Length - 1];

        public static implicit operator FullyQualifiedName([NotNull] string name) => new FullyQualifiedName(name);

        public static bool operator ==(FullyQualifiedName left, FullyQualifiedName right) => left.Equals(right);

        public static bool operator !=(FullyQualifiedName left, FullyQualifiedName right) => !left.Equals(right);

        public bool Equals(FullyQualifiedName other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is FullyQualifiedName other && Equals(other);

        /// <summary>
        /// The same in every process: the LLVM target takes an interface's hash as its type id in the output.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = (int)2166136261;
                foreach (char c in ToString())
                {
                    hash = (hash ^ c) * 16777619;
                }

                return hash;
            }
        }

        [NotNull]
        public override string ToString() => fullName ?? string.Empty;
    }
}
