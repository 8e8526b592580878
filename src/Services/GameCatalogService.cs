/*
 * Retrieves catalog data from the gateway: the game list, per-game notifications, reviews and
 * media, the System entity and account achievements. Each method builds an absolute URL from the
 * gateway constant and issues a GET. On a success status, it tries the body against one or more
 * response shapes in a fixed order and returns the first that matches. A bad status, an
 * unrecognized body or a thrown error is logged and becomes an empty list, or null for the System
 * entity, so callers cannot tell an empty result from a failed call.
 */
using ZaltatecGames.ClientModels;
using RenneNo.Models;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;

namespace RenneNo.Services;

public class GameCatalogService : IGameCatalogService
{
    /// <summary>
    /// Shared client for every request. Each URL is absolute, so any BaseAddress it carries plays
    /// no part in building the request, which is why it is only logged.
    /// </summary>
    private readonly HttpClient _httpClient;

    public GameCatalogService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Fetch available games from the Gateway API
    /// </summary>
    public async Task<List<GameMetadata>> FetchAvailableGamesAsync()
    {
        try
        {
            // Trimming a trailing '/' means a base address ending in a slash still yields exactly
            // one slash before api/games/list.
            var gatewayUrl = AppConstants.GatewayUrl.TrimEnd('/');
            var url = $"{gatewayUrl}/api/games/list";

            Console.WriteLine($"[GameCatalog] ========================================");
            Console.WriteLine($"[GameCatalog] Fetching games from: {url}");
            Console.WriteLine($"[GameCatalog] HttpClient BaseAddress: {_httpClient.BaseAddress}");
            Console.WriteLine($"[GameCatalog] ========================================");

            var response = await _httpClient.GetAsync(url);

            Console.WriteLine($"[GameCatalog] Response Status: {response.StatusCode}");
            Console.WriteLine($"[GameCatalog] Response Headers: {response.Headers}");

            // Add debugging for failed requests on fresh install
            if (!response.IsSuccessStatusCode)
            {
                // The body is read here only for the log. Every non-success status still ends in
                // an empty list.
                var errorContent = await response.Content.ReadAsStringAsync();
                PathHelper.Log($"[GameCatalog] ❌ FAILED to fetch games!");
                PathHelper.Log($"[GameCatalog] Status: {response.StatusCode}");
                PathHelper.Log($"[GameCatalog] Error Content: {errorContent}");
                Console.WriteLine($"[GameCatalog] This is likely why no games are showing on fresh install!");
                return new List<GameMetadata>();
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"[GameCatalog] Response Body Length: {responseContent.Length} chars");
            // Logs at most the first 200 characters; for example, a 350-character body prints its
            // first 200 characters followed by "...".
            Console.WriteLine($"[GameCatalog] Response Body Preview: {(responseContent.Length > 200 ? responseContent.Substring(0, 200) + "..." : responseContent)}");
            
            // Only one shape is tried here, with no local error handling. Anything the
            // deserializer throws lands in the general catch below and also yields an empty list.
            var result = Json.Deserialize<GameListResponse>(responseContent);

            // A body that parses but has no Games list is treated the same as a failed call.
            if (result == null || result.Games == null)
            {
                PathHelper.Log($"[GameCatalog] ❌ Received null or invalid game list response");
                Console.WriteLine($"[GameCatalog] This is likely why no games are showing on fresh install!");
                return new List<GameMetadata>();
            }

            // Filter to only include Games (EntityType == Game)
            var filteredGames = result.Games.Where(g => g.EntityType == GameEntityType.Content).ToList();
            // Only entries whose EntityType is Content are returned, and the rest are just counted
            // for the log; for example, 5 entries with 3 of type Content logs 2 filtered out.
            var filteredOut = result.Games.Count - filteredGames.Count;

            Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {filteredGames.Count} games (filtered out {filteredOut} non-game entries)");
            
            // Log each game for debugging
            foreach (var game in filteredGames)
            {
                Console.WriteLine($"[GameCatalog]   - Game: {game.Name} (ID: {game.GameId}, BuildId: {game.BuildId}, EntityType: {game.EntityType})");
            }

            return filteredGames;
        }
        catch (HttpRequestException httpEx)
        {
            // Network-level failures such as name resolution or a refused connection arrive here
            // rather than as a status code.
            PathHelper.Log($"[GameCatalog] ❌ HTTP ERROR fetching games!");
            Console.WriteLine($"[GameCatalog] This is likely why no games are showing on fresh install!");
            PathHelper.Log($"[GameCatalog] Error: {httpEx.Message}");
            Console.WriteLine($"[GameCatalog] Inner Exception: {httpEx.InnerException?.Message}");
            Console.WriteLine($"[GameCatalog] Stack trace: {httpEx.StackTrace}");
            
            // Check for common network errors
            if (httpEx.Message.Contains("Name or service not known") ||
                httpEx.Message.Contains("No such host is known") ||
                httpEx.Message.Contains("The remote name could not be resolved"))
            {
                // These hints are chosen by substring of the exception message, so a message
                // worded differently gets neither hint, only the general error lines above.
                PathHelper.Log($"[GameCatalog] ⚠️  DNS Resolution Failed - Gateway URL may be incorrect or network is down");
            }
            else if (httpEx.Message.Contains("Connection refused") ||
                     httpEx.Message.Contains("No connection could be made"))
            {
                PathHelper.Log($"[GameCatalog] ⚠️  Connection Refused - Gateway server may be down or unreachable");
            }
            
            // Network errors end in an empty list, the same result as a bad status.
            return new List<GameMetadata>();
        }
        catch (Exception ex)
        {
            // Catches everything else, including cancellation or timeout of the GET, so the method
            // does not throw for these either.
            PathHelper.Log($"[GameCatalog] ❌ UNEXPECTED ERROR fetching games!");
            Console.WriteLine($"[GameCatalog] This is likely why no games are showing on fresh install!");
            PathHelper.Log($"[GameCatalog] Error: {ex.Message}");
            Console.WriteLine($"[GameCatalog] Exception type: {ex.GetType().FullName}");
            Console.WriteLine($"[GameCatalog] Stack trace: {ex.StackTrace}");
            return new List<GameMetadata>();
        }
    }

    /// <summary>
    /// Fetch notifications (promotional messages) for a specific game from the Gateway API
    /// </summary>
    public async Task<List<Notification>> FetchNotificationsAsync(long gameId)
    {
        // Four body shapes are tried in order: an object with a Notifications list, an ApiResponse
        // whose Data is the list, an ApiResponse wrapping that object, and a bare array. A shape
        // counts only when its list is non-null, not merely when TryDeserialize returns true. The
        // first match wins, so reordering can change which list a body fitting several shapes
        // yields.
        try
        {
            var gatewayUrl = AppConstants.GatewayUrl.TrimEnd('/');
            // gameId goes into the path unchanged; zero or negative ids are sent as-is.
            var url = $"{gatewayUrl}/api/games/{gameId}/notifications";

            Console.WriteLine($"[GameCatalog] Fetching notifications for game {gameId} from: {url}");

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                PathHelper.Log($"[GameCatalog] ❌ FAILED to fetch notifications: {response.StatusCode}");
                return new List<Notification>();
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            // Logs up to 1000 characters of the body, a larger preview than the 200 used for the
            // game list.
            Console.WriteLine($"[GameCatalog] Notifications response for game {gameId}: {(responseContent.Length > 1000 ? responseContent.Substring(0, 1000) + "..." : responseContent)}");

            if (TryDeserialize<NotificationsResponse>(responseContent, out var notificationsResponse) && notificationsResponse?.Notifications != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {notificationsResponse.Notifications.Count} notifications for game {gameId}");
                return notificationsResponse.Notifications;
            }

            if (TryDeserialize<ApiResponse<List<Notification>>>(responseContent, out var apiNotificationList) && apiNotificationList?.Data != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {apiNotificationList.Data.Count} notifications for game {gameId} (api response)");
                return apiNotificationList.Data;
            }

            if (TryDeserialize<ApiResponse<NotificationsResponse>>(responseContent, out var apiNotifications) && apiNotifications?.Data?.Notifications != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {apiNotifications.Data.Notifications.Count} notifications for game {gameId} (api response wrapper)");
                return apiNotifications.Data.Notifications;
            }

            if (TryDeserialize<List<Notification>>(responseContent, out var notificationList) && notificationList != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {notificationList.Count} notifications for game {gameId} (direct list)");
                return notificationList;
            }

            // No shape matched, so an unrecognized body is treated like an empty one.
            PathHelper.Log($"[GameCatalog] ❌ Received null or invalid notifications response");
            return new List<Notification>();
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[GameCatalog] ❌ ERROR fetching notifications: {ex.Message}");
            return new List<Notification>();
        }
    }

    /// <summary>
    /// Fetch reviews for a specific game from the Gateway API
    /// </summary>
    public async Task<List<Review>> FetchReviewsAsync(long gameId)
    {
        // Same four-shape fallback as notifications, applied to reviews. Here the body is not
        // logged before parsing.
        try
        {
            var gatewayUrl = AppConstants.GatewayUrl.TrimEnd('/');
            var url = $"{gatewayUrl}/api/games/{gameId}/reviews";

            Console.WriteLine($"[GameCatalog] Fetching reviews for game {gameId} from: {url}");

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                PathHelper.Log($"[GameCatalog] ❌ FAILED to fetch reviews: {response.StatusCode}");
                return new List<Review>();
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            if (TryDeserialize<ReviewsResponse>(responseContent, out var reviewsResponse) && reviewsResponse?.Reviews != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {reviewsResponse.Reviews.Count} reviews for game {gameId}");
                return reviewsResponse.Reviews;
            }

            if (TryDeserialize<ApiResponse<List<Review>>>(responseContent, out var apiReviewList) && apiReviewList?.Data != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {apiReviewList.Data.Count} reviews for game {gameId} (api response)");
                return apiReviewList.Data;
            }

            if (TryDeserialize<ApiResponse<ReviewsResponse>>(responseContent, out var apiReviews) && apiReviews?.Data?.Reviews != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {apiReviews.Data.Reviews.Count} reviews for game {gameId} (api response wrapper)");
                return apiReviews.Data.Reviews;
            }

            if (TryDeserialize<List<Review>>(responseContent, out var reviewList) && reviewList != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {reviewList.Count} reviews for game {gameId} (direct list)");
                return reviewList;
            }

            PathHelper.Log($"[GameCatalog] ❌ Received null or invalid reviews response");
            return new List<Review>();
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[GameCatalog] ❌ ERROR fetching reviews: {ex.Message}");
            return new List<Review>();
        }
    }

    /// <summary>
    /// Fetch media (screenshots and videos) for a specific game from the Gateway API
    /// </summary>
    public async Task<List<Media>> FetchMediaAsync(long gameId)
    {
        // Same four-shape fallback, applied to media. An empty list covers both a failed call and
        // a game with no media.
        try
        {
            var gatewayUrl = AppConstants.GatewayUrl.TrimEnd('/');
            var url = $"{gatewayUrl}/api/games/{gameId}/media";

            Console.WriteLine($"[GameCatalog] Fetching media for game {gameId} from: {url}");

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                PathHelper.Log($"[GameCatalog] ❌ FAILED to fetch media: {response.StatusCode}");
                return new List<Media>();
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            if (TryDeserialize<MediaResponse>(responseContent, out var mediaResponse) && mediaResponse?.Media != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {mediaResponse.Media.Count} media items for game {gameId}");
                return mediaResponse.Media;
            }

            if (TryDeserialize<ApiResponse<List<Media>>>(responseContent, out var apiMediaList) && apiMediaList?.Data != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {apiMediaList.Data.Count} media items for game {gameId} (api response)");
                return apiMediaList.Data;
            }

            if (TryDeserialize<ApiResponse<MediaResponse>>(responseContent, out var apiMedia) && apiMedia?.Data?.Media != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {apiMedia.Data.Media.Count} media items for game {gameId} (api response wrapper)");
                return apiMedia.Data.Media;
            }

            if (TryDeserialize<List<Media>>(responseContent, out var mediaList) && mediaList != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched {mediaList.Count} media items for game {gameId} (direct list)");
                return mediaList;
            }

            PathHelper.Log($"[GameCatalog] ❌ Received null or invalid media response");
            return new List<Media>();
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[GameCatalog] ❌ ERROR fetching media: {ex.Message}");
            return new List<Media>();
        }
    }

    /// <summary>
    /// Fetch the System entity (typically Game 1) from the Gateway API
    /// The System entity contains system-level achievements and languages
    /// </summary>
    public async Task<GameMetadata?> FetchSystemEntityAsync()
    {
        // Returns null rather than an empty list on every failure path, so callers must check for
        // null.
        try
        {
            var gatewayUrl = AppConstants.GatewayUrl.TrimEnd('/');
            // The System entity has its own route instead of being picked out of the game list.
            var url = $"{gatewayUrl}/api/games/system";

            Console.WriteLine($"[GameCatalog] Fetching System entity from: {url}");

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                PathHelper.Log($"[GameCatalog] ❌ FAILED to fetch System entity: {response.StatusCode}");
                return null;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"[GameCatalog] System entity response: {(responseContent.Length > 1000 ? responseContent.Substring(0, 1000) + "..." : responseContent)}");
            
            // A direct body counts only with a positive GameId. A body lacking one falls through
            // to the ApiResponse shapes.
            if (TryDeserialize<GameMetadata>(responseContent, out var directSystemMetadata) &&
                directSystemMetadata != null &&
                directSystemMetadata.GameId > 0)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched System entity: {directSystemMetadata.Name} (ID: {directSystemMetadata.GameId})");
                return directSystemMetadata;
            }

            // Single-entity wrapper; unlike the direct shape, no GameId check applies here.
            if (TryDeserialize<ApiResponse<GameMetadata>>(responseContent, out var apiSystemMetadata) && apiSystemMetadata?.Data != null)
            {
                Console.WriteLine($"[GameCatalog] ✅ Successfully fetched System entity: {apiSystemMetadata.Data.Name} (ID: {apiSystemMetadata.Data.GameId}) (api response)");
                return apiSystemMetadata.Data;
            }

            if (TryDeserialize<ApiResponse<List<GameMetadata>>>(responseContent, out var systemMetadataList) && systemMetadataList?.Data != null)
            {
                // For a list response the first element is taken. An empty list falls through to
                // the null return.
                var system = systemMetadataList.Data.FirstOrDefault();
                if (system != null)
                {
                    Console.WriteLine($"[GameCatalog] ✅ Successfully fetched System entity: {system.Name} (ID: {system.GameId}) (api list response)");
                    return system;
                }
            }

            PathHelper.Log($"[GameCatalog] ❌ Received null System entity");
            return null;
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[GameCatalog] ❌ ERROR fetching System entity: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Fetch account-specific achievements from the Gateway API
    /// </summary>
    public async Task<List<Achievement>> FetchAccountAchievementsAsync(Guid accountId)
    {
        // Only two shapes are tried: an object with an Achievements list, then a bare array. A
        // non-success status is logged as unavailable rather than as a failure and still yields an
        // empty list.
        try
        {
            var gatewayUrl = AppConstants.GatewayUrl.TrimEnd('/');
            // The account id is written in Guid's default form, 32 hex digits separated by
            // hyphens.
            var url = $"{gatewayUrl}/api/achievements/account/{accountId}";

            Console.WriteLine($"[GameCatalog] Fetching account achievements from: {url}");

            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                PathHelper.Log($"[GameCatalog] Account achievements unavailable: {response.StatusCode}");
                return new List<Achievement>();
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            if (TryDeserialize<AchievementsResponse>(responseContent, out var achievementsResponse) && achievementsResponse?.Achievements != null)
            {
                return achievementsResponse.Achievements;
            }

            if (TryDeserialize<List<Achievement>>(responseContent, out var achievements) && achievements != null)
            {
                return achievements;
            }

            return new List<Achievement>();
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[GameCatalog] ❌ ERROR fetching account achievements: {ex.Message}");
            return new List<Achievement>();
        }
    }

    /// <summary>
    /// Returns true only for a non-null result, so a null result counts as a miss just like a parse
    /// error. On JsonException it logs up to 500 characters of the input; other exceptions log only
    /// their message. Both leave result at default.
    /// </summary>
    private static bool TryDeserialize<T>(string json, out T? result)
    {
        try
        {
            result = Json.Deserialize<T>(json);
            return result != null;
        }
        catch (JsonException ex)
        {
            // Log a short sample for debugging
            Console.WriteLine($"[GameCatalog] TryDeserialize<{typeof(T).Name}> failed: {ex.Message}");
            Console.WriteLine($"[GameCatalog] JSON preview: {(json.Length > 500 ? json.Substring(0, 500) + "..." : json)}");
            result = default;
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameCatalog] TryDeserialize<{typeof(T).Name}> unexpected error: {ex.Message}");
            result = default;
            return false;
        }
    }
}
