/*
 * Checks the folders PathHelper builds under the launcher data folder: one game-data folder per
 * environment, a per-player game file in a sanitised folder, rejection of bad ids, and the
 * two-part scoped folder. Any folder a test creates is deleted, unless it already existed before
 * the test.
 */
using RenneNo.Services;
using Zaltatec.Client.Core.Data;

namespace RenneNo.Tests;

/// <summary>
/// PathHelper writes under the data folder of the test run (GatewayFixture); folders these tests create there are removed.
/// </summary>
public class PathHelperTests
{
    /// <summary>
    /// LIVE_WEST uses the plain "Game" folder, and STAGE_QA gets its key as a suffix.
    /// </summary>
    [Theory]
    [InlineData(HostKey.LIVE_WEST, "Game")]
    [InlineData(HostKey.STAGE_QA, "Game-STAGE_QA")]
    public void EachEnvironmentHasItsOwnGameDataFolder(HostKey environment, string folder)
    {
        var expected = Path.Combine(PathHelper.GetLauncherDataDirectory(), folder);
        // Recorded so that only a folder created by this test is deleted afterwards.
        var existed = Directory.Exists(expected);

        var path = PathHelper.GetGameDataDirectory(environment);

        Assert.Equal(expected, path);
        Assert.True(Directory.Exists(path));
        if (!existed) Directory.Delete(path);
    }

    [Fact]
    public void PlayerFileSitsInTheSanitisedPlayerFolder()
    {
        // A unique id keeps this player's folder from clashing with earlier runs.
        var id = Guid.NewGuid().ToString("N");

        // The padding is trimmed, and the run of spaces and the slash each become one underscore,
        // giving "x_y_" plus the id.
        var path = PathHelper.BuildGameUserDataPath(42, $" x  y/{id} ");

        var profile = Path.Combine(PathHelper.GetLauncherDataDirectory(), "Profile", $"x_y_{id}");
        // Deletion comes before the assertion so cleanup runs even if it fails. It also throws if
        // the call did not create the folder.
        Directory.Delete(profile, recursive: true);
        Assert.Equal(Path.Combine(profile, "Game", "42.json"), path);
    }

    /// <summary>
    /// A zero game id and a blank player id are rejected, each naming its own parameter.
    /// </summary>
    [Theory]
    [InlineData(0, "p1", "gameId")]
    [InlineData(42, " ", "playerId")]
    public void PlayerFileRejectsBadIds(long gameId, string playerId, string param)
    {
        var ex = Assert.Throws<ArgumentException>(() => PathHelper.BuildGameUserDataPath(gameId, playerId));
        Assert.Equal(param, ex.ParamName);
    }

#pragma warning disable CS0612
    /// <summary>
    /// The scoped folder is named environment, then underscore, then account. Per the test data, a
    /// null environment becomes "unknown" and the account "../.." becomes "anonymous".
    /// </summary>
    [Theory]
    [InlineData(" a  b/c ", "live", "live_a_b_c")]
    [InlineData("../..", null, "unknown_anonymous")]
    public void ScopedFolderSanitisesBothParts(string account, string? environment, string folder)
    {
        // The null-forgiving operator is what lets null be passed for environment.
        var path = PathHelper.GetScopedGameDataDirectory(account, environment!);

        Assert.Equal(Path.Combine(PathHelper.GetLauncherDataDirectory(), "gamedata", folder), path);
    }
#pragma warning restore CS0612
}
