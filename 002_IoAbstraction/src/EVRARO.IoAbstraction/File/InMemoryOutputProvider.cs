/*
 * Supplies the remaining input and output implementations and helpers. InMemoryOutput keeps every
 * named stream in a dictionary and can rebuild a stream its writer has already disposed. This lets
 * ZipOutputProvider collect all output in memory and, on Dispose, copy each stream into one zip
 * file. FolderOutputProvider prepares a folder by creating it or deleting known output files from
 * it, then returns a FileOutput, and MultipleInputProvider concatenates the inputs of several
 * providers. SafeExecute, PathUtils and TemporaryDirectory wrap common filesystem steps, turning
 * I/O and access errors into logged messages and null or default results.
 */
using JetBrains.Annotations;
using EVRARO.Text;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EVRARO.IoAbstraction.File
{
    [PublicAPI]
    public class InMemoryOutput : IOutput
    {
        /// <summary>
        /// A MemoryStream that records its length as it is disposed, because Length throws once the
        /// stream is closed, while the bytes are still needed to reopen it.
        /// </summary>
        public sealed class WrappedMemoryStream : MemoryStream
        {          
            public long LengthBeforeDisposing { get; private set; }

            protected override void Dispose(bool disposing)
            {
                // CanRead is false after the first disposal, so a second Dispose keeps the
                // recorded length instead of reading Length on a closed stream.
                if(this.CanRead)
                    LengthBeforeDisposing = Length;
                
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Holds one stream per name; a later forceCreate replaces the entry, so earlier content
        /// under that name is dropped from the map.
        /// </summary>
        public Dictionary<string, WrappedMemoryStream> Name2Stream { get; } = new Dictionary<string, WrappedMemoryStream>();


        public Stream CreateOrOpenStream(string name, bool forceCreate = false, bool truncate = false)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // An existing stream is returned as is, keeping its current position, unless it was
            // disposed or must be truncated.
            if (!forceCreate && Name2Stream.TryGetValue(name, out var wms)) {

                if (!wms.CanRead) 
                {
                    var reopened = new WrappedMemoryStream();
                    // Copies the first LengthBeforeDisposing bytes of the old buffer into a fresh
                    // stream; for example, a stream disposed at 10 bytes comes back holding those
                    // 10 bytes with position 0.
                    reopened.Write(wms.GetBuffer(), 0, (int)wms.LengthBeforeDisposing);
                    reopened.Position = 0;
                    Name2Stream[name] = wms = reopened;
                }

                if (truncate)
                {
                    // SetLength(0) empties the stream and also moves its position back to 0.
                    wms.SetLength(0);
                }
                
                return wms;
            }

            // Reached when the name is new or forceCreate is set: a fresh empty stream is stored,
            // replacing any old one.
            var ms = new WrappedMemoryStream();
            Name2Stream[name] = ms;
            return ms;
        }

        public IEnumerable<string> EnumerateStreamNames()
        {
            return Name2Stream.Keys;
        }
    }

    public class InMemoryOutputProvider : IOutputProvider
    {
        private readonly InMemoryOutput _output;

        public InMemoryOutputProvider()
        {
            // Created once, so every GetOutput call returns the same InMemoryOutput and all
            // writers share its streams.
            _output = new InMemoryOutput();
        }

        public IOutput GetOutput()
        {
            return _output;
        }
    }

    public class FolderOutputProvider : IOutputProvider
    {
        public string OutputDirectory { get; }

        [NotNull]
        private ILogger Logger { get; }


        public FolderOutputProvider([NotNull] string outputDirectory, [NotNull] ILogger logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            OutputDirectory = outputDirectory ?? throw new ArgumentNullException(nameof(outputDirectory));
        }

        /// <summary>
        /// Creates or opens the target directory.
        /// </summary>
        /// <returns>The target output.</returns>
        public IOutput GetOutput()
        {
            // remove everything and create new dir
            try
            {
                // Either creates the folder or clears old results from it; errors from either step
                // are logged and yield null instead of an output.
                if (!Directory.Exists(OutputDirectory))
                {
                    Directory.CreateDirectory(OutputDirectory);
                }
                else
                {
                    DeleteOutputFiles();
                }
            }
            catch (IOException ex)
            {
                Logger.LogError("Could not write to '" + OutputDirectory + "'. " + ex.Message);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.LogError("Could not access '" + OutputDirectory + "'. " + ex.Message);
                return null;
            }

            return new FileOutput(OutputDirectory);
        }


        /// <summary>
        /// Deletes the outputs but keeps the directory.
        /// </summary>
        public void DeleteOutputFiles()
        {
            var dirInfo = new DirectoryInfo(OutputDirectory);
            // Each pattern is matched only in the top folder, so other files and subfolders stay
            // in place.
            foreach (var file in new[] { "*.bc", "*.ll", "*.bin", "*.hash", "*.json", "*.dat", "*.txt"}.SelectMany(dirInfo.EnumerateFiles))
            {
                file.Delete();
            }
        }
    }

    public sealed class MultipleInputProvider : IInputProvider, IDisposable
    {
        public IInputProvider[] InputProviders { get; }

        private bool isDisposed ;


        public MultipleInputProvider([NotNull] params IInputProvider[] inputProviders)
        {
            InputProviders = inputProviders ?? throw new ArgumentNullException(nameof(inputProviders));
        }


        public IList<IInput> GetInputs(string fileExt)
        {
            var inputs = new List<IInput>();
            foreach (var inputProvider in InputProviders)
            {
                var providerInputs = inputProvider.GetInputs(fileExt);

                // A null from any provider marks a failure and makes the whole result null,
                // discarding inputs already gathered; otherwise inputs keep provider order.
                if (providerInputs == null)
                    return null  ;
                
                inputs.AddRange(providerInputs);
            }

            return inputs;
        }

        public void Dispose()
        {
            if (isDisposed)
                return;

            isDisposed = true;

            // Disposes only those providers that implement IDisposable, and only on the first
            // call.
            foreach (var disposable in InputProviders.OfType<IDisposable>())
                disposable.Dispose();
        }
    }

    public static class FuncExtensions
    {
        /// <summary>
        /// Runs action and maps IOException and UnauthorizedAccessException to a logged message and
        /// default(T), which is null for lists; any other exception propagates.
        /// DirectoryNotFoundException derives from IOException, so a missing folder also yields
        /// null.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public static T SafeExecute<T>(Func<T> action, string context, ILogger logger = null)
        {
            try
            {
                return action();
            }
            catch (IOException ex)
            {
                logger?.LogError("Could not read from '" + context + "'. " + ex.Message);
                return default;
            }
            catch (UnauthorizedAccessException ex)
            {
                logger?.LogError("Could not access '" + context + "'. " + ex.Message);
                return default;
            }
        }
    }

    public static class PathUtils
    {
        public static bool AreDirectoriesEqual([NotNull] string path1, [NotNull] string path2)
        {
            var dir1 = new DirectoryInfo(path1);
            var dir2 = new DirectoryInfo(path2);
            // Both paths are resolved against the current directory and compared as exact,
            // case-sensitive strings.
            return dir1.FullName == dir2.FullName;
        }

        /// <summary>
        /// An existing file maps to its parent folder, an existing folder to itself, and anything
        /// else to an empty string.
        /// </summary>
        public static string GetDirectory([NotNull] string path)
        {
            if(System.IO.File.Exists(path))
                return Path.GetDirectoryName(path);

            if(Directory.Exists(path))
                return path;
            
            return string.Empty ;
        }
    }

    [PublicAPI]
    public class StringInput : IInput
    {
        public string Name { get; }

        public SourceText Content { get; }


        public StringInput([NotNull] string content, [NotNull] string name, [CanBeNull] string filename = null)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            Name = name ?? throw new ArgumentNullException(nameof(name));
            Content = new StringText(content, filename);
        }
    }

    public sealed class TemporaryDirectory : IDisposable
    {
        private bool m_IsDisposed ;
        private ILogger Logger { get;  }
        public DirectoryInfo DirInfo { get; private set; }
        public string Path => DirInfo?.FullName;


        public static TemporaryDirectory Create(ILogger logger)
        {
            // A new GUID under the system temp path gives a folder name unlikely to clash with
            // existing ones.
            var temp = System.IO.Path.GetTempPath();
            var dir = Guid.NewGuid().ToString();
            return Create(System.IO.Path.Combine(temp, dir), logger);
        }
        public static TemporaryDirectory Create(string path, ILogger logger)
        {
            return new TemporaryDirectory(path, logger);
        }

        private TemporaryDirectory(string path, ILogger logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            var dirInfo = new DirectoryInfo(path);
            // DirectoryInfo.Create does nothing if the folder already exists, so an existing path
            // is accepted and later deleted with all its contents.
            dirInfo.Create();
            DirInfo = dirInfo;
        }


        public void Dispose ()
        {
            if (m_IsDisposed)
                return;

            m_IsDisposed = true;
            Delete();
            // Cleared only after Delete, so the error messages there can still show Path;
            // afterwards Path returns null.
            DirInfo = null;
        }

        private void Delete()
        {
            try
            {
                // Deletes recursively; I/O and access failures are logged rather than thrown.
                DirInfo.Delete(recursive: true);
            }
            catch (IOException ex)
            {
                Logger.LogError("Could not delete temporary folder '" + Path + "'. " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.LogError("Could not access temporary folder '" + Path + "'. " + ex.Message);
            }
        }
    }

    public sealed class ZipOutputProvider : IOutputProvider, IDisposable
    {
        [NotNull]
        private string ArchiveName { get; }
        [NotNull]
        private InMemoryOutputProvider MemoryOutput { get; }
        [NotNull]
        private ILogger Logger { get; }
        private bool IsDisposed { get; set; }
            

        public ZipOutputProvider([NotNull] string archiveName, [NotNull] InMemoryOutputProvider memoryOutput, [NotNull] ILogger logger)
        {
            ArchiveName = archiveName ?? throw new ArgumentNullException(nameof(archiveName));
            MemoryOutput = memoryOutput ?? throw new ArgumentNullException(nameof(memoryOutput));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IOutput GetOutput()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(ArchiveName);

            return MemoryOutput.GetOutput();
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;

            try
            {
                // The archive is written from the memory output at disposal. Any exception is
                // logged, and IsDisposed is set afterwards either way, so writing is attempted
                // once.
                CreateArchiveFromOutput(ArchiveName, (InMemoryOutput)MemoryOutput.GetOutput());
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Error writing archive {ArchiveName}.");
            }

            IsDisposed = true;
        }

        private static void CreateArchiveFromOutput([NotNull] string archiveName, InMemoryOutput output)
        {
            var filePaths = output.EnumerateStreamNames().ToList() ;
            // With no streams, no archive is written and an existing archive file is left
            // untouched.
            if (!filePaths.Any())
                return;

            var archiveDirectory = Path.GetDirectoryName(Path.GetFullPath(archiveName));
            if (!Directory.Exists(archiveDirectory))
                Directory.CreateDirectory(archiveDirectory);

            // Deleted first because OpenWrite does not truncate, so a longer old file would leave
            // trailing bytes after the new archive.
            if (System.IO.File.Exists(archiveName))
                System.IO.File.Delete(archiveName);

            using (var stream = System.IO.File.OpenWrite(archiveName))
            {
                // The archive is disposed inside the file stream's using block, so the zip's
                // closing data is written before the file closes.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var filePath in filePaths)
                    {
                        // CreateOrOpenStream with default flags rebuilds a stream its writer
                        // disposed, with position 0, so its whole content is copied into the
                        // entry; each entry stream is closed before the next entry is created.
                        using (var entryStream = archive.CreateEntry(filePath, CompressionLevel.Fastest).Open())
                            output.CreateOrOpenStream(filePath).CopyTo(entryStream);
                    }
                }
            }
        }
    }
}
