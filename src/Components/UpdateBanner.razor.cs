/*
 * Shows a launcher update banner whose state is driven by events from the injected update service.
 * OnInitialized subscribes the handlers, and each handler only changes private flags and then asks
 * for a re-render through SafeInvokeStateHasChangedAsync. That helper marshals the re-render
 * through InvokeAsync and does nothing once the component is disposed. The banner stays hidden
 * until a ShowUpdateUI request arrives, except while a download or install is running.
 * InstallUpdate downloads first and then installs, and the download-progress handler is attached
 * only while the download runs. Dispose sets the disposed flag and detaches every handler.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RenneNo.Models;
using RenneNo.Services;

namespace RenneNo.Components;

public class UpdateBanner : ComponentBase, IDisposable
{
    private readonly ILauncherUpdateService UpdateService;
    
    private bool _isDownloading = false;
    private bool _isInstalling = false;
    private bool _isChecking = false;
    private double _downloadProgress = 0;
    private LauncherVersionInfo? _versionInfo;
    private bool _dismissed = false;
    private string? _errorMessage;
    private string? _requesterId = null; // track which component requested the UI
    private bool _uiRequested = false; // whether UI should be shown (explicit request)
    /// <summary>
    /// Every event handler and SafeInvokeStateHasChangedAsync check this flag. Events the service
    /// raises after Dispose therefore change no state and request no render.
    /// </summary>
    private bool _isDisposed = false;
    
    public UpdateBanner(ILauncherUpdateService updateService)
    {
        UpdateService = updateService;
    }

    /// <summary>
    /// Downloading and installing show the banner even without a request. Any other content needs
    /// _uiRequested as well. For example, an update found at startup sets _versionInfo, but the
    /// banner stays hidden until OnShowUpdateUI sets _uiRequested.
    /// </summary>
    private bool ShouldShowBanner => (_uiRequested && (
        _isChecking ||
        _versionInfo != null ||
        !string.IsNullOrWhiteSpace(_errorMessage))) ||
        _isDownloading ||
        _isInstalling;

    /// <summary>
    /// DownloadProgressChanged is not subscribed here. InstallUpdate attaches it only for the
    /// length of a download.
    /// </summary>
    protected override void OnInitialized()
    {
        UpdateService.UpdateAvailable += OnUpdateAvailable;
        UpdateService.StatusChanged += OnStatusChanged;
        UpdateService.ShowUpdateUI += OnShowUpdateUI;
    }

    /// <summary>
    /// The sourceId is kept as _requesterId and later passed to DownloadUpdateAsync as the
    /// subscriber id.
    /// </summary>
    private void OnShowUpdateUI(string sourceId)
    {
        if (_isDisposed)
        {
            return;
        }

        _uiRequested = true;
        _requesterId = sourceId;

        // If a check/download/install is already in-progress, just invoke UI so spinner shows
        if (_isChecking || _isDownloading || _isInstalling)
        {
            _ = SafeInvokeStateHasChangedAsync();
            return;
        }

        // Otherwise, reset dismissed and show last known update or an error message
        _dismissed = false;
        _errorMessage = null;

        // This reads the service's last cached result. When it is null, _versionInfo keeps any
        // earlier value, but the error message wins in BuildRenderTree because the error branch is
        // tested before the version branch.
        var updateVersionInfo = UpdateService.UpdateVersionInfo;
        if (updateVersionInfo != null)
        {
            _versionInfo = updateVersionInfo;
        }
        else
        {
            _errorMessage = "No update available (or update check failed).";
        }

        _ = SafeInvokeStateHasChangedAsync();
    }

    private void OnUpdateAvailable(object? sender, LauncherVersionInfo info)
    {
        if (_isDisposed)
        {
            return;
        }

        // Versions are compared by Version.Long, both here and in the dismissed-reset check below.
        Console.WriteLine($"[UpdateBanner] UpdateAvailable event received: Version={info.Version.Long}, Currently dismissed={_dismissed}");
        
        // Reset dismissed state when a NEW update becomes available
        // (not when we re-receive the same update)
        if (_dismissed)
        {
            // Only reset if it's actually a different version
            if (_versionInfo == null || _versionInfo.Version.Long != info.Version.Long)
            {
                Console.WriteLine($"[UpdateBanner] Resetting dismissed flag - new version detected");
                _dismissed = false;
            }
        }
        
        // Reaching here still dismissed means the incoming version matches the one the user
        // dismissed, so it is ignored.
        if (_dismissed)
        {
            Console.WriteLine($"[UpdateBanner] Update dismissed, not showing banner");
            return;
        }

        // _uiRequested is left unchanged. The recorded update appears only if the UI was already
        // requested, or on the next ShowUpdateUI.
        _versionInfo = info;
        _errorMessage = null;
        _isChecking = false;

        // Don't auto-show banner on startup - only when explicitly requested
        Console.WriteLine("[UpdateBanner] Update available recorded (UI not auto-shown): " + info.Version.Long);
        _ = SafeInvokeStateHasChangedAsync();
    }

    private void OnDownloadProgress(object? sender, double progress)
    {
        if (_isDisposed)
        {
            return;
        }

        _downloadProgress = progress;
        _ = SafeInvokeStateHasChangedAsync();
    }

    /// <summary>
    /// Only CheckingForUpdate sets the spinner. UpToDate, Cancelled and Error just clear it without
    /// setting _errorMessage, and any other status is ignored.
    /// </summary>
    private void OnStatusChanged(object? sender, ILauncherUpdateService.Status status)
    {
        if (_isDisposed)
        {
            return;
        }

        switch (status)
        {
            case ILauncherUpdateService.Status.CheckingForUpdate:
                _isChecking = true;
                _ = SafeInvokeStateHasChangedAsync();
                break;
            case ILauncherUpdateService.Status.UpToDate:
            case ILauncherUpdateService.Status.Cancelled:
            case ILauncherUpdateService.Status.Error:
                _isChecking = false;
                _ = SafeInvokeStateHasChangedAsync();
                break;
        }
    }

    /// <summary>
    /// The install runs only if the download produced an installer path. A download failure sets
    /// _errorMessage and stops before the install step.
    /// </summary>
    private async Task InstallUpdate()
    {
        if (_versionInfo == null) return;

        // Progress<double> posts each report through the synchronization context captured when it
        // is built. The callback stores the percentage and requests a render. Faults from that
        // render are logged in the continuation instead of being left unobserved.
        var progress = new Progress<double>(p =>
        {
            try
            {
                _downloadProgress = p;
                _ = SafeInvokeStateHasChangedAsync().ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        PathHelper.Log($"[UpdateBanner] Error updating progress UI: {t.Exception?.GetBaseException()?.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[UpdateBanner] Error in progress callback: {ex.Message}");
            }
        });

        _errorMessage = null;

        string? installerPath = null;
        try
        {
            _downloadProgress = 0;
            _isDownloading = true;
            await SafeInvokeStateHasChangedAsync();

            // Use the requester id when subscribing
            var subscriberId = _requesterId ?? "banner";
            // The handler is attached just before the download and removed in the finally block.
            // It is active only during this call, whether the download succeeds or throws.
            UpdateService.DownloadProgressChanged += OnDownloadProgress;
            installerPath = await UpdateService.DownloadUpdateAsync(_versionInfo, subscriberId, progress);
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[UpdateBanner] Download failed: {ex.Message}");
            Console.WriteLine($"[UpdateBanner] Stack trace: {ex.StackTrace}");
            _errorMessage = ex.Message;
        }
        finally
        {
            UpdateService.DownloadProgressChanged -= OnDownloadProgress;
            _isDownloading = false;
        }

        // This renders after _isDownloading is cleared, so either the error branch or the install
        // state can appear.
        await SafeInvokeStateHasChangedAsync();

        // A null path means the download threw or the service returned no installer. The install
        // step is skipped.
        if (installerPath == null)
        {
            return;
        }

        try
        {
            _isInstalling = true;
            await SafeInvokeStateHasChangedAsync();

            // Give UI time to show "Installing" state
            await Task.Delay(500);
            // The install is silent and asks for a restart afterwards. A thrown exception is kept
            // as _errorMessage so the banner can show it with a Try Again button.
            await UpdateService.InstallUpdateAsync(installerPath, silent: true, restartAfterUpdate: true);
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[UpdateBanner] Installation failed: {ex.Message}");
            Console.WriteLine($"[UpdateBanner] Stack trace: {ex.StackTrace}");
            _errorMessage = ex.Message;
        }
        finally
        {
            _isInstalling = false;
        }

        // _isInstalling is already false here, so the banner falls back to the error or version
        // content.
        await SafeInvokeStateHasChangedAsync();
    }

    /// <summary>
    /// Clearing _uiRequested and _requesterId makes ShouldShowBanner false unless a download or
    /// install is running. Setting _dismissed makes OnUpdateAvailable ignore the same version until
    /// a different one arrives.
    /// </summary>
    private void DismissUpdate()
    {
        if (_isDisposed)
        {
            return;
        }

        _dismissed = true;
        _uiRequested = false;
        _requesterId = null;
        _isChecking = false;
        _errorMessage = null;
        // StateHasChanged is called directly here, unlike in the service event handlers, which go
        // through InvokeAsync.
        StateHasChanged();
        Console.WriteLine("[UpdateBanner] Update dismissed by user");
    }

    /// <summary>
    /// This returns a completed task after disposal, so callers that await it never hit the
    /// disposed component.
    /// </summary>
    private Task SafeInvokeStateHasChangedAsync()
    {
        if (_isDisposed)
        {
            return Task.CompletedTask;
        }

        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Removing a handler that is not attached, such as OnDownloadProgress outside a download, has
    /// no effect on a C# event.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        UpdateService.UpdateAvailable -= OnUpdateAvailable;
        UpdateService.DownloadProgressChanged -= OnDownloadProgress;
        UpdateService.StatusChanged -= OnStatusChanged;
        UpdateService.ShowUpdateUI -= OnShowUpdateUI;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The state classes are added by interpolation. A download, for example, yields
        // "update-banner downloading " with a trailing space.
        builder.AddAttribute(1, "class", $"update-banner {(_isDownloading ? "downloading" : "")} {(_isInstalling ? "installing" : "")}");
        // The outer element is always rendered and is hidden only through inline style, so it
        // stays in the DOM.
        builder.AddAttribute(2, "style", ShouldShowBanner ? "" : "display: none;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "update-content");
        builder.AddMarkupContent(5, "<span class=\"update-icon\">🔄</span>");

        // Only one status block renders, in this priority: installing, checking, downloading,
        // error, then available version. With both an error and version info set, the error is
        // shown.
        if (_isInstalling)
        {
            builder.AddMarkupContent(6, "<span class=\"update-text\">Installing update... The launcher will restart shortly.</span>");
        }
        else if (_isChecking)
        {
            builder.AddMarkupContent(7, "<span class=\"update-text\">Checking for update...</span>");
        }
        else if (_isDownloading)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "update-text");
            builder.AddContent(10, "Downloading update: ");
            // "F0" rounds to a whole number using the current culture, so 42.6 shows as "43".
            builder.AddContent(11, _downloadProgress.ToString("F0"));
            builder.AddContent(12, "%");
            builder.CloseElement();
            builder.AddMarkupContent(13, " ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "update-progress");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "update-progress-bar");
            // InvariantCulture keeps the CSS decimal point a period, for example "width: 42.6%",
            // whatever the user's locale.
            builder.AddAttribute(18, "style", $"width: {_downloadProgress.ToString(CultureInfo.InvariantCulture)}%");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "update-text");
            builder.AddMarkupContent(21, "<strong>Update failed:</strong> ");
            builder.AddContent(22, _errorMessage);
            builder.CloseElement();
            builder.AddMarkupContent(23, " ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "update-actions");

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "update-btn update-now");
            // Try Again reruns the whole InstallUpdate flow, download included, for the current
            // _versionInfo.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallUpdate));
            builder.AddContent(29, "Try Again");
            builder.CloseElement();
            builder.AddMarkupContent(30, " ");

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "update-btn update-later");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
            builder.AddContent(34, "Close");
            builder.CloseElement();

            builder.CloseElement();
        }
        else if (_versionInfo != null)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "update-text");
            builder.AddMarkupContent(37, "<strong>Update available!</strong> Version ");
            builder.AddContent(38, _versionInfo.Version.Short);
            builder.AddMarkupContent(39, " is ready to install.");
            builder.CloseElement();
            builder.AddMarkupContent(40, " ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "update-actions");

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "update-btn update-now");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallUpdate));
            builder.AddAttribute(46, "disabled", _isDownloading || _isChecking);
            builder.AddContent(47, "Update Now");
            builder.CloseElement();
            builder.AddMarkupContent(48, " ");

            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "update-btn update-later");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
            builder.AddContent(52, "Later");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        // The close button appears only when nothing is downloading or installing and there is
        // checking, version or error content to dismiss.
        if (!_isDownloading && !_isInstalling &&
            (_isChecking || _versionInfo != null || !string.IsNullOrWhiteSpace(_errorMessage)))
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "update-close");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
            builder.AddAttribute(56, "title", "Dismiss");
            builder.AddMarkupContent(57, "✕");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
