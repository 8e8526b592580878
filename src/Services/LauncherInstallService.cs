using RenneNo.Models;
using System.ComponentModel;
using System.Diagnostics;

namespace RenneNo.Services
{
    /// <summary>
    /// Downloads the launcher installer and hands over to it. Running the installer ends this
    /// process, so the installer can replace the launcher's files.
    /// </summary>
    public class LauncherInstallService : ILauncherInstallService
    {
        // Windows error code for "The operation was canceled by the user", raised when the
        // elevation prompt is declined.
        private const int ErrorCancelled = 1223;

        private readonly IApiClient _apiClient;

        public LauncherInstallService(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// The installer goes to a folder of its own under the temp folder, not to the game
        /// Downloads folder, which GameInstallService.CleanupTempFoldersAsync empties. An existing
        /// file of the same name is overwritten.
        /// </summary>
        public async Task<string> DownloadInstallerAsync(string url, string fileName, IProgress<DownloadProgressInfo>? progress = null)
        {
            // Only the name is kept, so a file name carrying folders cannot leave the folder.
            var safeFileName = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeFileName))
            {
                throw new ArgumentException("Installer file name cannot be empty.", nameof(fileName));
            }

            var installerDir = Path.Combine(PathHelper.GetBaseTempDirectory(), "LauncherUpdate");
            Directory.CreateDirectory(installerDir);
            var installerPath = Path.Combine(installerDir, safeFileName);

            PathHelper.Log($"[LauncherInstallService] Downloading installer to {installerPath}");

            // The same download as game builds: retries, and a failed download leaves no file.
            await _apiClient.DownloadBuildAsync(url, installerPath, progress);

            return installerPath;
        }

        /// <summary>
        /// Starts the installer with "/SILENT" when silent and "/RESTART" when the installer should
        /// start the launcher again, then releases the single-instance mutex and exits. On Windows
        /// the installer runs elevated; a declined prompt throws OperationCanceledException and the
        /// launcher keeps running.
        /// </summary>
        public async Task RunInstallerAsync(string installerPath, bool silent = true, bool restartAfterUpdate = true)
        {
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("Installer not found.", installerPath);
            }

            var arguments = new List<string>();
            if (silent) arguments.Add("/SILENT");
            if (restartAfterUpdate) arguments.Add("/RESTART");

            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = string.Join(" ", arguments),
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(installerPath)
            };

            if (OperatingSystem.IsWindows())
            {
                startInfo.Verb = "runas";
            }
            else
            {
                // The download is written without the execute bit. With it set, shell execute on
                // Linux and macOS runs the file itself instead of handing it to a file opener.
                File.SetUnixFileMode(installerPath, File.GetUnixFileMode(installerPath)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }

            try
            {
                PathHelper.Log($"[LauncherInstallService] Starting installer: {installerPath} {startInfo.Arguments}");
                using var process = Process.Start(startInfo);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                PathHelper.Log("[LauncherInstallService] Elevation was declined, installer not started.");
                throw new OperationCanceledException("The installer was not allowed to run.", ex);
            }

            // The installer may wait for the mutex to be free before replacing the launcher.
            App.ReleaseMutex();

            PathHelper.Log("[LauncherInstallService] Installer started, exiting launcher.");
            // Exits from a pool thread, so the caller's UI or renderer thread is free while the
            // app shuts down. The await never completes: the process ends first.
            await Task.Run(() => Environment.Exit(0));
        }
    }
}
