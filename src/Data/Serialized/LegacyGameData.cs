namespace RenneNo.Data.Serialized;

/// <summary>
/// Game data of older launchers, kept per account; read once to carry an install over.
/// </summary>
public class LegacyGameData
{
    public long InstalledBuildId { get; set; }
    public string? GameInstallPath { get; set; }
}
