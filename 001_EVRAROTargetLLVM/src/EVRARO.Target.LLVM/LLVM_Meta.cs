/*
 * Reads and writes a small JSON object with three string properties, AbiVersion, Target and
 * DataLayout, describing the runtime ABI. The writer emits exactly the keys the reader looks up,
 * so its output can be read back. AbiVersion round-trips through its semantic version string.
 */
using System;
using System.IO;
using System.Text.Json;
using JetBrains.Annotations;
using Version = SemanticVersioning.Version;

namespace EVRARO.Target.LLVM
{
    /// <summary>
    /// Stores information about the runtime ABI
    /// </summary>
    [PublicAPI]
    public struct LLVMTargetMeta
    {
        /// <summary>
        /// The file name of the resource.
        /// </summary>
        public const string ResourceName = "target-meta-llvm.json";

        [NotNull]
        public Version AbiVersion { get; set; }

        [NotNull]
        public string Target { get; set; }

        [NotNull]
        public string DataLayout { get; set; }
    }

    /// <summary>
    /// Class for retrieving the runtime target meta information.
    /// </summary>
    [PublicAPI]
    public static class LLVMTargetMetaReader
    {
        /// <summary>
        /// Reads the specified stream.
        /// </summary>
        public static LLVMTargetMeta Read([NotNull] Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            using var document = JsonDocument.Parse(stream);
            var root           = document.RootElement;

            // GetProperty throws KeyNotFoundException when a key is missing, and GetString throws
            // InvalidOperationException when the value is neither a JSON string nor null.
            var version = root.GetProperty("AbiVersion");
            var target  = root.GetProperty("Target");
            var layout  = root.GetProperty("DataLayout");

            return new LLVMTargetMeta
                   {
                       AbiVersion = Version.Parse(version.GetString()),

                       Target     = target.GetString(),
                       DataLayout = layout.GetString()
                   };
        }
    }

    internal static class LLVMTargetMetaWriter
    {
        public static void Write(LLVMTargetMeta meta, [NotNull] Stream stream)
        {
            void Handle(Utf8JsonWriter writer)
            {
                writer.WriteStartObject();

                writer.WriteString("AbiVersion", meta.AbiVersion.ToString());
                writer.WriteString("Target",     meta.Target);
                writer.WriteString("DataLayout", meta.DataLayout);

                writer.WriteEndObject();
            }

            // Disposing the writer at the end of the method flushes the object to the stream,
            // while the stream itself stays open for the caller.
            using var writer  = new Utf8JsonWriter(stream);
            Handle(writer);
        }
    }
}
