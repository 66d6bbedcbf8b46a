using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Provides compile-time constants that describe the version of this assembly at build time.
/// </summary>
[ExcludeFromCodeCoverage]
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.4.255.64262")]
internal static class ThisAssembly
{
	/// <summary>
	/// The specified version of the assembly: 2.4.0.0
	/// </summary>
	internal const string AssemblyVersion = "2.4.0.0";

	/// <summary>
	/// The version of the assembly recorded in [assembly:AssemblyFileVersion]: 2.4.4.1912
	/// </summary>
	internal const string AssemblyFileVersion = "2.4.4.1912";

	/// <summary>
	/// The version of the assembly recording in [assembly:AssemblyInformationalVersion]: 2.4.4+7807b892ac
	/// </summary>
	internal const string AssemblyInformationalVersion = "2.4.4+7807b892ac";

	/// <summary>
	/// The build configuration of the assembly: Release
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The internal name of the assembly.
	/// </summary>
	internal const string AssemblyName = "EVRARO.IoAbstraction";

	/// <summary>
	/// The root namespace of the assembly.
	/// </summary>
	internal const string RootNamespace = "EVRARO.IoAbstraction";

	/// <summary>
	/// The display name of the assembly.
	/// </summary>
	internal const string AssemblyTitle = "EVRARO.IoAbstraction";

	/// <summary>
	/// Whether the version involves a prerelease.
	/// </summary>
	internal const bool IsPrerelease = false;

	/// <summary>
	/// Whether the current build is a public release (the release branch or a tag).
	/// </summary>
	internal const bool IsPublicRelease = true;

	/// <summary>
	/// The Git commit ID of the source code that produced this assembly.
	/// </summary>
	internal const string GitCommitId = "7807b892acc006715c986445f5c43a3a169791be";

	/// <summary>
	/// The Git commit date of the source code that produced this assembly.
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(637829468470000000, DateTimeKind.Utc);
}
