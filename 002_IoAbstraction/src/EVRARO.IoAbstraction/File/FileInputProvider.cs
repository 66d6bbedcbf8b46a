/*
 * Maps a folder on disk to the input and output abstractions. FileInput wraps one file as a named
 * source text. FolderInputProvider recursively turns every file matching a pattern into a
 * FileInput. FileOutput hands out file streams under a root folder and remembers the names it
 * opened. I/O and access errors while gathering inputs are logged and turned into a null result
 * rather than thrown.
 */
using JetBrains.Annotations;
using EVRARO.Text;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EVRARO.IoAbstraction.File
{
    public sealed class FileInput : IInput
    {
        public string Name { get; }

        public SourceText Content { get; }


        public FileInput(string filename)
        {
            // A null filename makes GetFileNameWithoutExtension return null, which is turned into
            // ArgumentNullException; the name drops the folder and extension, so "a/b.txt" becomes
            // "b".
            Name = Path.GetFileNameWithoutExtension(filename) ?? throw new ArgumentNullException(nameof(filename));
            Content = new SourceFileText(filename);

            #pragma warning disable 219
            // trigger read of file so exception is thrown immediately in case of bad file or access denied blocks etc
            var _ = Content.Length;
            #pragma warning restore 219
        }
    }

    public sealed class FileOutput : IOutput
    {
        [NotNull]
        private string RootDir { get; }

        [NotNull]
        private HashSet<string> OpenedStreams { get; } = new HashSet<string>();


        public FileOutput([NotNull] string rootDir)
        {
            RootDir = rootDir ?? throw new ArgumentNullException(nameof(rootDir));
        }


        public Stream CreateOrOpenStream(string name, bool forceCreate = false, bool truncate = false)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            var filename = Path.Combine(RootDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            // With forceCreate the mode is Create, otherwise OpenOrCreate; for an existing file,
            // truncate overrides either with Truncate. With both flags false an existing file
            // opens at position 0 and keeps any bytes beyond what is written.
            var mode = forceCreate ? FileMode.Create : FileMode.OpenOrCreate;
            if (System.IO.File.Exists(filename))
            {
                mode = truncate ? FileMode.Truncate : mode;
            }

            var s = System.IO.File.Open(filename, mode);
            // Records only names opened through this instance, so files already in the folder are
            // not listed, and a repeated name appears once.
            OpenedStreams.Add(name);
            return s;
        }

        public IEnumerable<string> EnumerateStreamNames()
        {
            return OpenedStreams;
        }
    }

    public class FolderInputProvider : IInputProvider
    {
        public string InputDirectory { get; }

        private ILogger Logger { get; }


        public FolderInputProvider([NotNull] string inputDirectory, [NotNull] ILogger logger)
        {
            InputDirectory = inputDirectory ?? throw new ArgumentNullException(nameof(inputDirectory));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }


        /// <summary>
        /// Gets all files in directory with given extension and returns them as sources.
        /// </summary>
        /// <returns>All inputs or null on error.</returns>
        public virtual IList<IInput> GetInputs(string fileExt)
        {
            return FuncExtensions.SafeExecute(() =>
            {
                var dirInfo = new DirectoryInfo(InputDirectory);
                return dirInfo.GetFiles(fileExt, SearchOption.AllDirectories).Select(input => new FileInput(input.FullName)).ToList<IInput>();
            }, InputDirectory, Logger);
        }
    }
}
