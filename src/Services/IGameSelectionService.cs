/*
 * Contract for choosing the current game from a set of available games, with separate events for
 * selection changes and data changes and a cancellable asynchronous initialization.
 */
using RenneNo.Models;
using System;
using System.Threading.Tasks;

namespace RenneNo.Services
{
    public interface IGameSelectionService : IDisposable
    {
        GameData CurrentGame { get; }
        int NumberOfAvailableGames { get; }

        event EventHandler<GameData?>? GameChanged;
        event EventHandler<GameData?>? GameDataChanged;

        Task InitializeAsync(CancellationToken cancellationToken);
        GameData GetGame(long gameId);
        void SelectGame(long gameId);
        void SelectNextGame();
        void SelectPreviousGame();
    }
}
