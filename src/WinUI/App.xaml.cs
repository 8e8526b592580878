using Microsoft.Maui.Storage;
using RenneNo.Services;
using System;
using System.IO;

namespace RenneNo.WinUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : MauiWinUIApplication
    {
        public App()
        {
            // Set WebView2 user data folder environment variable BEFORE any WebView2 initialization
            // This must be done before base constructor because MAUI's BlazorWebView may create
            // WebView2 instances during startup
            var webView2DataFolder = Path.Combine(PathHelper.GetLauncherDataDirectory(), "WebView2");
            // Set for this process only. WebView2 reads it when it creates its environment, so its
            // profile data is placed under the launcher data folder.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webView2DataFolder);
            
            // Initialize the XAML framework
            this.InitializeComponent();
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
