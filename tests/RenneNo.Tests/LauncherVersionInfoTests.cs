/*
 * Checks how LauncherVersionInfo.AppVersion splits a version string into core version, pre-release
 * version, build type and build number, both directly and through a LauncherVersionInfo. Strings
 * without a numbered build-metadata part are rejected with a FormatException.
 */
using RenneNo.Models;
using static RenneNo.Models.LauncherVersionInfo.AppVersion;

namespace RenneNo.Tests;

public class LauncherVersionInfoTests
{
    [Fact]
    public void ParsesCorePreReleaseBuildNumberAndType()
    {
        var version = new LauncherVersionInfo.AppVersion("1.2.3-0.1.0+r.42");

        // Short keeps the core and pre-release parts and drops the build metadata.
        Assert.Equal("1.2.3-0.1.0", version.Short);
        Assert.Equal((1, 2, 3), (version.CoreVersion.Major, version.CoreVersion.Minor, version.CoreVersion.Patch));
        Assert.Equal((0, 1, 0), (version.PreReleaseVersion!.Value.Major, version.PreReleaseVersion.Value.Minor, version.PreReleaseVersion.Value.Patch));
        Assert.Equal(42, version.BuildNumber);
        Assert.Equal(VersionBuildType.Release, version.BuildType);
    }

    /// <summary>
    /// "d" means a development build, and an unlisted tag such as "rc" gives Unknown. The build
    /// number is taken from the last part: 42 in "rc.1.42".
    /// </summary>
    [Theory]
    [InlineData("2.0.1+d.7", VersionBuildType.Development, 7)]
    [InlineData("2.0.1+rc.1.42", VersionBuildType.Unknown, 42)]
    public void BuildTypeAndNumberComeFromTheMetadata(string text, VersionBuildType type, int build)
    {
        var version = new LauncherVersionInfo(text).Version;

        Assert.Null(version.PreReleaseVersion);
        Assert.Equal(type, version.BuildType);
        Assert.Equal(build, version.BuildNumber);
    }

    /// <summary>
    /// A missing build part, or one with no number, is rejected.
    /// </summary>
    [Theory]
    [InlineData("1.2.3")]
    [InlineData("1.2.3+r")]
    public void VersionWithoutBuildMetadataIsRejected(string text)
    {
        Assert.Throws<FormatException>(() => new LauncherVersionInfo.AppVersion(text));
    }
}
