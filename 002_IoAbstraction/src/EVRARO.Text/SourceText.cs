using JetBrains.Annotations;
using System;

namespace EVRARO.Text
{
    /// <summary>
    /// The text of a source; <see cref="ToString"/> gives its content.
    /// </summary>
    public abstract class SourceText
    {
        /// <summary>
        /// The file the text comes from, if any.
        /// </summary>
        [CanBeNull]
        public string Filename { get; }

        /// <summary>
        /// The number of characters of the text.
        /// </summary>
        public int Length => ToString().Length;


        protected SourceText([CanBeNull] string filename)
        {
            Filename = filename;
        }

        /// <summary>
        /// Gives the content.
        /// </summary>
        [NotNull]
        public abstract override string ToString();
    }

    /// <summary>
    /// The text of a file, read on first use.
    /// </summary>
    public sealed class SourceFileText : SourceText
    {
        [CanBeNull]
        private string _content;


        public SourceFileText([NotNull] string path)
            : base(path ?? throw new ArgumentNullException(nameof(path)))
        {
        }

        public override string ToString()
        {
            return _content ?? (_content = System.IO.File.ReadAllText(Filename));
        }
    }

    /// <summary>
    /// A text held in memory.
    /// </summary>
    public sealed class StringText : SourceText
    {
        [NotNull]
        private string Content { get; }


        public StringText([NotNull] string content, [CanBeNull] string filename)
            : base(filename)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public override string ToString()
        {
            return Content;
        }
    }
}
