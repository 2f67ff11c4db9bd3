using global::System;
using global::System.CodeDom.Compiler;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Reflection;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.6.3415.53244";
    internal const string AssemblyInformationalVersion = "1.6.3415+cffcd21c8c";
    internal const string AssemblyName = "BrinoRex.AI.CapabilityGenerator";
    internal const string AssemblyTitle = "BrinoRex.AI.CapabilityGenerator";
    internal const string AssemblyVersion = "1.6.0.0";
    internal const string GitCommitId = "cffcd21c8c673dfbab310c808c0783fc29efe9d8";
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639194986380000000L, global::System.DateTimeKind.Utc);

    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639194986380000000L, global::System.DateTimeKind.Utc);

    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
    internal const string RootNamespace = "BrinoRex.AI.CapabilityGenerator";
}
