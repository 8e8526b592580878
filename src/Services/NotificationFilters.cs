/*
 * Splits notifications into news items and ticker items, hiding deleted and expired ones. Every
 * visible notification falls into exactly one of the two groups.
 */
using ZaltatecGames.ClientModels;

namespace RenneNo.Services;

public static class NotificationFilters
{
    private static bool IsVisible(Notification notification)
    {
        if (notification.DeleteDate != null)
        {
            return false;
        }

        // ExpiresAt is looked up by reflection, so this works whether or not the Notification type
        // has that property. Only a DateTime? with a value is compared.
        var expiresAtProperty = notification.GetType().GetProperty("ExpiresAt");
        if (expiresAtProperty?.PropertyType == typeof(DateTime?))
        {
            var value = expiresAtProperty.GetValue(notification);
            if (value is DateTime expiresValue)
            {
                // A notification is hidden once its expiry is not later than the current UTC time.
                return expiresValue > DateTime.UtcNow;
            }
        }

        return true;
    }

    public static bool IsNews(Notification notification)
    {
        return IsVisible(notification) && notification.Type == ENotificationType.News;
    }

    public static bool IsTickerItem(Notification notification)
    {
        return IsVisible(notification) && notification.Type != ENotificationType.News;
    }
}
