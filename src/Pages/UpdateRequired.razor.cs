/*
 * Shows a blocking page for a mandatory launcher update and drives the download, install and
 * retries through a confirmation modal. OnInitialized redirects to the root route unless the
 * update service reports mandatory version info. Otherwise it starts ShowUpdateModal, which waits
 * until a render has captured the modal reference and then either calls InstallUpdate or exits the
 * process. InstallUpdate moves CurrentState through Downloading and Installing. A failure or
 * cancellation reopens the modal with Retry or Exit, and Retry calls InstallUpdate again.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using RenneNo.Components;
using RenneNo.Components.Modals;
using RenneNo.Models;
using RenneNo.Services;

#nullable disable

namespace RenneNo.Pages
{
    [Route("/update-required")]
    public class UpdateRequired : ComponentBase
    {
        /// <summary>
        /// The render tree shows a card only for Downloading and Installing. None and Error show
        /// just the background and the modal.
        /// </summary>
        private enum UpdateState { None, Downloading, Installing, Error }

        private readonly NavigationManager _navigationManager;
        private readonly ILauncherUpdateService _launcherUpdateService;
        private ConfirmationModal _confirmationModal;
        private LauncherVersionInfo _updateInfo;
        private double _downloadProgress;
        private UpdateState _currentState = UpdateState.None;

        public UpdateRequired(
            NavigationManager navigationManager,
            ILauncherUpdateService launcherUpdateService)
        {
            _navigationManager = navigationManager;
            _launcherUpdateService = launcherUpdateService;
        }

        /// <summary>
        /// The setter is invoked by the Progress&lt;double&gt; callback. Progress&lt;T&gt; posts to
        /// the synchronization context captured when it is created, so the StateHasChanged call
        /// happens on the component's context.
        /// </summary>
        private double DownloadProgress
        {
            get => _downloadProgress;
            set
            {
                _downloadProgress = value;
                StateHasChanged();
            }
        }

        private UpdateState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;
                StateHasChanged();
            }
        }

        protected override void OnInitialized()
        {
            var updateInfo = _launcherUpdateService.UpdateVersionInfo;

            // With no version info, or an update that is optional, the page replaces itself in
            // history with the root route and shows no modal.
            if (updateInfo == null || !updateInfo.IsMandatory)
            {
                _navigationManager.NavigateTo("/", forceLoad: false, replace: true);
                return;
            }

            _updateInfo = updateInfo;
            // ShowUpdateModal is async void and is not awaited, so OnInitialized returns while the
            // modal is still waiting for its reference.
            ShowUpdateModal();
        }

        private static void ExitApplication()
        {
            // Ends the process immediately with exit code 0, with no further rendering or cleanup
            // in this component.
            Environment.Exit(0);
        }

        private async void InstallUpdate(string componentId)
        {
            if (_updateInfo == null) return;

            // Resets the backing field directly to avoid an extra render. The CurrentState setter
            // then renders once with the bar at 0%.
            _downloadProgress = 0;
            CurrentState = UpdateState.Downloading;

            string installerPath;
            var progress = new Progress<double>(p => DownloadProgress = p);

            try
            {
                // Prefixes the caller's tag. For example, "accept" becomes "required_accept" and
                // "retryFailed" becomes "required_retryFailed".
                var uniqueComponentId = $"required_{componentId}";
                installerPath = await _launcherUpdateService.DownloadUpdateAsync(_updateInfo, uniqueComponentId, progress);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[UpdateRequired] Download failed: {ex.Message}");
                Console.WriteLine($"[UpdateRequired] Stack trace: {ex.StackTrace}");
                CurrentState = UpdateState.Error;
                ShowErrorModal(ex.Message);
                return;
            }

            // Reached only when the download returned, so installerPath is always assigned before
            // the install step.
            CurrentState = UpdateState.Installing;

            try
            {
                // If this returns normally, the state stays Installing and the "will restart
                // shortly" card remains visible.
                await _launcherUpdateService.InstallUpdateAsync(installerPath, silent: true, restartAfterUpdate: true);
            }
            catch (OperationCanceledException)
            {
                PathHelper.Log("[UpdateRequired] Installation cancelled by user.");
                ShowCancelledModal();
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[UpdateRequired] Installation failed: {ex.Message}");
                Console.WriteLine($"[UpdateRequired] Stack trace: {ex.StackTrace}");
                CurrentState = UpdateState.Error;
                ShowErrorModal(ex.Message);
            }
        }

        private async void ShowCancelledModal()
        {
            var cancelOptions = new ConfirmationModal.Options
            {
                Title = "Update Cancelled",
                Message = "When prompted, please grant permission to install the update.",
                AcceptButtonText = "Retry",
                RejectButtonText = "Exit"
            };

            var shouldRetry = await ShowModal(cancelOptions);

            if (shouldRetry)
            {
                PathHelper.Log("[UpdateRequired] Retry requested. Starting update...");
                InstallUpdate("retryCancelled");
            }
            else
            {
                PathHelper.Log("[UpdateRequired] Retry declined. Exiting application.");
                ExitApplication();
            }
        }

        private async void ShowErrorModal(string message)
        {
            var errorOptions = new ConfirmationModal.Options
            {
                Title = "Update Failed",
                Message = $"{message}\n\nIf the issue persists, please contact customer support.",
                AcceptButtonText = "Retry",
                RejectButtonText = "Exit"
            };

            var shouldRetry = await ShowModal(errorOptions);

            if (shouldRetry)
            {
                PathHelper.Log("[UpdateRequired] Retry requested. Starting update...");
                InstallUpdate("retryFailed");
            }
            else
            {
                PathHelper.Log("[UpdateRequired] Retry declined. Exiting application.");
                ExitApplication();
            }
        }

        /// <summary>
        /// The modal reference is assigned only when a render captures it, and OnInitialized runs
        /// before the first render. Yielding in a loop waits for that assignment. Callers treat a
        /// true result as the accept button.
        /// </summary>
        private async Task<bool> ShowModal(ConfirmationModal.Options options)
        {
            while (_confirmationModal == null)
            {
                await Task.Yield();
            }

            return await _confirmationModal.ShowAsync(options);
        }

        private async void ShowUpdateModal()
        {
            var options = new ConfirmationModal.Options
            {
                Title = "Update Required",
                Message = "A critical update is available. The update must be installed to continue.",
                AcceptButtonText = "Update Now",
                RejectButtonText = "Exit"
            };

            var shouldUpdate = await ShowModal(options);

            if (shouldUpdate)
            {
                PathHelper.Log("[UpdateRequired] Update accepted. Starting update...");
                InstallUpdate("accept");
            }
            else
            {
                PathHelper.Log("[UpdateRequired] Update declined. Exiting application.");
                ExitApplication();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "basic-page");

            builder.OpenComponent<BackgroundMedia>(2);
            builder.AddComponentParameter(3, "ImagePath", "/Assets/loginbackground.png");
            builder.AddComponentParameter(4, "SoundsEnabled", false);
            builder.AddComponentParameter(5, "MasterVolume", 0.0);
            builder.AddComponentParameter(6, "ShowVideo", false);
            builder.CloseComponent();

            if (CurrentState == UpdateState.Downloading)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "modal-card");
                builder.OpenElement(9, "div");
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "modal-message");
                builder.AddContent(12, "Downloading update: ");
                // F0 shows a whole number, so 42.7 is displayed as "43". The bar width below uses
                // the invariant culture, so the CSS always gets a dot separator, as in "42.7%".
                builder.AddContent(13, DownloadProgress.ToString("F0"));
                builder.AddContent(14, "%");
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n                <br>\r\n                <br>");
                builder.CloseElement();
                builder.AddMarkupContent(16, "\r\n            ");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "required-update-progress");
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "update-progress-bar");
                builder.AddAttribute(21, "style", $"width: {DownloadProgress.ToString(CultureInfo.InvariantCulture)}%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (CurrentState == UpdateState.Installing)
            {
                builder.AddMarkupContent(22, "<div class=\"modal-card\"><span class=\"modal-message\">Installing update... The launcher will restart shortly.</span></div>");
            }

            // Rendered in every state, so the reference that ShowModal waits for exists from the
            // first render on.
            builder.OpenComponent<ConfirmationModal>(23);
            builder.AddComponentReferenceCapture(24, value => _confirmationModal = (ConfirmationModal)value);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}
