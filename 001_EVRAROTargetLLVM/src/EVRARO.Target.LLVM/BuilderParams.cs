/*
 * Collects the settings a builder hands to each module it creates. Unless changed, builds are
 * fully optimized and produce binary output with debug information. They are not compiled as a
 * library and link no libraries or extra IR.
 */
using EVRARO.Target.Builder.Itf;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;

namespace EVRARO.Target.LLVM
{
    [PublicAPI]
    public class BuilderParams
    {
        [NotNull, ItemNotNull]
        public IEnumerable<ILibrary> Libraries { get; set; } = Enumerable.Empty<ILibrary>();
        [NotNull, ItemNotNull]
        public IEnumerable<string> StaticLinkIr { get; set; } = Enumerable.Empty<string>();
        public NativeTarget NativeTarget { get; set; }
        public Optimizations Optimizations { get; set; } = Optimizations.Full;
        public OutputFormat OutputFormat { get; set; } = OutputFormat.Binary;
        public bool GenerateDebugInformation { get; set; } = true;
        public bool CompileToLib { get; set; } = false;
    }
}
