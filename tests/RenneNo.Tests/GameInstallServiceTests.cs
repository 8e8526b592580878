/*
 * Runs GameInstallService on zip archives built in a temporary folder, with faked selection,
 * settings, stats and API services, to check how it extracts a build, where it records the
 * installed executable, and that uninstalling removes the game folder. Each test gets its own
 * temporary root, set as the game installation directory, and deletes it in Dispose.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using RenneNo.Data.Runtime;
using RenneNo.Data.Serialized;
using RenneNo.Models;
using RenneNo.Services;
using ZaltatecGames.ClientModels;

namespace RenneNo.Tests;

public class GameInstallServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("renneno-install-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ZipEntryOutsideTheFolderStopsTheInstall()
    {
        // A game id no real install uses, so no recorded install folder is picked up (and deleted).
        var game = new GameData(new GameMetadata { GameId = 987_654_321, BuildId = 5, Name = "Escape Test" }, new SerializedGameInstallationData(), new GameUserData());
        // A name unique to this run, so a file left by anything else cannot make the check below
        // pass or fail.
        var evilName = $"evil-{Guid.NewGuid():N}.txt";
        var zipPath = Path.Combine(_root, "build.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            zip.CreateEntry("game.exe");
            // An entry whose path climbs one folder above the extraction directory.
            zip.CreateEntry("../" + evilName);
        }
        var installed = await CreateInstaller(game).InstallBuildAsync(game.Meta.GameId, 5, zipPath);

        Assert.False(installed);
        Assert.Equal(GameInstallationState.InstallationError, game.RuntimeInstallationData.InstallationState);
        Assert.Contains("outside the extraction directory", game.RuntimeInstallationData.InstallationError);
        // Neither the escaping entry nor the safe one may be left behind: the install stops before
        // the game folder is filled and no executable path is recorded.
        Assert.False(File.Exists(Path.Combine(PathHelper.GetTempExtractionDirectory(), evilName)));
        Assert.False(File.Exists(Path.Combine(_root, "Escape Test", "game.exe")));
        Assert.Equal(string.Empty, game.Installation.Path);
    }

    [Fact]
    public async Task ExecutableInASubfolderIsReinstalledInPlaceAndUninstalledWithTheWholeFolder()
    {
        var game = new GameData(new GameMetadata { GameId = 987_654_322, BuildId = 5, Name = "Nested Test" }, new SerializedGameInstallationData(), new GameUserData());
        var installer = CreateInstaller(game);
        var folder = Path.Combine(_root, "Nested Test");

        // Installing the same build twice checks that the second extraction replaces the first in
        // place.
        for (var install = 0; install < 2; install++)
        {
            var zipPath = Path.Combine(_root, "build.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntry("bin/game.exe");
                zip.CreateEntry("data.txt");
            }
            Assert.True(await installer.InstallBuildAsync(game.Meta.GameId, 5, zipPath));
        }

        // The recorded path points at the executable inside its subfolder, and the install folder
        // is named after the game under the configured root.
        Assert.Equal(Path.Combine(folder, "bin", "game.exe"), game.Installation.Path);
        Assert.False(Directory.Exists(Path.Combine(folder, "bin", "bin")));
        // Uninstall removes the whole game folder, not only the executable's subfolder.
        Assert.True((await installer.Uninstall()).Success);
        Assert.False(Directory.Exists(folder));
    }

    private GameInstallService CreateInstaller(GameData game)
    {
        // The fake answers calls through handlers keyed by member name; a property getter goes
        // under its runtime name, "get_" followed by the property name.
        var selection = Fake<IGameSelectionService>.Create();
        selection.On[nameof(IGameSelectionService.GetGame)] = _ => game;
        selection.On["get_" + nameof(IGameSelectionService.CurrentGame)] = _ => game;
        var settings = Fake<ISettingsService>.Create();
        // Installs go under this test's temporary root.
        settings.On[nameof(ISettingsService.LoadSettingsAsync)] = _ => Task.FromResult(new UserSettings { GameInstallationDirectory = _root });
        var services = new ServiceCollection()
            .AddSingleton(new AppConfig())
            .AddSingleton(selection.Object)
            .AddSingleton(settings.Object)
            .AddSingleton(Fake<IGameStatsService>.Create().Object)
            .AddSingleton(Fake<IApiClient>.Create().Object)
            .BuildServiceProvider();
        // The service resolves its dependencies from the provider, so every service it uses must
        // be registered here, even when only as a fake with no handlers.
        return new GameInstallService(services);
    }
}
