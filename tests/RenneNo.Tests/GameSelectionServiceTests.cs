/*
 * Checks that GameSelectionService can initialise from the fetched game list and select a game by
 * id while nobody is signed in. It is built directly from fakes, so the signed-out state comes
 * from the session fake's default answers. Whether polling started is read through reflection from
 * its private _updateCts field.
 */
using System.Net;
using System.Reflection;
using RenneNo.Models;
using RenneNo.Services;
using Zaltatec.API;
using ZaltatecGames.ClientModels;

namespace RenneNo.Tests;

/// <summary>The library's selection and its polling, against stand-ins for the other services.</summary>
public class GameSelectionServiceTests
{
    [Fact]
    public async Task SelectingAGameStartsNoPollingWhileSignedOut()
    {
        var api = Fake<IApiClient>.Create();
        // Two games are listed, so the test can tell that selection picks by id and not the first
        // entry.
        List<GameMetadata> games = [new() { GameId = 1, Name = "One" }, new() { GameId = 2, Name = "Two" }];
        api.On[nameof(IApiClient.FetchAvailableGamesAsync)] = _ => Task.FromResult<APIResponse<List<GameMetadata>>?>(new(APIResponseResult.Success, HttpStatusCode.OK, games));
        var settings = Fake<ISettingsService>.Create();
        settings.On[nameof(ISettingsService.LoadSettingsAsync)] = _ => Task.FromResult(new UserSettings());
        var service = new GameSelectionService(Fake<IGameInstallService>.Create().Object, Fake<IGameLauncherService>.Create().Object,
            Fake<IGameStatsService>.Create().Object, Fake<ISessionService>.Create().Object, settings.Object, api.Object);
        // Initialisation loads the games that SelectGame chooses from.
        await service.InitializeAsync(CancellationToken.None);

        service.SelectGame(2);

        // SelectGame(2) resolves to the game with GameId 2, named "Two".
        Assert.Equal("Two", service.CurrentGame?.Meta.Name);
        // Polling runs while its source is set.
        Assert.Null(typeof(GameSelectionService).GetField("_updateCts", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service));
    }
}
