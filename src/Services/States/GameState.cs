/*
 * Two-value run state of a game: stopped or running.
 */
namespace RenneNo.Services.States
{
    public enum GameState
    {
        Stopped,
        Running
    }
}
