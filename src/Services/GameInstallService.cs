/*
 * Downloads, installs and uninstalls game builds, tracking progress and failures both in its own
 * busy state and in each game's runtime installation data. A build is handled in two calls:
 * DownloadBuildAsync saves the build zip to a temp folder and returns its path, then
 * InstallBuildAsync unpacks that zip into a temp folder and copies the files into the game's
 * install folder. At most one download, install or uninstall runs at a time; each checks the
 * shared State and sets it back to Idle when done. Per-game install records (build id and
 * executable path) are JSON files that the load and save methods read and write.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaltatecGames.ClientModels;
using RenneNo.Data.Runtime;
using RenneNo.Data.Serialized;
using RenneNo.Models;
using RenneNo.Services.States;
using System.IO.Compression;

namespace RenneNo.Services
{
    /// <summary>
    /// Collaborating services are not taken in the constructor. Each is resolved from the provider
    /// the first time its property is read and kept in the matching field after that.
    /// </summary>
    public class GameInstallService : IGameInstallService
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Only the State setter changes this, so every change raises StateChanged.
        /// </summary>
        private GameInstallServiceState _state = GameInstallServiceState.Idle;
        private IApiClient? _apiClient;
        private AppConfig? _appConfig;
        private IGameSelectionService? _gameSelectionService;
        [Obsolete] private IGameStatsService? _gameStatsService;
        private ISettingsService? _settingsService;

        public GameInstallService(IServiceProvider serviceProvider)
        {
            this._serviceProvider = serviceProvider;
        }

        /// <summary>
        /// True for every non-Idle state. This includes Uninstalling, which CleanupTempFoldersAsync
        /// does not treat as busy.
        /// </summary>
        public bool IsBusy => State != GameInstallServiceState.Idle;

        /// <summary>
        /// Current state of the install orchestration service.
        /// </summary>
        public GameInstallServiceState State
        {
            get => _state;
            // Raises StateChanged on every assignment, even when the new value equals the old one,
            // so listeners can get repeated Idle notifications.
            private set
            {
                _state = value;
                StateChanged?.Invoke(this, _state);
            }
        }

        public event EventHandler<GameInstallServiceState>? StateChanged;

        #region Private Services

        /// <summary>
        /// GetRequiredService throws if the type is not registered. That error shows up at the
        /// first use of the property, not when the class is built.
        /// </summary>
        private IApiClient ApiClient
        {
            get
            {
                _apiClient ??= _serviceProvider.GetRequiredService<IApiClient>();
                return _apiClient;
            }
        }

        private AppConfig AppConfig
        {
            get
            {
                _appConfig ??= _serviceProvider.GetRequiredService<AppConfig>();
                return _appConfig;
            }
        }

        private IGameSelectionService GameSelectionService
        {
            get
            {
                _gameSelectionService ??= _serviceProvider.GetRequiredService<IGameSelectionService>();
                return _gameSelectionService;
            }
        }

        [Obsolete] private IGameStatsService GameStatsService
        {
            get
            {
                _gameStatsService ??= _serviceProvider.GetRequiredService<IGameStatsService>();
                return _gameStatsService;
            }
        }
        
        private ISettingsService SettingsService
        {
            get
            {
                _settingsService ??= _serviceProvider.GetRequiredService<ISettingsService>();
                return _settingsService;
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Returns the full path of the downloaded zip, which is meant to be passed to
        /// InstallBuildAsync. Throws when the service is busy, the game or build is unknown, or the
        /// build record lacks a URL or version. After an error, the game's previous installation
        /// state is restored.
        /// </summary>
        public async Task<string> DownloadBuildAsync(long gameId, long buildId)
        {
            if (State != GameInstallServiceState.Idle)
            {
                string message = State switch
                {
                    GameInstallServiceState.Downloading => "Download is already in progress.",
                    GameInstallServiceState.Installing => "Installation is in progress.",
                    GameInstallServiceState.Uninstalling => "Uninstallation is in progress.",
                    _ => "Service is busy."
                };
                PathHelper.Log("[GameInstallService] Failed to start download: " + message);
                throw new InvalidOperationException(message);
            }

            // The game is looked up before State changes, so a missing game throws while the
            // service stays Idle.
            var gameData = GameSelectionService.GetGame(gameId);
            if (gameData == null)
            {
                var message = $"Game {gameId} not found.";
                PathHelper.Log($"[GameInstallService] Failed to start download: {message}");
                throw new InvalidOperationException(message);
            }
            
            State = GameInstallServiceState.Downloading;
            // Saved so the catch block can put the game back to how it was (for example Installed)
            // if the download fails.
            var prevInstallationState = gameData.RuntimeInstallationData.InstallationState;
            SetGameInstallationState(gameData, GameInstallationState.Downloading);

            string? zipPath = null;
            try
            {
                var buildInfo = await ApiClient.GetBuildByIdAsync(buildId);
                if (buildInfo == null)
                {
                    PathHelper.Log($"[GameInstallService] Build info is null");
                    throw new InvalidOperationException(
                        $"BuildId {buildId} was not found on the server. " +
                        $"Verify the GameManager GameBuild record exists (and is not soft-deleted) and that the game's GameMetadata.BuildId points to a valid GameBuild.Id.");
                }

                if (string.IsNullOrWhiteSpace(buildInfo.BuildUrl))
                {
                    PathHelper.Log($"[GameInstallService] BuildUrl is empty for BuildId {buildId}");
                    throw new InvalidOperationException(
                        $"BuildId {buildId} exists but has an empty BuildUrl. " +
                        $"Set GameBuild.BuildUrl to the blob URL of the build zip (Azure Storage).");
                }

                if (string.IsNullOrWhiteSpace(buildInfo.BuildVersion))
                {
                    PathHelper.Log($"[GameInstallService] BuildVersion is empty for BuildId {buildId}");
                    throw new InvalidOperationException(
                        $"BuildId {buildId} has an empty BuildVersion. " +
                        $"Ensure GameBuild.BuildVersion is set to a valid version string (e.g. '1.0.0').");
                }

                var tempBuildDir = PathHelper.GetTempDownloadDirectory();
                Directory.CreateDirectory(tempBuildDir);
                // The file name is the build id and version, e.g. build 42 at version "1.0.0"
                // gives "42_1.0.0.zip" in the temp download folder.
                zipPath = Path.Combine(tempBuildDir, $"{buildId}_{buildInfo.BuildVersion}.zip");

                // Any zip left from an earlier attempt at the same build is removed so the
                // download starts from an empty file.
                if (File.Exists(zipPath))
                {
                    PathHelper.Log("[GameInstallService] Removing existing zip for fresh download: " + zipPath);
                    await TryDeleteFileAsync(zipPath);
                }

                PathHelper.Log($"[GameInstallService] Downloading build {buildId} ({buildInfo.BuildVersion}) to {zipPath}");

                // Progress<T> posts callbacks to the synchronization context captured when it is
                // created, if there is one. The runtime data is therefore updated there as the
                // download reports fraction done and time remaining.
                var progress = new Progress<DownloadProgressInfo>(info =>
                {
                    gameData.RuntimeInstallationData.InstallationProgress = info.Progress;
                    gameData.RuntimeInstallationData.InstallationTimeRemaining = info.EstimatedTimeRemaining;
                });

                await ApiClient.DownloadBuildAsync(buildInfo.BuildUrl, zipPath, progress);
                
                SetGameInstallationState(gameData, GameInstallationState.Downloaded);
                return zipPath;
            }
            catch (Exception ex)
            {
                // Undoes the Downloading state set above. SetGameInstallationState also clears
                // progress and time remaining.
                SetGameInstallationState(gameData, prevInstallationState);
                
                PathHelper.Log("[GameInstallService] Error downloading build: " + ex.Message);
                // zipPath is still null when the failure came before the path was built (bad build
                // info), so there is nothing to delete.
                if (!string.IsNullOrEmpty(zipPath))
                {
                    await TryDeleteFileAsync(zipPath);
                }

                throw;
            }
            finally
            {
                // Runs on success and on a rethrow alike, so the service is always back to Idle
                // when the method exits.
                State = GameInstallServiceState.Idle;
            }
        }

        /// <summary>
        /// Unlike DownloadBuildAsync, only a busy service throws here. A missing zip, an unknown
        /// game or a failure during install returns false, and failures during install also record
        /// an error on the game. On success the zip and the temp extraction folder are deleted and
        /// the install record is saved.
        /// </summary>
        public async Task<bool> InstallBuildAsync(long gameId, long buildId, string zipPath)
        {
            if (State != GameInstallServiceState.Idle)
            {
                string message =
                    State switch
                    {
                        GameInstallServiceState.Downloading => "Download is in progress.",
                        GameInstallServiceState.Installing => "Installation is already in progress.",
                        GameInstallServiceState.Uninstalling => "Uninstallation is in progress.",
                        _ => "Service is busy."
                    };
                PathHelper.Log("[GameInstallService] Failed to start installation: " + message);
                throw new InvalidOperationException(message);
            }

            // Both checks run before State changes, so these early returns leave the service Idle
            // and the game's state untouched.
            if (!File.Exists(zipPath))
            {
                PathHelper.Log("[GameInstallService] Failed to start installation: zip file not found at " + zipPath);
                return false;
            }

            var gameData = GameSelectionService.GetGame(gameId);
            if (gameData == null)
            {
                PathHelper.Log($"[GameInstallService] Failed to start installation: game {gameId} not found.");
                return false;
            }
            
            try
            {
                // Set inside the try so the catch block can set the service back to Idle. The two
                // early returns below each reset it themselves because they leave without an
                // exception.
                State = GameInstallServiceState.Installing;
                SetGameInstallationState(gameData, GameInstallationState.Installing);

                // Tries the folder of an existing install first, then the settings base folder,
                // then the default base folder.
                var installDir = await ResolveGameInstallationDirectory(gameData);
                if (installDir == null)
                {
                    PathHelper.Log("[GameInstallService] Failed to resolve installation directory for " + gameData.Meta.Name);
                    State = GameInstallServiceState.Idle;
                    return false;
                }
                
                PathHelper.Log("[GameInstallService] Target install directory: " + installDir);

                // Any existing contents are wiped, so an update or reinstall replaces the folder
                // completely instead of merging with old files.
                if (Directory.Exists(installDir))
                {
                    SetGameInstallationState(gameData, GameInstallationState.RemovingExisting);
                    await Task.Run(() => Directory.Delete(installDir, true));
                }
                Directory.CreateDirectory(installDir);

                SetGameInstallationState(gameData, GameInstallationState.Extracting);
                var tempBaseDir = PathHelper.GetTempExtractionDirectory();
                // A fresh GUID folder per install keeps extractions apart. CleanupTempFoldersAsync
                // removes folders left here when an install fails before the delete at the end.
                var tempExtractDir = Path.Combine(tempBaseDir, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempExtractDir);
                // The zip is extracted to the temp folder first and then copied. The two steps
                // report progress separately, as Extracting and then Copying.
                await ExtractZipWithProgressAsync(zipPath, tempExtractDir, gameData);

                SetGameInstallationState(gameData, GameInstallationState.Copying);
                await CopyDirectoryWithProgressAsync(tempExtractDir, installDir, overwrite: true, gameData);
      
                // An install counts as valid only if the copied tree holds at least one .exe.
                var exePath = FindExecutable(installDir);

                if (string.IsNullOrEmpty(exePath))
                {
                    PathHelper.Log("[GameInstallService] No executable found in: " + installDir);
                    SetInstallationError(gameData, "Executable not found");
                    State = GameInstallServiceState.Idle;
                    return false;
                }

                // Installation.Path holds the executable path, not the folder.
                // GetInstallationDirectoryAsync, which the uninstall step uses, finds the folder
                // from it.
                gameData.Installation.Path = exePath;
                gameData.Installation.BuildId = buildId;

                // The state is set before the record is saved. SaveLocalGameInstallationDataAsync
                // logs failures and does not throw, so a failed save still leaves the game shown
                // as Installed.
                SetGameInstallationState(gameData, GameInstallationState.Installed);
                
                await SaveLocalGameInstallationDataAsync(gameData.Meta.GameId, gameData.Installation);

                // Track install server-side.
                try
                {
                    await ApiClient.UpsertGameInstallAsync(gameData.Meta.GameId, DateTime.UtcNow);
                }
                catch (Exception trackEx)
                {
                    PathHelper.Log("[GameInstallService] Install tracking failed: " + trackEx.Message);
                }

                // Temp files are removed only on this success path. The catch below leaves them
                // for CleanupTempFoldersAsync.
                if (Directory.Exists(tempExtractDir))
                    await Task.Run(() => Directory.Delete(tempExtractDir, true));
                await TryDeleteFileAsync(zipPath);

                State = GameInstallServiceState.Idle;
                return true;
            }
            catch (Exception ex)
            {
                PathHelper.Log("[GameInstallService] Error installing build: " + ex.Message);
                // Puts the game into InstallationError with the exception text, which replaces the
                // Installing or later state set above.
                SetInstallationError(gameData, ex.Message);
                
                State = GameInstallServiceState.Idle;
                return false;
            }
        }

        /// <summary>
        /// Load installation data for the given game.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public async Task<SerializedGameInstallationData?> LoadLocalGameInstallationDataAsync(long gameId)
        {
            // Non-positive ids throw here, outside the try, so callers get the ArgumentException
            // rather than a null result.
            if (gameId <= 0)
                throw new ArgumentException($"Invalid game ID: {gameId}");

            try
            {
                // The record's file path depends on the server key as well as the game id, so each
                // server has its own set of records.
                var filepath = PathHelper.BuildGameDataPath(gameId, AppConfig.ServerKey);
                if (!File.Exists(filepath))
                {
                    PathHelper.Log($"[GameInstallService] No game installation data found for GameId={gameId}, attempting migration");
                    // A missing file is not an error. The game may have old-format data that can
                    // be turned into a new record.
                    return await TryMigrateLocalGameInstallationDataAsync(gameId);
                }
                
                SerializedGameInstallationData? data = null;
                
                // A file that cannot be read or parsed is logged and treated like an empty result.
                // Null is returned, and the migration path is not tried.
                try
                {
                    var json = await File.ReadAllTextAsync(filepath);
                    data = Json.Deserialize<SerializedGameInstallationData>(json);
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[GameInstallService] Error reading file {filepath}: {ex.Message}");
                }

                if (data == null)
                {
                    PathHelper.Log($"[GameInstallService] No game installation data found for GameId={gameId}");
                }
                else
                {                    
                    Console.WriteLine($"[GameInstallService] Found game installation data for GameId={gameId}");
                }

                return data;
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameInstallService] Error loading game installation data for GameId={gameId}: {ex.Message}");
                return null;
            }
        }

        [Obsolete]
        private async Task<SerializedGameInstallationData?> TryMigrateLocalGameInstallationDataAsync(long gameId)
        {
            var legacyGameData = await GameStatsService.LoadLegacyGameDataAsync(gameId);

            if (legacyGameData == null)
            {
                PathHelper.Log($"[GameInstallService] No game installation data found for GameId={gameId}");
                return null;
            }
            
            // Both a positive build id and a non-blank path are needed. Otherwise the data is
            // treated as not installed and no file is written.
            if (legacyGameData.InstalledBuildId <= 0 ||
                string.IsNullOrWhiteSpace(legacyGameData.GameInstallPath))
            {
                PathHelper.Log($"[GameInstallService] Game data found for GameId={gameId} but game is not installed, skipping migration");
                return null;
            }
            
            PathHelper.Log($"[GameInstallService] Game installation data found for GameId={gameId}, migrating...");

            var installationData = new SerializedGameInstallationData
            {
                BuildId = legacyGameData.InstalledBuildId,
                Path = legacyGameData.GameInstallPath
            };
               
            await SaveLocalGameInstallationDataAsync(gameId, installationData);
            
            return installationData;
        }
        
        /// <summary>
        /// Overwrites the whole record file for the game. Errors are logged and not thrown, so the
        /// caller cannot tell whether the write succeeded.
        /// </summary>
        public async Task SaveLocalGameInstallationDataAsync(long gameId, SerializedGameInstallationData gameInstallationData)
        {
            try
            {
                var filePath = PathHelper.BuildGameDataPath(gameId, AppConfig.ServerKey);
                var json = Json.Serialize(gameInstallationData);
                await File.WriteAllTextAsync(filePath, json);
                Console.WriteLine($"[GameStatsService] Saved game data for GameId={gameId}");
            }
            catch (Exception ex)
            {
                PathHelper.Log("[GameStatsService] Error saving game data: " + ex.Message);
            }
        }
        
        /// <summary>
        /// The state must be set before the message is stored, because SetGameInstallationState
        /// clears InstallationError. The reverse order would erase the message.
        /// </summary>
        private static void SetInstallationError(GameData gameData, string errorMessage)
        {
            SetGameInstallationState(gameData, GameInstallationState.InstallationError);
            gameData.RuntimeInstallationData.InstallationError = errorMessage;
        }

        /// <summary>
        /// Every state change resets progress, time remaining and error. Progress readers therefore
        /// see 0 at the start of each phase, and any earlier error disappears once the next state
        /// is set.
        /// </summary>
        private static void SetGameInstallationState(GameData gameData, GameInstallationState state)
        {
            gameData.RuntimeInstallationData.InstallationTimeRemaining = null;
            gameData.RuntimeInstallationData.InstallationProgress = 0;
            gameData.RuntimeInstallationData.InstallationError = null;
            gameData.RuntimeInstallationData.InstallationState = state;
        }

        /// <summary>
        /// Uninstalls the active game.
        /// </summary>
        public async Task<(bool Success, string Message)> Uninstall()
        {
            if (State != GameInstallServiceState.Idle)
            {
                string busyReason = State switch
                {
                    GameInstallServiceState.Downloading => "Download is in progress.",
                    GameInstallServiceState.Installing => "Installation is in progress.",
                    GameInstallServiceState.Uninstalling => "Uninstallation is already in progress.",
                    _ => "Service is busy."
                };
                PathHelper.Log("[GameInstallService] Cannot start uninstallation - " + busyReason);
                throw new InvalidOperationException(busyReason);
            }

            State = GameInstallServiceState.Uninstalling;
            // The internal method turns its own failures into a result tuple, so the state is
            // reset without a try/finally.
            var result = await UninstallGameInternalAsync();

            State = GameInstallServiceState.Idle;
            return result;
        }
        
        /// <summary>
        /// Checks the selected game's stored executable path on disk. It does no awaiting and
        /// returns a completed task.
        /// </summary>
        public Task<bool> IsBuildInstalledAsync()
        {
            var gameData = GameSelectionService.CurrentGame;
            return Task.FromResult(
                gameData != null &&
                !string.IsNullOrEmpty(gameData.Installation.Path) &&
                File.Exists(gameData.Installation.Path)
            );
        }
        
        /// <returns>Null if undetermined.</returns>
        public async Task<string?> GetInstallationDirectoryAsync(long gameId)
        {
            if (gameId <= 0)
                throw new ArgumentException($"Invalid game ID: {gameId}");

            var gameInstallationData = await LoadLocalGameInstallationDataAsync(gameId);
            if (gameInstallationData != null)
            {
                // The install folder is the game's folder under the settings' or the default base
                // when it holds the stored executable (which may lie in a subfolder), else the
                // executable's parent. Null is returned when that folder is empty or no longer exists.
                var installDir = Path.GetDirectoryName(gameInstallationData.Path);
                var gameData = GameSelectionService.GetGame(gameId);
                if (gameData != null)
                    installDir = new[] { await GetUserPreferredGameInstallationDirectory(gameData), GetDefaultGameInstallationDirectory(gameData) }
                        .FirstOrDefault(dir => dir != null && gameInstallationData.Path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) ?? installDir;
                // A folder that has been deleted outside the app counts as undetermined.
                // ResolveGameInstallationDirectory then falls back to the settings or default
                // folder.
                if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir))
                {
                    return installDir;
                }
            }
            return null;
        }

        /// <summary>
        /// Cleans up temporary download and extraction directories.
        /// Should only call IF the app is not busy.
        /// </summary>
        public async Task CleanupTempFoldersAsync()
        {
            // Only Downloading and Installing block cleanup, because those are the states that
            // write into the temp folders. Cleanup is allowed during Uninstalling.
            if (State is GameInstallServiceState.Downloading or GameInstallServiceState.Installing)
            {
                throw new InvalidOperationException(
                    "[GameInstallService] Cannot perform temp folder cleanup because the service is busy.");
            }

            try
            {
                var tempDownloadDir = PathHelper.GetTempDownloadDirectory();
                if (Directory.Exists(tempDownloadDir))
                {
                    // Removes only the files directly inside the download folder, in parallel. The
                    // helpers return false instead of throwing, so a locked file is skipped
                    // without an error.
                    var tasks = Directory.GetFiles(tempDownloadDir).Select(file => TryDeleteFileAsync(file));
                    await Task.WhenAll(tasks);
                }

                var tempExtractDir = PathHelper.GetTempExtractionDirectory();
                if (Directory.Exists(tempExtractDir))
                {
                    // Each install extracts into its own subfolder, so deleting every subfolder
                    // clears all leftover extractions.
                    var tasks = Directory.GetDirectories(tempExtractDir).Select(dir => TryDeleteDirectoryAsync(dir));
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception ex)
            {
                PathHelper.Log("[GameInstallService] Error during temp folder cleanup: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the first non-null choice in order: the folder of a current install, the folder
        /// under the base set in settings, then the folder under the default base.
        /// </summary>
        private async Task<string?> ResolveGameInstallationDirectory(GameData gameData)
        {
            var installedDir = await GetInstallationDirectoryAsync(gameData.Meta.GameId);
            if (installedDir != null)
                return installedDir;

            var userPref = await GetUserPreferredGameInstallationDirectory(gameData);
            if (userPref != null)
                return userPref;

            var defaultDir = GetDefaultGameInstallationDirectory(gameData);
            if (defaultDir != null)
                return defaultDir;

            return null;
        }
        
        private async Task<string?> GetUserPreferredGameInstallationDirectory(GameData gameData)
        {
            // Compose installDir under a base folder defined in settings and /{gameFolder}
            var userSettings = await SettingsService.LoadSettingsAsync(forceReload: false);
            // A blank setting means the user chose no base folder. Null sends the caller on to the
            // default base.
            var baseFolder = userSettings.GameInstallationDirectory;
            if (string.IsNullOrWhiteSpace(baseFolder))
                return null;

            try
            {
                // The game name is sanitized before it is used as a folder name. Any failure in
                // sanitizing or combining is logged and gives null.
                var safeGame = PathHelper.SanitizeFolderName(gameData.Meta.Name);
                return Path.Combine(baseFolder, safeGame);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameInstallService] Error resolving user preferred installation path for game id {gameData.Meta.GameId}: {ex.Message}");
            }
            return null;
        }
        
        private static string? GetDefaultGameInstallationDirectory(GameData gameData)
        {
            try
            {
                var defaultDir = PathHelper.GetDefaultGameInstallDirectory();
                var safeGame = PathHelper.SanitizeFolderName(gameData.Meta.Name);
                return Path.Combine(defaultDir, safeGame);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameInstallService] Error resolving default installation path for game id {gameData.Meta.GameId}: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// The record is cleared only after the folder is deleted or could not be found. If
        /// deletion throws, the method returns early and the saved record still points at the
        /// install.
        /// </summary>
        private async Task<(bool Success, string Message)> UninstallGameInternalAsync()
        {
            var gameData = GameSelectionService.CurrentGame;
            if (gameData == null)
                return (false, "No game selected.");
            if (string.IsNullOrWhiteSpace(gameData.Installation.Path))
                return (false, "Install path not set. Nothing to remove.");

            try
            {
                var installDir = await GetInstallationDirectoryAsync(gameData.Meta.GameId);
                // When the folder cannot be determined (no record, or the folder is already gone),
                // nothing is deleted, but the record is still cleared and success is returned.
                if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir))
                {
                    try
                    {
                        Directory.Delete(installDir, recursive: true);
                    }
                    catch (Exception ex)
                    {
                        PathHelper.Log("[GameInstallService] Error deleting install directory: " + ex.Message);
                        return (false, "Failed to remove install folder: " + ex.Message);
                    }
                }
                
                gameData.Installation.Path = string.Empty;
                gameData.Installation.BuildId = 0;
                SetGameInstallationState(gameData, GameInstallationState.NotInstalled);
                // Saves an empty path and build id 0. Later calls to GetInstallationDirectoryAsync
                // then find no folder, and IsBuildInstalledAsync returns false.
                await SaveLocalGameInstallationDataAsync(gameData.Meta.GameId, gameData.Installation);

                return (true, "Uninstall complete.");
            }
            catch (Exception ex)
            {
                PathHelper.Log("[GameInstallService] Uninstall error: " + ex.Message);
                return (false, "Uninstall failed: " + ex.Message);
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Attempts to delete a directory with retries in case of transient IO issues.
        /// </summary>
        private static async Task<bool> TryDeleteDirectoryAsync(string dirPath, int maxRetries = 3)
        {
            if (!Directory.Exists(dirPath))
                return true;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    Directory.Delete(dirPath, recursive: true);
                    return true;
                }
                catch
                {
                    await Task.Delay(200);
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to delete a file with retries in case of transient IO issues.
        /// </summary>
        private static async Task<bool> TryDeleteFileAsync(string filePath, int maxRetries = 3)
        {
            if (!File.Exists(filePath))
                return true;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    File.Delete(filePath);
                    return true;
                }
                catch
                {
                    await Task.Delay(200);
                }
            }

            return false;
        }

        /// <summary>
        /// Locates an executable file within the given directory tree.
        /// </summary>
        private static string? FindExecutable(string directory)
        {
            try
            {
                var files = Directory.GetFiles(directory, "*.exe", SearchOption.AllDirectories);
                return files.FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts a zip file to a target directory while updating progress.
        /// </summary>
        private static async Task ExtractZipWithProgressAsync(string zipPath, string extractPath, GameData gameData)
        {
            // Extraction runs on a thread pool thread, so the progress writes below happen off the
            // caller's thread.
            await Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(zipPath);
                float totalEntries = archive.Entries.Count;
                float processedEntries = 0;

                // A trailing separator is added so the prefix test below matches whole folder
                // names only, e.g. C:\tmp\abc\ cannot match C:\tmp\abcd\file.
                var extractRoot = Path.GetFullPath(extractPath);
                if (!Path.EndsInDirectorySeparator(extractRoot))
                    extractRoot += Path.DirectorySeparatorChar;

                foreach (var entry in archive.Entries)
                {
                    var destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                    // Entries whose resolved path falls outside the extraction root, such as names
                    // with "..", abort the whole extraction with an IOException. InstallBuildAsync
                    // catches it as an install error.
                    if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Archive entry is outside the extraction directory: " + entry.FullName);
                    }

                    // An entry with an empty Name is a folder entry (its full name ends with a
                    // separator), so it only creates the folder.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        var directory = Path.GetDirectoryName(destinationPath)!;
                        Directory.CreateDirectory(directory);
                        entry.ExtractToFile(destinationPath, overwrite: true);
                    }

                    processedEntries++;
                    // Progress is the fraction of entries done, e.g. 3 of 4 entries gives 0.75. An
                    // empty archive never enters the loop, so there is no division by zero.
                    gameData.RuntimeInstallationData.InstallationProgress = processedEntries / totalEntries;
                }
            });
        }

        /// <summary>
        /// Asynchronously copies files from a source directory to a destination directory
        /// while keeping the UI thread responsive.
        /// </summary>
        private static async Task CopyDirectoryWithProgressAsync(string source, string dest, bool overwrite, GameData gameData)
        {
            // The file list is taken once up front. Empty subfolders in the source are not
            // recreated, because only files are copied.
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            int total = files.Length;
            int current = 0;

            foreach (var file in files)
            {
                var relative = Path.GetRelativePath(source, file);
                var target = Path.Combine(dest, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // Each copy runs on the thread pool. The progress update after it runs after each
                // await, on the caller's context if one was captured.
                await Task.Run(() => File.Copy(file, target, overwrite));

                current++;
                // Progress is files copied over total, e.g. 4 of 10 gives 0.4. With no files the
                // loop never runs, so there is no division by zero.
                gameData.RuntimeInstallationData.InstallationProgress = (float)current / total;
            }
        }

        #endregion
    }
}
