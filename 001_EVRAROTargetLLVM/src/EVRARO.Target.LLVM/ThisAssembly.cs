#pragma warning disable
/// <summary>
/// Provides easy programmatic access to assembly information that is emitted for this assembly.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.255.64262")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The part after '+' is the prefix of GitCommitId.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.4.4+7807b892ac";

    internal const string AssemblyName = "EVRARO.Target.LLVM";
    /// <summary>
    /// Stored as UTC ticks.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(637829468470000000L, global::System.DateTimeKind.Utc);

    internal const string GitCommitId = "7807b892acc006715c986445f5c43a3a169791be";

    /// <summary>
    /// The "Configuration" that this assembly was compiled in.
    /// This is only suitable for runtime checks against symbols that are defined for debugging.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The version number for this assembly.
    /// </summary>
    internal const string AssemblyVersion = "2.4.0.0";

    /// <summary>
    /// The file version number for this assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "2.4.4.1912";

    /// <summary>
    /// Indicates whether the version of this assembly as a pre-release version.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether the assembly version represents a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    internal const string AssemblyTitle = "EVRARO.Target.LLVM";
    internal const string RootNamespace = "EVRARO.Target.LLVM";
}
