/*
 * Covers the game library, installing, launching, game settings and achievement flows end to end
 * against the gateway's seeded catalogue, mostly by rendering the launcher's pages and components
 * and driving their buttons. Each test signs in a fresh player, installs the Starfall build
 * through InstallAsync where it needs one, and checks both what the page shows and what the
 * gateway or the disk recorded. Accept waits for the single enabled button of a policy dialog and
 * clicks it, so the Terms dialog has to come before the Privacy one.
 */
using System.Collections.Concurrent;
using Bunit;
using RenneNo.Components;
using RenneNo.Data.Runtime;
using RenneNo.Pages;
using RenneNo.Services;
using RenneNo.Services.States;
using GamePage = RenneNo.Pages.Game;

namespace RenneNo.Tests;

/// <summary>Jobs 8 to 11 and 13: the library, installing, playing, game settings, achievements.</summary>
[Collection(GatewayCollection.Name)]
public class GameJobTests(GatewayFixture gateway) : LauncherTest(gateway)
{
    /// <summary>
    /// Timeout for bUnit's WaitForAssertion, which retries until the assertion passes or the time
    /// runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private IApiClient Api => Get<IApiClient>();

    [Fact]
    public async Task Job08_LibraryListsTheGamesWithTheSelectedOnesDetails()
    {
        await NewPlayerAsync();
        var library = Get<IGameSelectionService>();

        await library.InitializeAsync(LoadDeadline);

        var game = library.CurrentGame;
        // The seeded catalogue gives three games, with Starfall Outpost at build 1.3.0 selected
        // first.
        Assert.Equal(3, library.NumberOfAvailableGames);
        Assert.Equal(("Starfall Outpost", "1.3.0"), (game.Meta.Name, game.CurrentBuild?.BuildVersion));
        Assert.Equal((5, 3, 3), (game.Notifications.Count, game.Reviews.Count, game.MediaItems.Count));
        // Media URLs come out as absolute addresses on the gateway host.
        Assert.Equal("http://127.0.0.1:5080/media/starfall/screenshot-1.png", game.MediaItems[0].Url);
        library.SelectNextGame();
        Assert.Equal("Ironwood Tactics", library.CurrentGame.Meta.Name);
    }

    [Fact]
    public async Task Job09_InstallDownloadsExtractsAndRecordsTheBuild()
    {
        await NewPlayerAsync();
        // A fresh player has no tracking record for the game before it is installed.
        Assert.Null(await Api.GetGamePlayerAsync(Starfall));

        var game = await InstallAsync(Starfall);

        Assert.Equal(GameInstallationState.Installed, game.RuntimeInstallationData.InstallationState);
        // The version file inside the extracted build names the installed version and build 202.
        Assert.Equal("Starfall Outpost 1.3.0 (build 202)\n", File.ReadAllText(Path.Combine(Path.GetDirectoryName(game.Installation.Path)!, "version.txt")));
        var saved = await Get<IGameInstallService>().LoadLocalGameInstallationDataAsync(Starfall);
        // The install data saved on disk agrees with the runtime data on path and build id.
        Assert.Equal((game.Installation.Path, 202L), (saved!.Path, saved.BuildId));
        // Installing also creates the player's tracking record on the gateway.
        Assert.NotNull(await Api.GetGamePlayerAsync(Starfall));
    }

    [Fact]
    public async Task Job10_PlayAfterAcceptingThePoliciesRunsTheGameWithTheLaunchToken()
    {
        await NewPlayerAsync();
        var game = await InstallAsync(Starfall);
        // A concurrent queue, because the state event can be raised from a thread other than the
        // test's.
        var states = new ConcurrentQueue<GameState>();
        Get<IGameLauncherService>().GameStateChanged += (_, state) => states.Enqueue(state);
        var page = Render<GamePage>();

        // The game stays long enough for the player to look at another game while it runs.
        Environment.SetEnvironmentVariable("GAME_SECONDS", "3");
        try
        {
            // Clicking play opens the Terms dialog first, then the Privacy dialog, and the game
            // starts only once both are accepted.
            await page.InvokeAsync(() => page.Find(".btn-game-action").Click());
            await Accept(page, "Accept Terms");
            await Accept(page, "Accept Privacy Policy");
            // Right after launch, Running must be the only state raised.
            await Eventually(() => Assert.Equal([GameState.Running], states));
        }
        finally { Environment.SetEnvironmentVariable("GAME_SECONDS", "1"); }
        // The player looks at another game, then leaves the page, while the game runs.
        await page.InvokeAsync(() => Get<IGameSelectionService>().SelectNextGame());
        await DisposeComponentsAsync();

        var log = Path.Combine(Path.GetDirectoryName(game.Installation.Path)!, "game.log");
        var playerId = Get<ISessionService>().PlayerId;
        // The game writes the launch token it received to its log, carrying the player id, the
        // gateway address and the host key.
        await Eventually(() => Assert.Contains($"launch token: playerId={playerId} gatewayUrl=http://127.0.0.1:5080 hostKey=LOCAL_DEV", File.ReadAllText(log)));
        await Eventually(() => Assert.Equal([GameState.Running, GameState.Stopped], states));
        var record = await Api.GetGamePlayerAsync(Starfall);
        // Both policies are recorded as accepted, one play is counted, and at least a second of
        // play time.
        Assert.Equal((true, true, 1), (record!.HasAcceptedTos, record.HasReadPrivacyPolicy, record.PlayCount));
        Assert.True(record.TimePlayed >= TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Job11_GameSettingsReinstallsThenUninstalls()
    {
        await NewPlayerAsync();
        var game = await InstallAsync(Starfall);
        var folder = Path.GetDirectoryName(game.Installation.Path)!;
        // Deleting a file of the install lets the check below show that the reinstall restored it.
        File.Delete(Path.Combine(folder, "version.txt"));

        var page = Render<GameSettings>();
        page.WaitForAssertion(() => Assert.Contains("1.3.0", page.Markup), Wait);
        // The primary button reinstalls the game and then returns to the game page.
        await page.InvokeAsync(() => page.Find("button.btn-primary").Click());
        await Eventually(() => Assert.Equal("http://localhost/game", Navigation.Uri));
        Assert.True(File.Exists(Path.Combine(folder, "version.txt")));

        var again = Render<GameSettings>();
        again.WaitForAssertion(() => Assert.Contains("1.3.0", again.Markup), Wait);
        // The danger button uninstalls, shows a completion message and removes the game folder.
        await again.InvokeAsync(() => again.Find("button.btn-danger").Click());
        again.WaitForAssertion(() => Assert.Contains("Uninstall complete.", again.Markup), Wait);
        Assert.False(Directory.Exists(folder));
        // The saved install data remains but its build id is reset to 0.
        Assert.Equal(0, (await Get<IGameInstallService>().LoadLocalGameInstallationDataAsync(Starfall))?.BuildId);
    }

    [Fact]
    public async Task Job13_NewAchievementShowsInTheHeaderUntilSeen()
    {
        await NewPlayerAsync();
        // The header keeps the ids of achievements already seen in this file in the player's data
        // folder.
        var seenFile = Path.Combine(PathHelper.GetUserDataDirectory(Get<ISessionService>().PlayerId!), "seen-achievements.json");
        await Api.IncrementPlayCountAsync(Starfall);
        var first = Render<Header>();
        // After one play the first header render records the two achievements earned so far as
        // seen, so it shows no dot.
        await Eventually(() => Assert.Equal(2, Json.Deserialize<List<long>>(File.ReadAllText(seenFile))!.Count));
        Assert.Empty(first.FindAll(".menu-achievement-dot"));

        // Two more plays earn one more achievement, which the next header flags with a dot.
        await Api.IncrementPlayCountAsync(Starfall);
        await Api.IncrementPlayCountAsync(Starfall);
        var header = Render<Header>();
        header.WaitForAssertion(() => header.Find(".menu-achievement-dot"), Wait);
        await header.InvokeAsync(() => header.Find(".header-menu-btn").Click());
        // Opening it from the highlighted menu item shows its title and marks it seen, which
        // clears the dot and adds its id to the file.
        await header.InvokeAsync(() => header.Find(".menu-item.achievement-highlight").Click());

        header.WaitForAssertion(() => Assert.Contains("Welcome to the Outpost", header.Find(".modal-content").TextContent), Wait);
        Assert.Empty(header.FindAll(".menu-achievement-dot"));
        Assert.Equal(3, Json.Deserialize<List<long>>(File.ReadAllText(seenFile))!.Count);
    }

    private static async Task Accept(IRenderedComponent<GamePage> page, string button)
    {
        // Exactly one enabled primary button must show in the dialog, with the expected text,
        // before it is clicked.
        page.WaitForAssertion(() => Assert.Equal([button], page.FindAll(".modal-content .btn-primary:not([disabled])").Select(b => b.TextContent)), Wait);
        await page.InvokeAsync(() => page.Find(".modal-content .btn-primary").Click());
    }
}
