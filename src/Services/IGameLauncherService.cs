using RenneNo.Services.States;

namespace RenneNo.Services
{
    /// <summary>
    /// GameStateChanged reports switches between Stopped and Running.
    /// </summary>
    public interface IGameLauncherService
    {
        event EventHandler<GameState>? GameStateChanged;

        /// <summary>
        /// True if the game is currently running.
        /// </summary>
        bool IsGameRunning { get; }

        /// <summary>
        /// Status of the game e.g. running or stopped.
        /// </summary>
        GameState GameState { get; }

        /// <summary>
        /// gamePath is optional and can be left null.
        /// </summary>
        Task<bool> LaunchGameAsync(string? gamePath = null);

        Task<bool> IsGameInstalledAsync();
        Task<string?> FindExistingInstallationAsync();
        Task<bool> RegisterGamePathAsync(string gamePath, string? buildVersion = null);

        /// <summary>
        /// Returns whether the launch token was written.
        /// </summary>
        Task<bool> WriteLaunchTokenAsync();

        void StartGame();

        void StopGame();
    }
}
