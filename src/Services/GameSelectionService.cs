/*
 * Keeps the catalog of games for the signed-in player, chooses and saves the selected game, and
 * refreshes catalog data on an hourly schedule while conditions allow. InitializeAsync retries
 * RefreshGamesAsync until it succeeds, then subscribes to session, install and launch events. Each
 * of those events calls EvaluateUpdateConditions, which runs the background polling loop only
 * while the player is authenticated, no install is busy and no game is running. RefreshGamesAsync
 * drops games the server no longer lists, settles the current game, builds GameData from local
 * files and API calls, checks the install record against an executable on disk, and stores each
 * game with its fetch time. _availableGames and the selection are shared by UI calls and the
 * polling task, and _gamesLock guards them. Signing out clears the catalog and the initialized
 * flag, so a later InitializeAsync call loads everything again.
 */
using RenneNo.Models;
using RenneNo.Data.Serialized;
using ZaltatecGames.ClientModels;
using System.Diagnostics;
using RenneNo.Services.States;
using Zaltatec.API;
using System.Collections.Generic;

namespace RenneNo.Services
{
    /// <summary>
    /// Dispose undoes the event subscriptions made in InitializeAsync and the CurrentGame setter,
    /// and cancels any polling loop.
    /// </summary>
    public class GameSelectionService : IGameSelectionService, IDisposable
    {
        #region Dependencies
        private readonly IGameInstallService _installService;
        private readonly IGameLauncherService _launcherService;
        private readonly IGameStatsService _statsService;
        private readonly ISessionService _sessionService;
        private readonly ISettingsService _settingsService;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// Non-null while a polling loop is meant to run. StartPollingForUpdates treats it as the
        /// "already running" flag, and StopPollingForUpdates cancels it, disposes it and sets it
        /// back to null.
        /// </summary>
        private CancellationTokenSource? _updateCts;
        /// <summary>
        /// Used both as the wait after a successful refresh and as the freshness window compared
        /// against a game's fetch Timestamp.
        /// </summary>
        private const int RefreshIntervalMinutes = 60;
        #endregion

        #region Constructor

        public GameSelectionService(
            IGameInstallService installService,
            IGameLauncherService launcherService,
            IGameStatsService statsService,
            ISessionService sessionService,
            ISettingsService settingsService,
            IApiClient apiClient)
        {
            _installService = installService;
            _launcherService = launcherService;
            _statsService = statsService;
            _sessionService = sessionService;
            _settingsService = settingsService;
            _apiClient = apiClient;
            // A count of one lets only one InitializeAsync run at a time. A second caller waits,
            // then sees _initialized and returns at once.
            _initializeLock = new SemaphoreSlim(1, 1);
            _availableGames = new();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Assigned only by RefreshGamesAsync, SelectGame and ResetSelectionState. Each swap moves
        /// the Changed subscription from the old GameData to the new one, so GameDataChanged only
        /// ever reports the selected game.
        /// </summary>
        public GameData? CurrentGame
        {
            get => _currentGame;
            private set
            {
                // The polling refresh sets the selection too, so the swap is made under the lock and
                // GameChanged is raised after it.
                var changed = false;
                using (_gamesLock.EnterScope())
                {
                    // Assigning a value equal to the current one leaves the subscription in place
                    // and raises no event.
                    if (_currentGame != value)
                    {
                        _currentGame?.Changed -= OnGameDataChanged;
                        _currentGame = value;
                        _currentGame?.Changed += OnGameDataChanged;
                        changed = true;
                    }
                }
                // The event is raised after the lock is released, so no handler runs while the
                // lock is held and handler work does not hold up other threads using the catalog.
                if (changed)
                    GameChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// The count is read under the lock because the polling refresh may be adding, removing or
        /// replacing entries at the same time.
        /// </summary>
        public int NumberOfAvailableGames { get { using (_gamesLock.EnterScope()) return _availableGames.Count; } }

        /// <summary>
        /// Raised with the newly selected GameData. ResetSelectionState raises it with null.
        /// </summary>
        public event EventHandler<GameData>? GameChanged;
        /// <summary>
        /// Forwards the selected game's own Changed event, passing the current selection.
        /// </summary>
        public event EventHandler<GameData>? GameDataChanged;
        #endregion

        #region Initialization

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // If cancellation fires while waiting, the exception is thrown before the try, so
            // Release is correctly skipped for a semaphore that was never taken.
            await _initializeLock.WaitAsync(cancellationToken);
            try
            {
                if (_initialized)
                    return;

                bool success = false;
                // Initialization retries, a second apart, until one refresh reports success.
                // Cancellation is the only other way out. A failed fetch returns false, and any
                // other exception is logged and retried.
                while (!success)
                {
                    try
                    {
                        success = await RefreshGamesAsync(cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so cancellation leaves the retry loop. The finally block still
                        // releases the semaphore.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        PathHelper.Log($"[GameSelection] Error initializing game data: {ex.Message}");
                    }

                    // A failed load waits a second, as the polling loop's first back-off does, so
                    // the gateway is not called again at once.
                    if (!success)
                        await Task.Delay(1000, cancellationToken);
                }

                // Starts polling at once if conditions hold. The current game was just fetched, so
                // the loop's first step sleeps for almost the full interval rather than fetching
                // again right away.
                EvaluateUpdateConditions();

                // Subscribe to login/logout events. Each handler is removed first, as this runs
                // again after a sign-out.
                _sessionService.StateChanged -= OnSessionServiceStateChanged;
                _sessionService.StateChanged += OnSessionServiceStateChanged;

                // Subscribe to install events
                _installService.StateChanged -= OnInstallServiceStateChanged;
                _installService.StateChanged += OnInstallServiceStateChanged;

                // Subscribe to launch events
                _launcherService.GameStateChanged -= OnGameStateChanged;
                _launcherService.GameStateChanged += OnGameStateChanged;

                // The flag is set only after the subscriptions, so a caller that returns early
                // because of it finds the handlers already in place.
                _initialized = true;
            }
            finally
            {
                _initializeLock.Release();
            }
        }
        #endregion

        #region Update Polling
        /// <summary>
        /// Does nothing if a loop already exists. The loop runs on the thread pool and is not
        /// awaited. Refresh errors other than cancellation are logged and retried, and cancellation
        /// ends the task in the canceled state.
        /// </summary>
        private void StartPollingForUpdates()
        {
            if (_updateCts != null)
                return;

            Console.WriteLine($"[GameSelection] Starting periodic update loop with interval of {RefreshIntervalMinutes} minutes");

            _updateCts = new CancellationTokenSource();
            var token = _updateCts.Token;
            // The token is also passed to Task.Run, so if the loop is stopped before the task
            // starts, the task never runs.
            _ = Task.Run(async () =>
            {
                var interval = TimeSpan.FromMinutes(RefreshIntervalMinutes);

                try
                {
                    // If the current game was fetched recently, sleep for the remaining interval
                    if (CurrentGame != null)
                    {
                        // The wait is measured from when the selected game was last stored. For
                        // example, a Timestamp 20 minutes old with a 60-minute interval waits 40
                        // minutes before the first refresh.
                        var timeSinceLastFetch = DateTime.UtcNow - _availableGames[CurrentGame.Meta.GameId].Timestamp;
                        if (timeSinceLastFetch < interval)
                        {
                            var remaining = interval - timeSinceLastFetch;
                            await Task.Delay(remaining, token);
                        }
                    }

                    int retryAttempts = 0;
                    int retryDelayMilliseconds = 0;

                    // On API failure, retry immediately up to 10 times, then back off: 1000ms, 2000ms, 3000ms ... up to 10000ms
                    while (true)
                    {
                        bool success = false;
                        try
                        {
                            success = await RefreshGamesAsync(token);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            PathHelper.Log($"[GameSelection] Error during catalog update: {ex.Message}");
                        }

                        // After a success the retry state is cleared, so the next failure starts
                        // again with immediate retries.
                        if (success)
                        {
                            retryAttempts = 0;
                            retryDelayMilliseconds = 0;

                            await Task.Delay(interval, token);
                            continue;
                        }

                        // retryAttempts is reset only on success. Failures 1 to 10 retry
                        // immediately, the 11th waits 1000 ms, the 12th 2000 ms, and from the 20th
                        // on every retry waits 10000 ms.
                        if (retryAttempts < 10)
                        {
                            retryAttempts += 1;
                            continue;
                        }

                        // The delay grows by one second per failure and is capped at ten seconds.
                        // For example, 9000 becomes 10000, and 10000 stays 10000.
                        retryDelayMilliseconds = Math.Min(retryDelayMilliseconds + 1000, 10000);
                        await Task.Delay(retryDelayMilliseconds, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("[GameSelection] Update loop cancelled");
                    throw;
                }
            }, token);
        }

        /// <summary>
        /// Cancelling makes the loop's pending Task.Delay or refresh throw, which ends the loop.
        /// Clearing the field lets a later StartPollingForUpdates create a new loop.
        /// </summary>
        private void StopPollingForUpdates()
        {
            if (_updateCts == null)
                return;

            _updateCts.Cancel();
            _updateCts.Dispose();
            _updateCts = null;

            Console.WriteLine("[GameSelection] Stopped periodic update loop");
        }

        private void RestartPollingForUpdates()
        {
            // Stopping first discards the old source, so a start below creates a new loop, when
            // the session, install and launch conditions allow one. It begins by waiting out the
            // rest of the interval measured from the newly selected game's last fetch.
            StopPollingForUpdates();
            EvaluateUpdateConditions();
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// The state argument is ignored. EvaluateUpdateConditions reads the current state from the
        /// services directly.
        /// </summary>
        private void OnGameStateChanged(object? sender, GameState state)
        {
            EvaluateUpdateConditions();
        }

        /// <summary>
        /// Like OnGameStateChanged, this only re-evaluates whether polling may run. Starting an
        /// install therefore stops the loop, and finishing it restarts the loop.
        /// </summary>
        private void OnInstallServiceStateChanged(object? sender, GameInstallServiceState state)
        {
            EvaluateUpdateConditions();
        }

        /// <summary>
        /// Polling needs all three conditions. If any one fails, the loop is stopped, so a running
        /// game or a busy install never has its catalog refreshed underneath it.
        /// </summary>
        private void EvaluateUpdateConditions()
        {
            if (_sessionService.IsAuthenticated
                && !_installService.IsBusy
                && !_launcherService.IsGameRunning)
            {
                StartPollingForUpdates();
                return;
            }

            StopPollingForUpdates();
        }
        #endregion

        #region Data Loading

        /// <summary>
        /// Returns false only when the catalog request reports failure. An empty catalog and
        /// failures on single games still return true. Cancellation is checked after each await and
        /// rethrown so callers can stop.
        /// </summary>
        private async Task<bool> RefreshGamesAsync(CancellationToken cancellationToken)
        {
            Console.WriteLine("[GameSelection] Refreshing game data");

            var response = await _apiClient.FetchAvailableGamesAsync();
            cancellationToken.ThrowIfCancellationRequested();

            if (!response.Succeeded)
            {
                PathHelper.Log($"[GameSelection] Error fetching available games: {response.ResponseCode}");
                return false;
            }

            // Counted as success, so neither InitializeAsync nor the polling loop retries. The
            // existing catalog and selection stay as they were.
            if (response.Data == null || response.Data.Count == 0)
            {
                PathHelper.Log("[GameSelection] ⚠️ Refresh returned 0 games");
                return true;
            }

            Console.WriteLine($"[GameSelection] ✅ Received {response.Data.Count} games from server");

            // Remove games that are no longer available
            using (_gamesLock.EnterScope())
            foreach (var gameId in _availableGames.Keys)
            {
                // An id is kept only if some entry in the response carries it. Pruning happens
                // before the selection is settled, so a removed current game falls through to the
                // fallback below.
                if (response.Data.All(meta => meta.GameId != gameId))
                {
                    Console.WriteLine($"[GameSelection] Removing game id no longer on server: {gameId}");
                    _availableGames.Remove(gameId);
                }
            }

            // If the current game is not in the response, fall back to the cached game
            long? currentGameId = CurrentGame?.Meta.GameId;
            // The selection falls back in order: the current game if the server still lists it,
            // then the saved LastSelectedGameId if listed, then the first server entry. For
            // example, with current 5 gone and saved 7 listed, 7 is chosen. If 7 is also gone, the
            // first game is chosen and saved.
            if (currentGameId == null || response.Data.All(meta => meta.GameId != currentGameId.Value))
            {
                Console.WriteLine($"[GameSelection] Current game id {currentGameId} is not valid, attempting to fall back to cached game id");

                // Check if we have a cached selected game
                var settings = await _settingsService.LoadSettingsAsync();
                cancellationToken.ThrowIfCancellationRequested();
                long? lastGameId = settings.LastSelectedGameId;
                Console.WriteLine($"[GameSelection] Cached game id: {lastGameId}");

                // Zero and negative saved ids are treated as no saved game.
                if (lastGameId != null && lastGameId > 0 && response.Data.Any(meta => meta.GameId == lastGameId))
                {
                    // If the cached game is on the server, fall back to it
                    currentGameId = lastGameId;
                    Console.WriteLine($"[GameSelection] Falling back to cached game id: {currentGameId}");
                }
                else
                {
                    // Otherwise pick the first game and cache it
                    currentGameId = response.Data[0].GameId;

                    Console.WriteLine($"[GameSelection] Cached game id {lastGameId} is not valid, falling back to first game id: {currentGameId}");

                    settings.LastSelectedGameId = currentGameId;
                    await _settingsService.SaveSettingsAsync(settings);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Fetch and store GameData for every game so installed info is cached offline.
            // Only update the currently selected game otherwise, to avoid heavy processing.
            Console.WriteLine($"[GameSelection] Processing {response.Data.Count} games from server...");
            // Games not yet in the catalog and the current game are rebuilt. Games already cached
            // keep their old GameData and Timestamp.
            foreach (var meta in response.Data)
            {
                try
                {
                    Console.WriteLine($"[GameSelection] ✅ Processing game: {meta.Name} (ID: {meta.GameId})");

                    // Only process the current game unless it is not in AvailableGames yet
                    if (meta.GameId != currentGameId && _availableGames.ContainsKey(meta.GameId))
                    {
                        Console.WriteLine($"[GameSelection] Skipping game {meta.GameId} - already in AvailableGames and not currently selected");
                        continue;
                    }

                    // Load any locally cached data for this game
                    Console.WriteLine($"[GameSelection] Loading local data for GameId={meta.GameId}...");
                    var localInstallData = await _installService.LoadLocalGameInstallationDataAsync(meta.GameId);
                    cancellationToken.ThrowIfCancellationRequested();
                    Console.WriteLine($"[GameSelection] Local installation data loaded: {(localInstallData != null ? $"found (InstalledBuildId: {localInstallData.BuildId}, Path: {localInstallData.Path})" : "not found")}");

                    var localUserData = await _statsService.LoadLocalGameUserDataAsync(meta.GameId);
                    cancellationToken.ThrowIfCancellationRequested();
                    Console.WriteLine($"[GameSelection] Local user data loaded: {(localUserData != null ? "found" : "not found")}");

                    // Missing local files fall back to empty default objects, so GameData always
                    // receives non-null installation and user data.
                    var installationData = localInstallData ?? new SerializedGameInstallationData();
                    var userData = localUserData ?? new GameUserData();

                    var gameData = new GameData(meta, installationData, userData);

                    Console.WriteLine($"[GameSelection] Merged local installation data for {gameData.Meta.Name}: InstalledBuildId={gameData.Installation.BuildId}");

                    // Fetch additional player-specific data
                    try
                    {
                        // The five requests run at once. If any of them throws, WhenAll throws,
                        // none of the results below is assigned, and the game is still stored with
                        // those fields as GameData's constructor left them.
                        var playerDataTask = _apiClient.GetGamePlayerAsync(gameData.Meta.GameId);
                        var currentBuildTask = _apiClient.GetBuildByIdAsync(gameData.Meta.BuildId);
                        var notificationsTask = _apiClient.FetchNotificationsAsync(gameData.Meta.GameId);
                        var reviewsTask = _apiClient.FetchReviewsAsync(gameData.Meta.GameId);
                        var mediaTask = _apiClient.FetchMediaAsync(gameData.Meta.GameId);

                        await Task.WhenAll(playerDataTask, currentBuildTask, notificationsTask, reviewsTask, mediaTask);
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // The results are read only after WhenAll has finished without throwing,
                        // so Result does not block here.
                        gameData.PlayerData = playerDataTask.Result;
                        gameData.CurrentBuild = currentBuildTask.Result;
                        // A null list from the API is replaced with an empty one, so the counts
                        // logged below can be read safely.
                        gameData.Notifications = notificationsTask.Result ?? new List<Notification>();
                        gameData.Reviews = reviewsTask.Result ?? new List<Review>();
                        gameData.MediaItems = mediaTask.Result ?? new List<Media>();

                        Console.WriteLine($"[GameSelection] Loaded {gameData.Notifications.Count} notifications, {gameData.Reviews.Count} reviews, and {gameData.MediaItems.Count} media items for {gameData.Meta.Name}");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        PathHelper.Log($"[GameSelection] Error fetching notifications/reviews/media for {gameData.Meta.Name}: {ex.Message}");
                    }

                    // Reconcile install status against .exe: if file exists and we don't have a path (or our build ID doesn't match), populate path and build from file
                    await TryReconcileInstalledStateFromExecutableAsync(gameData);
                    cancellationToken.ThrowIfCancellationRequested();

                    // Replacing the entry gives it a fresh Timestamp, which the polling loop uses
                    // to decide how long to sleep.
                    using (_gamesLock.EnterScope())
                        _availableGames[gameData.Meta.GameId] = new GameUpdateData(gameData);

                    Console.WriteLine($"[GameSelection] ✅ Successfully processed game: {gameData.Meta.Name}");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[GameSelection] ERROR processing game {meta.Name}: {ex.Message}");
                }
            }

            // This can happen when every game in the response failed processing. The selection is
            // then left unchanged.
            if (NumberOfAvailableGames <= 0)
            {
                PathHelper.Log("[GameSelection] No valid games available after refresh");
            }
            else
            {
                // currentGameId is non-null here, because each path above leaves it set to an id
                // taken from the response.
                CurrentGame = _availableGames[(long)currentGameId].Data;

                // Clean up any cached .json files that correspond to games no longer available
                CleanupStaleCacheFiles();
            }

            return true;
        }

        /// <summary>
        /// Does nothing when the server build id is not positive, or when the saved path exists and
        /// its build id already matches the server. Otherwise it locates the executable, infers a
        /// build id from its version info, and saves the install record only when the path or build
        /// id changed. Every exception is logged rather than thrown.
        /// </summary>
        private async Task TryReconcileInstalledStateFromExecutableAsync(GameData gameData)
        {
            try 
            {
                if (gameData.Meta.BuildId <= 0)
                    return;

                // Skip if we have path and build ID matches
                if (!string.IsNullOrWhiteSpace(gameData.Installation.Path)
                    && File.Exists(gameData.Installation.Path)
                    && gameData.Installation.BuildId == gameData.Meta.BuildId
                    && gameData.Meta.BuildId > 0)
                {
                    return;
                }

                var exePath = await ResolveInstalledExecutablePath(gameData);
                if (string.IsNullOrWhiteSpace(exePath))
                    return;

                // Paths are compared ignoring case. A different path counts as a change that must
                // be saved, even if no build id can be inferred.
                var installStateChanged = !string.Equals(gameData.Installation.Path, exePath, StringComparison.OrdinalIgnoreCase);
                if (installStateChanged)
                    gameData.Installation.Path = exePath!;

                var fileVersion = FileVersionInfo.GetVersionInfo(exePath);
                var detectedBuildId = TryExtractBuildId(fileVersion);
                var serverBuild = await _apiClient.GetBuildByIdAsync(gameData.Meta.BuildId);
                var serverBuildVersion = NormalizeVersionText(serverBuild?.BuildVersion);
                var productVersion = NormalizeVersionText(fileVersion.ProductVersion);
                var fileVersionText = NormalizeVersionText(fileVersion.FileVersion);
                var productBuildId = TryExtractBuildIdFromVersionString(productVersion);
                var fileBuildId = TryExtractBuildIdFromVersionString(fileVersionText);
                // A match means either version string carries the server build id after its "+r."
                // or "+d." marker, or the server's BuildVersion text equals the product or file
                // version ignoring case. For example, a server BuildVersion of "1.2.3" and a
                // FileVersion of "1.2.3" match.
                var versionMatchesServerBuild = productBuildId == gameData.Meta.BuildId
                    || fileBuildId == gameData.Meta.BuildId
                    || (!string.IsNullOrWhiteSpace(serverBuildVersion)
                        && (string.Equals(serverBuildVersion, productVersion, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(serverBuildVersion, fileVersionText, StringComparison.OrdinalIgnoreCase)));

                // With a detected id, a match adopts the server id. A mismatch records the
                // detected id, so the install shows as a different build from the server's. For
                // example, detected 2400 against server 2421 with no version match stores 2400.
                if (detectedBuildId > 0)
                {
                    if (detectedBuildId == gameData.Meta.BuildId || versionMatchesServerBuild)
                    {
                        gameData.Installation.BuildId = gameData.Meta.BuildId;
                        if (detectedBuildId == gameData.Meta.BuildId)
                        {
                            Console.WriteLine($"[GameSelection] Reconciled install for {gameData.Meta.Name}: executable build {detectedBuildId} matches server build.");
                        }
                        else
                        {
                            Console.WriteLine($"[GameSelection] Reconciled install for {gameData.Meta.Name}: executable build {detectedBuildId} differed, but version matched server build '{serverBuildVersion}'.");
                        }
                    }
                    else
                    {
                        gameData.Installation.BuildId = detectedBuildId;
                        Console.WriteLine($"[GameSelection] Reconciled install for {gameData.Meta.Name}: executable build {detectedBuildId}, server build {gameData.Meta.BuildId}.");
                    }

                    // Marked changed even when the stored build id already held this value, so a
                    // detected id is always saved.
                    installStateChanged = true;
                }
                else if (versionMatchesServerBuild)
                {
                    gameData.Installation.BuildId = gameData.Meta.BuildId;
                    installStateChanged = true;
                    Console.WriteLine($"[GameSelection] Reconciled install for {gameData.Meta.Name}: executable version matches server build version '{serverBuildVersion}', adopting server BuildId {gameData.Meta.BuildId}.");
                }
                else if (installStateChanged)
                {
                    Console.WriteLine($"[GameSelection] Found installed executable for {gameData.Meta.Name} but could not infer build ID.");
                }

                if (installStateChanged)
                {
                    await _installService.SaveLocalGameInstallationDataAsync(gameData.Meta.GameId, gameData.Installation);
                }
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameSelection] Error reconciling installed state for {gameData.Meta.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefers the saved path if the file exists. Otherwise it searches the install directory
        /// recursively for .exe files. It picks the first one directly in the root, comparing
        /// directories without trailing separators and ignoring case, and failing that the one with
        /// the shortest full path.
        /// </summary>
        private async Task<string?> ResolveInstalledExecutablePath(GameData gameData)
        {
            if (!string.IsNullOrWhiteSpace(gameData.Installation.Path) && File.Exists(gameData.Installation.Path))
                return gameData.Installation.Path;

            // Best-effort fallback for older installs that didn't persist a full executable path.
            var installDir = await _installService.GetInstallationDirectoryAsync(gameData.Meta.GameId);
            if (installDir == null)
                return null;

            var exeFiles = Directory.GetFiles(installDir, "*.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                return null;

            var exeInRoot = exeFiles.FirstOrDefault(exe =>
                string.Equals(Path.GetDirectoryName(exe)?.TrimEnd(Path.DirectorySeparatorChar), installDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));

            // Among files deeper in the tree, the shortest path string wins. For example,
            // "Game/bin/a.exe" is chosen over "Game/tools/long.exe".
            return exeInRoot ?? exeFiles.OrderBy(path => path.Length).FirstOrDefault();
        }

        /// <summary>
        /// Returns 0 whenever no build id can be read, so callers treat any value of 0 or less as
        /// unknown. For example, "1.0+d.57" gives 57, "1.0+x.5" gives 0 and "1.0+r.abc" gives 0.
        /// </summary>
        private static long TryExtractBuildId(FileVersionInfo fileVersion)
        {
            // Pydirt build versions are emitted as: v<clientVersion>+r.<buildId>.<gitShortHash>
            // e.g. v0.10.0.2421+r.2421.a61111e
            var productVersion = fileVersion.ProductVersion;
            if (string.IsNullOrWhiteSpace(productVersion))
                return 0;

            var metadataIndex = productVersion.IndexOf('+');
            // Fewer than two characters after '+' leave no room for the two-character prefix. For
            // example, "1.0+r" returns 0.
            if (metadataIndex < 0 || metadataIndex + 2 >= productVersion.Length)
                return 0;

            var metadata = productVersion.Substring(metadataIndex + 1);
            if (!metadata.StartsWith("r.", StringComparison.OrdinalIgnoreCase)
                && !metadata.StartsWith("d.", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // Catches the prefix with nothing after it. For example, "1.0+r." gives the metadata
            // "r.", which returns 0.
            if (metadata.Length <= 2)
                return 0;

            var releaseBuildPart = metadata.Substring(2);
            var nextDot = releaseBuildPart.IndexOf('.');
            // Only the text up to the next dot is the id, so "2421.a6" yields "2421".
            var buildIdText = nextDot >= 0 ? releaseBuildPart.Substring(0, nextDot) : releaseBuildPart;

            return long.TryParse(buildIdText, out var buildId) && buildId > 0
                ? buildId
                : 0;
        }

        private static string NormalizeVersionText(string? value)
        {
            // Missing versions become empty strings. The match test above only compares them with
            // a non-empty server version, so two missing versions never count as equal.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Applies the same parsing as TryExtractBuildId to an already trimmed string. Because
        /// &amp;&amp; binds tighter than ||, the guard returns 0 when the prefix is wrong or when
        /// nothing follows it.
        /// </summary>
        private static long TryExtractBuildIdFromVersionString(string versionText)
        {
            if (string.IsNullOrWhiteSpace(versionText))
                return 0;

            var metadataIndex = versionText.IndexOf('+');
            if (metadataIndex < 0 || metadataIndex + 2 >= versionText.Length)
                return 0;

            var metadata = versionText.Substring(metadataIndex + 1);
            if (!metadata.StartsWith("r.", StringComparison.OrdinalIgnoreCase)
                && !metadata.StartsWith("d.", StringComparison.OrdinalIgnoreCase)
                || metadata.Length <= 2)
                return 0;

            var buildIdText = metadata.Substring(2);
            var separatorIndex = buildIdText.IndexOf('.');
            if (separatorIndex >= 0)
                buildIdText = buildIdText.Substring(0, separatorIndex);

            return long.TryParse(buildIdText, out var buildId) && buildId > 0
                ? buildId
                : 0;
        }

        /// <summary>
        /// Deletes every .json file in the current account's game-data directory whose name is not
        /// the numeric id of a game in the catalog. For example, "123.json" is kept if game 123 is
        /// listed, and any non-numeric name is deleted. An error on one file is logged and the loop
        /// moves on.
        /// </summary>
        private void CleanupStaleCacheFiles()
        {
            try
            {
                var dir = GetScopedGamedataDirectory();
                if (!Directory.Exists(dir))
                    return;

                var ext = ".json";
                foreach (var file in Directory.GetFiles(dir, "*" + ext))
                {
                    try
                    {
                        var name = Path.GetFileNameWithoutExtension(file);
                        if (!long.TryParse(name, out var id) || !_availableGames.ContainsKey(id))
                        {
                            Console.WriteLine($"[GameSelection] Removing stale cache file: {name}{ext}");
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        PathHelper.Log($"[GameSelection] Error checking cache file {Path.GetFileName(file)}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameSelection] Error cleaning up stale cache files: {ex.Message}");
            }
        }

        private static string NormalizeAccountScope(string? playerId)
        {
            // Player ids are trimmed, and a missing or blank id maps to "anonymous", so all
            // signed-out use shares one directory.
            return string.IsNullOrWhiteSpace(playerId) ? "anonymous" : playerId.Trim();
        }

        private string ResolveAccountScope()
        {
            return NormalizeAccountScope(_sessionService.PlayerId);
        }

        private string GetScopedGamedataDirectory()
        {
            var scope = ResolveAccountScope();
            return PathHelper.GetScopedGameDataDirectory(scope);
        }

        #endregion

        #region Session Handling

        /// <summary>
        /// Losing authentication clears the catalog first. EvaluateUpdateConditions then stops
        /// polling, because IsAuthenticated is now false.
        /// </summary>
        private void OnSessionServiceStateChanged(SessionState state)
        {
            if (!_sessionService.IsAuthenticated)
                ResetSelectionState();

            EvaluateUpdateConditions();
        }

        private void ResetSelectionState()
        {
            // Raises GameChanged with null and detaches from the old game's Changed event.
            CurrentGame = null;
            using (_gamesLock.EnterScope())
                _availableGames = new Dictionary<long, GameUpdateData>();
            // Lets the next InitializeAsync call run its full load instead of returning at once.
            _initialized = false;
        }
        #endregion

        #region Game Access

        /// <summary>
        /// Ids of 0 or less throw ArgumentException. Ids not in the catalog return null.
        /// </summary>
        public GameData? GetGame(long gameId)
        {
            if (gameId <= 0)
                throw new ArgumentException($"Invalid gameId: {gameId}", nameof(gameId));

            GameUpdateData? updateData;
            using (_gamesLock.EnterScope())
                _availableGames.TryGetValue(gameId, out updateData);
            if (updateData == null)
            {
                Console.WriteLine($"[GameSelection] GetGame: Game {gameId} not found in AvailableGames");
                return null;
            }

            return updateData.Data;
        }

        /// <summary>
        /// Does nothing for the game already selected or for an id not in the catalog. Otherwise it
        /// swaps the selection, restarts polling so its wait follows the new game's Timestamp, and
        /// saves the choice without waiting for it.
        /// </summary>
        public void SelectGame(long gameId)
        {
            if (gameId <= 0)
                throw new ArgumentException($"Invalid gameId: {gameId}", nameof(gameId));

            if (CurrentGame?.Meta.GameId == gameId)
                return;

            GameUpdateData? updateData;
            using (_gamesLock.EnterScope())
                _availableGames.TryGetValue(gameId, out updateData);
            if (updateData == null)
            {
                Console.WriteLine($"[GameSelection] SelectGame: Game {gameId} not found in AvailableGames");
                return;
            }

            CurrentGame = updateData.Data;
            RestartPollingForUpdates();
            // The task is discarded. SaveLastSelectedGameIdAsync catches its own exceptions, so
            // the discarded task never faults.
            _ = SaveLastSelectedGameIdAsync(updateData.Data.Meta.GameId);
        }
        #endregion

        #region Selection Persistence

        /// <summary>
        /// Loads settings, changes only LastSelectedGameId, then saves them back. A failure is
        /// logged and the saved selection stays as it was.
        /// </summary>
        private async Task SaveLastSelectedGameIdAsync(long gameId)
        {
            try
            {
                var settings = await _settingsService.LoadSettingsAsync();
                settings.LastSelectedGameId = gameId;
                await _settingsService.SaveSettingsAsync(settings);

                Console.WriteLine($"[GameSelection] Saved last selected game id: {gameId}");
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameSelection] Error saving last selected game: {ex.Message}");
            }
        }
        #endregion

        #region Game Navigation

        /// <summary>
        /// Steps through the keys in the order the dictionary enumerates them and wraps around.
        /// With keys [3, 8, 12], current 12 (index 2) moves to index 0, which is 3. With no current
        /// game, the index -1 becomes 0.
        /// </summary>
        public void SelectNextGame()
        {
            if (NumberOfAvailableGames <= 1) return;

            List<long> gameIds;
            using (_gamesLock.EnterScope())
                gameIds = _availableGames.Keys.ToList();
            var currentIndex = CurrentGame != null ? gameIds.IndexOf(CurrentGame.Meta.GameId) : -1;
            // The guard above ensures at least two games, so the modulo never divides by zero.
            var nextIndex = (currentIndex + 1) % gameIds.Count;
            SelectGame(gameIds[nextIndex]);
        }

        /// <summary>
        /// Moves backwards and wraps around. With keys [3, 8, 12] and current 3 at index 0, (0 - 1
        /// + 3) % 3 = 2 selects 12. A missing current game counts as index 0, so the last key is
        /// chosen.
        /// </summary>
        public void SelectPreviousGame()
        {
            if (NumberOfAvailableGames <= 1) return;

            List<long> gameIds;
            using (_gamesLock.EnterScope())
                gameIds = _availableGames.Keys.ToList();
            var count = gameIds.Count;
            var currentIndex = CurrentGame != null ? gameIds.IndexOf(CurrentGame.Meta.GameId) : 0;
            if (currentIndex < 0) currentIndex = 0;
            var previousIndex = (currentIndex - 1 + count) % count;
            SelectGame(gameIds[previousIndex]);
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Subscribed only on the selected game by the CurrentGame setter. It reports nothing when
        /// no game is selected.
        /// </summary>
        private void OnGameDataChanged()
        {
            if(CurrentGame != null) GameDataChanged?.Invoke(this, CurrentGame);
        }

        #endregion

        #region Fields

        // Concurrency and lifecycle
        private readonly SemaphoreSlim _initializeLock;
        /// <summary>
        /// Read and set by InitializeAsync while it holds _initializeLock, and cleared by
        /// ResetSelectionState on sign-out.
        /// </summary>
        private bool _initialized;
        // Guards _availableGames and the selection, which the UI and the polling refresh share.
        private readonly Lock _gamesLock = new();

        // State
        private GameData? _currentGame;
        /// <summary>
        /// Keyed by GameId. Entries are replaced after a refresh, and the whole dictionary is
        /// swapped for a new one on sign-out.
        /// </summary>
        private Dictionary<long, GameUpdateData> _availableGames;
        /// <summary>
        /// Pairs a game's data with the UTC time it was stored. The polling loop compares this time
        /// against the refresh interval.
        /// </summary>
        private class GameUpdateData
        {
            public GameUpdateData(GameData gameData)
            {
                Data = gameData;
                Timestamp = DateTime.UtcNow;
            }

            public GameData Data { get; }
            public DateTime Timestamp { get; set; }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Cancels and disposes any polling loop and detaches from the services and the selected
        /// game. Events raised after this no longer reach the handlers.
        /// </summary>
        public void Dispose()
        {
            _sessionService.StateChanged -= OnSessionServiceStateChanged;
            _installService.StateChanged -= OnInstallServiceStateChanged;
            _launcherService.GameStateChanged -= OnGameStateChanged;

            _initializeLock.Dispose();
            _updateCts?.Cancel();
            _updateCts?.Dispose();

            if (_currentGame != null)
                _currentGame.Changed -= OnGameDataChanged;
        }
        #endregion
    }
}
