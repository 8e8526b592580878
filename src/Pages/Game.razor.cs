/*
 * Backs the page for one selected game. It reads the current game from the selection service and
 * derives install, update and play state from its installation state and build ids, and these
 * drive the action button and the status labels. Play checks those states and makes sure the
 * player record has accepted the terms of service and read the privacy policy, showing modals and
 * keeping a pending launch until both are done. It then writes a launch token, starts the
 * executable and watches it in the background to end the play session. Install and Update download
 * and install the build through the install service. Service events and background tasks reach the
 * UI through SafeInvokeAsync, which does nothing once Dispose has set the disposed flag and
 * unsubscribed.
 */
using RenneNo.Models;
using RenneNo.Services;
using RenneNo.Data.Runtime;
using RenneNo.Services.States;
using ZaltatecGames.ClientModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Diagnostics;
using RenneNo.Components;
using RenneNo.Components.Modals;

namespace RenneNo.Pages;

/// <summary>
/// Game page
/// </summary>
public partial class Game : ComponentBase, IDisposable
{
    #region Services

    private readonly NavigationManager _navigationManager;
    private readonly IJSRuntime _jsRuntime;
    private readonly IApiClient _apiClient;
    private readonly IGameInstallService _gameInstallService;
    private readonly IGameLauncherService _gameLauncherService;
    private readonly IGameSelectionService _gameSelectionService;
    private readonly IGameStatsService _gameStatsService;
    private readonly ISessionService _sessionService;
    private readonly ISettingsService _settingsService;
    private readonly ITelemetryService _telemetryService;

    #endregion

    #region Constructor

    /// <summary>
    /// Services arrive through the constructor; the event subscriptions made later on the
    /// selection, session and settings services are removed again in Dispose.
    /// </summary>
    public Game(
        NavigationManager navigationManager,
        IJSRuntime jsRuntime,
        IApiClient apiClient,
        IGameInstallService gameInstallService,
        IGameLauncherService gameLauncherService,
        IGameSelectionService gameSelectionService,
        IGameStatsService gameStatsService,
        ISessionService sessionService,
        ISettingsService settingsService,
        ITelemetryService telemetryService)
    {
        _navigationManager = navigationManager;
        _jsRuntime = jsRuntime;
        _apiClient = apiClient;
        _gameInstallService = gameInstallService;
        _gameLauncherService = gameLauncherService;
        _gameSelectionService = gameSelectionService;
        _gameStatsService = gameStatsService;
        _sessionService = sessionService;
        _settingsService = settingsService;
        _telemetryService = telemetryService;
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// Set by the launch path and by CheckIfGameIsRunning. Their exit monitors clear it only while
    /// _gameProcess still refers to the process they watch.
    /// </summary>
    private bool _isGameRunning;
    private bool _isGameUpdating;
    private string _activeTab = "description";
    /// <summary>
    /// Identifies the process the page currently tracks. Background exit monitors compare against
    /// it, so a monitor for an older process cannot reset the state of a newer one.
    /// </summary>
    private Process? _gameProcess;
    private string _downloadProgressText = string.Empty;
    /// <summary>
    /// Checked before deferred UI work runs, because service events and background tasks can fire
    /// after the component is gone.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Defaults used until cached or loaded settings overwrite them in OnInitializedAsync.
    /// </summary>
    private bool _backgroundSoundsEnabled = true;
    private double _masterVolume = 0.5;
    private bool _showVideo = false;
    private bool _showMediaControls = false;

    /// <summary>
    /// Also serves as the value ShowToast compares against when its timer expires.
    /// </summary>
    private string _toastMessage = string.Empty;
    private string _toastType = "info";

    private bool _showMediaOverlay;
    private Media? _selectedMedia;

    private List<Achievement> _accountAchievements = new();
    /// <summary>
    /// Set before the fetch starts, so a failed fetch still counts as loaded until a forced reload.
    /// </summary>
    private bool _accountAchievementsLoaded;
    private bool _achievementAnnouncementsInitialized;
    /// <summary>
    /// Collects every achievement id seen so far; only ids missing from it count as new unlocks.
    /// </summary>
    private readonly HashSet<long> _seenAchievementIds = new();

    private bool _showPatchNotes = false;
    private bool _showTosModal;
    private bool _showPrivacyModal;
    /// <summary>
    /// Records that Play was pressed while a policy was unaccepted, so the accept handlers can
    /// continue the launch once the last policy is accepted.
    /// </summary>
    private bool _pendingLaunchAfterPolicies;
    /// <summary>
    /// Blocks a second accept request while one is in flight.
    /// </summary>
    private bool _isPolicySaving;

    #endregion

    #region Computed Properties

    /// <summary>
    /// Read from the selection service on every access, so all state below reflects whichever game
    /// is selected at that moment, not a snapshot.
    /// </summary>
    private GameData? GameData => _gameSelectionService.CurrentGame;
    /// <summary>
    /// With no game, the lifted comparison of null with 0 yields false; a build counts as available
    /// only when its id is positive.
    /// </summary>
    private bool HasBuildAvailable => GameData?.Meta.BuildId > 0;
    private bool IsDownloading => GameData?.RuntimeInstallationData.InstallationState == GameInstallationState.Downloading;
    private bool IsDownloaded => GameData?.RuntimeInstallationData.InstallationState == GameInstallationState.Downloaded;
    /// <summary>
    /// Installing is decided by the order of GameInstallationState: from Installing up to, not
    /// including, Installed. Adding or reordering members of GameInstallationState changes which
    /// states count here.
    /// </summary>
    private bool IsInstalling => GameData != null &&
        GameData.RuntimeInstallationData.InstallationState >= GameInstallationState.Installing &&
        GameData.RuntimeInstallationData.InstallationState < GameInstallationState.Installed;
    private bool IsExeInstalled => GameData?.RuntimeInstallationData.InstallationState == GameInstallationState.Installed;
    private bool IsUpToDate
    {
        get
        {
            if (IsExeInstalled && HasBuildAvailable)
            {
                // Either id match counts. With an installed build id of 11, a metadata build id of
                // 12 and a current build id of 11, the result is still true.
                return GameData?.Installation.BuildId == GameData?.Meta.BuildId || InstalledBuildMatchesCurrentBuild();
            }
            return false;
        }
    }
    /// <summary>
    /// Play requires every install condition plus no tracked running process.
    /// </summary>
    private bool CanPlay => HasBuildAvailable && IsExeInstalled && IsUpToDate && !_isGameRunning;
    /// <summary>
    /// Downloading, downloaded and installing all give the action button a busy label.
    /// </summary>
    private bool IsCurrentGameInstalling => IsDownloading || IsDownloaded || IsInstalling;

    /// <summary>
    /// Second check for IsUpToDate, comparing against the current build record instead of the
    /// metadata build id. It is false when no current build is loaded.
    /// </summary>
    private bool InstalledBuildMatchesCurrentBuild()
    {
        if (GameData == null || GameData.CurrentBuild == null)
        {
            return false;
        }

        return GameData.Installation.BuildId == GameData.CurrentBuild.Id;
    }

    #endregion

    #region Lifecycle Methods

    /// <summary>
    /// Runs setup in a fixed order: authentication gate, subscriptions, cached settings,
    /// temp-folder cleanup, progress text, then the awaited loads. Settings are applied twice:
    /// first synchronously from the cache, then from LoadSettingsAsync. The page can therefore
    /// render with cached values before the fresh load finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Check if user is authenticated
        if (!_sessionService.IsAuthenticated)
        {
            // Unauthenticated visitors are sent to login before any event subscription is made.
            ReturnToLogin();
            return;
        }

        // Subscribe to session state changes
        _sessionService.StateChanged += OnSessionStateChanged;

        // Load settings from state service
        var settings = _settingsService.CachedSettings;
        // When CachedSettings is null, the field defaults stay in place.
        if (settings != null)
        {
            _backgroundSoundsEnabled = settings.MasterBackgroundSoundsEnabled;
            _masterVolume = settings.MasterVolume;
            _showVideo = settings.ShowVideo;
        }

        _settingsService.SettingsChanged += OnSettingsChanged;

        // Skip cleanup if an installation is in progress
        if (_gameInstallService.State == GameInstallServiceState.Downloading || _gameInstallService.State == GameInstallServiceState.Installing)
        {
            Console.WriteLine("[Game] Skipping temp folder cleanup on startup because installation is in progress");
        }
        else
        {
            // Cleanup is skipped while the install service reports downloading or installing, so
            // it does not run against an installation in progress. Cleanup failures are logged and
            // do not stop page start.
            Console.WriteLine("[Game] Cleaning up temp folders on startup");
            try
            {
                await _gameInstallService.CleanupTempFoldersAsync();
                Console.WriteLine("[Game] Cleaned up temp folders on startup");
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[Game] Error cleaning up temp folders on startup: {ex.Message}");
            }
        }

        // Initialize download progress text
        SetDownloadProgressText();

        // Subscribe to game data changes
        _gameSelectionService.GameChanged += OnGameChanged;
        _gameSelectionService.GameDataChanged += OnGameDataChanged;

        // These loads run one after another. The settings and achievement loads catch and log
        // their own failures, so CheckIfGameIsRunning still runs.
        await LoadAudioSettingsAsync();
        await LoadDisplaySettingsAsync();
        await LoadAccountAchievementsAsync();
        await CheckIfGameIsRunning();
    }

    /// <summary>
    /// Switching games cancels any policy modal and pending launch of the previous game. It then
    /// reloads achievements with force and looks again for a running process of the new game.
    /// </summary>
    private void OnGameChanged(object? sender, GameData? newGame)
    {
        if (_disposed) return;
        _ = SafeInvokeAsync(async () =>
        {
            if (_disposed) return;
            _showTosModal = false;
            _showPrivacyModal = false;
            _pendingLaunchAfterPolicies = false;

            // Update download progress text for new game
            SetDownloadProgressText();

            // Forced so achievements are fetched again; the announcement logic then toasts any
            // unlock whose id was not seen before.
            await LoadAccountAchievementsAsync(true);

            // Check if game is running
            await CheckIfGameIsRunning();

            StateHasChanged();
        });
    }

    private void OnGameDataChanged(object? sender, GameData? gameData)
    {
        if (_disposed) return;

        // When game data changes (e.g., after building), update UI
        _ = SafeInvokeAsync(() =>
        {
            SetDownloadProgressText();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Leaves the previous text in place when no game is selected.
    /// </summary>
    private void SetDownloadProgressText()
    {
        if (GameData != null)
        {
            _downloadProgressText = StringHelper.FormatGameInstallationStatus(GameData.RuntimeInstallationData);
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Builds the file name from the title with spaces removed, plus the URL extension. Title
    /// "Launch Trailer" and a URL ending in "/clip.mp4" give "LaunchTrailer.mp4"; a blank title
    /// gives "media-download.mp4". The JavaScript function does the download itself.
    /// </summary>
    private async Task OnClickDownloadSelectedMedia()
    {
        if (_selectedMedia == null || string.IsNullOrWhiteSpace(_selectedMedia.Url))
        {
            ShowToast("No media URL available.", "error");
            return;
        }

        try
        {
            var extension = Path.GetExtension(_selectedMedia.Url);
            var fileName = string.IsNullOrWhiteSpace(_selectedMedia.Title) ? "media-download" : _selectedMedia.Title;
            fileName = fileName.Replace(" ", "") + extension;
            await _jsRuntime.InvokeVoidAsync("downloadUtils.downloadFile", _selectedMedia.Url, fileName);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Game] Error downloading media: {ex.Message}");
            ShowToast("Failed to download media.", "error");
        }
    }

    /// <summary>
    /// Being async void lets the method fit the Action slot returned by GetActionButton;
    /// InstallBuild catches its own errors.
    /// </summary>
    private async void OnClickInstall()
    {
        await InstallGame();
    }

    /// <summary>
    /// Checks run in the same order as the GetActionButton branches, and each failure shows its own
    /// toast. When the policy check returns false, the launch stays pending for AcceptTosAsync or
    /// AcceptPrivacyAsync. When it throws, for example because no player record could be resolved,
    /// the message is shown and the launch is dropped.
    /// </summary>
    private async void OnClickPlay()
    {
        if (GameData == null)
        {
            ShowToast("No game selected.", "error");
            return;
        }

        if (!HasBuildAvailable)
        {
            ShowToast("No build available yet.", "error");
            return;
        }

        if (!IsExeInstalled)
        {
            ShowToast("Game is not installed.", "error");
            return;
        }

        if (!IsUpToDate)
        {
            ShowToast("Update required before playing.", "error");
            return;
        }

        try
        {
            if (!await EnsurePoliciesAcceptedAsync(GameData))
            {
                _pendingLaunchAfterPolicies = true;
                return;
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message ?? "", "error");
            return;
        }

        await StartPlayAsync(GameData);
    }

    /// <summary>
    /// The flag only switches the busy label from Installing to Updating while InstallGame runs,
    /// and is cleared after it returns.
    /// </summary>
    private async void OnClickUpdate()
    {
        _isGameUpdating = true;
        await InstallGame();
        _isGameUpdating = false;
    }

    /// <summary>
    /// Only the Unauthenticated state sends the user back to login; other states are ignored.
    /// </summary>
    private void OnSessionStateChanged(SessionState newState)
    {
        if (newState == SessionState.Unauthenticated)
        {
            ReturnToLogin();
        }
    }

    /// <summary>
    /// Unlike LoadSettingsAsync, this applies the audio and video values together from the pushed
    /// settings.
    /// </summary>
    private void OnSettingsChanged(object? sender, UserSettings settings)
    {
        _ = SafeInvokeAsync(() =>
        {
            _backgroundSoundsEnabled = settings.MasterBackgroundSoundsEnabled;
            _masterVolume = settings.MasterVolume;
            _showVideo = settings.ShowVideo;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Detects a game process started outside this page. Candidates are found by executable name
    /// without extension, and one whose main module path equals the install path wins. A candidate
    /// whose MainModule cannot be read is taken as a fallback when nothing was chosen yet, and is
    /// replaced if a later candidate's path matches exactly. Although it returns a Task, all the
    /// work is synchronous.
    /// </summary>
    private Task CheckIfGameIsRunning()
    {
        try
        {
            // A game that is not installed has no install path to match, so no process lookup is
            // done.
            if (GameData == null || !IsExeInstalled)
            {
                _isGameRunning = false;
                return Task.CompletedTask;
            }

            var gameExeName = Path.GetFileName(GameData.Installation.Path);

            // Only check for game process on supported platforms
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
            {
                _isGameRunning = false;
                return Task.CompletedTask;
            }

            // An install path ending in "MyGame.exe" searches for processes named "MyGame".
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(gameExeName));
            Process? matchingProcess = null;
            foreach (var proc in processes)
            {
                try
                {
                    if (string.Equals(proc.MainModule?.FileName, GameData.Installation.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingProcess = proc;
                        break;
                    }
                }
                catch
                {
                    // Can't access MainModule for some reason, but process name matches
                    // Use it as a fallback
                    if (matchingProcess == null)
                    {
                        matchingProcess = proc;
                    }
                }
            }

            // Every candidate except the chosen one is disposed here; the chosen one is kept in
            // _gameProcess and watched below.
            foreach (var proc in processes)
            {
                if (proc != matchingProcess)
                    proc.Dispose();
            }

            if (matchingProcess != null)
            {
                _isGameRunning = true;
                _gameProcess = matchingProcess;

                // Start monitoring the process for exit
                Task.Run(async () =>
                {
                    try
                    {
                        await matchingProcess.WaitForExitAsync();
                        await SafeInvokeAsync(() =>
                        {
                            if (_gameProcess != matchingProcess) return;
                            _isGameRunning = false;
                            _gameProcess = null;
                            StateHasChanged();
                        });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Game] Error monitoring game process: {ex.Message}");
                        await SafeInvokeAsync(() =>
                        {
                            if (_gameProcess != matchingProcess) return;
                            _isGameRunning = false;
                            _gameProcess = null;
                            StateHasChanged();
                        });
                    }
                });
            }
            else
            {
                _isGameRunning = false;
                _gameProcess = null;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Game] Error checking if game is running: {ex.Message}");
            _isGameRunning = false;
            _gameProcess = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Branch order sets priority: running, then busy installing, then Play, Install and Update. A
    /// game that is installed but has no build available falls through to Update, because
    /// IsUpToDate is false without a build. Non-clickable states return an empty action and
    /// ShowButton false.
    /// </summary>
    private (string Label, string CssClass, Action Action, bool ShowButton) GetActionButton()
    {
        // Game is currently running
        if (_isGameRunning)
        {
            return ("Running...", "", () => { }, false);
        }

        if (IsCurrentGameInstalling)
        {
            if (_isGameUpdating)
            {
                return ("Updating...", "", () => { }, false);
            }
            else
            {
                return ("Installing...", "", () => { }, false);
            }
        }

        // Game can be played
        if (CanPlay)
        {
            return ("Play", "btn-game-action-play", OnClickPlay, true);
        }

        // Game not installed
        if (!IsExeInstalled)
        {
            return ("Install", "", OnClickInstall, true);
        }

        // Game installed but needs update
        if (!IsUpToDate)
        {
            return ("Update", "", OnClickUpdate, true);
        }

        // This should never happen
        throw new InvalidOperationException("No valid action available for the current game state.");
    }

    /// <summary>
    /// Fetches the player record for the game and creates one through UpsertGameInstallAsync when
    /// none exists; if both return null, it throws. The record is stored on the game data. Terms
    /// are checked before privacy, so a player missing both sees the terms modal first. Returning
    /// false means a modal is now open.
    /// </summary>
    private async Task<bool> EnsurePoliciesAcceptedAsync(GameData game)
    {
        var player = await _apiClient.GetGamePlayerAsync(game.Meta.GameId);
        if (player is null)
        {
            player = await _apiClient.UpsertGameInstallAsync(game.Meta.GameId, DateTime.UtcNow);
        }

        if (player is null)
        {
            throw new Exception("Failed to resolve player data for the game.");
        }

        game.PlayerData = player;

        if (!player.HasAcceptedTos)
        {
            _showTosModal = true;
            _showPrivacyModal = false;
            StateHasChanged();
            return false;
        }

        if (!player.HasReadPrivacyPolicy)
        {
            _showPrivacyModal = true;
            _showTosModal = false;
            StateHasChanged();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Guarded against re-entry by _isPolicySaving and against having no selected game. After the
    /// terms are accepted, an unread privacy policy opens the next modal and keeps the launch
    /// pending; otherwise a pending launch starts right away. Returning early inside try still runs
    /// finally, which clears the saving flag and re-renders.
    /// </summary>
    private async Task AcceptTosAsync()
    {
        if (_isPolicySaving || GameData == null)
        {
            return;
        }

        _isPolicySaving = true;
        try
        {
            var updatedPlayer = await _apiClient.AcceptGameTosAsync(GameData.Meta.GameId, DateTime.UtcNow);
            if (updatedPlayer is null)
            {
                ShowToast("Failed to accept terms of service.", "error");
                return;
            }

            GameData.PlayerData = updatedPlayer;
            _showTosModal = false;

            if (!updatedPlayer.HasReadPrivacyPolicy)
            {
                _showPrivacyModal = true;
                StateHasChanged();
                return;
            }

            if (_pendingLaunchAfterPolicies)
            {
                _pendingLaunchAfterPolicies = false;
                await StartPlayAsync(GameData);
            }
        }
        finally
        {
            _isPolicySaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Follows the same flow as AcceptTosAsync for the second policy, so a pending launch starts as
    /// soon as the privacy policy is accepted. The terms state is not checked again here.
    /// </summary>
    private async Task AcceptPrivacyAsync()
    {
        if (_isPolicySaving || GameData == null)
        {
            return;
        }

        _isPolicySaving = true;
        try
        {
            var updatedPlayer = await _apiClient.AcceptGamePrivacyAsync(GameData.Meta.GameId, DateTime.UtcNow);
            if (updatedPlayer is null)
            {
                ShowToast("Failed to accept privacy policy.", "error");
                return;
            }

            GameData.PlayerData = updatedPlayer;
            _showPrivacyModal = false;

            if (_pendingLaunchAfterPolicies)
            {
                _pendingLaunchAfterPolicies = false;
                await StartPlayAsync(GameData);
            }
        }
        finally
        {
            _isPolicySaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Closing either modal abandons any pending launch.
    /// </summary>
    private void CancelPolicyModals()
    {
        _showTosModal = false;
        _showPrivacyModal = false;
        _pendingLaunchAfterPolicies = false;
        StateHasChanged();
    }

    /// <summary>
    /// Launch order: pause background media, write the launch token, start the executable with
    /// shell execute in its own directory, mark the game running, notify the launcher service, then
    /// record telemetry, play start and a play session. A failure to pause media or to write the
    /// token stops the launch before the process starts. Any exception in this sequence reaches the
    /// outer catch, including one from the stats calls after the process has started. That catch
    /// clears the running state, resumes media and shows the failure toast.
    /// </summary>
    private async Task LaunchGameAsync(GameData gameData)
    {
        var gamePath = gameData.Installation.Path;

        try
        {
            // Pause videos via JavaScript before launching
            try
            {
                await _jsRuntime.InvokeVoidAsync("backgroundMedia.pauseAll");
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[Game] Error pausing videos: {ex.Message}");
                // Rethrown so the launch stops and the outer catch resumes media and reports the
                // failure.
                throw;
            }

            // Write launch token BEFORE launching the game
            var tokenWritten = await _gameLauncherService.WriteLaunchTokenAsync();
            if (!tokenWritten)
            {
                PathHelper.Log($"[Game] Failed to write launch token, aborting game launch.");
                throw new Exception("Failed to write launch token.");
            }

            // Platform-specific process launching
            if (!OperatingSystem.IsIOS() && !OperatingSystem.IsTvOS())
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = gamePath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(gamePath)
                };
                _gameProcess = Process.Start(startInfo);
            }
            else
            {
                PathHelper.Log($"[Game] Process.Start is not supported on this platform");
                throw new PlatformNotSupportedException("Launching games is not supported on this platform.");
            }

            _isGameRunning = true;

            _gameLauncherService.StartGame();

            // Track game launch via telemetry and stats
            var updatedGameData = _gameSelectionService.CurrentGame;
            if (updatedGameData != null)
            {
                // Track game start with telemetry
                _telemetryService.TrackGameStart(updatedGameData.Meta.GameId, updatedGameData.Meta.Name);

                // Record play start in API
                await _gameStatsService.RecordPlayStartAsync(updatedGameData);

                // Start session tracking
                await _gameStatsService.StartPlaySessionAsync();

                StateHasChanged();
            }

            // Monitor the process exit in the background
            var gameProcess = _gameProcess;
            if (gameProcess != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await gameProcess.WaitForExitAsync();
                        // The session is ended against the game that was launched, whichever game
                        // is selected when the process exits, and also when this page has closed
                        // meanwhile (SafeInvokeAsync then runs nothing).
                        var cachedGame = updatedGameData ?? gameData;
                        // End the play session through the stats service
                        await _gameStatsService.EndPlaySessionAsync(cachedGame);
                        // Session end and StopGame run on the background thread outside
                        // SafeInvokeAsync, so they still happen after the page is disposed; only
                        // the UI reset goes through the dispatcher.
                        _gameLauncherService.StopGame();
                        await SafeInvokeAsync(async () =>
                        {
                            // Only the state tied to this process is cleared; media is resumed and
                            // the page re-renders in either case.
                            if (_gameProcess == gameProcess)
                            {
                                _isGameRunning = false;
                                _gameProcess = null;
                            }

                            // Resume videos via JavaScript after game exits
                            try
                            {
                                await _jsRuntime.InvokeVoidAsync("backgroundMedia.resumeAll");
                            }
                            catch (Exception ex)
                            {
                                PathHelper.Log($"[Game] Error resuming videos: {ex.Message}");
                            }

                            StateHasChanged();
                        });
                    }
                    catch (Exception ex)
                    {
                        PathHelper.Log($"[Game] Error monitoring game process: {ex.Message}");
                        await SafeInvokeAsync(async () =>
                        {
                            if (_gameProcess == gameProcess)
                            {
                                _isGameRunning = false;
                                _gameProcess = null;
                            }

                            // Resume videos on error too
                            try
                            {
                                await _jsRuntime.InvokeVoidAsync("backgroundMedia.resumeAll");
                            }
                            catch (Exception resumeEx)
                            {
                                PathHelper.Log($"[Game] Error resuming videos: {resumeEx.Message}");
                            }

                            StateHasChanged();
                        });
                    }
                });
            }
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[Game] Error launching game: {ex.Message}");
            _isGameRunning = false;
            _gameProcess = null;

            // Resume videos on error too
            try
            {
                await _jsRuntime.InvokeVoidAsync("backgroundMedia.resumeAll");
            }
            catch (Exception resumeEx)
            {
                PathHelper.Log($"[Game] Error resuming videos: {resumeEx.Message}");
            }

            ShowToast("Failed to launch the game. Check install folder.", "error");
            StateHasChanged();
        }
    }

    /// <summary>
    /// Single entry point used by Play and by both policy accept handlers once the policy checks
    /// pass.
    /// </summary>
    private async Task StartPlayAsync(GameData gameData)
    {
        await LaunchGameAsync(gameData);
    }

    private void OnClickSettings()
    {
        _navigationManager.NavigateTo("/game-settings");
    }

    private void NavigateToAccountSettings()
    {
        _navigationManager.NavigateTo("/settings");
    }

    private async Task HandleLogout()
    {
        await _apiClient.LogoutAsync();
    }

    /// <summary>
    /// The favorite flag is flipped on the shared game data before saving, so the in-memory change
    /// stays even if the save throws.
    /// </summary>
    private async Task OnClickToggleFavorite()
    {
        var gameData = _gameSelectionService.CurrentGame;
        if (gameData == null) return;

        // Toggle favorite state
        gameData.User.IsFavorite = !gameData.User.IsFavorite;

        // Save via game stats service
        await _gameStatsService.SaveLocalGameUserDataAsync(gameData.Meta.GameId, gameData.User);
    }

    private void OnClickToggleMediaControls()
    {
        _showMediaControls = !_showMediaControls;
    }

    private void OpenMediaOverlay(Media media)
    {
        _selectedMedia = media;
        _showMediaOverlay = true;
    }

    private void OnClickCloseMediaOverlay()
    {
        _showMediaOverlay = false;
        _selectedMedia = null;
    }

    /// <summary>
    /// Each call loads settings anew, so page start loads them once for audio and once for display.
    /// </summary>
    private async Task LoadAudioSettingsAsync()
    {
        await LoadSettingsAsync(isAudio: true);
    }

    private async Task LoadDisplaySettingsAsync()
    {
        await LoadSettingsAsync(isAudio: false);
    }

    /// <summary>
    /// Applies only the audio fields, or only the video flag, from the loaded settings. A load
    /// failure is logged and leaves the current values.
    /// </summary>
    private async Task LoadSettingsAsync(bool isAudio)
    {
        try
        {
            var settings = await _settingsService.LoadSettingsAsync(true);
            if (isAudio)
            {
                _backgroundSoundsEnabled = settings.MasterBackgroundSoundsEnabled;
                _masterVolume = settings.MasterVolume;
            }
            else
            {
                _showVideo = settings.ShowVideo;
            }
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[Game] Error loading {(isAudio ? "audio" : "display")} settings: {ex.Message}");
        }
    }

    /// <summary>
    /// The local flag flips first and is then saved. A failed save is only logged, and the flipped
    /// value stays until settings are reloaded or pushed.
    /// </summary>
    private async Task OnClickToggleVideo()
    {
        _showVideo = !_showVideo;
        await SaveSettingsAsync(showVideo: _showVideo);
    }

    /// <summary>
    /// Sound can be toggled only while the background video is shown; otherwise the click does
    /// nothing.
    /// </summary>
    private async Task OnClickToggleAudio()
    {
        if (!ShouldShowBackgroundVideo()) return;

        _backgroundSoundsEnabled = !_backgroundSoundsEnabled;
        await SaveSettingsAsync(backgroundSoundsEnabled: _backgroundSoundsEnabled);
    }

    /// <summary>
    /// Loads the stored settings, overwrites only the fields passed as non-null, and saves.
    /// SaveSettingsAsync(showVideo: false) leaves the stored sound setting as it was.
    /// </summary>
    private async Task SaveSettingsAsync(bool? showVideo = null, bool? backgroundSoundsEnabled = null)
    {
        try
        {
            var settings = await _settingsService.LoadSettingsAsync(false);
            settings.MasterBackgroundSoundsEnabled = backgroundSoundsEnabled ?? settings.MasterBackgroundSoundsEnabled;
            settings.ShowVideo = showVideo ?? settings.ShowVideo;
            await _settingsService.SaveSettingsAsync(settings);
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[Game] Error saving settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps only notifications accepted by NotificationFilters.IsNews, newest first. With no game
    /// or no notifications, an empty array is returned.
    /// </summary>
    private IReadOnlyList<Notification> GetNewsItems()
    {
        var notifications = GameData?.Notifications;
        if (notifications == null || notifications.Count == 0)
        {
            return Array.Empty<Notification>();
        }

        return notifications
            .Where(NotificationFilters.IsNews)
            .OrderByDescending(n => n.Timestamp)
            .ToList();
    }

    /// <summary>
    /// Switching to the achievements tab, in any letter case, forces a fresh fetch, so new unlocks
    /// appear and are announced.
    /// </summary>
    private async Task SetActiveTabAsync(string tab)
    {
        _activeTab = tab;

        if (string.Equals(tab, "achievements", StringComparison.OrdinalIgnoreCase))
        {
            await LoadAccountAchievementsAsync(forceReload: true);
        }
    }

    /// <summary>
    /// Lists only client-unlock achievements of the selected game, newest first. Achievements
    /// without a static definition are left out, because their type compares as null.
    /// </summary>
    private List<Achievement> GetCurrentGameAchievements()
    {
        if (GameData == null)
        {
            return new List<Achievement>();
        }

        return _accountAchievements
            .Where(a => a.GameId == GameData.Meta.GameId
                        && a.StaticDefinition?.Type == EAchievementType.ClientUnlock)
            .OrderByDescending(a => a.AchievedAt)
            .ToList();
    }

    /// <summary>
    /// Without forceReload, only the first call fetches. The flag is set before the fetch, so
    /// repeated calls during a fetch, or after a failed one, do not fetch again. A blank player id
    /// or a failure leaves an empty list, and a null result counts as empty.
    /// </summary>
    private async Task LoadAccountAchievementsAsync(bool forceReload = false)
    {
        if (!forceReload && _accountAchievementsLoaded)
        {
            return;
        }

        _accountAchievementsLoaded = true;

        try
        {
            var playerId = _sessionService.PlayerId;
            if (string.IsNullOrWhiteSpace(playerId))
            {
                _accountAchievements = new List<Achievement>();
                return;
            }

            var fetched = await _apiClient.FetchAccountAchievementsAsync(playerId) ?? new List<Achievement>();
            AnnounceNewAchievementsIfNeeded(fetched);
            _accountAchievements = fetched;
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[Game] Error loading account achievements: {ex.Message}");
            _accountAchievements = new List<Achievement>();
        }
    }

    /// <summary>
    /// The first call only records every fetched id as seen, so achievements unlocked before the
    /// page opened are not announced. Later calls take the unseen ones in unlock order, mark them
    /// seen and toast only the latest one.
    /// </summary>
    private void AnnounceNewAchievementsIfNeeded(List<Achievement> fetched)
    {
        if (!_achievementAnnouncementsInitialized)
        {
            foreach (var achievement in fetched)
            {
                _seenAchievementIds.Add(achievement.Id);
            }

            _achievementAnnouncementsInitialized = true;
            return;
        }

        var newUnlocks = fetched
            .Where(a => !_seenAchievementIds.Contains(a.Id))
            .OrderBy(a => a.AchievedAt)
            .ToList();

        foreach (var newUnlock in newUnlocks)
        {
            _seenAchievementIds.Add(newUnlock.Id);
        }

        if (newUnlocks.Count == 0)
        {
            return;
        }

        var latest = newUnlocks[^1];
        // The duration in minutes is clamped to 1..5 and turned into milliseconds. 10 becomes 5,
        // so 300000 ms; 0 becomes 1, so 60000 ms; a missing definition gives 5.
        var durationMinutes = latest.StaticDefinition?.NotificationDurationMinutes ?? 5;
        var durationMs = Math.Clamp(durationMinutes, 1, 5) * 60 * 1000;

        // A blank notification message falls back to the title, and a missing title falls back to
        // the static achievement id.
        var announcement = !string.IsNullOrWhiteSpace(latest.StaticDefinition?.NotificationMessage)
            ? latest.StaticDefinition!.NotificationMessage!
            : $"Achievement unlocked: {latest.StaticDefinition?.Title ?? latest.StaticAchievementId.ToString()}";

        ShowToast(announcement, "info", durationMs);
    }

    private void OnClickPatchNotes()
    {
        if (GameData != null)
        {
            _showPatchNotes = true;
            StateHasChanged();
        }
    }

    private void ClosePatchNotes()
    {
        _showPatchNotes = false;
        StateHasChanged();
    }

    /// <summary>
    /// Copies the current build for the patch notes view, taking the metadata ids where the build's
    /// own ids are not positive and "&lt;empty&gt;" when it has no notes. With a game but no
    /// current build, the second branch runs: the version lookup there is null, so the version
    /// becomes "Unknown Build" and the create date is now in UTC. No game gives null.
    /// </summary>
    private GameBuild? GetPatchNotesBuild()
    {
        if (GameData?.CurrentBuild != null)
        {
            return new GameBuild
            {
                Id = GameData.CurrentBuild.Id > 0 ? GameData.CurrentBuild.Id : GameData.Meta.BuildId,
                GameId = GameData.CurrentBuild.GameId > 0 ? GameData.CurrentBuild.GameId : GameData.Meta.GameId,
                BuildVersion = GameData.CurrentBuild.BuildVersion,
                PatchNotes = !string.IsNullOrWhiteSpace(GameData.CurrentBuild.PatchNotes)
                    ? GameData.CurrentBuild.PatchNotes
                    : "<empty>",
                CreateDate = GameData.CurrentBuild.CreateDate,
                DeployDate = GameData.CurrentBuild.DeployDate
            };
        }

        if (GameData != null)
        {
            // Create a fallback patch notes build
            var fallbackBuildVersion = GameData.CurrentBuild?.BuildVersion ?? "Unknown Build";
            return new ZaltatecGames.ClientModels.GameBuild
            {
                BuildVersion = fallbackBuildVersion,
                PatchNotes = "<empty>",
                CreateDate = DateTime.UtcNow,
                DeployDate = null
            };
        }

        return null;
    }

    /// <summary>
    /// Does nothing without a selected game or a positive metadata build id. The build to install
    /// comes from the metadata, not from CurrentBuild.
    /// </summary>
    private async Task InstallGame()
    {
        if (GameData == null || GameData.Meta.BuildId <= 0) return;
        await InstallBuild(GameData.Meta);
    }

    private void ReturnToLogin()
    {
        _navigationManager.NavigateTo("/login", replace: true);
    }

    /// <summary>
    /// The flag is set before unsubscribing, so handlers and background tasks already in flight
    /// stop at their disposed checks.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _gameSelectionService.GameChanged -= OnGameChanged;
        _gameSelectionService.GameDataChanged -= OnGameDataChanged;
        _sessionService.StateChanged -= OnSessionStateChanged;
        _settingsService.SettingsChanged -= OnSettingsChanged;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Under an hour, only minutes are shown. Otherwise whole hours come from TotalHours, so days
    /// fold into hours: 95 minutes give "1h 35m" and 26 hours give "26h 0m".
    /// </summary>
    private static string FormatTimeSpan(TimeSpan time)
    {
        if (time.TotalHours < 1)
            return $"{time.Minutes}m";
        return $"{(int)time.TotalHours}h {time.Minutes}m";
    }

    /// <summary>
    /// Resolves the folder under the application base directory and creates it on each call if it
    /// does not exist.
    /// </summary>
    private static string GetLocalGeneratedMediaDirectory()
    {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var generatedImagesDir = Path.Combine(baseDirectory, "wwwroot", "generated-images");
        Directory.CreateDirectory(generatedImagesDir);
        return generatedImagesDir;
    }

    /// <summary>
    /// Strips a leading "/generated-images/" web prefix, so "/generated-images/hero.png" becomes
    /// hero.png inside that folder. Any other input is combined as given, and Path.Combine returns
    /// a rooted input unchanged.
    /// </summary>
    private static string GetLocalGeneratedMediaPath(string assetPathOrFileName)
    {
        var fileName = assetPathOrFileName;
        if (assetPathOrFileName.StartsWith("/generated-images/", StringComparison.OrdinalIgnoreCase))
        {
            fileName = assetPathOrFileName.Replace("/generated-images/", "", StringComparison.OrdinalIgnoreCase).TrimStart('/');
        }

        return Path.Combine(GetLocalGeneratedMediaDirectory(), fileName);
    }

    /// <summary>
    /// Resolves an asset reference to a URL the page can show, trying in order: blank input gives
    /// the default image; http or https URLs pass through; data URIs pass through without a cache
    /// buster. Existing files are then looked up in generated-images, under wwwroot by web path,
    /// and under wwwroot/Assets by file name; anything unresolved gives the default image. Example:
    /// "images/hero.png" with wwwroot/Assets/hero.png present yields "/Assets/hero.png" plus the
    /// version query.
    /// </summary>
    private string GetAssetPath(string assetPath)
    {
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            Console.WriteLine($"[GetAssetPath] Empty path, returning default");
            return AppendCacheBuster("/Assets/zaltatec-default.png");
        }

        assetPath = assetPath.Trim();
        Console.WriteLine($"[GetAssetPath] Resolving path: '{assetPath}'");

        // Check if it's a CDN URL
        if (assetPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            assetPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[GetAssetPath] CDN URL, returning: {assetPath}");
            return AppendCacheBuster(assetPath);
        }

        // Check if it's a data URI
        if (assetPath.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[GetAssetPath] Data URI, returning: {assetPath}");
            return assetPath;
        }

        // Check if local file exists in generated-images folder
        if (assetPath.Contains("generated-images", StringComparison.OrdinalIgnoreCase))
        {
            // For a path without the web prefix, existence is checked at the path as given. If
            // found, the returned web path keeps only its file name, as "/generated-images/a.png".
            var localPath = GetLocalGeneratedMediaPath(assetPath);
            if (File.Exists(localPath))
            {
                // Return as web path
                var webPath = assetPath.StartsWith("/generated-images/", StringComparison.OrdinalIgnoreCase)
                    ? assetPath
                    : $"/generated-images/{Path.GetFileName(assetPath)}";
                Console.WriteLine($"[GetAssetPath] Found in generated-images: {webPath}");
                return AppendCacheBuster(webPath);
            }
        }

        // Check if it's already a web path that exists in wwwroot
        if (assetPath.StartsWith("/", StringComparison.OrdinalIgnoreCase))
        {
            // Check if it exists in local wwwroot
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var wwwrootPath = Path.Combine(baseDirectory, "wwwroot", assetPath.TrimStart('/'));
            if (File.Exists(wwwrootPath))
            {
                Console.WriteLine($"[GetAssetPath] Found web path: {assetPath}");
                return AppendCacheBuster(assetPath);
            }
        }

        // Try to find in Assets folder by filename
        var fileName = Path.GetFileName(assetPath);
        var wwwrootAssetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "Assets", fileName);

        if (File.Exists(wwwrootAssetsPath))
        {
            var webPath = $"/Assets/{fileName}";
            Console.WriteLine($"[GetAssetPath] Found in Assets: {webPath}");
            return AppendCacheBuster(webPath);
        }

        // Default fallback
        Console.WriteLine($"[GetAssetPath] NOT FOUND: '{assetPath}' - returning default");
        return AppendCacheBuster("/Assets/zaltatec-default.png");
    }

    /// <summary>
    /// Appends v= with the last publish time in UTC as yyyyMMddHHmmss, using &amp; when the URL
    /// already has a query and ? otherwise, so the URL changes with each publish. Without a publish
    /// time, or for a data URI, the URL is returned unchanged.
    /// </summary>
    private string AppendCacheBuster(string url)
    {
        if (GameData?.Meta.LastPublishedAt is null)
        {
            return url;
        }

        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }

        var separator = url.Contains('?') ? "&" : "?";
        var version = GameData.Meta.LastPublishedAt.Value.ToUniversalTime().ToString("yyyyMMddHHmmss");
        return $"{url}{separator}v={version}";
    }

    /// <summary>
    /// Unlike GetAssetPath, a blank path returns an empty string instead of the default image.
    /// </summary>
    private string GetVideoAssetPath(string assetPath)
    {
        // Videos use the same resolution logic as images
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            return string.Empty;
        }

        return GetAssetPath(assetPath);
    }

    private bool HasBackgroundVideo()
    {
        return GameData != null && !string.IsNullOrWhiteSpace(GameData.Meta.BackgroundVideoPath);
    }

    /// <summary>
    /// Tests the extension case-insensitively after cutting the query, so "clip.MP4?t=3" becomes
    /// "clip.mp4" and matches. A query starting at index 0 is not cut, and a fragment is not
    /// removed, so "clip.mp4#t" does not match.
    /// </summary>
    private static bool IsVideoUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var videoExtensions = new[] { ".mp4", ".webm", ".ogg", ".mov", ".avi", ".mkv" };
        var lowerUrl = url.ToLowerInvariant();

        // Check if URL ends with any video extension
        int queryIndex = lowerUrl.IndexOf('?');

        // Strip query parameters if present
        if (queryIndex > 0)
        {
            lowerUrl = lowerUrl.Substring(0, queryIndex);
        }

        return videoExtensions.Any(ext => lowerUrl.EndsWith(ext));
    }

    /// <summary>
    /// Requires both the user's video setting and a background video path for the selected game.
    /// </summary>
    private bool ShouldShowBackgroundVideo()
    {
        if (!_showVideo)
        {
            return false;
        }

        if (!HasBackgroundVideo())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Opens an asset with the system's default handler. Generated-images web paths map to the
    /// local folder, rooted paths are used directly, and http or https URLs open at once without a
    /// file check. Other values that are not data URIs are taken as names under wwwroot/Assets. A
    /// data URI leaves no file path, so it is only logged as not found. Failures are logged, not
    /// thrown.
    /// </summary>
    private static void OpenImageInViewer(string? assetPath)
    {
        if (string.IsNullOrEmpty(assetPath))
            return;

        try
        {
            string? filePath = null;

            // Check if it's a generated-images web path
            if (assetPath.StartsWith("/generated-images/", StringComparison.OrdinalIgnoreCase))
            {
                filePath = GetLocalGeneratedMediaPath(assetPath);
            }
            // Check if it's an absolute file path
            else if (Path.IsPathRooted(assetPath))
            {
                filePath = assetPath;
            }
            // Check if it's a URL
            else if (assetPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                     assetPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // For URLs, open in browser (platform-specific)
                if (!OperatingSystem.IsIOS() && !OperatingSystem.IsTvOS())
                {
                    Process.Start(new ProcessStartInfo { FileName = assetPath, UseShellExecute = true });
                }
                return;
            }
            // Data URIs have no file to open
            else if (!assetPath.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Assume it's in Assets folder
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                filePath = Path.Combine(baseDirectory, "wwwroot", "Assets", assetPath);
            }

            // Open the file with the default image viewer
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // Platform-specific process launching
                if (!OperatingSystem.IsIOS() && !OperatingSystem.IsTvOS())
                {
                    Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
                }
            }
            else
            {
                Console.WriteLine($"[Game] Image file not found: {filePath ?? assetPath}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Game] Error opening image in viewer: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows the message now and clears it after durationMs, but only if it is still the message
    /// shown. With toast A at 0 s for 5 s and toast B at 2 s, the check at 5 s finds B and keeps it
    /// until B's own timer at 7 s. A repeat of the same text is cleared by the earlier timer.
    /// </summary>
    private void ShowToast(string message, string type = "info", int durationMs = 5000)
    {
        _toastMessage = message;
        _toastType = type;
        // Re-renders through the dispatcher, so the call also works when it comes from an awaited
        // continuation.
        _ = SafeInvokeAsync(StateHasChanged);

        _ = Task.Delay(durationMs).ContinueWith(_ =>
        {
            return SafeInvokeAsync(() =>
            {
                if (_toastMessage == message)
                {
                    _toastMessage = string.Empty;
                    StateHasChanged();
                }
            });
        });
    }

    /// <summary>
    /// Exceptions of these three types are not thrown on, whether they come from the dispatch or
    /// from the action itself: ObjectDisposedException is dropped, the other two are logged; any
    /// other type reaches the caller. After disposal the action is not run at
    /// all.
    /// </summary>
    private async Task SafeInvokeAsync(System.Action action)
    {
        if (_disposed)
            return;

        try
        {
            await InvokeAsync(action);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException)
        {
            PathHelper.Log($"[Game] Error in a UI update: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the same disposal check and exception handling as the Action overload, for
    /// asynchronous UI work.
    /// </summary>
    private async Task SafeInvokeAsync(Func<Task> action)
    {
        if (_disposed)
            return;

        try
        {
            await InvokeAsync(action);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException)
        {
            PathHelper.Log($"[Game] Error in a UI update: {ex.Message}");
        }
    }

    /// <summary>
    /// Downloads the build archive, then installs it, updating the progress text between steps.
    /// Success or failure is toasted and kept on screen for 1.5 or 2 seconds. The return inside try
    /// still runs finally, which clears the progress text, removes temp folders unless the install
    /// succeeded, and re-renders. A download exception lands in catch with installSucceeded still
    /// false, so cleanup runs.
    /// </summary>
    private async Task InstallBuild(GameMetadata metadata)
    {

        ArgumentNullException.ThrowIfNull(metadata, nameof(metadata));
        var buildId = metadata.BuildId;

        PathHelper.Log($"[Game] Starting InstallBuild for BuildId: {buildId}");
        _downloadProgressText = "Starting download...";
        await SafeInvokeAsync(StateHasChanged);

        var installSucceeded = false;

        try
        {

            var zipPath = await _gameInstallService.DownloadBuildAsync(metadata.GameId, buildId);

            PathHelper.Log($"[Game] Downloaded zip to: {zipPath}");

            _downloadProgressText = "Preparing installation...";
            await SafeInvokeAsync(StateHasChanged);

            installSucceeded = await _gameInstallService.InstallBuildAsync(metadata.GameId, buildId, zipPath);

            if (installSucceeded)
            {
                PathHelper.Log($"[Game] Installation SUCCESS for BuildId: {buildId}");
                _downloadProgressText = "Installation complete!";
                ShowToast("Installation complete.", "success");
                await Task.Delay(1500);
            }
            else
            {
                PathHelper.Log($"[Game] Installation FAILED for BuildId: {buildId}");
                _downloadProgressText = "Installation failed. Please try again.";
                ShowToast("Installation failed. Please try again.", "error");
                await Task.Delay(2000);
            }

            return;
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[Game] EXCEPTION during installation: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            _downloadProgressText = $"Error: {ex.Message}";
            ShowToast($"Download/Install failed: {ex.Message}", "error");
            await Task.Delay(2000);
        }
        finally
        {
            _downloadProgressText = string.Empty; // Clear the text, let the UI update naturally
            if (!installSucceeded)
            {
                // Clean up temp folders if installation failed
                try
                {
                    await _gameInstallService.CleanupTempFoldersAsync();
                    PathHelper.Log($"[Game] Cleaned up temp folders after failed installation");
                }
                catch (Exception ex)
                {
                    PathHelper.Log($"[Game] Error cleaning up temp folders: {ex.Message}");
                }
            }
            await SafeInvokeAsync(StateHasChanged);
        }
    }

    #endregion

    #region Formatting Helpers

    /// <summary>
    /// Checks run from least to most complete, so the first unmet condition names the CSS class.
    /// </summary>
    private string GetBuildStatusClass()
    {
        if (!HasBuildAvailable) return "coming-soon";
        if (!IsExeInstalled) return "not-installed";
        if (!IsUpToDate) return "update-available";
        return "up-to-date";
    }

    private string GetBuildStatusLabel()
    {
        return HasBuildAvailable ? "Build:" : "Status:";
    }

    /// <summary>
    /// Matches GetBuildStatusClass in text form: "1.2 (Not Installed)", "Update 1.2 Required", or
    /// the bare version. A missing current build shows "Loading..." as the version.
    /// </summary>
    private string GetBuildStatusValue()
    {
        if (GameData == null)
            return "Loading...";

        if (!HasBuildAvailable)
            return "Coming Soon";

        var version = GameData.CurrentBuild?.BuildVersion ?? "Loading...";
        if (!IsExeInstalled)
        {
            return $"{version} (Not Installed)";
        }

        if (!IsUpToDate)
        {
            return $"Update {version} Required";
        }

        return version;
    }
    #endregion
}
