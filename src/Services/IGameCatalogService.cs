using ZaltatecGames.ClientModels;
using RenneNo.Models;

namespace RenneNo.Services;

/// <summary>
/// All members report failure as an empty list or null rather than throwing.
/// </summary>
public interface IGameCatalogService
{
    /// <summary>
    /// Fetch available games from the Gateway API
    /// </summary>
    Task<List<GameMetadata>> FetchAvailableGamesAsync();
    
    /// <summary>
    /// Fetch notifications (promotional messages) for a specific game from the Gateway API
    /// </summary>
    Task<List<Notification>> FetchNotificationsAsync(long gameId);
    
    /// <summary>
    /// Fetch reviews for a specific game from the Gateway API
    /// </summary>
    Task<List<Review>> FetchReviewsAsync(long gameId);
    
    /// <summary>
    /// Fetch media (screenshots and videos) for a specific game from the Gateway API
    /// </summary>
    Task<List<Media>> FetchMediaAsync(long gameId);
    
    /// <summary>
    /// Fetch the System entity (typically Game 1) from the Gateway API
    /// The System entity contains system-level achievements and languages
    /// </summary>
    Task<GameMetadata?> FetchSystemEntityAsync();

    /// <summary>
    /// Fetch account-specific achievements from the Gateway API
    /// </summary>
    Task<List<Achievement>> FetchAccountAchievementsAsync(Guid accountId);
}
