/*
 * Holds the current deep link, possibly none, and queues a Changed event when a different link is
 * assigned.
 */
using RenneNo.Data.Runtime;

namespace RenneNo.Models;

public class DeepLinkModel : RenneNo.Data.ObservableData
{
    DeepLink? _deepLink;

    public DeepLink? DeepLink
    {
        get => _deepLink;
        set
        {
            if (!_deepLink.Equals(value))
            {
                _deepLink = value;
                QueueChangedEvent();
            }
        }
    }
}
