/*
 * Checks how NotificationFilters sorts notifications: News goes to the news list, and other types
 * such as Warning go to the ticker.
 */
using RenneNo.Services;
using ZaltatecGames.ClientModels;

namespace RenneNo.Tests;

public class NotificationFiltersTests
{
    /// <summary>
    /// A set DeleteDate keeps a notification out of both, even when it is News.
    /// </summary>
    [Theory]
    [InlineData(ENotificationType.News, false, true, false)]
    [InlineData(ENotificationType.Warning, false, false, true)]
    [InlineData(ENotificationType.News, true, false, false)]
    public void NewsAndTickerSplitByTypeAndHideDeleted(ENotificationType type, bool deleted, bool news, bool ticker)
    {
        var notification = new Notification { Type = type, DeleteDate = deleted ? DateTime.UtcNow : null };

        Assert.Equal(news, NotificationFilters.IsNews(notification));
        Assert.Equal(ticker, NotificationFilters.IsTickerItem(notification));
    }
}
