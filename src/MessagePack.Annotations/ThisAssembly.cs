[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.143.54359")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>The value of the MSBuild Configuration property at the time of compilation.</summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>The value of the MSBuild FileVersion property at the time of compilation.</summary>
    internal const string AssemblyFileVersion = "3.0.238.43850";

    /// <summary>The value of the MSBuild InformationalVersion property at the time of compilation.</summary>
    internal const string AssemblyInformationalVersion = "3.0.238-rc.1+ab4a3bb530";

    /// <summary>The value of the MSBuild AssemblyName property at the time of compilation.</summary>
    internal const string AssemblyName = "MessagePack.Annotations";

    /// <summary>The value of the MSBuild Title property at the time of compilation.</summary>
    internal const string AssemblyTitle = "MessagePack.Annotations";

    /// <summary>The value of the MSBuild AssemblyVersion property at the time of compilation.</summary>
    internal const string AssemblyVersion = "3.0.0.0";

    /// <summary>The Git commit ID for the commit checked out at the time of compilation.</summary>
    internal const string GitCommitId = "ab4a3bb5302a5467bba99d6de4b22fb8cee196a6";

    /// <summary>The Git commit date for the commit checked out at the time of compilation.</summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638652884810000000L, System.DateTimeKind.Utc);

    /// <summary>Whether this is a prerelease version.</summary>
    internal const bool IsPrerelease = true;

    /// <summary>Whether this is building a published ("release") version.</summary>
    internal const bool IsPublicRelease = true;

    /// <summary>The value of the PublicKey MSBuild property at the time of compilation.</summary>
    internal const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100293894d4e8ad2b53afbea4e949ef54c2a388b08b5ebd143c811da82f22aa20c839ed1c0b4da83e7195e8c1dbe1bf3934e4e8fd7fb93f893439106fbf055a97c7fac0f7f8c39e58e78371dc0e3825e5b9d7e2afff0372f03c4d67ff7df0dbfb58dcadeb1044840de152bf8270de7fc54255ace8efd026c16311760d1a2570c3e8";

    /// <summary>The value of the PublicKeyToken MSBuild property at the time of compilation.</summary>
    internal const string PublicKeyToken = "b4a0369545f0a1be";

    /// <summary>The value of the MSBuild RootNamespace property at the time of compilation.</summary>
    internal const string RootNamespace = "MessagePack";
}
