/*
 * Root Blazor component that routes pages and acts on deep links arriving while the app runs. It
 * subscribes to the shared model's Changed event on initialization and unsubscribes on Dispose;
 * each notification with a pending link clears the model and navigates to the link's URL. The
 * render tree is built by hand: a Router over this assembly whose Found content renders the
 * matched page inside MainLayout and moves focus to the first h1 after navigation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using RenneNo.Data.Runtime;
using RenneNo.Models;
using RenneNo.Services;
using RenneNo.Shared;

namespace RenneNo;

public class Main : ComponentBase, IDisposable
{
    private readonly NavigationManager _navigationManager;
    private readonly DeepLinkModel _deepLinkModel;

    public Main(NavigationManager navigationManager, DeepLinkModel deepLinkModel)
    {
        _navigationManager = navigationManager;
        _deepLinkModel = deepLinkModel;
    }

    protected override void OnInitialized()
    {
        _deepLinkModel.Changed += OnDeepLinkModelChanged;
    }

    private void OnDeepLinkModelChanged()
    {
        // Notifications without a pending link are ignored.
        if (_deepLinkModel.DeepLink is not DeepLink deepLink)
        {
            return;
        }

        // Clear the model so we don't process the same link again if the model notifies changes
        // for other reasons
        _deepLinkModel.DeepLink = null;

        PathHelper.Log($"[Main] Navigating to deep link: {deepLink.Url}");
        _navigationManager.NavigateTo(deepLink.Url);
    }

    public void Dispose()
    {
        _deepLinkModel.Changed -= OnDeepLinkModelChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 9 are fixed constants so the renderer can diff the tree between
        // renders; they must not be computed at runtime.
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Main).Assembly);
        builder.AddAttribute(2, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => content =>
        {
            content.OpenComponent<RouteView>(3);
            content.AddComponentParameter(4, nameof(RouteView.RouteData), routeData);
            content.AddComponentParameter(5, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            content.CloseComponent();
            content.AddMarkupContent(6, "\r\n        ");
            content.OpenComponent<FocusOnNavigate>(7);
            content.AddComponentParameter(8, nameof(FocusOnNavigate.RouteData), routeData);
            content.AddComponentParameter(9, nameof(FocusOnNavigate.Selector), "h1");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
