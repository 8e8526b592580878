/*
 * Lists what the game install service is currently doing, including idle.
 */
namespace RenneNo.Services.States
{
    public enum GameInstallServiceState
    {
        Idle,
        Downloading,
        Installing,
        Uninstalling
    }
}
