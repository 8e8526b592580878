/*
 * Stores a game's install path and build id; each setter queues a coalesced Changed event only
 * when the value differs.
 */
namespace RenneNo.Data.Serialized;

using RenneNo.Data;
using System.Text.Json.Serialization;

public class SerializedGameInstallationData : ObservableData
{
    /// <summary>
    /// Starts empty rather than null; GameData treats an empty path as not installed.
    /// </summary>
    private string _path = string.Empty;

    public string Path
    {
        get => _path;
        set
        {
            if (_path != value)
            {
                _path = value;
                QueueChangedEvent();
            }
        }
    }

    private long _buildId = 0L;

    public long BuildId
    {

        get => _buildId;
        set
        {
            if (_buildId != value)
            {
                _buildId = value;
                QueueChangedEvent();
            }
        }
    }
}
