#pragma warning disable 1591

using System;

/// <summary>
/// Provides compile-time constants from MSBuild information (e.g., Git repository state).
/// </summary>
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.148.64057";
    /// <summary>
    /// The informational version adds the commit prefix to the file version's first three parts;
    /// keep them in step with GitCommitId.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.148+fa3956df91";
    internal const string AssemblyName = "TalsaDex";
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string GitCommitId = "fa3956df91a893020236b619398bd92c49cd3b2b";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "TalsaDex";
    /// <summary>
    /// Stored as raw ticks with UTC kind so the value is a compile-time constant with no local
    /// time-zone shift when read.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639094279590000000L, DateTimeKind.Utc);
}

#pragma warning restore 1591
