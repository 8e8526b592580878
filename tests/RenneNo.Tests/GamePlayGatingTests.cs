/*
 * Renders the game page with bUnit against fakes for every service it injects, and checks which
 * action it offers for a game's build state and what a Play click asks for before launching.
 * RenderGame builds one GameData and has the fake selection service return it as the current game,
 * so the page must be rendered after that fake is set. The session fake reports a signed-in
 * player, the API fake answers the player's terms and privacy state, and the launcher fake records
 * its calls so a launch can be seen.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RenneNo.Data.Serialized;
using RenneNo.Models;
using RenneNo.Services;
using ZaltatecGames.ClientModels;
using GamePage = RenneNo.Pages.Game;

namespace RenneNo.Tests;

public class GamePlayGatingTests : BunitContext
{
    /// <summary>
    /// An empty file in a fresh temporary folder serves as the installed executable, and Dispose
    /// deletes that folder.
    /// </summary>
    private readonly string _exe = Path.Combine(Directory.CreateTempSubdirectory("renneno-play-").FullName, "game.exe");
    private readonly Fake<IApiClient> _api = Fake<IApiClient>.Create();
    private readonly Fake<IGameLauncherService> _launcher = Fake<IGameLauncherService>.Create();
    private readonly Fake<IGameSelectionService> _selection = Fake<IGameSelectionService>.Create();

    public GamePlayGatingTests()
    {
        File.WriteAllText(_exe, "");
        // Loose mode lets the page's JavaScript interop calls return defaults without each being
        // set up.
        JSInterop.Mode = JSRuntimeMode.Loose;
        var session = Fake<ISessionService>.Create();
        // The page is rendered for a signed-in player.
        session.On["get_IsAuthenticated"] = _ => true;
        Services.AddSingleton(_api.Object).AddSingleton(_launcher.Object).AddSingleton(_selection.Object).AddSingleton(session.Object)
            .AddSingleton(Fake<IGameInstallService>.Create().Object).AddSingleton(Fake<IGameStatsService>.Create().Object)
            .AddSingleton(Fake<ISettingsService>.Create().Object).AddSingleton(Fake<ITelemetryService>.Create().Object)
            .AddSingleton(Fake<ILauncherUpdateService>.Create().Object);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The folder is deleted after the base context is disposed, so the rendered page is gone
        // first.
        Directory.Delete(Path.GetDirectoryName(_exe)!, recursive: true);
    }

    private IRenderedComponent<GamePage> RenderGame(long metaBuildId, bool installed, long installedBuildId, long? currentBuildId = null)
    {
        // An empty Path marks the game as not installed, and an installed game points at the file
        // written in the constructor.
        var installation = new SerializedGameInstallationData { Path = installed ? _exe : "", BuildId = installedBuildId };
        var game = new GameData(new GameMetadata { GameId = 3, BuildId = metaBuildId, Name = "G" }, installation, new GameUserData())
        {
            // CurrentBuild stays null unless a test passes an id.
            CurrentBuild = currentBuildId is long id ? new GameBuild { Id = id, BuildVersion = "1.0" } : null,
        };
        _selection.On["get_CurrentGame"] = _ => game;
        return Render<GamePage>();
    }

    [Fact]
    public void NoBuildShowsComingSoonInsteadOfAnAction()
    {
        var page = RenderGame(metaBuildId: 0, installed: true, installedBuildId: 0);

        Assert.Equal("Coming Soon", page.Find(".info-banner").TextContent);
        Assert.Empty(page.FindAll(".btn-game-action"));
    }

    /// <summary>
    /// The metadata build is 5. Not installed gives Install, installed build 4 gives Update, build
    /// 5 gives Play, and installed build 6 with a current build of 6 also gives Play.
    /// </summary>
    [Theory]
    [InlineData(false, 5, null, "Install")]
    [InlineData(true, 4, null, "Update")]
    [InlineData(true, 5, null, "Play")]
    [InlineData(true, 6, 6L, "Play")]
    public void ActionFollowsInstalledBuild(bool installed, long installedBuildId, long? currentBuildId, string label)
    {
        var page = RenderGame(metaBuildId: 5, installed, installedBuildId, currentBuildId);

        Assert.Equal(label, page.Find(".btn-game-action span").TextContent);
    }

    [Theory]
    [InlineData(false, false, "Terms of Service")]
    [InlineData(true, false, "Privacy Policy")]
    [InlineData(true, true, null)]
    public void PlayAsksForTermsThenPrivacyBeforeLaunching(bool tos, bool privacy, string? modal)
    {
        // The player's acceptance flags decide which modal the Play click opens, if any.
        _api.On[nameof(IApiClient.GetGamePlayerAsync)] = _ => Task.FromResult<GamePlayer?>(new GamePlayer { HasAcceptedTos = tos, HasReadPrivacyPolicy = privacy });
        var page = RenderGame(metaBuildId: 5, installed: true, installedBuildId: 5);

        page.Find(".btn-game-action").Click();

        // The click's work is asynchronous, so the assertion is retried until it holds.
        page.WaitForAssertion(() =>
        {
            Assert.Equal(modal, page.FindAll(".modal-content h3").SingleOrDefault()?.TextContent);
            // A launch is detected by the WriteLaunchTokenAsync call, which is expected only when
            // no modal is shown.
            Assert.Equal(modal == null, _launcher.Calls.Contains(nameof(IGameLauncherService.WriteLaunchTokenAsync)));
        });
    }
}
