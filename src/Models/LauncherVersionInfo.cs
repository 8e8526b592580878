/*
 * Describes a launcher release: its parsed version, installer file, download URL, build id, upload
 * date, release notes and whether updating is mandatory. AppVersion parses a version string with
 * three generated regexes in sequence: one splits it into version core and metadata, one reads the
 * numeric parts, and one reads the build type and number.
 */
using System.Text.RegularExpressions;

namespace RenneNo.Models;

public partial class LauncherVersionInfo {
    /// <summary>
    /// Only the version is parsed here; the other text properties start empty and can be set
    /// afterwards.
    /// </summary>
    public LauncherVersionInfo(string version)
    {
        Version = new AppVersion(version);
        InstallerFileName = string.Empty;
        DownloadUrl = string.Empty;
        UploadDate = string.Empty;
        ReleaseNotes = string.Empty;
    }

    public AppVersion Version { get; set; }
    public string InstallerFileName { get; set; }
    public string DownloadUrl { get; set; }
    public long BuildId { get; set; }
    public string UploadDate { get; set; }
    public string ReleaseNotes { get; set; }

    /// <summary>
    /// Signals if the launcher has to update to the new version before the user can continue using it
    /// </summary>
    public bool IsMandatory { get; set; }

    public partial class AppVersion
    {
        /// <summary>
        /// Plain holder for three integers; no ordering or comparison is defined here.
        /// </summary>
        public readonly struct Version
        {
            public Version(int major, int minor, int patch)
            {
                Major = major;
                Minor = minor;
                Patch = patch;
            }

            public int Major { get; }
            public int Minor { get; }
            public int Patch { get; }
        }

        public enum VersionBuildType
        {
            Unknown = 0,
            Development = 1,
            Release = 2,
        }

        public String Long { get; }
        public String Short { get; }
        public Version CoreVersion { get; }
        public Version? PreReleaseVersion { get; }
        public int BuildNumber { get; }
        public VersionBuildType BuildType { get; }

        public AppVersion(String version)
        {
            // Throws FormatException unless the whole string matches; for example,
            // "1.2.3-4.5.6+r.42" gives Short "1.2.3-4.5.6", core 1.2.3, pre-release 4.5.6, build
            // 42 and type Release.
            Match match = AppVersionRegex().Match(version);
            if (!match.Success)
                throw new FormatException("Invalid version format.");

            string shortVersion = match.Groups["semver"].Value;
            string metadata = match.Groups["metadata"].Value;

            Long = version;
            Short = shortVersion;

            match               = AppVersionSemVerRegex().Match(shortVersion);
            CoreVersion         = new Version(int.Parse(match.Groups["major"].Value), int.Parse(match.Groups["minor"].Value), int.Parse(match.Groups["patch"].Value));

            Group preMajor      = match.Groups["pre_major"];
            Group preMinor      = match.Groups["pre_minor"];
            Group prePatch      = match.Groups["pre_patch"];
            // The pre-release triple is optional; when it is absent, PreReleaseVersion stays null.
            if (preMajor.Success && preMinor.Success && prePatch.Success)
                PreReleaseVersion = new Version(int.Parse(preMajor.Value), int.Parse(preMinor.Value), int.Parse(prePatch.Value));

            match               = AppVersionMetadataRegex().Match(metadata);
            // The first regex already requires metadata to end in a dot and digits, so this match
            // succeeds; int.Parse still throws OverflowException for digit runs beyond int range.
            BuildNumber         = int.Parse(match.Groups["build"].Value);
            string type         = match.Groups["type"].Value;
            // Only exactly "d" or "r" map to a known type; for example, "beta.7" yields Unknown
            // with build 7, and greedy matching makes "a.b.7" read type "a.b".
            BuildType           = type switch {
                "d" => VersionBuildType.Development,
                "r" => VersionBuildType.Release,
                _ => VersionBuildType.Unknown
            };
        }
        

        /// <summary>
        /// Anchored at both ends, so extra text anywhere makes the version invalid.
        /// </summary>
        [GeneratedRegex(@"^(?<semver>\d+\.\d+\.\d+(?:-\d+\.\d+\.\d+)?)\+(?<metadata>[A-Za-z0-9_.-]+\.\d+)$")]
        private static partial Regex AppVersionRegex();

        [GeneratedRegex(@"^(?<major>\d+)\.(?<minor>\d+)\.(?<patch>\d+)(?:-(?<pre_major>\d+)\.(?<pre_minor>\d+)\.(?<pre_patch>\d+))?")]
        private static partial Regex AppVersionSemVerRegex();

        [GeneratedRegex(@"^(?<type>[A-Za-z0-9_.-]+)\.(?<build>\d+)$")]
        private static partial Regex AppVersionMetadataRegex();
    }
}
