/*
 * Stamps the assembly with company, configuration, product, title, version and target framework
 * attributes. It repeats the configuration and version values as constants in ThisAssembly, so
 * code can read them without reflection.
 */
using System;
using System.Reflection;
[assembly: System.Reflection.AssemblyCompanyAttribute("TalsaDex")]
[assembly: System.Reflection.AssemblyConfigurationAttribute("Release")]
[assembly: System.Reflection.AssemblyFileVersionAttribute("2.0.31.39851")]
[assembly: System.Reflection.AssemblyInformationalVersionAttribute("2.0.31+9bab6dc8a2")]
[assembly: System.Reflection.AssemblyProductAttribute("TalsaDex")]
[assembly: System.Reflection.AssemblyTitleAttribute("TalsaDexAgent")]
[assembly: System.Reflection.AssemblyVersionAttribute("2.0.0.0")]
[assembly: System.Runtime.Versioning.TargetFrameworkAttribute(".NETFramework,Version=v4.7.2", FrameworkDisplayName = ".NET Framework 4.7.2")]

internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "2.0.31.39851";
    /// <summary>
    /// The part after '+' matches the start of GitCommitId.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.0.31+9bab6dc8a2";
    internal const string AssemblyName = "TalsaDex";
    internal const string AssemblyVersion = "2.0.0.0";
    internal const string GitCommitId = "9bab6dc8a2d95fb2b705d823cfb72bfa22c1aaab";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "TalsaDex";
    /// <summary>
    /// DateTime cannot be a const, so this is static readonly. It is built from a raw tick count
    /// and marked as UTC.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639306858830000000L, System.DateTimeKind.Utc);
}
