using RenneNo.Data.Serialized;
using RenneNo.Services.States;
using System;
using System.Threading.Tasks;

namespace RenneNo.Services
{
    /// <summary>
    /// IsBusy and State together describe the single operation the service is currently running.
    /// </summary>
    public interface IGameInstallService
    {
        /// <summary>
        /// Raised with the new state value every time State changes.
        /// </summary>
        event EventHandler<GameInstallServiceState>? StateChanged;

        /// <summary>
        /// True if the launcher is currently doing something to a game, like downloading or installing.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Current state in the install service, which tracks what the launcher is currently doing with a game.
        /// </summary>
        GameInstallServiceState State  { get; }



        Task CleanupTempFoldersAsync();

        /// <summary>
        /// Returns the path of the downloaded archive, which is then passed to InstallBuildAsync as
        /// zipPath.
        /// </summary>
        Task<string> DownloadBuildAsync(long gameId, long buildId);

        Task<bool> InstallBuildAsync(long gameId, long buildId, string zipPath);

        Task<bool> IsBuildInstalledAsync();

        Task<string> GetInstallationDirectoryAsync(long gameId);

        Task SaveLocalGameInstallationDataAsync(long gameId, SerializedGameInstallationData gameInstallationData);

        Task<SerializedGameInstallationData?> LoadLocalGameInstallationDataAsync(long gameId);

        /// <summary>
        /// Returns whether the uninstall succeeded, together with a message string.
        /// </summary>
        Task<(bool Success, string Message)> Uninstall();
    }
}
