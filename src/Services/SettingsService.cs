using RenneNo.Models;
using RenneNo.Services.States;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RenneNo.Services
{
    /// <summary>
    /// Caches the settings of the signed-in player. The cache is dropped whenever the session stops
    /// being authenticated.
    /// </summary>
    public class SettingsService : ISettingsService, IDisposable
    {
        private readonly ISessionService _sessionService;

        public event EventHandler<UserSettings>? SettingsChanged;

        public UserSettings? CachedSettings { get; private set; }

        // The player whose settings are cached.
        private string? _cachedPlayerId;

        public SettingsService(ISessionService sessionService)
        {
            _sessionService = sessionService;
            _sessionService.StateChanged += OnSessionStateChanged;
        }

        /// <summary>
        /// Loads settings for the current authenticated user.
        /// Returns cached settings if available, otherwise loads from disk.
        /// </summary>
        /// <param name="forceReload">If true, bypasses cache and reloads from disk.</param>
        public async Task<UserSettings> LoadSettingsAsync(bool forceReload = false)
        {
            // The cached instance itself is returned, so callers share it and see each other's
            // changes, while the same player is signed in.
            if (CachedSettings != null && !forceReload && _cachedPlayerId == _sessionService.PlayerId)
            {
                Console.WriteLine("[SettingsService] Returning cached settings");
                return CachedSettings;
            }

            // Throws when no player is signed in; callers must check the session before loading.
            var settingsPath = GetSettingsPath() ?? throw new InvalidOperationException("Cannot load settings: user is not authenticated or PlayerId is null.");
            _cachedPlayerId = _sessionService.PlayerId;

            Console.WriteLine($"[SettingsService] Loading settings from disk (forceReload: {forceReload})");

            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(settingsPath);
                    CachedSettings = Json.Deserialize<UserSettings>(json) ?? new UserSettings();
                }
                catch
                {
                    // An unreadable or invalid file falls back to defaults in memory only. The
                    // file is untouched until the next save.
                    CachedSettings = new UserSettings();
                }
            }
            else
            {
                // Check for legacy storage model.
                settingsPath = GetLegacySettingsPath();
                if (File.Exists(settingsPath))
                { 
                    try
                    {
                        var json = await File.ReadAllTextAsync(settingsPath);
                        CachedSettings = Json.Deserialize<UserSettings>(json) ?? new UserSettings();
                        // Saved to the per-player path before the legacy file is deleted. If
                        // saving throws, the legacy file stays and defaults are used.
                        await SaveSettingsAsync(CachedSettings);
                        File.Delete(settingsPath);
                    }
                    catch
                    {
                        CachedSettings = new UserSettings();
                    }
                }
                else
                {
                    CachedSettings = new UserSettings();
                    Console.WriteLine("[SettingsService] Created new default settings");
                }
            }

            // Set default game installation directory if provided default is empty.
            var defaultDir = PathHelper.GetDefaultGameInstallDirectory();
            // Only null gets the default; an empty string is kept as it is. The default is not
            // written to disk here.
            if (CachedSettings.GameInstallationDirectory == null)
            {
                CachedSettings.GameInstallationDirectory = defaultDir;
            }
            // The default folder is created on every load that uses it, including when it came
            // from saved settings.
            if(CachedSettings.GameInstallationDirectory == defaultDir)
                System.IO.Directory.CreateDirectory(defaultDir);

            return CachedSettings;
        }

        public async Task SaveSettingsAsync(UserSettings settings)
        {
            var settingsPath = GetSettingsPath() ?? throw new InvalidOperationException("Cannot save settings: user is not authenticated or PlayerId is null.");
            
            // The cache is updated before the write. If the write throws, the cache holds settings
            // that were never saved.
            CachedSettings = settings;
            _cachedPlayerId = _sessionService.PlayerId;

            var json = Json.Serialize(settings);

            await File.WriteAllTextAsync(settingsPath, json);

            Console.WriteLine("[SettingsService] Settings saved to disk");

            SettingsChanged?.Invoke(this, settings);
        }

        private string? GetSettingsPath()
        {
            if (_sessionService.IsAuthenticated && _sessionService.PlayerId != null)
            {
                return Path.Combine(PathHelper.GetUserDataDirectory(_sessionService.PlayerId), "settings.json");
            }

            // User not logged in.
            return null;
        }

        /// <summary>
        /// Settings were incorrectly stored in a location tied to the launcher, despite
        /// being intended as user specific settings. This method is used to retrieve those legacy settings.
        /// </summary>
        /// <returns>Settings from legacy location.</returns>
        [Obsolete]
        private string GetLegacySettingsPath()
        {
            return Path.Combine(PathHelper.GetLauncherDataDirectory(), "settings.json");
        }

        // Clear cache if session changes to signed out
        private void OnSessionStateChanged(SessionState newState)
        {
            // Reads IsAuthenticated rather than newState. The setter has already stored the new
            // value, so both agree.
            if (!_sessionService.IsAuthenticated)
            {
                CachedSettings = null;
            }
        }

        public void Dispose()
        {
            _sessionService.StateChanged -= OnSessionStateChanged;
        }
    }
}
