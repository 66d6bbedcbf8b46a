using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace EVRARO.Target.Builder.Itf
{
    /// <summary>
    /// A key and its value attached to a function or a type, e.g. "llvm:externC" or "io".
    /// </summary>
    [PublicAPI]
    public readonly struct Attribute
    {
        public Attribute([NotNull] string key, [CanBeNull] string value)
        {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            Value = value;
        }

        [NotNull]
        public string Key { get; }

        [CanBeNull]
        public string Value { get; }
    }

    /// <summary>
    /// Attributes by key (ordinal), empty by default. Adding an attribute replaces one with the same key.
    /// Copies do not share later additions.
    /// </summary>
    [PublicAPI]
    public struct AttributeContainer
    {
        [CanBeNull]
        private Attribute[] attributes;

        public void Add(in Attribute attribute)
        {
            var current = attributes ?? Array.Empty<Attribute>();
            var index = IndexOf(attribute.Key);
            Attribute[] next;
            if (index < 0)
            {
                next = new Attribute[current.Length + 1];
                Array.Copy(current, next, current.Length);
                index = current.Length;
            }
            else
            {
                next = (Attribute[]) current.Clone();
            }

            next[index] = attribute;
            attributes = next;
        }

        [NotNull]
        public IEnumerable<Attribute> GetAll() => attributes ?? Array.Empty<Attribute>();

        public bool TryGet([NotNull] string key, out Attribute attribute)
        {
            var index = IndexOf(key);
            attribute = index < 0 ? default : attributes[index];
            return index >= 0;
        }

        private int IndexOf([NotNull] string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (attributes != null)
            {
                for (var i = 0; i < attributes.Length; i++)
                {
                    if (string.Equals(attributes[i].Key, key, StringComparison.Ordinal))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
    }

    [PublicAPI]
    public static class AttributeContainerExtensions
    {
        /// <summary>
        /// Like <see cref="AttributeContainer.TryGet(string, out Attribute)"/>, but leaves
        /// <paramref name="attribute"/> as it is when there is no attribute with the key.
        /// </summary>
        public static bool TryGet(this AttributeContainer container, [NotNull] string key, ref Attribute attribute)
        {
            if (!container.TryGet(key, out var found))
            {
                return false;
            }

            attribute = found;
            return true;
        }
    }

    [PublicAPI]
    public interface IAttributable
    {
        void AddAttribute(in Attribute attribute);
    }
}
