/*
 * Contract for recording play starts and play sessions and for saving and loading per-game user
 * data by game id, plus an obsolete loader for legacy game data.
 */
using ZaltatecGames.ClientModels;
using RenneNo.Data.Runtime;
using RenneNo.Data.Serialized;
using RenneNo.Models;

namespace RenneNo.Services
{
    public interface IGameStatsService
    {
        Task<GamePlayer> RecordPlayStartAsync(GameData gameData);

        Task StartPlaySessionAsync();

        Task EndPlaySessionAsync(GameData gameData);

        Task SaveLocalGameUserDataAsync(long gameId, GameUserData gameUserData);

        Task<GameUserData?> LoadLocalGameUserDataAsync(long gameId);

        [Obsolete]
        Task<LegacyGameData?> LoadLegacyGameDataAsync(long gameId);
    }
}
