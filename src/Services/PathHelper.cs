/*
 * Builds the launcher's on-disk layout under a per-OS user data root: launcher, shared, profile
 * and per-environment game folders, temp download and extract folders, and logs. Most getters join
 * a parent getter's path with a fixed segment and create the folder on every call through
 * EnsureDirectory, so callers can write at once. GetDefaultGameInstallDirectory,
 * GetBaseTempDirectory, GetTempExtractionDirectory and the obsolete two-argument overload only
 * build the path. User and environment ids pass through SanitizePathSegment before becoming folder
 * names. Log echoes each message to the console and appends it to a file under the log directory,
 * swallowing any failure.
 */
using Zaltatec.Client.Core.Data;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenneNo.Services
{
    public static class PathHelper
    {
        public static string GetLauncherDataDirectory()
        {
            string path = Path.Combine(GetBaseDataDirectory(), "Launcher");
            EnsureDirectory(path);
            return path;
        }

        public static string GetSharedDirectory()
        {
            string path = Path.Combine(GetBaseDataDirectory(), "Shared");
            EnsureDirectory(path);
            return path;
        }

        /// <summary>
        /// Resolves to Launcher/Profile/&lt;sanitized id&gt;/Game and creates each level on the
        /// way; a blank id lands in the shared "guest" profile.
        /// </summary>
        public static string GetScopedGameDataDirectory(string userId)
        {
            string path = Path.Combine(GetUserDataDirectory(userId), "Game");
            EnsureDirectory(path);
            return path;
        }
        /// <summary>
        /// LIVE_WEST (production) maps to "Game". Other values append the enum name after a hyphen, giving each
        /// environment its own folder.
        /// </summary>
        public static string GetGameDataDirectory(HostKey environment)
        {
            string environmentName = "Game";
            if (environment != HostKey.LIVE_WEST)
            {
                environmentName += $"-{environment}";
            }

            // The environment folder sits under Launcher, so LIVE_WEST resolves to Zaltatec
            // Games/Launcher/Game, not to the install folder Zaltatec Games/Game.
            string path = Path.Combine(GetLauncherDataDirectory(), environmentName);
            EnsureDirectory(path);

            return path;
        }

        /// <summary>
        /// Unlike the sibling getters, this neither creates the folder nor depends on the
        /// environment.
        /// </summary>
        public static string GetDefaultGameInstallDirectory()
        {
            return Path.Combine(GetBaseDataDirectory(), "Game");
        }

        public static string GetBaseTempDirectory()
        {
            // Not created here; only the Downloads child is created by its getter.
            return Path.Combine(Path.GetTempPath(), "Zaltatec Games");
        }
        public static string GetTempDownloadDirectory()
        {
            string path = Path.Combine(GetBaseTempDirectory(), "Downloads");
            EnsureDirectory(path);
            return path;
        }

        public static string GetTempExtractionDirectory()
        {
            return Path.Combine(GetBaseTempDirectory(), "Extract");
        }

        public static string GetUserDataDirectory(string userId)
        {
            // Sanitizing means an id cannot add path levels: separators become underscores, and an
            // id made only of dots trims to empty and falls back to "guest".
            string safeUserId = SanitizePathSegment(userId, "guest");
            string path = Path.Combine(GetLauncherDataDirectory(), "Profile", safeUserId);
            EnsureDirectory(path);
            return path;
        }

        /// <summary>
        /// Windows uses LocalApplicationData, macOS ~/Library/Application Support, Linux
        /// ~/.local/share, and any other system the user profile root. Every launcher path sits
        /// under "Zaltatec Games" inside it.
        /// </summary>
        private static string GetBaseDataDirectory()
        {
            string localAppData;

            // Platforms are checked in order, and any unmatched OS falls through to the bare user
            // profile.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
            else
            {
                localAppData = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            return Path.Combine(localAppData, "Zaltatec Games");
        }

        private static void EnsureDirectory(string path)
        {
            // A blank path is skipped instead of throwing, and CreateDirectory also creates any
            // missing parents.
            if (!string.IsNullOrWhiteSpace(path) && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        /// <summary>
        /// Unlike SanitizePathSegment, this keeps inner spaces and throws on blank input. Example
        /// with '/', invalid on every platform: " A//B. " becomes " A__B. ", is trimmed to "A__B",
        /// then collapses to "A_B"; "..." trims to empty and returns "Game".
        /// </summary>
        public static string SanitizeFolderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentNullException(nameof(name));

            // Remove invalid filesystem characters
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());

            // Trim whitespace and dots (Windows doesn't like trailing dots)
            sanitized = sanitized.Trim(' ', '.');

            // Normalize double spaces or underscores
            while (sanitized.Contains("  "))
                sanitized = sanitized.Replace("  ", " ");
            // Collapsing runs after trimming, so a leading or trailing underscore from a replaced
            // character stays.
            while (sanitized.Contains("__"))
                sanitized = sanitized.Replace("__", "_");

            return string.IsNullOrWhiteSpace(sanitized) ? "Game" : sanitized;
        }

        /// <summary>
        /// Trims whitespace, maps invalid characters and spaces to '_', collapses runs, then strips
        /// '_' and '.' from both ends. Example: " __x y__ " becomes "__x_y__", then "_x_y_", then
        /// "x_y".
        /// </summary>
        private static string SanitizePathSegment(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            string sanitized = new string(value.Trim().Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
            sanitized = sanitized.Replace(' ', '_');

            while (sanitized.Contains("__"))
            {
                sanitized = sanitized.Replace("__", "_");
            }

            sanitized = sanitized.Trim('_', '.');
            return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
        }
        public static string GetLogDirectory()
        {
            string path = Path.Combine(GetBaseDataDirectory(), "Logs");
            EnsureDirectory(path);
            return path;
        }

        /// <summary>
        /// A null message still prints a blank console line, then Split throws and the catch drops
        /// it, so nothing reaches the file.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                // 1. Send to the Standard Output Stream
                Console.WriteLine(message);

                // 2. Write to a physical log file as a fallback safety net
                string timestamp = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]";
                string processId = $"[{Environment.ProcessId}]";

                // Split lines so each one can be formatted on its own
                var lines = message.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Prefix every line with timestamp and process ID
                    lines[i] = $"{timestamp} {processId} {lines[i]}";
                }

                // Every line of one message shares a single timestamp and is written in one
                // append.
                string finalOutput = string.Join(Environment.NewLine, lines) + Environment.NewLine;
                // GetLogDirectory recreates the Logs folder if it was removed while the launcher
                // runs.
                File.AppendAllText(Path.Combine(PathHelper.GetLogDirectory(), "launcher.log"), finalOutput);
            }
            catch
            {
                // Minimize crash risk
            }
        }
        /// <summary>
        /// Example: gameId 42 with LIVE_WEST gives .../Launcher/Game/42.json, and the environment
        /// folder is created.
        /// </summary>
        public static string BuildGameDataPath(long gameId, HostKey environment)
        {
            if (gameId <= 0)
            {
                throw new ArgumentException("Game id must be greater than zero.", nameof(gameId));
            }
            string fileName = $"{gameId}.json";
            return Path.Combine(PathHelper.GetGameDataDirectory(environment), fileName);
        }
        /// <summary>
        /// Gives .../Launcher/Profile/&lt;sanitized id&gt;/Game/42.json. A blank player id throws
        /// here, whereas GetUserDataDirectory would quietly use "guest".
        /// </summary>
        public static string BuildGameUserDataPath(long gameId, string playerId)
        {
            if (gameId <= 0)
            {
                throw new ArgumentException("Game id must be greater than zero.", nameof(gameId));
            }
            if (string.IsNullOrWhiteSpace(playerId))
            {
                throw new ArgumentException("Player id cannot be empty.", nameof(playerId));
            }
            string fileName = $"{gameId}.json";
            return Path.Combine(PathHelper.GetScopedGameDataDirectory(playerId), fileName);
        }
        /// <summary>
        /// Builds a flat Launcher/gamedata/&lt;environment&gt;_&lt;account&gt; folder without
        /// creating it; blank parts become "unknown" and "anonymous".
        /// </summary>
        [Obsolete]
        public static string GetScopedGameDataDirectory(string accountScope, string environmentId)
        {
            string safeEnvironmentId = SanitizePathSegment(environmentId, "unknown");
            string safeAccountScope = SanitizePathSegment(accountScope, "anonymous");
            return Path.Combine(PathHelper.GetLauncherDataDirectory(), "gamedata", safeEnvironmentId + "_" + safeAccountScope);
        }
    }
}
