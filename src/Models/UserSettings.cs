namespace RenneNo.Models;

/// <summary>
/// The launcher's own settings, saved as JSON by the settings service.
/// </summary>
public class UserSettings
{
    public string? GameInstallationDirectory { get; set; }
    public long? LastSelectedGameId { get; set; }
    public bool MasterBackgroundSoundsEnabled { get; set; } = true;
    public double MasterVolume { get; set; } = 0.5;
    public bool ShowVideo { get; set; } = true;
}
