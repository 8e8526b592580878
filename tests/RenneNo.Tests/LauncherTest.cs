using Bunit;
using Bunit.TestDoubles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using RenneNo.Models;
using RenneNo.Services;

namespace RenneNo.Tests;

/// <summary>
/// One start of the launcher: the services as MauiProgram builds them (so the launcher's data
/// folder, its saved session and settings carry over from earlier starts), handed to bUnit's
/// renderer for the pages. Its tests share the gateway stand-in.
/// </summary>
public abstract class LauncherTest : BunitContext
{
    public const string Password = "Password1";
    public const long Starfall = 10;

    protected LauncherTest(GatewayFixture gateway)
    {
        Gateway = gateway;
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddFallbackServiceProvider(App.Services);
    }

    protected GatewayFixture Gateway { get; }
    protected MauiApp App { get; } = MauiProgram.CreateMauiApp();
    protected BunitNavigationManager Navigation => Services.GetRequiredService<BunitNavigationManager>();

    protected T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) App.Dispose();
    }

    /// <summary>Registers a new adult player, which signs them in; returns the email address.</summary>
    protected async Task<string> NewPlayerAsync()
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var result = await Get<IApiClient>().RegisterAsync($"p{id}@example.com", Password, $"P{id}", new DateTime(1990, 4, 7));
        Assert.True(result?.Success);
        return $"p{id}@example.com";
    }

    /// <summary>Loads the library and installs the game's current build from the gateway.</summary>
    protected async Task<GameData> InstallAsync(long gameId)
    {
        await Get<IGameSelectionService>().InitializeAsync(LoadDeadline);
        var game = Get<IGameSelectionService>().GetGame(gameId);
        var installer = Get<IGameInstallService>();
        var zip = await installer.DownloadBuildAsync(gameId, game.Meta.BuildId);
        Assert.True(await installer.InstallBuildAsync(gameId, game.Meta.BuildId, zip));
        return game;
    }

    /// <summary>The library load retries until the gateway answers; a test gives up after 30 seconds.</summary>
    protected static CancellationToken LoadDeadline => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>Retries the assertion until it holds, for up to 15 seconds.</summary>
    public static async Task Eventually(Action assert)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                assert();
                return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
    }
}
