/*
 * Runs launcher jobs end to end against the shared gateway fixture, with a new player signed in
 * through the base class. The settings job changes three controls on the rendered Settings page
 * and then reads them back through a second app built by MauiProgram. The update job checks the
 * offered build and the downloaded installer. The telemetry job waits for the gateway's log lines
 * for one event before sign-in and one after.
 */
using System.Collections.Concurrent;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using RenneNo.Pages;
using RenneNo.Services;

namespace RenneNo.Tests;

/// <summary>Jobs 12, 14 and 15: launcher settings, self-update, telemetry.</summary>
[Collection(GatewayCollection.Name)]
public class LauncherJobTests(GatewayFixture gateway) : LauncherTest(gateway)
{
    [Fact]
    public async Task Job12_LauncherSettingsAreSavedForTheNextStart()
    {
        await NewPlayerAsync();
        var page = Render<Settings>();
        // The page counts as loaded once the launcher's version string shows, within fifteen
        // seconds.
        page.WaitForAssertion(() => Assert.Contains(Get<ILauncherUpdateService>().CurrentVersionString, page.Markup), TimeSpan.FromSeconds(15));

        // Each change saves; one at a time.
        await page.FindAll("input[type=checkbox]")[0].ChangeAsync(new ChangeEventArgs { Value = false });
        // The range value 20 is expected back as a MasterVolume of 0.2.
        await page.Find("input[type=range]").ChangeAsync(new ChangeEventArgs { Value = "20" });
        await page.FindAll("input[type=checkbox]")[1].ChangeAsync(new ChangeEventArgs { Value = false });

        // A second app built from the same entry point stands for the next start and reads what
        // the first one saved.
        using var restart = MauiProgram.CreateMauiApp();
        // The restarted app's player profile is fetched before its settings are loaded.
        await restart.Services.GetRequiredService<IApiClient>().GetPlayerProfileAsync();
        var saved = await restart.Services.GetRequiredService<ISettingsService>().LoadSettingsAsync();
        Assert.Equal((false, 0.2, false), (saved.MasterBackgroundSoundsEnabled, saved.MasterVolume, saved.ShowVideo));
    }

    [Fact]
    public async Task Job14_NewerLauncherBuildIsOfferedAndItsInstallerDownloaded()
    {
        await NewPlayerAsync();
        var updates = Get<ILauncherUpdateService>();
        var progress = new ConcurrentQueue<double>();
        // Progress events may arrive on other threads, so they go into a concurrent queue.
        updates.DownloadProgressChanged += (_, percent) => progress.Enqueue(percent);

        await updates.Initialize();
        var offer = updates.UpdateVersionInfo!;
        // The fixture's gateway offers version 1.1.0+r.2, build 102, as optional.
        Assert.Equal(("1.1.0+r.2", 102L, false), (offer.Version.Long, offer.BuildId, offer.IsMandatory));

        // The installer is not run: that hands over to it and ends this process.
        var installer = await updates.DownloadUpdateAsync(offer, "test");

        Assert.Contains("launcher installer (version 1.1.0+r.2, build 102)", File.ReadAllText(installer!));
        // Progress reporting may end after the download returns, so the test waits until 100
        // percent has been seen.
        await Eventually(() => Assert.Contains(100d, progress));
    }

    [Fact]
    public async Task Job15_TelemetryReachesTheGateway()
    {
        var telemetry = Get<ITelemetryService>();
        telemetry.TrackAppStart();
        // Before sign-in, the event reaches the gateway as pre-auth telemetry.
        await Gateway.LineAsync("[gateway] Pre-auth telemetry: event=AppStart");

        await NewPlayerAsync();
        var playerId = Get<ISessionService>().PlayerId;
        telemetry.TrackGameStart(Starfall, "Starfall Outpost");
        // After sign-in, the line carries the player id, and the event value carries the game's id
        // 10 and its name.
        await Gateway.LineAsync($"[gateway] Telemetry from player {playerId}: GameStart(5) source=Trusted(1) account={playerId} player={playerId}",
            "value='gameId=10;gameName=Starfall Outpost'");
    }
}
