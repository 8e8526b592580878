using ZaltatecGames.ClientModels;
using RenneNo.API.Payloads;
using RenneNo.Models;

namespace RenneNo.Services
{
    /// <summary>
    /// Centralized client-side API wrapper for cloud services. This is the set of calls
    /// the Launcher makes to the gateway, which is responsible for routing such calls to
    /// the API and other services. It is not intended to be an exhaustive list of API
    /// choices, as it also does some initial request preparation by accessing the Launcher
    /// configuration and session service. This service can also eliminate duplicate requests
    /// by serializing multiple instances.
    /// Every method is asynchronous; the DateTime parameters are optional, so callers may leave
    /// them unset.
    /// </summary>
    public interface IApiClient
    {
        /// <summary>
        /// Accept game privacy policy for a game.
        /// </summary>
        Task<GamePlayer?> AcceptGamePrivacyAsync(long gameId, DateTime? acceptedAt = null);

        /// <summary>
        /// Accept game ToS for a game.
        /// </summary>
        Task<GamePlayer?> AcceptGameTosAsync(long gameId, DateTime? acceptedAt = null);

        /// <summary>
        /// Add play time to the game_player tracking record.
        /// sessionSeconds is the length of one play session, so a 90-minute session is passed as
        /// 5400.
        /// </summary>
        Task<GamePlayer?> AddPlayTimeAsync(long gameId, long sessionSeconds, DateTime? endedAt = null);

        /// <summary>
        /// Download a game build from remote url to local destination path.
        /// </summary>
        Task DownloadBuildAsync(string url, string destinationPath, IProgress<DownloadProgressInfo>? progress = null);

        /// <summary>
        /// Fetch all achievements for the current authenticated account.
        /// </summary>
        Task<List<Achievement>?> FetchAccountAchievementsAsync(string playerId);

        /// <summary>
        /// Fetch all available games from the central catalog.
        /// Unlike most calls, this one returns the APIResponse wrapper, so callers get the response
        /// itself and not only the game list.
        /// </summary>
        Task<Zaltatec.API.APIResponse<List<GameMetadata>>?> FetchAvailableGamesAsync();

        /// <summary>
        /// Fetch all media items for a specific game catalog entry.
        /// </summary>
        Task<List<Media>?> FetchMediaAsync(long gameId);

        /// <summary>
        /// Fetch all notifications for a specific game catalog entry.
        /// </summary>
        Task<List<Notification>?> FetchNotificationsAsync(long gameId);

        /// <summary>
        /// Fetch all reviews for a specific game catalog entry.
        /// </summary>
        Task<List<Review>?> FetchReviewsAsync(long gameId);

        /// <summary>
        /// Fetch the Launcher system game metadata with build version information.
        /// </summary>
        Task<GameMetadata?> GetLauncherMetadataAsync();

        /// <summary>
        /// Get build information by ID with download URL.
        /// </summary>
        Task<GameBuild?> GetBuildByIdAsync(long buildId);

        /// <summary>
        /// Get the current user's game-specific tracking record for an installed game.
        /// </summary>
        Task<GamePlayer?> GetGamePlayerAsync(long gameId);

        /// <summary>
        /// Fetch the authenticated player profile.
        /// </summary>
        Task<PlayerProfile?> GetPlayerProfileAsync();

        /// <summary>
        /// Increment the play count in the game_player tracking record.
        /// </summary>
        Task<GamePlayer?> IncrementPlayCountAsync(long gameId, DateTime? startedAt = null);

        /// <summary>
        /// Login member using username and password.
        /// </summary>
        Task<AuthResult?> LoginAsync(string username, string password);

        /// <summary>
        /// Logout member and invalidate server session if possible.
        /// </summary>
        Task<bool> LogoutAsync();

        /// <summary>
        /// Refresh tokens for the currently stored session.
        /// Returns new credentials; the caller has to pass them on to the session service.
        /// </summary>
        Task<SessionCredentials?> RefreshTokenAsync();

        /// <summary>
        /// Register a new account using username, password and profile information.
        /// </summary>
        Task<AuthResult?> RegisterAsync(string username, string password, string displayName, DateTime dateOfBirth);

        /// <summary>
        /// Submit a password reset request using email.
        /// </summary>
        Task<Zaltatec.API.APIResponse> RequestPasswordResetAsync(string email);

        /// <summary>
        /// Complete a password reset using token and new password.
        /// </summary>
        Task<Zaltatec.API.APIResponse> ResetPasswordAsync(string token, string newPassword);

        /// <summary>
        /// Submit launcher pre-auth telemetry (GET request without authentication).
        /// Takes plain string pairs rather than a TelemetryEvent, so it can run before a player has
        /// signed in.
        /// </summary>
        Task<bool> SubmitPreAuthTelemetryAsync(Dictionary<string, string> telemetryData);

        /// <summary>
        /// Submit a telemetry record (typically used for capturing key events on account and game interaction).
        /// </summary>
        Task<bool> SubmitTelemetryAsync(TelemetryEvent telemetryEvent);

        /// <summary>
        /// Test API connectivity and authentication.
        /// </summary>
        Task<bool> TestConnectionAsync();

        /// <summary>
        /// Upsert the current user's game-specific tracking record (create or update).
        /// </summary>
        Task<GamePlayer?> UpsertGameInstallAsync(long gameId, DateTime? installedAt = null);

        /// <summary>
        /// Validate a password reset token before showing reset UI.
        /// </summary>
        Task<Zaltatec.API.APIResponse<Data.Runtime.PasswordResetTokenState>> ValidatePasswordResetTokenAsync(string token);
    }
}
