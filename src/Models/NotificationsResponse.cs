/*
 * Holds a list of Notification and a count; both may be null.
 */
using System.Collections.Generic;
using ZaltatecGames.ClientModels;

namespace RenneNo.Models;

public class NotificationsResponse
{
    public List<Notification>? Notifications { get; set; }
    public int? Count { get; set; }
}
