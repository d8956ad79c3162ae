using System;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.3.37.35081")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly {
	internal const string AssemblyVersion = "1.0.111.61378";
	internal const string AssemblyFileVersion = "1.0.111.61378";
	internal const string AssemblyInformationalVersion = "1.0.111+c2ef84b19b";
	internal const string AssemblyName = "Ixdalin.AmcGateway";
	internal const string AssemblyTitle = "Ixdalin.AmcGateway";
	internal const string AssemblyConfiguration = "Release";
	internal const string GitCommitId = "c2ef84b19b9f65f8a4128843ef491dbe9f965588";
	internal const bool IsPublicRelease = true;
	internal static readonly DateTime GitCommitDate = new DateTime(637723335470000000, DateTimeKind.Utc);
	internal const bool IsPrerelease = false;
	internal const string RootNamespace = "Ixdalin.AmcGateway";
}
