/*
 * Tests the file input and output providers, the in-memory and zip outputs, TemporaryDirectory and
 * PathUtils against a fresh temporary folder that each test instance creates and deletes. Files
 * are written into it with Write, and streams are filled and read through helpers that dispose
 * them. Errors go to RecordingLogger, so a test can expect exactly one error or none. Two input
 * providers are combined through Given, which returns a fixed list, and a null list makes it count
 * as a failed provider.
 */
using System.IO.Compression;
using EVRARO.IoAbstraction.File;
using Microsoft.Extensions.Logging;
using Xunit;

namespace EVRARO.Tests.IoAbstraction
{
    public sealed class IoAbstractionTests : IDisposable
    {
        private readonly RecordingLogger _logger = new RecordingLogger();
        private readonly TemporaryDirectory _temp;

        public IoAbstractionTests()
        {
            _temp = TemporaryDirectory.Create(_logger);
        }

        public void Dispose()
        {
            _temp.Dispose();
        }

        [Fact]
        public void FolderInputProvider_ReadsMatchingFilesOfSubfolders_AndLogsAMissingFolder()
        {
            // The pattern "*.st" should match a.st and sub/b.st but not c.txt, so the subfolder is
            // searched too.
            Write("a.st", "alpha");
            Write("sub/b.st", "beta");
            Write("c.txt", "other");

            var inputs = new FolderInputProvider(_temp.Path, _logger).GetInputs("*.st");

            // Each name is expected without folder or extension, and the results are sorted
            // because no order is asserted.
            Assert.Equal(new[] { "a:alpha", "b:beta" }, inputs.Select(i => $"{i.Name}:{i.Content}").OrderBy(s => s));
            // A missing folder yields null rather than an empty list, and exactly one logged error
            // that names the folder.
            Assert.Null(new FolderInputProvider(Path.Combine(_temp.Path, "missing"), _logger).GetInputs("*.st"));
            Assert.Contains("missing", Assert.Single(_logger.Errors));
        }

        [Fact]
        public void MultipleInputProvider_JoinsStringInputs_AndFailsWhenOneProviderFails()
        {
            var main = new StringInput("x := 1;", "main", "main.st");
            var lib = new StringInput("y := 2;", "lib");
            var both = new MultipleInputProvider(new Given(main), new Given(lib));

            var inputs = both.GetInputs("*.st");

            Assert.Equal(new[] { "main", "lib" }, inputs.Select(i => i.Name));
            Assert.Equal("x := 1;", inputs[0].Content.ToString());
            // "x := 1;" has 7 characters, so Content's length counts characters of the given
            // string.
            Assert.Equal(7, inputs[0].Content.Length);
            // Given(null) passes a null array, so one provider returns null and the joined result
            // must be null too.
            Assert.Null(new MultipleInputProvider(new Given(main), new Given(null)).GetInputs("*.st"));
        }

        [Fact]
        public void FolderOutputProvider_CreatesOrEmptiesItsFolder_AndFileOutputWritesFiles()
        {
            var dir = Path.Combine(_temp.Path, "out");
            // The first provider must create the folder that does not exist yet.
            Assert.NotNull(new FolderOutputProvider(dir, _logger).GetOutput());
            Assert.True(Directory.Exists(dir));
            Write("out/old.bc", "x");
            Write("out/old.json", "x");
            Write("out/keep.st", "x");

            // A second provider on the same folder is expected to remove the old .bc and .json
            // files but leave keep.st.
            var output = new FolderOutputProvider(dir, _logger).GetOutput();

            Assert.Equal(new[] { "keep.st" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            WriteStream(output.CreateOrOpenStream("m.ll"), "long text");
            Assert.Equal("long text", ReadStream(output.CreateOrOpenStream("m.ll")));
            // Only "ab" is expected afterwards, so truncate must drop the rest of "long text".
            WriteStream(output.CreateOrOpenStream("m.ll", truncate: true), "ab");
            Assert.Equal("ab", File.ReadAllText(Path.Combine(dir, "m.ll")));
            WriteStream(output.CreateOrOpenStream("sub/m.bc"), "old content");
            // forceCreate must replace the file, or "new" would be followed by the rest of "old
            // content".
            WriteStream(output.CreateOrOpenStream("sub/m.bc", forceCreate: true), "new");
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "sub", "m.bc")));
            // Nested stream names are listed with forward slashes, relative to the output folder.
            Assert.Equal(new[] { "m.ll", "sub/m.bc" }, output.EnumerateStreamNames().OrderBy(s => s));
            Assert.Empty(_logger.Errors);
        }

        [Fact]
        public void InMemoryOutput_KeepsContentOfDisposedStreams_AndReopensThem()
        {
            var output = new InMemoryOutputProvider().GetOutput();

            // WriteStream disposes the stream, so the content must survive the stream's disposal.
            WriteStream(output.CreateOrOpenStream("m.ll"), "hello");

            Assert.Equal("hello", ReadStream(output.CreateOrOpenStream("m.ll")));
            WriteStream(output.CreateOrOpenStream("m.ll", truncate: true), "hello world");
            Assert.Equal("hello world", ReadStream(output.CreateOrOpenStream("m.ll")));
            // A truncated stream is empty at once, before anything is written.
            Assert.Equal(0, output.CreateOrOpenStream("m.ll", truncate: true).Length);
            WriteStream(output.CreateOrOpenStream("m.ll", forceCreate: true), "new");
            Assert.Equal("new", ReadStream(output.CreateOrOpenStream("m.ll")));
            Assert.Equal(new[] { "m.ll" }, output.EnumerateStreamNames());
        }

        [Fact]
        public void ZipOutputProvider_WritesEveryStreamToTheArchiveWhenDisposed()
        {
            var archive = Path.Combine(_temp.Path, "zip", "out.zip");
            // The "zip" subfolder is never created by the test, yet the archive is expected there
            // after disposal.
            using (var zip = new ZipOutputProvider(archive, new InMemoryOutputProvider(), _logger))
            {
                WriteStream(zip.GetOutput().CreateOrOpenStream("m.ll"), "ir");
                WriteStream(zip.GetOutput().CreateOrOpenStream("target-meta-llvm.json"), "{}");
                // Nothing is written while the provider is open; the archive appears only on
                // Dispose.
                Assert.False(File.Exists(archive));
            }

            using var read = ZipFile.OpenRead(archive);
            Assert.Equal(new[] { "m.ll:ir", "target-meta-llvm.json:{}" },
                read.Entries.Select(e => e.FullName + ":" + ReadStream(e.Open())).OrderBy(s => s));
            Assert.Empty(_logger.Errors);
        }

        [Fact]
        public void TemporaryDirectory_IsDeletedWhenDisposed_AndPathUtilsComparesAndFindsFolders()
        {
            string path;
            using (var temp = TemporaryDirectory.Create(_logger))
            {
                path = temp.Path;
                File.WriteAllText(Path.Combine(path, "f.txt"), "x");
                Assert.True(Directory.Exists(path));
            }
            // Disposal must delete the folder even though it still holds f.txt.
            Assert.False(Directory.Exists(path));

            var file = Write("d/f.txt", "x");
            var dir = Path.GetDirectoryName(file);
            // Both paths name the same folder once ".." is resolved.
            Assert.True(PathUtils.AreDirectoriesEqual(dir, Path.Combine(dir, "..", "d")));
            Assert.False(PathUtils.AreDirectoriesEqual(dir, _temp.Path));
            Assert.Equal(dir, PathUtils.GetDirectory(file));
            Assert.Equal(dir, PathUtils.GetDirectory(dir));
            // A path that exists neither as file nor as folder gives an empty string.
            Assert.Equal(string.Empty, PathUtils.GetDirectory(Path.Combine(dir, "missing")));
        }

        private string Write(string relativePath, string content)
        {
            var path = Path.Combine(_temp.Path, relativePath);
            // Parent folders such as "sub" or "d" are created first, since File.WriteAllText does
            // not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private static void WriteStream(Stream stream, string content)
        {
            // Disposing the StreamWriter also flushes and closes the stream it wraps.
            using var writer = new StreamWriter(stream);
            writer.Write(content);
        }

        private static string ReadStream(Stream stream)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private sealed class Given : IInputProvider
        {
            private readonly IList<IInput> _inputs;

            public Given(params IInput[] inputs)
            {
                _inputs = inputs;
            }

            /// <summary>
            /// The pattern is ignored, and the same list, or null, is returned on every call.
            /// </summary>
            public IList<IInput> GetInputs(string fileExt)
            {
                return _inputs;
            }
        }

        private sealed class RecordingLogger : ILogger
        {
            public List<string> Errors { get; } = new List<string>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Only Error and Critical messages are kept, as their formatted text.
                if (logLevel >= LogLevel.Error)
                    Errors.Add(formatter(state, exception));
            }
        }
    }
}
