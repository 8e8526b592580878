/*
 * Holds the user's favorite flag for a game; setting a different value queues a Changed event.
 */
namespace RenneNo.Data.Serialized;

public class GameUserData : ObservableData
{
    private bool _isFavorite = false;

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (_isFavorite != value)
            {
                _isFavorite = value;
                QueueChangedEvent();
            }
        }
    }
}
