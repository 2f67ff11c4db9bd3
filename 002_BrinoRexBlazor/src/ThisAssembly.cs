using System;
using System.Reflection;

/// <summary>Provides programmatic access to the assembly and its version.</summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly {
	/// <summary>The configuration of the assembly.</summary>
	internal const string AssemblyConfiguration = "Release";
	/// <summary>The file version of the assembly.</summary>
	internal const string AssemblyFileVersion = "1.6.3518.53957";
	/// <summary>The informational version of the assembly.</summary>
	internal const string AssemblyInformationalVersion = "1.6.3518+d2c549588e";
	/// <summary>The name of the assembly.</summary>
	internal const string AssemblyName = "BrinoRex.Blazor";
	/// <summary>The title of this assembly.</summary>
	internal const string AssemblyTitle = "BrinoRex.Blazor";
	/// <summary>The version of the assembly.</summary>
	internal const string AssemblyVersion = "1.6.0.0";
	/// <summary>The Git commit ID of the assembly's source code.</summary>
	internal const string GitCommitId = "d2c549588e5bb86482b5c87e0b62302025ac8c3a";
	/// <summary>An indication of whether this is a pre-release build.</summary>
	internal const bool IsPrerelease = false;
	/// <summary>Represents whether this is a public release.</summary>
	internal const bool IsPublicRelease = false;
	/// <summary>The date and time when the Git commit was authored.</summary>
	internal static readonly DateTime GitCommitAuthorDate = new DateTime(639196888710000000L, DateTimeKind.Utc);
	/// <summary>The date and time when the Git commit was committed.</summary>
	internal static readonly DateTime GitCommitDate = new DateTime(639196888710000000L, DateTimeKind.Utc);
	/// <summary>The default Root Namespace of the project.</summary>
	internal const string RootNamespace = "BrinoRex.Blazor";
}
