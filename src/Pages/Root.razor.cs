/*
 * Picks where the app goes at start-up while showing a progress notice. For a session still marked
 * Unverified, it fetches the player profile. An authenticated session then runs the launcher
 * update check and goes to the update page if the update is mandatory, or loads the game library
 * and opens /game. Anything unauthenticated goes to /login. Each step writes Subtitle, whose
 * setter re-renders so the notice tracks progress.
 */
using RenneNo.Components;
using RenneNo.Models;
using RenneNo.Services;
using RenneNo.Services.States;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RenneNo.Pages;

[Route("/")]
public class Root(
    NavigationManager navigationManager,
    IApiClient apiClient,
    IGameSelectionService gameSelectionService,
    ILauncherUpdateService launcherUpdateService,
    ISessionService sessionService,
    ITelemetryService telemetryService) : ComponentBase
{
    #region Controls

    private readonly NavigationManager _navigationManager = navigationManager;
    private readonly IApiClient _apiClient = apiClient;
    private readonly IGameSelectionService _gameSelectionService = gameSelectionService;
    private readonly ILauncherUpdateService _launcherUpdateService = launcherUpdateService;
    private readonly ISessionService _sessionService = sessionService;
    private readonly ITelemetryService _telemetryService = telemetryService;

    private string _subtitle = "";

    #endregion
    #region Paramaters

    /// <summary>
    /// The setter calls StateHasChanged so every step in OnInitializedAsync shows on screen before
    /// its await starts.
    /// </summary>
    private string Subtitle
    {
        get => _subtitle;
        set
        {
            _subtitle = value;
            StateHasChanged();
        }
    }

    #endregion
    #region Lifecycle

    protected override async Task OnInitializedAsync()
    {
        // First, check if there is a session token...
        if (_sessionService.State is SessionState.Unverified)
        {
            Subtitle = "Authenticating...";
            // The return value is ignored; the IsAuthenticated checks that follow decide what
            // happens next.
            await _apiClient.GetPlayerProfileAsync();

            // Auto-login is tracked only when this check authenticated an unverified session; an
            // already verified session is not counted.
            if (_sessionService.IsAuthenticated)
            {
                // Track auto-login for retention metrics
                _telemetryService.TrackAutoLogin();
            }
        }

        // Check if we are already signed in...
        if (_sessionService.IsAuthenticated)
        {
            // Initialize the launcher updater checker service.
            Subtitle = "Checking for updates...";
            await _launcherUpdateService.Initialize();

            // There is an update, so go to the update page.
            LauncherVersionInfo? updateInfo = _launcherUpdateService.UpdateVersionInfo;
            // A non-mandatory update does not block start-up, and the flow goes on to the library.
            if (updateInfo is not null && updateInfo.IsMandatory)
            {
                _navigationManager.NavigateTo("/update-required", replace: true);
                return;
            }

            // We are good to continue, so go to the game page.
            Subtitle = "Loading your library...";
            // CancellationToken.None means this load cannot be cancelled from here. Navigation to
            // /game waits until it finishes.
            await _gameSelectionService.InitializeAsync(CancellationToken.None);
            _navigationManager.NavigateTo("/game", replace: true);
        }
        else
        {
            // Not authenticated, so go to the login page.
            _navigationManager.NavigateTo("/login", replace: true);
        }
    }

    #endregion
    #region Templates

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.OpenComponent<TransitionNotice>(1);
        builder.AddComponentParameter(2, "Title", "Initializing");
        builder.AddComponentParameter(3, "Subtitle", Subtitle);
        builder.AddComponentParameter(4, "LogoPath", "Assets/Zaltatec.png");
        builder.AddComponentParameter(5, "BackgroundImagePath", "/Assets/loginbackground.png");
        builder.CloseComponent();
        builder.CloseElement();
    }

    #endregion
}
