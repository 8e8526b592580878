/*
 * Renders a settings page for the currently selected game and lets a signed-in user open the
 * install folder, uninstall, reinstall, and read patch notes, terms and privacy text.
 * OnInitializedAsync checks the session, subscribes to session changes and calls LoadGameInfo,
 * which copies install state from the selection service into fields. Each action method writes
 * those fields and the status message, then asks for a re-render that BuildRenderTree draws from
 * them. _isBusy dims the container and disables the action buttons while an uninstall or reinstall
 * runs. Dispose sets _disposed, and delayed toast callbacks and game-data events check it before
 * touching the component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RenneNo.Components.Modals;
using RenneNo.Models;
using RenneNo.Services;
using RenneNo.Services.States;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace RenneNo.Pages;

[Route("/game-settings")]
public class GameSettings : ComponentBase, IDisposable
{
    private readonly NavigationManager _navigationManager;
    private readonly IApiClient _apiClient;
    private readonly IGameInstallService _gameInstallService;
    private readonly IGameSelectionService _gameSelectionService;
    private readonly ISessionService _sessionService;
    /// <summary>
    /// Holds the path stored in the installation record; OpenInstallFolder opens its parent
    /// directory, not this path itself.
    /// </summary>
    private string _gamePath = string.Empty;
    /// <summary>
    /// Empty when nothing is installed; otherwise the server's version string, or "Unknown Build"
    /// when the lookup returns null.
    /// </summary>
    private string _installedBuildVersion = string.Empty;
    /// <summary>
    /// Rendered only when non-empty, and also shown in the busy banner during uninstall or
    /// reinstall.
    /// </summary>
    private string _statusMessage = string.Empty;
    private bool _showPatchNotes = false;
    /// <summary>
    /// Appended to the CSS class, so "error" renders as class "status-message error".
    /// </summary>
    private string _statusMessageType = string.Empty;
    /// <summary>
    /// True only when the stored installation BuildId is positive. It gates the path, version and
    /// patch-notes rows and all three action buttons.
    /// </summary>
    private bool _isInstalled = false;
    /// <summary>
    /// UninstallAsync returns early while this is set, and the render dims the page and disables
    /// buttons.
    /// </summary>
    private bool _isBusy = false;
    /// <summary>
    /// Only adds the "Reinstalling... " prefix to the busy banner.
    /// </summary>
    private bool _isReinstalling = false;
    private GameData? _gameData;
    /// <summary>
    /// Cleared by the ShowToast timer, but only if it still holds the text that timer was started
    /// for.
    /// </summary>
    private string _toastMessage = string.Empty;
    private string _toastType = "info";
    private bool _showTermsOfService = false;
    private bool _showPrivacyPolicy = false;
    /// <summary>
    /// Checked by SafeInvokeAsync and OnGameDataChanged so late callbacks return without touching
    /// the component.
    /// </summary>
    private bool _disposed;

    public GameSettings(
        NavigationManager navigationManager,
        IApiClient apiClient,
        IGameInstallService gameInstallService,
        IGameSelectionService gameSelectionService,
        ISessionService sessionService)
    {
        _navigationManager = navigationManager;
        _apiClient = apiClient;
        _gameInstallService = gameInstallService;
        _gameSelectionService = gameSelectionService;
        _sessionService = sessionService;
    }

    protected override async Task OnInitializedAsync()
    {
        // An unauthenticated user is redirected before the subscription below, so no handler is
        // attached. Removing it in Dispose is then a no-op on the event.
        if (!_sessionService.IsAuthenticated)
        {
            ReturnToLogin();
            return;
        }

        // Subscribing before the awaited load means a sign-out during the build lookup still
        // redirects to login.
        _sessionService.StateChanged += OnSessionStateChanged;

        await LoadGameInfo();
    }

    private void OnSessionStateChanged(SessionState newState)
    {
        // Any other session state is ignored.
        if (newState == SessionState.Unauthenticated)
        {
            ReturnToLogin();
        }
    }

    private async Task LoadGameInfo()
    {
        // Reads the selection service each time, so a reload after uninstall or reinstall picks up
        // the changed installation record.
        _gameData = _gameSelectionService.CurrentGame;

        if (_gameData == null)
        {
            // With no selected game it goes to "/game" and replaces the history entry, so Back
            // does not land on this empty page again.
            _navigationManager.NavigateTo("/game", false, true);
            return;
        }

        _gamePath = _gameData.Installation.Path;
        // A BuildId of 0 or below counts as not installed.
        _isInstalled = _gameData.Installation.BuildId > 0;

        if (_isInstalled)
        {
            // One API call per load, made only when installed. A null result falls back to
            // "Unknown Build" on the next line.
            var installedBuild = await _apiClient.GetBuildByIdAsync(_gameData.Installation.BuildId);
            _installedBuildVersion = installedBuild?.BuildVersion ?? "Unknown Build";
        }
        else
        {
            _installedBuildVersion = string.Empty;
        }
    }

    private void ShowToast(string message, string type = "info", int durationMs = 4000)
    {
        _toastMessage = message;
        _toastType = type;
        StateHasChanged();
        // The delay runs in the background, and the discarded task is never awaited. If toast A
        // starts at 0 ms and toast B at 3000 ms, A's timer fires at 4000 ms, sees B's text and
        // leaves it. B's timer clears it at 7000 ms.
        _ = Task.Delay(durationMs).ContinueWith(async _ =>
        {
            // The continuation runs outside the renderer's context, so the field change and
            // StateHasChanged go through InvokeAsync via SafeInvokeAsync.
            await SafeInvokeAsync(() =>
            {
                if (_toastMessage == message)
                {
                    _toastMessage = string.Empty;
                    StateHasChanged();
                }
            });
        });
    }

    private void OpenInstallFolder()
    {
        if (string.IsNullOrEmpty(_gamePath))
        {
            _statusMessage = "Install path is unknown. Reinstall to set it.";
            _statusMessageType = "error";
            return;
        }

        try
        {
            // For a stored path "C:\Games\X\game.exe" this yields "C:\Games\X". A null or empty
            // result falls to the "not found" branch.
            var folder = Path.GetDirectoryName(_gamePath);
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                // Checked before Process.Start because shell launching is unsupported there. The
                // check only runs once the folder is known to exist.
                if (OperatingSystem.IsIOS() || OperatingSystem.IsTvOS())
                {
                    _statusMessage = "Opening folders is not supported on this platform.";
                    _statusMessageType = "warning";
                    return;
                }

                // UseShellExecute hands the directory to the OS shell, which opens it in the
                // default file manager instead of trying to execute it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            else
            {
                _statusMessage = "Install folder not found on disk.";
                _statusMessageType = "error";
            }
        }
        catch (Exception ex)
        {
            // The exception text goes only to the console; the user sees a fixed message.
            Console.WriteLine($"[GameSettings] Error opening install folder: {ex.Message}");
            _statusMessage = "Failed to open install folder.";
            _statusMessageType = "error";
        }
    }

    private async Task UninstallAsync()
    {
        // Blocks a second click while an uninstall or reinstall is running.
        if (_isBusy) return;

        _isBusy = true;
        _statusMessage = "Uninstalling...";
        _statusMessageType = "info";
        // Renders "Uninstalling..." before the await, so the message shows while the service
        // works.
        StateHasChanged();

        try
        {
            // The service reports success and a message. The same message feeds both the status
            // line and the toast.
            var (ok, msg) = await _gameInstallService.Uninstall();
            // Reloading sets _isInstalled from the updated record, which hides the action buttons
            // once BuildId is no longer positive.
            await LoadGameInfo();
            _statusMessage = msg;
            _statusMessageType = ok ? "success" : "error";
            ShowToast(msg, ok ? "success" : "error", 4000);
        }
        finally
        {
            // Runs even if Uninstall throws. That exception is not caught here and leaves this
            // method after the busy state is cleared.
            _isBusy = false;
            StateHasChanged();
        }
    }

    private void NavigateBack()
        => _navigationManager.NavigateTo("/game", false, false);

    private async Task ReinstallAsync()
    {
        if (_gameData == null)
        {
            _statusMessage = "Game data unavailable.";
            _statusMessageType = "error";
            return;
        }

        // Prefers the build in Meta and falls back to the installed one. Meta 12 with installed 9
        // gives 12; Meta 0 with installed 9 gives 9; both 0 gives the error below.
        var buildId = _gameData.Meta.BuildId > 0 ? _gameData.Meta.BuildId : _gameData.Installation.BuildId;
        if (buildId <= 0)
        {
            _statusMessage = "No build configured to reinstall.";
            _statusMessageType = "error";
            return;
        }

        _isBusy = true;
        _isReinstalling = true;
        _statusMessage = "Requesting current build...";
        _statusMessageType = "info";
        // Renders the busy state before any download starts.
        StateHasChanged();

        try
        {
            // Set without a render of its own; it shows on the next render, such as the one
            // OnGameDataChanged requests.
            _statusMessage = "Downloading build...";
            // Subscribed only for the download and install, so progress events can refresh the
            // status. The finally block removes it whether the reinstall succeeds, fails or
            // throws.
            _gameSelectionService.GameDataChanged += OnGameDataChanged;
            // The local path returned by the download is the input to the install step, so the two
            // calls must run in this order.
            var localPath = await _gameInstallService.DownloadBuildAsync(_gameData.Meta.GameId, buildId);
            var ok = await _gameInstallService.InstallBuildAsync(_gameData.Meta.GameId, buildId, localPath);

            if (ok)
            {
                await LoadGameInfo();
                _statusMessage = "Reinstall complete.";
                _statusMessageType = "success";
                // Only a reinstall that succeeded leaves for "/game". Because replace is true,
                // Back does not return here; a failure stays to be read and retried.
                _navigationManager.NavigateTo("/game", false, true);
            }
            else
            {
                _statusMessage = "Reinstall failed. Please try again.";
                _statusMessageType = "error";
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameSettings] Reinstall error: {ex.Message}");
            // Unlike the uninstall path, exceptions are caught here and their message is shown on
            // the page.
            _statusMessage = $"Reinstall failed: {ex.Message}";
            _statusMessageType = "error";
        }
        finally
        {
            _isBusy = false;
            _isReinstalling = false;
            _gameSelectionService.GameDataChanged -= OnGameDataChanged;

            StateHasChanged();
        }
    }

    private void OnGameDataChanged(object? sender, GameData gameData)
    {
        // Events raised after Dispose are dropped.
        if (_disposed) return;

        if (_gameData != null)
            _statusMessage = StringHelper.FormatGameInstallationStatus(_gameData.RuntimeInstallationData);

        // InvokeAsync moves the render request onto the renderer's dispatcher, since the event may
        // be raised from another thread.
        _ = InvokeAsync(StateHasChanged);
    }

    private void ShowPatchNotes()
    {
        // Without game data the click does nothing.
        if (_gameData != null)
        {
            _showPatchNotes = true;
            StateHasChanged();
        }
    }

    private void ClosePatchNotes()
    {
        _showPatchNotes = false;
        StateHasChanged();
    }

    private void ShowTermsOfService()
    {
        _showTermsOfService = true;
        StateHasChanged();
    }

    private void CloseTermsOfService()
    {
        _showTermsOfService = false;
        StateHasChanged();
    }

    private void ShowPrivacyPolicy()
    {
        _showPrivacyPolicy = true;
        StateHasChanged();
    }

    private void ClosePrivacyPolicy()
    {
        _showPrivacyPolicy = false;
        StateHasChanged();
    }

    private string GetInstallationStatusText()
    {
        if (_isInstalled)
            return "Installed";
        return "Not Installed";
    }

    /// <summary>
    /// Called on every render because its result is passed straight to the patch-notes modal, so
    /// each render gets a fresh object.
    /// </summary>
    private ZaltatecGames.ClientModels.GameBuild? GetPatchNotesBuild()
    {
        // With a current build, any Id or GameId that is not positive falls back to Meta's value,
        // and blank patch notes become "<empty>".
        if (_gameData?.CurrentBuild != null)
        {
            return new ZaltatecGames.ClientModels.GameBuild
            {
                Id = _gameData.CurrentBuild.Id > 0 ? _gameData.CurrentBuild.Id : _gameData.Meta.BuildId,
                GameId = _gameData.CurrentBuild.GameId > 0 ? _gameData.CurrentBuild.GameId : _gameData.Meta.GameId,
                BuildVersion = _gameData.CurrentBuild.BuildVersion,
                PatchNotes = !string.IsNullOrWhiteSpace(_gameData.CurrentBuild.PatchNotes)
                    ? _gameData.CurrentBuild.PatchNotes
                    : "<empty>",
                CreateDate = _gameData.CurrentBuild.CreateDate,
                DeployDate = _gameData.CurrentBuild.DeployDate
            };
        }

        if (_gameData != null)
        {
            // Placeholder when there is no current build. Its Id takes the installed BuildId, then
            // Meta's BuildId, then 0. Installed 0 with Meta 7 gives 7. CreateDate is the time of
            // that render.
            return new ZaltatecGames.ClientModels.GameBuild
            {
                Id = _gameData.Installation.BuildId > 0
                    ? _gameData.Installation.BuildId
                    : (_gameData.Meta.BuildId > 0 ? _gameData.Meta.BuildId : 0),
                GameId = _gameData.Meta.GameId,
                BuildVersion = "Unknown Build",
                PatchNotes = "<empty>",
                CreateDate = DateTime.UtcNow,
                DeployDate = null
            };
        }

        // Null only when no game data is loaded.
        return null;
    }

    private void ReturnToLogin()
        => _navigationManager.NavigateTo("/login", false, true);

    /// <summary>
    /// Returns without work once disposed. ObjectDisposedException and NullReferenceException
    /// raised while dispatching are swallowed, so a timer firing during teardown does not surface
    /// an error.
    /// </summary>
    private async Task SafeInvokeAsync(Action action)
    {
        if (_disposed) return;
        try
        {
            await InvokeAsync(action);
        }
        catch (ObjectDisposedException) { }
        catch (NullReferenceException) { }
    }

    /// <summary>
    /// Same guard for asynchronous work.
    /// </summary>
    private async Task SafeInvokeAsync(Func<Task> action)
    {
        if (_disposed) return;
        try
        {
            await InvokeAsync(action);
        }
        catch (ObjectDisposedException) { }
        catch (NullReferenceException) { }
    }

    public void Dispose()
    {
        _disposed = true;
        // GameDataChanged is not removed here; ReinstallAsync's finally block handles that
        // subscription.
        _sessionService.StateChanged -= OnSessionStateChanged;
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to source position, so the diff can match frames
    /// across renders. They must stay unique and in order, including inside the conditional blocks.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-container");
        // pointer-events none blocks clicks on the whole container while busy, including Back.
        builder.AddAttribute(4, "style", _isBusy ? "opacity: 0.6; pointer-events: none;" : "");

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "settings-header");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn-back");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateBack));
        // A false disabled value leaves the attribute out of the rendered button.
        builder.AddAttribute(10, "disabled", _isBusy);
        builder.AddMarkupContent(11, "← Back");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n            ");
        builder.AddMarkupContent(13, "<h1>Game Settings</h1>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "settings-content");

        if (!string.IsNullOrEmpty(_statusMessage))
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "status-message " + _statusMessageType);
            builder.AddContent(19, _statusMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_toastMessage))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "toast toast-" + _toastType);
            builder.AddContent(22, _toastMessage);
            builder.CloseElement();
        }

        // Game information
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "settings-section");
        builder.AddMarkupContent(25, "<h2>Game Information</h2>\r\n                \r\n                ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "info-row");
        builder.AddMarkupContent(28, "<span class=\"info-label\">Installation Status:</span>\r\n                    ");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "info-value");
        builder.AddContent(31, GetInstallationStatusText());
        builder.CloseElement();
        builder.CloseElement();

        // The path row and the installed-version row appear only for an installed game.
        if (_isInstalled)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "info-row");
            builder.AddMarkupContent(34, "<span class=\"info-label\">Installation Path:</span>\r\n                        ");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "info-value");
            builder.AddContent(37, _gamePath);
            builder.CloseElement();
            builder.CloseElement();

            if (_isInstalled)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "info-row");
                builder.AddMarkupContent(40, "<span class=\"info-label\">Installed Version:</span>\r\n                            ");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "info-value");
                builder.AddContent(43, _installedBuildVersion);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The available version is shown whether or not anything is installed, whenever a current
        // build with a non-empty version exists.
        if (_gameData?.CurrentBuild != null && !string.IsNullOrEmpty(_gameData.CurrentBuild.BuildVersion))
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "info-row");
            builder.AddMarkupContent(46, "<span class=\"info-label\">Available Version:</span>\r\n                        ");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "info-value");
            builder.AddContent(49, _gameData.CurrentBuild.BuildVersion);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The patch-notes button appears only when installed, though ShowPatchNotes itself needs
        // only game data.
        if (_isInstalled)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "info-row");
            builder.AddMarkupContent(52, "<span class=\"info-label\">Installed Patch Notes:</span>\r\n                        ");
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "info-value");
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "class", "btn-link-small");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPatchNotes));
            builder.AddAttribute(58, "title", "View Patch Notes");
            builder.AddContent(59, "📝 Patch Notes");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n\r\n            ");

        // Legal
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "settings-section");
        builder.AddMarkupContent(63, "<h2>Legal</h2>\r\n                ");

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "info-row");
        builder.AddMarkupContent(66, "<span class=\"info-label\">Terms of Service:</span>\r\n                    ");
        builder.OpenElement(67, "span");
        builder.AddAttribute(68, "class", "info-value");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn-link-small");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTermsOfService));
        builder.AddMarkupContent(72, "\r\n                            📄 View Terms\r\n                        ");
        builder.CloseElement();
        builder.AddMarkupContent(73, "\r\n                        ");
        builder.OpenElement(74, "span");
        builder.AddAttribute(75, "class", "status-chip");
        // Comparing to true makes missing game data or PlayerData read as "Not Accepted".
        builder.AddContent(76, _gameData?.PlayerData?.HasAcceptedTos == true ? "Accepted" : "Not Accepted");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\r\n                ");

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "info-row");
        builder.AddMarkupContent(80, "<span class=\"info-label\">Privacy Policy:</span>\r\n                    ");
        builder.OpenElement(81, "span");
        builder.AddAttribute(82, "class", "info-value");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "btn-link-small");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPrivacyPolicy));
        builder.AddMarkupContent(86, "\r\n                            🔒 View Privacy Policy\r\n                        ");
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n                        ");
        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "class", "status-chip");
        // Driven by HasReadPrivacyPolicy but labelled with the same "Accepted" wording as the
        // terms row.
        builder.AddContent(90, _gameData?.PlayerData?.HasReadPrivacyPolicy == true ? "Accepted" : "Not Accepted");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(91, "\r\n\r\n            ");

        // Actions
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "settings-section");
        builder.AddMarkupContent(94, "<h2>Actions</h2>");

        // Open folder, uninstall and reinstall can only be reached from an installed state.
        // Otherwise only the hint is rendered.
        if (_isInstalled)
        {
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "btn-secondary");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInstallFolder));
            builder.AddContent(98, "Open Install Folder");
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n                    ");

            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "btn-danger");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UninstallAsync));
            // Uninstall and Reinstall are disabled while busy. Open Install Folder has no disabled
            // flag of its own, but the container style blocks its clicks.
            builder.AddAttribute(103, "disabled", _isBusy);
            builder.AddContent(104, "Uninstall");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                    ");

            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "btn-primary");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReinstallAsync));
            builder.AddAttribute(109, "disabled", _isBusy);
            builder.AddContent(110, "Reinstall");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(111, "<p class=\"form-hint\">Install the game from the main page to access these actions.</p>");
        }

        // Shown whenever busy, with the live status message appended after the reinstall's label.
        if (_isBusy)
        {
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "status-message info");
            if (_isReinstalling) builder.AddContent(114, "Reinstalling... ");
            builder.AddContent(115, _statusMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, "\r\n\r\n    ");

        // Modals
        builder.OpenComponent<PatchNotesViewerModal>(117);
        // The modal is always in the tree; IsVisible decides whether it shows.
        builder.AddComponentParameter(118, "IsVisible", _showPatchNotes);
        // Evaluated on each render, so the modal always gets data built from the current
        // _gameData.
        builder.AddComponentParameter(119, "Build", GetPatchNotesBuild());
        builder.AddComponentParameter(120, "OnClose", EventCallback.Factory.Create(this, ClosePatchNotes));
        builder.CloseComponent();
        builder.AddMarkupContent(121, "\r\n\r\n    ");

        builder.OpenComponent<PolicyAcceptanceModal>(122);
        builder.AddComponentParameter(123, "IsVisible", _showTermsOfService);
        builder.AddComponentParameter(124, "Title", "Terms of Service");
        // Falls back to empty content when no game data is loaded.
        builder.AddComponentParameter(125, "Content", _gameData?.Meta.TermsOfService ?? string.Empty);
        builder.AddComponentParameter(126, "AcceptButtonText", "Close");
        builder.AddComponentParameter(127, "RequireScroll", false);
        // Accept and cancel both just close the dialog, and scrolling is not required, so the
        // modal only displays the text here.
        builder.AddComponentParameter(128, "OnAccept", EventCallback.Factory.Create(this, CloseTermsOfService));
        builder.AddComponentParameter(129, "OnCancel", EventCallback.Factory.Create(this, CloseTermsOfService));
        builder.CloseComponent();
        builder.AddMarkupContent(130, "\r\n\r\n    ");

        builder.OpenComponent<PolicyAcceptanceModal>(131);
        builder.AddComponentParameter(132, "IsVisible", _showPrivacyPolicy);
        builder.AddComponentParameter(133, "Title", "Privacy Policy");
        builder.AddComponentParameter(134, "Content", _gameData?.Meta.PrivacyPolicy ?? string.Empty);
        builder.AddComponentParameter(135, "AcceptButtonText", "Close");
        builder.AddComponentParameter(136, "RequireScroll", false);
        // The privacy modal uses the same close-only setup as the terms modal, bound to its own
        // flag.
        builder.AddComponentParameter(137, "OnAccept", EventCallback.Factory.Create(this, ClosePrivacyPolicy));
        builder.AddComponentParameter(138, "OnCancel", EventCallback.Factory.Create(this, ClosePrivacyPolicy));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
