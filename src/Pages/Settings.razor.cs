/*
 * Renders the settings page for a signed-in user and saves each change through the settings
 * service as soon as it is made. On initialization it sends unauthenticated visitors to the login
 * route, subscribes to session state changes, and copies stored settings and launcher version
 * details into private fields that the hand-written render tree reads. Checkbox, volume slider and
 * path selector callbacks update those fields, then reload the stored settings, overwrite only the
 * values that callback handles, and save them back. Dispose detaches the session handler added
 * during initialization.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RenneNo.Components;
using RenneNo.Services;
using RenneNo.Services.States;
using RenneNo.Models;
using RenneNo.Utils;
using IO = System.IO;

#nullable disable

namespace RenneNo.Pages
{
    /// <summary>
    /// Routable component served at /settings. Its services arrive through the constructor, and it
    /// implements IDisposable so the StateChanged subscription can be removed when the page goes
    /// away.
    /// </summary>
    [Route("/settings")]
    public class Settings : ComponentBase, IDisposable
    {
        private readonly NavigationManager _navigationManager;
        private readonly IJSRuntime _jsRuntime;
        private readonly AppConfig _appConfig;
        private readonly IApiClient _apiClient;
        private readonly IProfileDataModel _profileData;
        private readonly IGameSelectionService _gameSelectionService;
        private readonly ILauncherUpdateService _launcherUpdateService;
        private readonly ISessionService _sessionService;
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Assigned by AddComponentReferenceCapture while rendering, so it stays null until the
        /// first render has run. OnInstallationDirectoryChanged checks for null before touching it.
        /// </summary>
        private PathSelector _pathSelector;
        /// <summary>
        /// Holds the last directory that was saved successfully. When a save fails, the selector is
        /// reset to this value, so it must only change after SaveSettingsAsync returns.
        /// </summary>
        private string _installationDirectory = string.Empty;
        private string _launcherVersion = string.Empty;
        /// <summary>
        /// An empty string hides the status block in the render tree. Any other text is shown
        /// together with _statusMessageType.
        /// </summary>
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Appended to the "status-message" CSS class. The code sets only "success" or "error".
        /// </summary>
        private string _statusMessageType = string.Empty;
        /// <summary>
        /// True only while TestConnection is awaiting the API call. It disables the Test Connection
        /// button and swaps its label to "Testing...".
        /// </summary>
        private bool _isTesting;
        private bool _masterBackgroundSoundsEnabled;
        private bool _showVideo;
        private long _launcherBuildId;
        /// <summary>
        /// Volume as a fraction from 0.0 to 1.0. The 0.5 default is visible only if a render
        /// happens before LoadCurrentSettings has copied the stored value.
        /// </summary>
        private double _masterVolume = 0.5;

        public Settings(
            NavigationManager navigationManager,
            IJSRuntime jsRuntime,
            AppConfig appConfig,
            IApiClient apiClient,
            IProfileDataModel profileData,
            IGameSelectionService gameSelectionService,
            ILauncherUpdateService launcherUpdateService,
            ISessionService sessionService,
            ISettingsService settingsService)
        {
            _navigationManager = navigationManager;
            _jsRuntime = jsRuntime;
            _appConfig = appConfig;
            _apiClient = apiClient;
            _profileData = profileData;
            _gameSelectionService = gameSelectionService;
            _launcherUpdateService = launcherUpdateService;
            _sessionService = sessionService;
            _settingsService = settingsService;
        }

        protected override async Task OnInitializedAsync()
        {
            // Check authentication
            if (!_sessionService.IsAuthenticated)
            {
                // Returns before subscribing, so no handler is attached for this visitor. The
                // later unsubscribe in Dispose is then a no-op, because removing a handler that
                // was never added does nothing for C# events.
                ReturnToLogin();
                return;
            }

            // Subscribe to auth state changes
            _sessionService.StateChanged += OnSessionStateChanged;

            // Blazor can render once when this await yields, so the first render may show field
            // defaults. The framework renders again after OnInitializedAsync completes.
            await LoadCurrentSettings();
        }

        private async Task LoadCurrentSettings()
        {
            var settings = await _settingsService.LoadSettingsAsync();
            _masterBackgroundSoundsEnabled = settings.MasterBackgroundSoundsEnabled;
            _masterVolume = settings.MasterVolume;
            _showVideo = settings.ShowVideo;
            // A null stored directory becomes an empty string, so PathSelector always receives a
            // non-null InitialPath.
            _installationDirectory = settings.GameInstallationDirectory ?? string.Empty;

            // Get version info
            try
            {
                // The null-conditional covers a missing update service, and the catch covers a
                // getter that throws. Either way the page shows "Unknown" and build ID 0 instead
                // of failing to load.
                _launcherVersion = _launcherUpdateService?.CurrentVersionString ?? "Unknown";
                _launcherBuildId = _launcherUpdateService?.CurrentBuildId ?? 0;
            }
            catch
            {
                _launcherVersion = "Unknown";
                _launcherBuildId = 0;
            }
        }

        private void ReturnToLogin()
        {
            // replace: true overwrites the current history entry, so the history.back call in
            // NavigateBack cannot return to this page. forceLoad: false keeps the navigation
            // client-side.
            _navigationManager.NavigateTo("/login", forceLoad: false, replace: true);
        }

        /// <summary>
        /// Reached only from the Dev section button. Its try/finally clears _isTesting and
        /// re-renders in every outcome, whether the call succeeds, returns false or throws.
        /// </summary>
        private async Task TestConnection()
        {
            // Failures are swallowed inside BlurActiveElementAsync, so a missing JS helper never
            // stops the test from running.
            await BlurActiveElementAsync();
            _isTesting = true;
            _statusMessage = string.Empty;
            // Rendering here makes the disabled "Testing..." button and the cleared message appear
            // before the network call starts, not after it finishes.
            StateHasChanged();

            try
            {
                Console.WriteLine($"[Settings] Testing connection to: {_appConfig.GetGatewayUrl()}");
                // A false result and a thrown exception are reported differently. False points to
                // the log file, while an exception shows its own message.
                var success = await _apiClient.TestConnectionAsync();

                if (success)
                {
                    _statusMessage = "Connection successful!";
                    _statusMessageType = "success";
                }
                else
                {
                    _statusMessage = "Connection failed. Check launcher.log for details.";
                    _statusMessageType = "error";
                }
            }
            catch (Exception ex)
            {
                _statusMessage = $"Connection error: {ex.Message}";
                _statusMessageType = "error";
                Console.WriteLine($"[Settings] ❌ Connection test exception: {ex.Message}");
            }
            finally
            {
                _isTesting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Catches every exception, for example when the scrollUtils.blurActiveElement function is
        /// not defined on the page, so callers can await it without a try block.
        /// </summary>
        private async Task BlurActiveElementAsync()
        {
            try
            {
                await _jsRuntime.InvokeVoidAsync("scrollUtils.blurActiveElement");
            }
            catch
            {
                // Ignore JS interop errors
            }
        }

        /// <summary>
        /// Called when the path selector reports a new path. It reloads the full settings object so
        /// the other stored values are kept, changes only GameInstallationDirectory and saves. On
        /// success it updates _installationDirectory. On any exception it pushes the last saved
        /// path and an error message directly into the selector, leaving the field unchanged.
        /// </summary>
        private async Task OnInstallationDirectoryChanged(string path)
        {
            try
            {
                var settings = await _settingsService.LoadSettingsAsync();
                settings.GameInstallationDirectory = path;
                await _settingsService.SaveSettingsAsync(settings);

                _installationDirectory = path;
            }
            catch
            {
                if (_pathSelector != null)
                {
                    _pathSelector.Path = _installationDirectory;
                    _pathSelector.ErrorMessage = "Failed to save installation directory. Please try again.";
                }
            }
        }

        /// <summary>
        /// Any move to Unauthenticated returns to login. Other states are ignored.
        /// </summary>
        private void OnSessionStateChanged(SessionState newState)
        {
            // Only Unauthenticated triggers the redirect. Every other SessionState value leaves
            // the page as it is.
            if (newState == SessionState.Unauthenticated)
            {
                ReturnToLogin();
            }
        }

        /// <summary>
        /// Shared by both checkbox binders, which assign their field first and then call this.
        /// </summary>
        private async Task OnSettingChanged()
        {
            await SaveSettings();
        }

        /// <summary>
        /// The range input sends its value as a string. If it does not parse as an integer, nothing
        /// changes and nothing is saved. For example, "29" becomes 0.29, "150" would clamp to 1.0
        /// and "-5" would clamp to 0.0.
        /// </summary>
        private async Task OnVolumeChanged(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out var newVolumePercent))
            {
                // Convert percentage to decimal
                _masterVolume = Math.Clamp(newVolumePercent / 100.0, 0.0, 1.0);
                // Re-renders so the percentage label shows the new value before the save is
                // awaited.
                StateHasChanged();
                await SaveSettings();
            }
        }

        /// <summary>
        /// Clears any earlier message first, so a previous error disappears once a later save
        /// succeeds. It writes only the sounds, volume and video values onto freshly loaded
        /// settings, which keeps the stored installation directory intact. A successful save shows
        /// no message.
        /// </summary>
        private async Task SaveSettings()
        {
            _statusMessage = string.Empty;

            try
            {
                var settings = await _settingsService.LoadSettingsAsync();
                settings.MasterBackgroundSoundsEnabled = _masterBackgroundSoundsEnabled;
                settings.MasterVolume = _masterVolume;
                settings.ShowVideo = _showVideo;

                await _settingsService.SaveSettingsAsync(settings);
            }
            catch
            {
                // This message appears in the Dev section when it is rendered, and otherwise in
                // the fallback status block at the end of the render tree.
                _statusMessage = "Failed to save settings. Please try again.";
                _statusMessageType = "error";
                StateHasChanged();
            }
        }

        private void NavigateBack()
        {
            // Discards the ValueTask, so the click handler returns immediately. The browser
            // history decides where Back goes.
            _ = _jsRuntime.InvokeVoidAsync("history.back");
        }

        /// <summary>
        /// Both branches go through GetAssetPath with the default enabled. When there is no current
        /// game, or its image path is null or empty, the default asset path is returned.
        /// </summary>
        private string GetBackgroundImagePath()
        {
            var game = _gameSelectionService.CurrentGame;
            if (game == null || string.IsNullOrEmpty(game.Meta.BackgroundImagePath))
                return GetAssetPath(string.Empty, useDefaultIfEmpty: true);
            return GetAssetPath(game.Meta.BackgroundImagePath, useDefaultIfEmpty: true);
        }

        /// <summary>
        /// Returns an empty string when there is no current game or its video path is blank.
        /// ShouldShowBackgroundVideo reads that as no video.
        /// </summary>
        private string GetBackgroundVideoPath()
        {
            var game = _gameSelectionService.CurrentGame;
            if (game == null || string.IsNullOrWhiteSpace(game.Meta.BackgroundVideoPath))
                return string.Empty;
            return GetAssetPath(game.Meta.BackgroundVideoPath, useDefaultIfEmpty: false);
        }

        /// <summary>
        /// Video is shown only when the setting is on and a non-blank video path exists for the
        /// current game.
        /// </summary>
        private bool ShouldShowBackgroundVideo()
        {
            if (!_showVideo) return false;
            return !string.IsNullOrWhiteSpace(GetBackgroundVideoPath());
        }

        /// <summary>
        /// Blank input gives either the default image or an empty string. Absolute URLs, data URIs
        /// and paths starting with "/" pass through after trimming. Anything else is reduced to its
        /// file name under /Assets. For example, " images/bg.png " becomes "/Assets/bg.png", so
        /// relative folders are always flattened.
        /// </summary>
        private static string GetAssetPath(string assetPath, bool useDefaultIfEmpty)
        {
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                return useDefaultIfEmpty ? "/Assets/zaltatec-default.png" : string.Empty;
            }

            assetPath = assetPath.Trim();

            // Pass through URLs and rooted paths
            if (assetPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                assetPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                assetPath.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                assetPath.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                return assetPath;
            }

            var fileName = IO.Path.GetFileName(assetPath);
            return $"/Assets/{fileName}";
        }

        /// <summary>
        /// Detaches OnSessionStateChanged so the session service no longer calls into this
        /// component after it is removed.
        /// </summary>
        public void Dispose()
        {
            _sessionService.StateChanged -= OnSessionStateChanged;
        }

        /// <summary>
        /// The sequence numbers are hand-assigned literals that rise in source order. Blazor's
        /// diffing matches nodes by these numbers, so each call site must keep a fixed number and
        /// new nodes need numbers that do not collide.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BackgroundMedia>(0);
            builder.AddComponentParameter(1, "ImagePath", GetBackgroundImagePath());
            builder.AddComponentParameter(2, "VideoPath", GetBackgroundVideoPath());
            // Background sounds are always off on this page, whatever the stored setting says.
            // Only the volume value is forwarded.
            builder.AddComponentParameter(3, "SoundsEnabled", false);
            builder.AddComponentParameter(4, "MasterVolume", _masterVolume);
            // Passes the combined check, so BackgroundMedia gets false whenever the setting is off
            // or no video path exists.
            builder.AddComponentParameter(5, "ShowVideo", ShouldShowBackgroundVideo());
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n\r\n");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "settings-page");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "settings-container");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "settings-header");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn-back");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateBack));
            builder.AddMarkupContent(16, "← Back");
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n            ");
            builder.AddMarkupContent(18, "<h1>Settings</h1>");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n\r\n        ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "settings-content");

            // Audio
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "settings-section app-settings-section");
            builder.AddMarkupContent(24, "<h2>Audio</h2>\r\n                ");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-group");
            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "class", "form-label");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", "checkbox");
            // FormatValue turns the bool into the form Blazor uses for the checked attribute,
            // which mirrors what @bind generates.
            builder.AddAttribute(31, "checked", BindConverter.FormatValue(_masterBackgroundSoundsEnabled));
            // CreateBinder converts the checkbox change to a bool, and the lambda stores it before
            // saving. The trailing argument is the current value the binder starts from.
            builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, new Func<bool, Task>(value =>
            {
                _masterBackgroundSoundsEnabled = value;
                return OnSettingChanged();
            }), _masterBackgroundSoundsEnabled));
            // Marks "checked" as the attribute the onchange handler updates, so the renderer keeps
            // the DOM checkbox in sync the way @bind does.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                        ");
            builder.AddMarkupContent(34, "<span>Master Background Sounds</span>");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n                    ");
            builder.AddMarkupContent(36, "<small class=\"form-hint\">Enable or disable background music for all games. Individual games can override this setting.</small>");
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n                ");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "form-group");
            builder.AddMarkupContent(40, "<label class=\"form-label\">Master Volume</label>\r\n                    ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "style", "display: flex; align-items: center; gap: 12px;");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "range");
            builder.AddAttribute(45, "min", "0");
            builder.AddAttribute(46, "max", "100");
            builder.AddAttribute(47, "step", "1");
            // Rounded to the nearest percent, e.g. 0.29 → 29. The label below uses the same
            // conversion, so the two always agree.
            builder.AddAttribute(48, "value", (int)Math.Round(_masterVolume * 100));
            // A range input raises change when the user releases the thumb, so OnVolumeChanged
            // saves once per adjustment rather than on every movement.
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnVolumeChanged));
            builder.AddAttribute(50, "style", "flex: 1;");
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n                        ");
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "style", "min-width: 45px; text-align: right;");
            builder.AddContent(54, (int)Math.Round(_masterVolume * 100));
            builder.AddContent(55, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                    ");
            builder.AddMarkupContent(57, "<small class=\"form-hint\">Adjust the master volume for background audio.</small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n\r\n            ");

            // Display
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "settings-section app-settings-section");
            builder.AddMarkupContent(61, "<h2>Display</h2>\r\n                ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "form-group");
            builder.OpenElement(64, "label");
            builder.AddAttribute(65, "class", "form-label");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "type", "checkbox");
            // Same binding pattern as the sounds checkbox, but it stores _showVideo. The next
            // render re-evaluates ShouldShowBackgroundVideo.
            builder.AddAttribute(68, "checked", BindConverter.FormatValue(_showVideo));
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, new Func<bool, Task>(value =>
            {
                _showVideo = value;
                return OnSettingChanged();
            }), _showVideo));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n                        ");
            builder.AddMarkupContent(71, "<span>Show Background Video</span>");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                    ");
            builder.AddMarkupContent(73, "<small class=\"form-hint\">Uncheck to only display the background image.</small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n\r\n            ");

            // Library
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "settings-section app-settings-section");
            builder.AddMarkupContent(77, "<h2>Library</h2>\r\n                ");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "form-group");
            builder.AddMarkupContent(80, "<label class=\"form-label\">Installation Directory</label>\r\n                    ");
            builder.OpenComponent<PathSelector>(81);
            // The selector receives the directory loaded at initialization and reports each chosen
            // path through PathChanged to OnInstallationDirectoryChanged.
            builder.AddComponentParameter(82, "InitialPath", _installationDirectory);
            builder.AddComponentParameter(83, "PathChanged", EventCallback.Factory.Create<string>(this, OnInstallationDirectoryChanged));
            // Stores the child instance so a failed save can reset its Path and ErrorMessage.
            builder.AddComponentReferenceCapture(84, value => _pathSelector = (PathSelector)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n\r\n            ");

            // Account
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "settings-section app-settings-section settings-section-left-align");
            builder.AddMarkupContent(88, "<h2>Account</h2>\r\n                ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "form-group");
            builder.AddMarkupContent(91, "<label class=\"form-label\">Email</label>\r\n                    ");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "info-row");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "info-value");
            // A null email renders as "Not logged in".
            builder.AddContent(96, _profileData.EmailAddress ?? "Not logged in");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n\r\n            ");

            // Application
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "settings-section app-settings-section settings-section-left-align");
            builder.AddMarkupContent(100, "<h2>Application</h2>\r\n                ");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "form-group");
            builder.AddMarkupContent(103, "<label class=\"form-label\">Version</label>\r\n                    ");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "info-row");
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "class", "info-value");
            builder.AddContent(108, _launcherVersion);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Dev
            if (DebugUtils.IsDebug())
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "settings-section app-settings-section settings-section-left-align");
                builder.AddMarkupContent(111, "<h2>Dev</h2>\r\n                    ");
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "form-group");
                builder.AddMarkupContent(114, "<label class=\"form-label\">Database Build ID</label>\r\n                        ");
                builder.OpenElement(115, "div");
                builder.AddAttribute(116, "class", "info-row");
                builder.OpenElement(117, "span");
                builder.AddAttribute(118, "class", "info-value");
                builder.AddContent(119, _launcherBuildId);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(120, "\r\n                    ");
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "form-group");
                builder.AddMarkupContent(123, "<label class=\"form-label\">Server</label>\r\n                        ");
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "info-row");
                builder.OpenElement(126, "span");
                builder.AddAttribute(127, "class", "info-value");
                builder.AddContent(128, _appConfig.GetGatewayUrl());
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(129, "\r\n\r\n                    ");
                builder.OpenElement(130, "button");
                builder.AddAttribute(131, "class", "btn-secondary");
                builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
                // A bool value makes Blazor add the disabled attribute when true and omit it when
                // false.
                builder.AddAttribute(133, "disabled", _isTesting);
                if (_isTesting)
                {
                    builder.AddMarkupContent(134, "<span>Testing...</span>");
                }
                else
                {
                    builder.AddMarkupContent(135, "<span>Test Connection</span>");
                }
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_statusMessage))
                {
                    builder.OpenElement(136, "div");
                    // Combines the base class with "success" or "error", so styling follows the
                    // outcome.
                    builder.AddAttribute(137, "class", "status-message " + _statusMessageType);
                    builder.AddAttribute(138, "style", "margin-top: 12px;");
                    builder.AddContent(139, _statusMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Without the Dev section, a failed save still shows its message.
            else if (!string.IsNullOrEmpty(_statusMessage))
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "status-message " + _statusMessageType);
                builder.AddContent(142, _statusMessage);
                builder.CloseElement();
            }

            // Closes settings-content, settings-container and settings-page, in that order,
            // matching the three elements opened at the top.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
