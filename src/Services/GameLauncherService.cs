/*
 * Tracks a running or stopped flag for the game, starts the selected game's executable, checks and
 * records where it is installed, and writes a short-lived token file so the started game can reuse
 * the launcher's session. The collaborating services are resolved from the service provider on
 * first use, not in the constructor. The launch, install-check, lookup and register methods read
 * the current game from the selection service when they need it, so a game should be selected
 * first. Launching, registering and token writing log their errors and return false instead of
 * throwing.
 */
using RenneNo.Services;
using RenneNo.Services.States;
using Zaltatec.Client.Core.Data;
using Zaltatec.API;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using RenneNo.Models;

namespace RenneNo.Services;

/// <summary>
/// Service for launching and managing the Paydirt game executable.
/// Cross-platform implementation using path-based storage.
/// </summary>
public class GameLauncherService : IGameLauncherService
{
    /// <summary>
    /// The state starts as Stopped, and every change goes through the GameState setter so that
    /// listeners are notified.
    /// </summary>
    private GameState _gameState = GameState.Stopped;

    private IApiClient? _apiClient;
    private AppConfig? _appConfig;

    private IGameInstallService? _gameInstallService;
    private IGameSelectionService? _gameSelectionService;
    private IGameStatsService? _gameStatsService;
    private ISessionService? _sessionService;

    private readonly IServiceProvider _serviceProvider;

    public event EventHandler<GameState>? GameStateChanged;

    public bool IsGameRunning => _gameState == GameState.Running;
    public GameState GameState
    {
        get => _gameState;
        // Raises GameStateChanged on each assignment without comparing it to the old value;
        // StartGame and StopGame check the current state first, so repeated calls raise no extra
        // event.
        private set
        {
            _gameState = value;
            GameStateChanged?.Invoke(this, _gameState);
        }
    }

    /// <summary>
    /// Each of these properties resolves its service with ??= on first access and reuses it
    /// afterwards; a missing registration makes GetRequiredService throw at that first use, not
    /// when this service is constructed.
    /// </summary>
    private IApiClient ApiClient => _apiClient ??= _serviceProvider.GetRequiredService<IApiClient>();
    private AppConfig AppConfig => _appConfig ??= _serviceProvider.GetRequiredService<AppConfig>();

    private IGameInstallService GameInstallService => _gameInstallService ??= _serviceProvider.GetRequiredService<IGameInstallService>();
    private IGameSelectionService GameSelectionService => _gameSelectionService ??= _serviceProvider.GetRequiredService<IGameSelectionService>();
    private IGameStatsService GameStatsService => _gameStatsService ??= _serviceProvider.GetRequiredService<IGameStatsService>();
    private ISessionService SessionService => _sessionService ??= _serviceProvider.GetRequiredService<ISessionService>();
    public GameLauncherService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }
    /// <summary>
    /// Only flips the state flag and notifies listeners; it does not start a process, and
    /// LaunchGameAsync does not call it.
    /// </summary>
    public void StartGame()
    {
        if (GameState == GameState.Running)
        {
            Console.WriteLine("[GameLauncherService] StartGame called but game is already running");
            return;
        }
        GameState = GameState.Running;
    }

    public void StopGame()
    {
        if (GameState == GameState.Stopped)
        {
            Console.WriteLine("[GameLauncherService] StopGame called but game is already stopped");
            return;
        }
        GameState = GameState.Stopped;
    }

    /// <summary>
    /// Returns true once the process has been asked to start; it does not wait for the game or
    /// change GameState.
    /// </summary>
    public async Task<bool> LaunchGameAsync(string? gamePath = null)
    {
        try
        {
            // If no path provided, use current game's installation path
            if (string.IsNullOrEmpty(gamePath))
            {
                var currentGame = GameSelectionService.CurrentGame;
                gamePath = currentGame?.Installation.Path;
            }

            // File.Exists is false for a directory, so the path must name the executable file
            // itself; if no game is selected the fallback path is null and this returns false.
            if (string.IsNullOrEmpty(gamePath) || !File.Exists(gamePath))
            {
                return false;
            }

            // Launch the game executable
            // On iOS and tvOS, Process.Start is not supported, so return false
            if (OperatingSystem.IsIOS() || OperatingSystem.IsTvOS())
            {
                Console.WriteLine("[GameLauncherService] Process.Start is not supported on this platform");
                return false;
            }
            
            // UseShellExecute lets the operating system open the file, and the working directory
            // is the file's folder, so a path of games/x/run.exe runs in games/x.
            var startInfo = new ProcessStartInfo
            {
                FileName = gamePath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(gamePath)
            };
            // Any exception from Process.Start, such as a missing permission, is caught below and
            // turned into false.
            Process.Start(startInfo);

            Console.WriteLine($"[GameLauncherService] Game launched: {Path.GetFileName(gamePath)}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameLauncherService] Error launching game: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// All three checks must pass: a selected game, a BuildId above zero and an existing file at
    /// the stored path; with BuildId 0 the answer is false even if the file exists. The result is
    /// wrapped in an already completed task.
    /// </summary>
    public Task<bool> IsGameInstalledAsync()
    {
        var currentGame = GameSelectionService.CurrentGame;
        if (currentGame == null)
        {
            Console.WriteLine("[GameLauncherService] IsGameInstalled: No current game selected");
            return Task.FromResult(false);
        }

        if (currentGame.Installation.BuildId <= 0)
        {
            Console.WriteLine($"[GameLauncherService] IsGameInstalled: Game '{currentGame.Meta.Name}' has no InstalledBuildId (Value: {currentGame.Installation.BuildId})");
            return Task.FromResult(false);
        }

        // Se abbiamo un path salvato, verifica se esiste ancora
        var pathExists = !string.IsNullOrEmpty(currentGame.Installation.Path) && File.Exists(currentGame.Installation.Path);
        Console.WriteLine($"[GameLauncherService] IsGameInstalled: Game '{currentGame.Meta.Name}' (ID: {currentGame.Meta.GameId}) - InstalledBuildId: {currentGame.Installation.BuildId}, Path: '{currentGame.Installation.Path}', FileExists: {pathExists}");
        
        return Task.FromResult(pathExists);
    }

    /// <summary>
    /// Returns the stored path without checking that the file still exists, unlike
    /// IsGameInstalledAsync.
    /// </summary>
    public Task<string?> FindExistingInstallationAsync()
    {
        var currentGame = GameSelectionService.CurrentGame;
        if (currentGame == null || string.IsNullOrEmpty(currentGame.Installation.Path))
        {
            return Task.FromResult<string?>(null);
        }
        return Task.FromResult<string?>(currentGame.Installation.Path);
    }

    public async Task<bool> RegisterGamePathAsync(string gamePath, string? buildVersion = null)
    {
        try
        {
            if (string.IsNullOrEmpty(gamePath) || !File.Exists(gamePath))
            {
                PathHelper.Log($"[GameLauncherService] Invalid game path: {gamePath}");
                return false;
            }


            // The game is read after the path check, so an invalid path is rejected even when no
            // game is selected.
            var currentGame = GameSelectionService.CurrentGame;
            if (currentGame == null)
            {
                PathHelper.Log($"[GameLauncherService] Cannot register path, no current game selected");
                return false;
            }

            // Update the game installation path
            currentGame.Installation.Path = gamePath;
            // The path is set on the in-memory installation before this save, so it stays changed
            // even if the save throws and false is returned.
            await GameInstallService.SaveLocalGameInstallationDataAsync(currentGame.Meta.GameId, currentGame.Installation);

            Console.WriteLine($"[GameLauncherService] Registered game at: {gamePath}");
            return true;
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[GameLauncherService] Error registering game path: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Writes a launch token file with current session tokens and server info.
    /// This allows the game to skip the login screen and sync with the launcher.
    /// Returns true if token was written successfully, false otherwise.
    /// </summary>
    public async Task<bool> WriteLaunchTokenAsync()
    {
        try
        {
            // Only write token if we have a valid session
            if (!SessionService.IsAuthenticated)
            {
                Console.WriteLine("[Game] Not authenticated, game will require manual login");
                return false;
            }

            // SAFETY: Refresh token before launch to ensure it's fresh when passed to game
            // This prevents 401 errors from using stale tokens
            await ApiClient.RefreshTokenAsync();

            // Verify we have valid tokens after refresh
            if (string.IsNullOrWhiteSpace(SessionService.AccessToken) ||
                string.IsNullOrWhiteSpace(SessionService.RefreshToken) ||
                string.IsNullOrWhiteSpace(SessionService.PlayerId))
            {
                Console.WriteLine("[Game] Missing session information, game will require manual login");
                return false;
            }

            // Gateway URL: single source
            var gatewayUrl = AppConfig.GetGatewayUrl().TrimEnd('/');

            var launchToken = new GameLaunchToken
            {
                AccessToken = SessionService.AccessToken,
                RefreshToken = SessionService.RefreshToken,
                PlayerId = SessionService.PlayerId,
                HostKey = AppConfig.ServerKey,
                GatewayUrl = gatewayUrl,
                Timestamp = DateTime.UtcNow.ToString("O")
            };

            // Store in shared folder using atomic write (temp file + rename)
            var sharedDir = PathHelper.GetSharedDirectory();
            var tokenPath = Path.Combine(sharedDir, "game-launch-token.json");
            var tempPath = tokenPath + ".tmp";
            var json = Json.Serialize(launchToken);

            // Use atomic write to prevent corrupted reads
            await File.WriteAllTextAsync(tempPath, json);
            File.Move(tempPath, tokenPath, overwrite: true);

            // Schedule cleanup of token file after 60 seconds (enough time for game to read it)
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(60));
                try
                {
                    if (File.Exists(tokenPath))
                    {
                        File.Delete(tokenPath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Game] Error cleaning up launch token: {ex.Message}");
                }
            });

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Game] Error writing launch token: {ex.Message}");
            return false;
        }
    }

}
