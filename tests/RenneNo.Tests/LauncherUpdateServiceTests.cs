/*
 * Drives LauncherUpdateService.Initialize against a fake API that returns launcher metadata with
 * build 77 and a build record whose version each test chooses. The service's StatusChanged and
 * UpdateAvailable events are recorded into fields, and the last status and any offer are then
 * checked. One test decides up to date or offer by comparing versions, and the other checks that
 * bad or missing metadata ends in Error without throwing, with no second metadata request while
 * polling waits.
 */
using RenneNo.Models;
using RenneNo.Services;
using ZaltatecGames.ClientModels;
using Status = RenneNo.Services.ILauncherUpdateService.Status;

namespace RenneNo.Tests;

/// <summary>
/// The running launcher is "1.0.0+r.1" (src/RenneNo.csproj) and has no build id yet, so the first
/// check decides by version string.
/// </summary>
public class LauncherUpdateServiceTests
{
    private readonly Fake<IApiClient> _api = Fake<IApiClient>.Create();
    private readonly Fake<ISessionService> _session = Fake<ISessionService>.Create();
    /// <summary>
    /// Every status in the order it was raised, so the last one is the outcome.
    /// </summary>
    private readonly List<Status> _statuses = new();
    /// <summary>
    /// Stays null unless UpdateAvailable fires.
    /// </summary>
    private LauncherVersionInfo? _offered;

    private LauncherUpdateService CreateService(GameEntityType entityType, string serverVersion)
    {
        // Handlers must be set before the service is built, and later tests may replace this one.
        _api.On[nameof(IApiClient.GetLauncherMetadataAsync)] = _ => Task.FromResult<GameMetadata?>(new GameMetadata { GameId = 1, BuildId = 77, EntityType = entityType });
        _api.On[nameof(IApiClient.GetBuildByIdAsync)] = _ => Task.FromResult<GameBuild?>(new GameBuild
        {
            Id = 77, BuildVersion = serverVersion, IsMandatory = true,
            BuildUrl = "http://127.0.0.1:5000/files/RenneNoSetup-2.exe?sig=x",
        });
        var service = new LauncherUpdateService(_api.Object, _session.Object,
            Fake<IGameLauncherService>.Create().Object, Fake<ILauncherInstallService>.Create().Object);
        service.StatusChanged += (_, s) => _statuses.Add(s);
        service.UpdateAvailable += (_, info) => _offered = info;
        return service;
    }

    /// <summary>
    /// Each spelling is expected to match the running version, so no update is offered.
    /// </summary>
    [Theory]
    [InlineData("1.0.0+r.1")]
    [InlineData("1.0.0+d.1.5570")]
    [InlineData("01.0.0.1")]
    public async Task SameVersionWrittenAnotherWayIsUpToDateAndAdoptsServerBuildId(string serverVersion)
    {
        var service = CreateService(GameEntityType.Launcher, serverVersion);

        await service.Initialize();

        Assert.Equal(Status.UpToDate, _statuses.Last());
        // An up-to-date launcher takes the server's build id 77 as its own.
        Assert.Equal(77, service.CurrentBuildId);
        Assert.Null(_offered);
    }

    [Fact]
    public async Task OtherVersionOffersTheServerBuild()
    {
        var service = CreateService(GameEntityType.Launcher, "1.0.1+r.2");

        await service.Initialize();

        Assert.NotNull(_offered);
        Assert.Same(_offered, service.UpdateVersionInfo);
        Assert.Equal(("1.0.1+r.2", 77L, true), (_offered.Version.Long, _offered.BuildId, _offered.IsMandatory));
        // The installer name is the last path segment of BuildUrl, without the query string.
        Assert.Equal("RenneNoSetup-2.exe", _offered.InstallerFileName);
        // No build id is adopted while an update is pending.
        Assert.Equal(0, service.CurrentBuildId);
    }

    [Theory]
    [InlineData("no metadata")]
    [InlineData("not a launcher")]
    [InlineData("call fails")]
    public async Task MissingOrWrongMetadataEndsInErrorAndPollingWaitsOutTheInterval(string problem)
    {
        // The session reports signed in so that nothing but the failure stops polling.
        _session.On["get_" + nameof(ISessionService.IsAuthenticated)] = _ => true;
        // Content metadata is what the "not a launcher" case keeps, through the default arm below.
        var service = CreateService(GameEntityType.Content, "1.0.1+r.2");
        _api.On[nameof(IApiClient.GetLauncherMetadataAsync)] = problem switch
        {
            "no metadata" => _ => Task.FromResult<GameMetadata?>(null),
            "call fails" => _ => Task.FromException<GameMetadata?>(new HttpRequestException("down")),
            _ => _api.On[nameof(IApiClient.GetLauncherMetadataAsync)],
        };

        // Initialize must swallow the failure, so no exception is recorded.
        var thrown = await Record.ExceptionAsync(service.Initialize);

        Assert.Equal(Status.Error, _statuses.Last());
        Assert.Null(thrown);
        Assert.Null(_offered);
        // After 300 ms, still only one metadata call shows that polling did not retry at once.
        // Dispose stops any later poll.
        await Task.Delay(300);
        service.Dispose();
        Assert.Equal([nameof(IApiClient.GetLauncherMetadataAsync)], _api.Calls.ToArray());
    }
}
