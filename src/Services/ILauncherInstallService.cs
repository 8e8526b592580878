using RenneNo.Models;

namespace RenneNo.Services
{
    /// <summary>
    /// DownloadInstallerAsync returns the installer's path on disk, which is the input for
    /// RunInstallerAsync.
    /// </summary>
    public interface ILauncherInstallService
    {
        //
	    // Downloads the launcher installer to a temporary location on disk.
        //
        Task<string> DownloadInstallerAsync(string url, string fileName, IProgress<DownloadProgressInfo>? progress = null);

        //
        // Runs the installer, optionally in silent mode.
        //
        Task RunInstallerAsync(string installerPath, bool silent = true, bool restartAfterUpdate = true);
    }
}
