using Zaltatec.API;
using ZaltatecGames.ClientModels;
using RenneNo.Data.Runtime;
using RenneNo.Models;

namespace RenneNo.Services
{
    /// <summary>
    /// Every method is asynchronous; the DateTime parameters are optional, so callers may leave
    /// them unset.
    /// </summary>
    public interface IApiClient
    {
        Task<GamePlayer> AcceptGamePrivacyAsync(long gameId, DateTime? acceptedAt = null);
        Task<GamePlayer> AcceptGameTosAsync(long gameId, DateTime? acceptedAt = null);
        /// <summary>
        /// sessionSeconds is the length of one play session, so a 90-minute session is passed as
        /// 5400.
        /// </summary>
        Task<GamePlayer> AddPlayTimeAsync(long gameId, long sessionSeconds, DateTime? endedAt = null);
        Task DownloadBuildAsync(string url, string destinationPath, IProgress<DownloadProgressInfo>? progress = null);
        Task<List<Achievement>> FetchAccountAchievementsAsync(string playerId);
        /// <summary>
        /// Unlike most calls, this one returns the APIResponse wrapper, so callers get the response
        /// itself and not only the game list.
        /// </summary>
        Task<APIResponse<List<GameMetadata>>> FetchAvailableGamesAsync();
        Task<List<Media>> FetchMediaAsync(long gameId);
        Task<List<Notification>> FetchNotificationsAsync(long gameId);
        Task<List<Review>> FetchReviewsAsync(long gameId);
        Task<GameMetadata> GetLauncherMetadataAsync();
        Task<GameBuild> GetBuildByIdAsync(long buildId);
        Task<GamePlayer> GetGamePlayerAsync(long gameId);
        Task<PlayerProfile> GetPlayerProfileAsync();
        Task<GamePlayer> IncrementPlayCountAsync(long gameId, DateTime? startedAt = null);
        Task<AuthResult> LoginAsync(string username, string password);
        Task<bool> LogoutAsync();
        /// <summary>
        /// Returns new credentials; the caller has to pass them on to the session service.
        /// </summary>
        Task<SessionCredentials> RefreshTokenAsync();
        Task<AuthResult> RegisterAsync(string username, string password, string displayName, DateTime dateOfBirth);
        Task<APIResponse> RequestPasswordResetAsync(string email);
        Task<APIResponse> ResetPasswordAsync(string token, string newPassword);
        /// <summary>
        /// Takes plain string pairs rather than a TelemetryEvent, so it can run before a player has
        /// signed in.
        /// </summary>
        Task<bool> SubmitPreAuthTelemetryAsync(Dictionary<string, string> telemetryData);
        Task<bool> SubmitTelemetryAsync(TelemetryEvent telemetryEvent);
        Task<bool> TestConnectionAsync();
        Task<GamePlayer> UpsertGameInstallAsync(long gameId, DateTime? installedAt = null);
        Task<APIResponse<PasswordResetTokenState>> ValidatePasswordResetTokenAsync(string token);
    }
}
