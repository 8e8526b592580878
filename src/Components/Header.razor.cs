/*
 * Renders the launcher's top bar as a hand-built Blazor render tree. It has a game carousel on the
 * left, a scrolling news ticker in the centre, and a logo, account menu and website button on the
 * right, plus an achievements modal. On initialization it subscribes to game selection events and
 * loads the player's seen-achievement ids from a JSON file. It then reads the update service's
 * state and fetches launcher notifications and account achievements from the API. An achievement
 * counts as new while its id is absent from the seen set, and update-service events switch the
 * logo and menu between normal, update-available and update-in-progress looks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using RenneNo.Models;
using RenneNo.Components.Modals;
using RenneNo.Services;
using ZaltatecGames.ClientModels;
using RenneNo.Utils;

namespace RenneNo.Components;

/// <summary>
/// Header component using Blazor
/// </summary>
public class Header : ComponentBase, IDisposable
{
    /// <summary>
    /// Services arrive through the constructor and are kept for the component's lifetime. The game
    /// selection and update services are also event sources that Dispose detaches from.
    /// </summary>
    private readonly IGameSelectionService GameSelection;
    private readonly NavigationManager Navigation;
    private readonly IApiClient ApiClient;
    private readonly ISessionService SessionService;
    private readonly ILauncherUpdateService UpdateService;

    /// <summary>
    /// Set after the first successful achievement fetch. Until then RefreshAccountAchievementsAsync
    /// may seed the seen set with everything the account already has.
    /// </summary>
    private bool _accountAchievementsInitialized = false;
    /// <summary>
    /// True when at least one fetched achievement id is missing from _seenAchievementIds. It drives
    /// the trophy dot, the menu button's attention class and the NEW badge.
    /// </summary>
    private bool _achievementIndicatorVisible = false;
    /// <summary>
    /// While true, the logo glows and the menu shows an Install Update entry. It is cleared while
    /// the update service reports a download or install in progress.
    /// </summary>
    private bool _launcherUpdateAvailable = false;
    private bool _launcherUpdateInProgress = false;
    private bool _notificationsLoaded = false;
    private bool _showAccountMenu = false;
    private bool _showAchievementsModal = false;
    /// <summary>
    /// Game id from the launcher metadata, zero until it loads. RefreshNotificationsAsync does
    /// nothing while it is not positive.
    /// </summary>
    private long _launcherGameId = 0;
    private List<Achievement> _accountAchievements = new();
    private List<Notification> _launcherNotifications = new();
    private readonly HashSet<long> _knownAchievementIds = new();
    /// <summary>
    /// Ids the player has already viewed, persisted as a sorted JSON list of longs in a per-player
    /// file.
    /// </summary>
    private readonly HashSet<long> _seenAchievementIds = new();

    public Header(
        NavigationManager navigationManager,
        IApiClient apiClient,
        IGameSelectionService gameSelectionService,
        ILauncherUpdateService launcherUpdateService,
        ISessionService sessionService)
    {
        GameSelection = gameSelectionService;
        Navigation = navigationManager;
        ApiClient = apiClient;
        SessionService = sessionService;
        UpdateService = launcherUpdateService;
    }

    [Parameter] public EventCallback OnLogout { get; set; }
    [Parameter] public EventCallback OnSettings { get; set; }
    /// <summary>
    /// Both carousel arrows are disabled unless more than one game is available.
    /// </summary>
    private bool CanNavigate => GameSelection.NumberOfAvailableGames > 1;
    private bool HasHeaderAttention => _achievementIndicatorVisible;
    /// <summary>
    /// Merges the current game's notifications with the launcher-wide ones, keeps only those
    /// NotificationFilters.IsTickerItem accepts, and orders them newest first. A null current game
    /// or null notification list contributes nothing, and the list is recomputed on every read.
    /// </summary>
    private IReadOnlyList<Notification> TickerItems
    {
        get
        {
            var gameNotifications = GameSelection.CurrentGame?.Notifications?.ToList() ?? new List<Notification>();
            return gameNotifications
                .Concat(_launcherNotifications)
                .Where(NotificationFilters.IsTickerItem)
                .OrderByDescending(n => n.Timestamp)
                .ToList();
        }
    }

    /// <summary>
    /// Handlers are attached before the awaits, so game switches during loading still re-render.
    /// Seen ids load first so the achievement refresh inside LoadLauncherNotificationsAsync
    /// compares against the stored set instead of seeding from an empty one.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        GameSelection.GameChanged += OnGameChanged;
        GameSelection.GameDataChanged += OnGameDataChanged;
        await LoadSeenAchievementIdsAsync();
        await LoadLauncherNotificationsAsync();
    }

    private Task CloseAchievementsModal()
    {
        _showAchievementsModal = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the modal's list from Notable account achievements only, reusing the Notification
    /// shape. The title falls back to the static achievement id as text when no definition is
    /// present, and items are ordered newest first.
    /// </summary>
    private List<Notification> GetAchievementsForModal()
    {
        return _accountAchievements
            .Where(a => a.StaticDefinition?.Type == EAchievementType.Notable)
            .Select(a => new Notification
            {
                Id = a.Id,
                GameId = a.GameId,
                Message = a.StaticDefinition?.Title ?? a.StaticAchievementId.ToString(),
                Type = ENotificationType.Achievement,
                Timestamp = a.AchievedAt
            })
            .OrderByDescending(n => n.Timestamp)
            .ToList();
    }
    /// <summary>
    /// Returns the per-player file path only when the session is authenticated and has a player id.
    /// Callers turn null into an exception that their own catch logs.
    /// </summary>
    private string? GetAchievementsPath()
    {
        if (SessionService.IsAuthenticated && SessionService.PlayerId != null)
        {
            var dir = PathHelper.GetUserDataDirectory(SessionService.PlayerId);
            return Path.Combine(dir, "seen-achievements.json");
        }
        return null;
    }

    /// <summary>
    /// Launcher-wide location of the same file name, consulted only when the per-player file is
    /// absent. LoadSeenAchievementIdsAsync reads it, deletes it and re-saves its ids under the
    /// per-player path.
    /// </summary>
    [Obsolete]
    private string GetLegacyAchievementsPath()
    {
        var dir = PathHelper.GetLauncherDataDirectory();
        return Path.Combine(dir, "seen-achievements.json");
    }

    /// <summary>
    /// Normalizes a game's logo reference into an src value. Blank input gives the default asset,
    /// while http or https URLs, data URIs and root-relative paths pass through after trimming.
    /// Anything else is reduced to its file name under /Assets/, so "images/logo.png" becomes
    /// "/Assets/logo.png".
    /// </summary>
    private static string GetAssetPath(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath))
        {
            return "/Assets/zaltatec-default.png";
        }

        logoPath = logoPath.Trim();
        
        // If it's already an HTTP(S) URL, return as-is
        if (logoPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            logoPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return logoPath;
        }
        
        // If it's a data URI (base64), return as-is
        if (logoPath.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return logoPath;
        }
        
        // If it's a relative path starting with /, return as-is
        if (logoPath.StartsWith("/", StringComparison.OrdinalIgnoreCase))
        {
            return logoPath;
        }
        
        // Otherwise, treat as a filename and prepend /Assets/
        var fileName = Path.GetFileName(logoPath);
        return $"/Assets/{fileName}";
    }

    /// <summary>
    /// Maps each notification type to the emoji shown before its ticker text; any unlisted type
    /// gets the loudspeaker.
    /// </summary>
    private static string GetNotificationIcon(ENotificationType type)
    {
        return type switch
        {
            ENotificationType.News => "📰",
            ENotificationType.System => "🖥\uFE0F",
            ENotificationType.Warning => "🚨",
            ENotificationType.Reward => "🎁",
            ENotificationType.DLC => "🎮",
            ENotificationType.Achievement => "🏆",
            _ => "📢"
        };
    }

    /// <summary>
    /// Caps card descriptions at 60 characters: longer text keeps its first 57 and gains an
    /// ellipsis, so a 75-character description renders as exactly 60. Null or empty gives an empty
    /// string.
    /// </summary>
    private static string GetShortDescription(string? description)
    {
        if (string.IsNullOrEmpty(description))
            return "";
        
        // Truncate to 60 characters
        return description.Length <= 60 ? description : description.Substring(0, 57) + "...";
    }

    /// <summary>
    /// Repeats the ticker list so the scrolling track holds several copies: two or fewer items are
    /// repeated four times, and more are repeated twice. With 2 items the track gets 8 entries,
    /// with 5 it gets 10. An empty list is returned unchanged so the empty-state text renders.
    /// </summary>
    private IReadOnlyList<Notification> GetTickerItemsForScroll()
    {
        var items = TickerItems;
        if (items.Count == 0)
        {
            return items;
        }

        var repetitions = items.Count <= 2 ? 4 : 2;
        var looped = new List<Notification>(items.Count * repetitions);
        for (var i = 0; i < repetitions; i++)
        {
            looped.AddRange(items);
        }

        return looped;
    }

    /// <summary>
    /// Attaches the update-service handlers, reads the service's current version info, then fetches
    /// launcher metadata, that game's notifications and the account achievements. The guard flag is
    /// set only at the end of a successful run, and any exception is logged and leaves it false.
    /// </summary>
    private async Task LoadLauncherNotificationsAsync()
    {
        if (_notificationsLoaded) return;

        try
        {
            Console.WriteLine("[Header] Subscribing to UpdateAvailable event");
            UpdateService.UpdateAvailable += OnUpdateAvailable;
            UpdateService.StatusChanged += OnUpdateStatusChanged;

            Console.WriteLine("[Header] Calling CheckForUpdateAsync...");
            var updateInfo = UpdateService.UpdateVersionInfo;
            // An update counts as available only if version info exists and no download or install
            // has been reported.
            _launcherUpdateAvailable = !_launcherUpdateInProgress && updateInfo != null;
            Console.WriteLine($"[Header] CheckForUpdateAsync returned: updateInfo={(updateInfo != null ? "Version=" + updateInfo.Version.Long : "null")}, _launcherUpdateAvailable={_launcherUpdateAvailable}");

            if (_launcherUpdateAvailable)
            {
                Console.WriteLine("[Header] ✅ Launcher update available: " + updateInfo?.Version.Long);
            }
            else
            {
                Console.WriteLine("[Header] ❌ No launcher update available");
            }

            // When metadata is null, the launcher notifications stay empty and the game id stays
            // zero, which keeps later refreshes from running.
            var metadata = await ApiClient.GetLauncherMetadataAsync();
            if (metadata != null)
            {
                _launcherGameId = metadata.GameId;
                var notifications = await ApiClient.FetchNotificationsAsync(metadata.GameId);
                _launcherNotifications = notifications ?? new List<Notification>();

                Console.WriteLine($"[Header] Loaded {_launcherNotifications.Count} launcher notifications");
            }

            await RefreshAccountAchievementsAsync();

            _notificationsLoaded = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Header] Error loading launcher notifications: " + ex.Message);
        }
    }

    /// <summary>
    /// Prefers the per-player file and falls back to the launcher-wide legacy file, which is read
    /// and then deleted at once. A blank file or a null deserialization leaves the set unchanged;
    /// otherwise the set is replaced by the file's ids, and legacy ids are re-saved to the
    /// per-player path. Being unauthenticated throws inside the try and is only logged.
    /// </summary>
    private async Task LoadSeenAchievementIdsAsync()
    {
        try
        {
            bool isLegacy = false;
            var path = GetAchievementsPath()
                ?? throw new InvalidOperationException("Cannot load seen achievements: user is not authenticated or PlayerId is null.");
            if (!File.Exists(path))
            {
                path = GetLegacyAchievementsPath();
                if (!File.Exists(path))
                {
                    return;
                }
                isLegacy = true;
            }

            var json = await File.ReadAllTextAsync(path);
            if (isLegacy)
            {
                File.Delete(path);
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var ids = RenneNo.Services.Json.Deserialize<List<long>>(json);
            if (ids == null)
            {
                return;
            }

            _seenAchievementIds.Clear();
            foreach (var id in ids)
            {
                _seenAchievementIds.Add(id);
            }

            if (isLegacy)
            {
                await SaveSeenAchievementIdsAsync();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Header] Failed to load seen achievements: " + ex.Message);
        }
    }

    /// <summary>
    /// Switches to the game page; the two false arguments request neither a forced full load nor
    /// replacement of the history entry.
    /// </summary>
    private void NavigateToGame()
    {
        Navigation.NavigateTo("/game", false, false);
    }

    /// <summary>
    /// Fire-and-forget from a click. A malformed string makes the Uri constructor throw, and both
    /// that and launch failures are swallowed.
    /// </summary>
    private async void OpenUrl(string url)
    {
        try
        {
            await Launcher.OpenAsync(new Uri(url));
        }
        catch (Exception)
        {
            // Ignore errors opening the URL
        }
    }

    /// <summary>
    /// Re-fetches launcher notifications and account achievements for the cached game id, then
    /// re-renders through InvokeAsync. This is needed because it is started without being awaited
    /// from the menu toggle.
    /// </summary>
    private async Task RefreshNotificationsAsync()
    {
        try
        {
            if (_launcherGameId > 0)
            {
                var notifications = await ApiClient.FetchNotificationsAsync(_launcherGameId);
                _launcherNotifications = notifications ?? new List<Notification>();
                Console.WriteLine($"[Header] Refreshed {_launcherNotifications.Count} launcher notifications");
                await RefreshAccountAchievementsAsync();
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Header] Error refreshing launcher notifications: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips when there is no player id, and otherwise replaces the list with the fetched one
    /// sorted newest first, treating a null response as empty. On the first successful call, if no
    /// seen ids were loaded but the account has achievements, all are marked seen and saved, so an
    /// account without a stored file does not show its whole history as new.
    /// </summary>
    private async Task RefreshAccountAchievementsAsync()
    {
        var playerId = SessionService.PlayerId;
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        try
        {
            var achievements = await ApiClient.FetchAccountAchievementsAsync(playerId) ?? new();
            _accountAchievements = achievements.OrderByDescending(a => a.AchievedAt).ToList();

            if (!_accountAchievementsInitialized)
            {
                foreach (var a in _accountAchievements)
                {
                    _knownAchievementIds.Add(a.Id);
                }

                if (_seenAchievementIds.Count == 0 && _accountAchievements.Count > 0)
                {
                    foreach (var a in _accountAchievements)
                    {
                        _seenAchievementIds.Add(a.Id);
                    }
                    await SaveSeenAchievementIdsAsync();
                }

                _accountAchievementsInitialized = true;
            }
            else
            {
                foreach (var a in _accountAchievements)
                {
                    _knownAchievementIds.Add(a.Id);
                }
            }

            // For example, fetched ids 1, 2 and 3 with seen ids 1 and 2 leave 3 unseen, so the
            // indicator turns on.
            _achievementIndicatorVisible = _accountAchievements.Any(a => !_seenAchievementIds.Contains(a.Id));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Header] Error refreshing account achievements: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the seen ids sorted ascending, so the same set always produces the same file content.
    /// Failures, including a missing player, are logged and leave the in-memory set as it is.
    /// </summary>
    private async Task SaveSeenAchievementIdsAsync()
    {
        try
        {
            var path = GetAchievementsPath()
                ?? throw new InvalidOperationException("Cannot save seen achievements: user is not authenticated or PlayerId is null.");
            var list = _seenAchievementIds.OrderBy(x => x).ToList();
            var json = RenneNo.Services.Json.Serialize(list);
            await File.WriteAllTextAsync(path, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Header] Failed to save seen achievements: " + ex.Message);
        }
    }

    /// <summary>
    /// Closes the account menu and asks the update service to show its update UI. The request is
    /// tagged with header_ plus the clicked control, giving header_logo or header_menu.
    /// </summary>
    private void ShowUpdateBanner(string componentId)
    {
        var sourceId = $"header_{componentId}";
        _showAccountMenu = false;
        UpdateService.RequestShowUpdateUI(sourceId);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Opening the menu starts a background refresh without awaiting it, so the menu appears at
    /// once; closing does nothing else.
    /// </summary>
    private void ToggleAccountMenu()
    {
        _showAccountMenu = !_showAccountMenu;
        if (_showAccountMenu)
        {
            _ = RefreshNotificationsAsync();
        }
    }

    /// <summary>
    /// The refresh runs first so that achievements earned since the last fetch are also marked seen
    /// before the set is saved. Only then is the indicator cleared and the modal opened.
    /// </summary>
    private async Task OnAchievementsClick()
    {
        _showAccountMenu = false;
        await RefreshAccountAchievementsAsync();

        foreach (var a in _accountAchievements)
        {
            _seenAchievementIds.Add(a.Id);
        }

        await SaveSeenAchievementIdsAsync();
        _achievementIndicatorVisible = false;

        _showAchievementsModal = true;
    }

    /// <summary>
    /// Game switches and data updates may arrive off the renderer's thread, so re-rendering goes
    /// through InvokeAsync.
    /// </summary>
    private void OnGameChanged(object? sender, GameData? game)
    {
        InvokeAsync(StateHasChanged);
    }

    private void OnGameDataChanged(object? sender, GameData? game)
    {
        InvokeAsync(StateHasChanged);
    }

    private void OnClickLogo()
    {
        ShowUpdateBanner("logo");
    }

    private void OnClickMenuUpdate()
    {
        ShowUpdateBanner("menu");
    }

    private async Task OnLogoutClick()
    {
        _showAccountMenu = false;
        await OnLogout.InvokeAsync();
    }

    /// <summary>
    /// Runs from a click on the render thread, so StateHasChanged is called directly.
    /// </summary>
    private void OnNextGame()
    {
        GameSelection.SelectNextGame();
        StateHasChanged();
    }

    /// <summary>
    /// Failures are written through PathHelper.Log together with the config file's name, not to the
    /// console.
    /// </summary>
    private static void OnOpenAppConfigClick()
    {
        try
        {
            // Shell execute opens the file in the system's editor for JSON.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = AppConfig.FilePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[Header] Error opening {AppConfig.FileName}: {ex.Message}");
        }
    }

    private void OnPreviousGame()
    {
        GameSelection.SelectPreviousGame();
        StateHasChanged();
    }

    private async Task OnSettingsClick()
    {
        _showAccountMenu = false;
        await OnSettings.InvokeAsync();
    }

    /// <summary>
    /// Ignored while an update is downloading or installing; otherwise it turns the logo into the
    /// update indicator and re-renders.
    /// </summary>
    private void OnUpdateAvailable(object? sender, LauncherVersionInfo info)
    {
        Console.WriteLine("[Header] OnUpdateAvailable event received: Version=" + info.Version.Long);

        if (_launcherUpdateInProgress)
        {
            Console.WriteLine("[Header] Update already in progress - ignoring update indicator refresh");
            return;
        }

        _launcherUpdateAvailable = true;
        Console.WriteLine("[Header] _launcherUpdateAvailable set to true, calling StateHasChanged");
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Downloading or Installing hides the update indicator, marks the update in progress and
    /// closes the menu. Error restores the indicator and clears the in-progress flag, and other
    /// statuses leave the flags alone.
    /// </summary>
    private void OnUpdateStatusChanged(object? sender, ILauncherUpdateService.Status status)
    {
        if (status == ILauncherUpdateService.Status.Downloading || status == ILauncherUpdateService.Status.Installing)
        {
            _launcherUpdateAvailable = false;
            _launcherUpdateInProgress = true;
            _showAccountMenu = false;
            InvokeAsync(StateHasChanged);
            return;
        }

        if (status == ILauncherUpdateService.Status.Error)
        {
            _launcherUpdateAvailable = true;
            _launcherUpdateInProgress = false;
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Removes all four handlers. Removing an update-service handler that was never attached is a
    /// no-op for C# events.
    /// </summary>
    public void Dispose()
    {
        GameSelection.GameChanged -= OnGameChanged;
        GameSelection.GameDataChanged -= OnGameDataChanged;
        UpdateService.UpdateAvailable -= OnUpdateAvailable;
        UpdateService.StatusChanged -= OnUpdateStatusChanged;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, and Blazor's diffing relies on that, so new
    /// elements need unused numbers rather than renumbering. Reusing the same numbers inside the
    /// ticker loop is expected, one set per iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Left: game carousel
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "header-left");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "game-carousel");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "carousel-arrow");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPreviousGame));
        // Blazor omits a bool attribute when its value is false, so the arrow is only disabled
        // when navigation is impossible.
        builder.AddAttribute(10, "disabled", !CanNavigate);
        builder.AddMarkupContent(11, "\r\n                ◀\r\n            ");
        builder.CloseElement();

        // With no current game the card is skipped and only the two arrows render.
        var currentGame = GameSelection.CurrentGame;
        if (currentGame != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "game-card-mini");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToGame));
            builder.OpenElement(15, "img");
            builder.AddAttribute(16, "src", GetAssetPath(currentGame.Meta.LogoPath));
            builder.AddAttribute(17, "alt", currentGame.Meta.Name);
            builder.AddAttribute(18, "class", "game-logo-mini");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                    ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "game-info-mini");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "game-name-mini");
            builder.AddContent(24, currentGame.Meta.Name);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n                        ");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "game-desc-mini");
            builder.AddContent(28, GetShortDescription(currentGame.Meta.Description));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "carousel-arrow");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNextGame));
        builder.AddAttribute(33, "disabled", !CanNavigate);
        builder.AddMarkupContent(34, "\r\n                ▶\r\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n\r\n    ");

        // Center: news ticker
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "header-center");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "header-ticker");
        var tickerItems = GetTickerItemsForScroll();
        if (tickerItems.Count > 0)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "ticker-view");
            builder.AddAttribute(42, "title", "Game news");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "ticker-track");
            // The CSS custom property receives the looped count, not the distinct item count: 8
            // for two notifications.
            builder.AddAttribute(45, "style", "--ticker-items: " + tickerItems.Count + ";");
            foreach (var item in tickerItems)
            {
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "ticker-item");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "ticker-icon");
                builder.AddContent(50, GetNotificationIcon(item.Type));
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n                        ");
                builder.AddContent(52, item.Message);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(53, "<div class=\"ticker-empty\">No news yet</div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n\r\n    ");

        // Right: brand, menu and links
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "header-right");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "header-links");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "header-top-actions");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "header-brand");
        builder.AddAttribute(63, "title", "Zaltatec Games");
        builder.OpenElement(64, "div");
        // The wrapper class switches between update and default. The glow ring and arrow overlay
        // below are added only while an update is available.
        builder.AddAttribute(65, "class", "logo-wrapper " + (_launcherUpdateAvailable ? "update" : "default"));
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickLogo));
        builder.AddAttribute(67, "title", _launcherUpdateAvailable ? "Install launcher update" : "Zaltatec Games");
        builder.AddMarkupContent(68, "<img src=\"Assets/Zaltatec.png\" alt=\"Zaltatec Games\" class=\"header-settings-logo\">");
        if (_launcherUpdateAvailable)
        {
            builder.AddMarkupContent(69, "<div class=\"update-glow-ring\"></div>\r\n                            ");
            builder.AddMarkupContent(70, "<button type=\"button\" class=\"update-indicator-btn\"><div class=\"update-overlay\"><span class=\"update-arrow\">↑</span>\r\n                                    <div class=\"update-particles\"><span class=\"p-dot\"></span>\r\n                                        <span class=\"p-dot\"></span>\r\n                                        <span class=\"p-dot\"></span>\r\n                                        <span class=\"p-dot\"></span></div></div></button>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\r\n                ");
        builder.OpenElement(72, "button");
        // HasHeaderAttention reflects only unseen achievements, while the title gives an available
        // update priority over new achievements.
        builder.AddAttribute(73, "class", "header-menu-btn " + (HasHeaderAttention ? "attention" : ""));
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAccountMenu));
        builder.AddAttribute(75, "title", _launcherUpdateAvailable
            ? "Update Available - Click for Updates"
            : _achievementIndicatorVisible ? "New achievements unlocked" : "Account Settings");
        builder.AddMarkupContent(76, "<span class=\"hamburger-icon\" aria-hidden=\"true\"><span class=\"hamburger-line\"></span>\r\n                        <span class=\"hamburger-line\"></span>\r\n                        <span class=\"hamburger-line\"></span></span>");
        if (_achievementIndicatorVisible)
        {
            builder.AddMarkupContent(77, "<span class=\"menu-achievement-dot\" title=\"New achievements\">🏆</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n            ");
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "class", "header-btn website-link");
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUrl("https://www.zaltatecgames.example")));
        builder.AddMarkupContent(82, "<span class=\"icon\">🌐</span> Zaltatec Games\r\n            ");
        builder.CloseElement();
        builder.CloseElement();

        // The account menu exists in the tree only while open. The Install Update entry appears at
        // its top only when an update is available, and the config entry only in debug builds.
        if (_showAccountMenu)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "account-menu");
            if (_launcherUpdateAvailable)
            {
                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "menu-item update-highlight");
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickMenuUpdate));
                builder.AddMarkupContent(88, "<span class=\"menu-icon\">🚀</span> ");
                builder.AddMarkupContent(89, "<strong>Install Update</strong>");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\r\n                    <div class=\"menu-divider\"></div>");
            }
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "menu-item");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSettingsClick));
            builder.AddMarkupContent(94, "<span class=\"menu-icon\">👤</span> Account Settings\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\r\n                ");
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "menu-item " + (_achievementIndicatorVisible ? "achievement-highlight" : ""));
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAchievementsClick));
            builder.AddMarkupContent(99, "<span class=\"menu-icon\">🏆</span> Achievements\r\n");
            if (_achievementIndicatorVisible)
            {
                builder.AddMarkupContent(100, "<span class=\"menu-new-badge\">NEW</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n                ");
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "class", "menu-item");
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLogoutClick));
            builder.AddMarkupContent(105, "<span class=\"menu-icon\">🚪</span> Logout\r\n                ");
            builder.CloseElement();
            if (DebugUtils.IsDebug())
            {
                builder.AddMarkupContent(106, "<div class=\"menu-divider\"></div>");
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "class", "menu-item");
                builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOpenAppConfigClick));
                builder.AddMarkupContent(110, "<span class=\"menu-icon\">⚙\uFE0F</span> Open app_config.json\r\n                    ");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, "\r\n\r\n");

        // The modal stays in the tree with its visibility passed as IsVisible, and OnClose clears
        // _showAchievementsModal. Its achievement list is rebuilt on every render.
        builder.OpenComponent<AchievementsModal>(112);
        builder.AddComponentParameter(113, "IsVisible", _showAchievementsModal);
        builder.AddComponentParameter(114, "Achievements", GetAchievementsForModal());
        builder.AddComponentParameter(115, "OnClose", EventCallback.Factory.Create(this, CloseAchievementsModal));
        builder.CloseComponent();
    }
}
