/*
 * Contract for loading, caching and saving user settings, with an optional forced reload and a
 * change event.
 */
using RenneNo.Models;

namespace RenneNo.Services
{
    public interface ISettingsService
    {
        event EventHandler<UserSettings>? SettingsChanged;

        UserSettings CachedSettings { get; }

        Task<UserSettings> LoadSettingsAsync(bool forceReload = false);

        Task SaveSettingsAsync(UserSettings settings);
    }
}
