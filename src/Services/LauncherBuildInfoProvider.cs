using System.Reflection;

namespace RenneNo.Services;

/// <summary>
/// The running launcher's version, from its assembly: Version is the numeric version, VersionString
/// the informational version ("1.0.0+r.1", the form LauncherVersionInfo parses) and BuildId its
/// build number.
/// </summary>
public static class LauncherBuildInfoProvider
{
    public record BuildInfo(Version Version, string VersionString, long BuildId);

    public static BuildInfo GetCurrent()
    {
        var assembly = typeof(LauncherBuildInfoProvider).Assembly;
        var version = assembly.GetName().Version ?? new Version(0, 0, 0);
        var versionString = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? version.ToString(3);
        return new BuildInfo(version, versionString, version.Revision > 0 ? version.Revision : 0);
    }
}
