/*
 * Combines a game's metadata, saved installation and user data with runtime install status and
 * lists of reviews, notifications and media. Changes in the three child data objects are forwarded
 * into this object's own coalesced Changed event, so listeners subscribe in one place. The
 * constructor wires those subscriptions and Dispose removes them; without Dispose the children's
 * events keep referencing this object.
 */
using ZaltatecGames.ClientModels;
namespace RenneNo.Models;

using RenneNo.Data;
using RenneNo.Data.Runtime;
using RenneNo.Data.Serialized;

public class GameData : ObservableData, IDisposable
{
    public GameMetadata Meta { get; }
    public SerializedGameInstallationData Installation { get; }
    public GameUserData User { get; }

    public RuntimeGameInstallationData RuntimeInstallationData { get; }

    private List<Review> _reviews;
    /// <summary>
    /// These setters compare references only, so adding to or removing from the existing list
    /// raises no event; assign a new list to notify listeners.
    /// </summary>
    public List<Review> Reviews
    {
        get => _reviews;
        set { if (_reviews != value) { _reviews = value; QueueChangedEvent(); } }
    }

    private List<Notification> _notifications;
    public List<Notification> Notifications
    {
        get => _notifications;
        set { if (_notifications != value) { _notifications = value; QueueChangedEvent(); } }
    }

    private List<Media> _mediaItems;
    public List<Media> MediaItems
    {
        get => _mediaItems;
        set { if (_mediaItems != value) { _mediaItems = value; QueueChangedEvent(); } }
    }

    private GamePlayer? _playerData;
    public GamePlayer? PlayerData
    {
        get => _playerData;
        set { if (_playerData != value) { _playerData = value; QueueChangedEvent(); } }
    }

    private GameBuild? _currentBuild;
    public GameBuild? CurrentBuild
    {
        get => _currentBuild;
        set { if (_currentBuild != value) { _currentBuild = value; QueueChangedEvent(); } }
    }

    public GameData(
        GameMetadata meta,
        SerializedGameInstallationData installation,
        GameUserData user)
    {
        Meta = meta;
        Installation = installation;
        User = user;

        // The lists start empty so their getters do not return null before any data is assigned.
        _reviews = [];
        _notifications = [];
        _mediaItems = [];

        // Installed only when the saved path is non-empty and names an existing file; for example,
        // an empty path or a deleted executable yields NotInstalled.
        GameInstallationState initialState = string.IsNullOrEmpty(installation.Path) || !File.Exists(installation.Path)
            ? GameInstallationState.NotInstalled
            : GameInstallationState.Installed;

        RuntimeInstallationData = new RuntimeGameInstallationData(initialState);

        User.Changed += OnLocalUserDataChanged;
        Installation.Changed += OnLocalInstallationDataChanged;
        RuntimeInstallationData.Changed += OnRuntimeInstallationDataChanged;
    }

    private void OnLocalInstallationDataChanged()
    {
        QueueChangedEvent();
    }

    private void OnLocalUserDataChanged()
    {
        QueueChangedEvent();
    }

    private void OnRuntimeInstallationDataChanged()
    {
        QueueChangedEvent();
    }

    public void Dispose()
    {
        User.Changed -= OnLocalUserDataChanged;
        Installation.Changed -= OnLocalInstallationDataChanged;
        RuntimeInstallationData.Changed -= OnRuntimeInstallationDataChanged;
    }
}
