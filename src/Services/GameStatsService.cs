using ZaltatecGames.ClientModels;
using RenneNo.Data.Serialized;
using RenneNo.Models;

namespace RenneNo.Services
{
    /// <summary>
    /// Play count and play time go to the gateway; the player's own game data (the favourite flag)
    /// is kept on disk per player. Errors are logged and swallowed, because the callers run while a
    /// game is being launched or has already started.
    /// </summary>
    public class GameStatsService : IGameStatsService
    {
        private readonly IApiClient _apiClient;
        private readonly ISessionService _sessionService;
        private readonly AppConfig _appConfig;

        // Only one game runs at a time, so one start time is enough.
        private DateTime? _sessionStartedAt;

        public GameStatsService(IApiClient apiClient, ISessionService sessionService, AppConfig appConfig)
        {
            _apiClient = apiClient;
            _sessionService = sessionService;
            _appConfig = appConfig;
        }

        /// <summary>
        /// Without an answer from the gateway, the game's current PlayerData is returned unchanged
        /// (or an empty one when it has none).
        /// </summary>
        public async Task<GamePlayer> RecordPlayStartAsync(GameData gameData)
        {
            try
            {
                var player = await _apiClient.IncrementPlayCountAsync(gameData.Meta.GameId, DateTime.UtcNow);
                if (player != null)
                {
                    gameData.PlayerData = player;
                }
                else
                {
                    PathHelper.Log($"[GameStatsService] Play count was not recorded for GameId={gameData.Meta.GameId}");
                }
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameStatsService] Error recording play start for GameId={gameData.Meta.GameId}: {ex.Message}");
            }

            return gameData.PlayerData ?? new GamePlayer();
        }

        public Task StartPlaySessionAsync()
        {
            _sessionStartedAt = DateTime.UtcNow;
            Console.WriteLine("[GameStatsService] Play session started");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing when no session was started. The session is closed before the gateway call,
        /// so a failed call is not counted again by a later one.
        /// </summary>
        public async Task EndPlaySessionAsync(GameData gameData)
        {
            if (_sessionStartedAt == null)
            {
                PathHelper.Log("[GameStatsService] EndPlaySessionAsync called without a started session");
                return;
            }

            var endedAt = DateTime.UtcNow;
            // Whole seconds, for example 90.6 s of play gives 91.
            var sessionSeconds = (long)Math.Round((endedAt - _sessionStartedAt.Value).TotalSeconds);
            _sessionStartedAt = null;

            try
            {
                var player = await _apiClient.AddPlayTimeAsync(gameData.Meta.GameId, sessionSeconds, endedAt);
                if (player != null)
                {
                    gameData.PlayerData = player;
                }
                else
                {
                    PathHelper.Log($"[GameStatsService] Play time ({sessionSeconds} s) was not recorded for GameId={gameData.Meta.GameId}");
                }
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameStatsService] Error recording play time for GameId={gameData.Meta.GameId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, as is a save while nobody is signed in.
        /// </summary>
        public async Task SaveLocalGameUserDataAsync(long gameId, GameUserData gameUserData)
        {
            try
            {
                var filePath = PathHelper.BuildGameUserDataPath(gameId, _sessionService.PlayerId ?? string.Empty);
                var json = Json.Serialize(gameUserData);
                await File.WriteAllTextAsync(filePath, json);
                Console.WriteLine($"[GameStatsService] Saved game user data for GameId={gameId}");
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameStatsService] Error saving game user data for GameId={gameId}: {ex.Message}");
            }
        }

        /// <returns>Null when there is no file, it cannot be read, or nobody is signed in.</returns>
        public async Task<GameUserData?> LoadLocalGameUserDataAsync(long gameId)
        {
            try
            {
                var filePath = PathHelper.BuildGameUserDataPath(gameId, _sessionService.PlayerId ?? string.Empty);
                if (!File.Exists(filePath))
                {
                    return null;
                }

                var json = await File.ReadAllTextAsync(filePath);
                return Json.Deserialize<GameUserData>(json);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameStatsService] Error loading game user data for GameId={gameId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Older launchers kept "{gameId}.json" in a folder scoped by environment and account.
        /// </summary>
        /// <returns>Null when there is no such file or it cannot be read.</returns>
        [Obsolete]
        public async Task<LegacyGameData?> LoadLegacyGameDataAsync(long gameId)
        {
            try
            {
                var directory = PathHelper.GetScopedGameDataDirectory(_sessionService.PlayerId ?? string.Empty, _appConfig.GetEnvironmentId());
                var filePath = Path.Combine(directory, $"{gameId}.json");
                if (!File.Exists(filePath))
                {
                    return null;
                }

                var json = await File.ReadAllTextAsync(filePath);
                return Json.Deserialize<LegacyGameData>(json);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[GameStatsService] Error loading legacy game data for GameId={gameId}: {ex.Message}");
                return null;
            }
        }
    }
}
