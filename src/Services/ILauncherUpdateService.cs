/*
 * Contract for checking, downloading and installing launcher updates, with progress and status
 * reported through events. DownloadUpdateAsync takes a source id, as RequestShowUpdateUI does, and
 * yields a nullable string.
 */
using RenneNo.Models;

namespace RenneNo.Services
{
    public interface ILauncherUpdateService
    {
        Version CurrentVersion { get; }
        long CurrentBuildId { get; }
        string CurrentVersionString { get; }
        LauncherVersionInfo? UpdateVersionInfo { get; }

        Task Initialize();

        Task<string?> DownloadUpdateAsync(LauncherVersionInfo versionInfo, string sourceId, IProgress<double>? progress = null);
        Task InstallUpdateAsync(string installerPath, bool silent = true, bool restartAfterUpdate = true);

        event EventHandler<LauncherVersionInfo>? UpdateAvailable;
        event EventHandler<double>? DownloadProgressChanged;
        event Action<string?>? ShowUpdateUI;
        void RequestShowUpdateUI(string sourceId);
        event EventHandler<Status>? StatusChanged;
        /// <summary>
        /// Status values reported through StatusChanged; Cancelled and Error sit beside the normal
        /// check, download and install stages.
        /// </summary>
        public enum Status
        {
            CheckingForUpdate,
            UpToDate,
            Downloading,
            Installing,
            Cancelled,
            Error
        }
    }
}
