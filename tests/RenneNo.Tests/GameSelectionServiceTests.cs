using System.Net;
using System.Reflection;
using RenneNo.Models;
using RenneNo.Services;
using RenneNo.Services.States;
using Zaltatec.API;
using ZaltatecGames.ClientModels;

namespace RenneNo.Tests;

/// <summary>The library's selection and its polling, against stand-ins for the other services.</summary>
public class GameSelectionServiceTests
{
    private readonly Fake<ISessionService> _session = Fake<ISessionService>.Create();
    private readonly List<Action<SessionState>> _sessionHandlers = new();
    private bool _signedIn = true;
    private readonly GameSelectionService _service;

    public GameSelectionServiceTests()
    {
        var api = Fake<IApiClient>.Create();
        List<GameMetadata> games = [new() { GameId = 1, Name = "One" }, new() { GameId = 2, Name = "Two" }];
        api.On[nameof(IApiClient.FetchAvailableGamesAsync)] = _ => Task.FromResult<APIResponse<List<GameMetadata>>?>(new(APIResponseResult.Success, HttpStatusCode.OK, games));
        var settings = Fake<ISettingsService>.Create();
        settings.On[nameof(ISettingsService.LoadSettingsAsync)] = _ => Task.FromResult(new UserSettings());
        _session.On["get_" + nameof(ISessionService.IsAuthenticated)] = _ => _signedIn;
        _session.On["add_" + nameof(ISessionService.StateChanged)] = args => { _sessionHandlers.Add((Action<SessionState>)args[0]!); return null; };
        _session.On["remove_" + nameof(ISessionService.StateChanged)] = args => _sessionHandlers.Remove((Action<SessionState>)args[0]!);
        _service = new GameSelectionService(Fake<IGameInstallService>.Create().Object, Fake<IGameLauncherService>.Create().Object,
            Fake<IGameStatsService>.Create().Object, _session.Object, settings.Object, api.Object);
    }

    private bool Polling => typeof(GameSelectionService).GetField("_updateCts", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_service) != null;

    [Fact]
    public async Task SigningInAgainKeepsOneHandlerPerEvent()
    {
        await _service.InitializeAsync(CancellationToken.None);
        _signedIn = false;
        _sessionHandlers.ToList().ForEach(handler => handler(SessionState.Unauthenticated));
        Assert.False(Polling);

        _signedIn = true;
        await _service.InitializeAsync(CancellationToken.None);

        Assert.Single(_sessionHandlers);
        Assert.True(Polling);
        _service.Dispose();
    }

    [Fact]
    public async Task SelectingAGameStartsNoPollingWhileSignedOut()
    {
        _signedIn = false;
        await _service.InitializeAsync(CancellationToken.None);

        _service.SelectGame(2);

        Assert.Equal("Two", _service.CurrentGame?.Meta.Name);
        Assert.False(Polling);
    }
}
