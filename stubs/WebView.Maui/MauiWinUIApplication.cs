// Stand-in for the Windows platform head of MAUI (Microsoft.Maui.MauiWinUIApplication, a WinUI
// Application) and for what the WinUI XAML compiler makes of WinUI/App.xaml. It does the platform's
// part of a launch: build the MauiApp, create the application's window and start the BlazorWebView of
// the window's page.
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Microsoft.Maui;

public abstract class MauiWinUIApplication
{
    protected abstract MauiApp CreateMauiApp();

    /// <summary>WinUI/App.xaml declares nothing but the class, so there is nothing to load.</summary>
    protected void InitializeComponent()
    {
    }

    /// <summary>Launches the app and runs until the process is stopped (Ctrl+C).</summary>
    public void Run()
    {
        var mauiApp = CreateMauiApp();
        // Resolving the application constructs it with its services.
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Controls.Window)application.CreateWindow(null);
        var page = (ContentPage)window.Page!;
        var webView = (BlazorWebView)page.Content;
        webView.Run(mauiApp.Services);
    }
}
