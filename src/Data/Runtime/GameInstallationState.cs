namespace RenneNo.Data.Runtime;

/// <summary>
/// Represents the current state of game installation
/// </summary>
public enum GameInstallationState
{
    /// <summary>
    /// No explicit values: inserting a member renumbers every later one.
    /// </summary>
    NotInstalled,
    Downloading,
    Downloaded,
    Installing,
    RemovingExisting,
    Extracting,
    Copying,
    Installed,
    Uninstalling,
    InstallationError
}
