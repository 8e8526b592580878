/*
 * Builds the MAUI app: it sets up the app, the community toolkit and two font aliases, and enables
 * the Blazor web view. It then registers every service as a singleton, so each resolve returns one
 * shared instance for the app's lifetime.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using RenneNo.Models;
using RenneNo.Services;
using CommunityToolkit.Maui;

namespace RenneNo;

public static class MauiProgram {
	public static MauiApp CreateMauiApp() {
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.ConfigureFonts(fonts => {
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

		builder.Services.AddMauiBlazorWebView();

		// Register services and configuration
		builder.Services.AddSingleton<ISecureDataService, ProtectedDataService>();
		builder.Services.AddSingleton<DeepLinkModel, DeepLinkModel>();
		builder.Services.AddSingleton<IProfileDataModel, ProfileDataModel>();
		builder.Services.AddSingleton<ISessionService, SessionService>();
		builder.Services.AddSingleton<ISettingsService, SettingsService>();
		builder.Services.AddSingleton<IGameStatsService, GameStatsService>();
		builder.Services.AddSingleton<ITelemetryService, TelemetryService>();
		// These two services receive the service provider itself through factory lambdas, so they
		// can resolve other services from it.
		builder.Services.AddSingleton<IGameInstallService>(sp => new GameInstallService(sp));
		builder.Services.AddSingleton<IGameLauncherService>(sp => new GameLauncherService(sp));

		// The config is loaded once during startup, before Build, and that single instance is what
		// every consumer gets.
		var cfg = AppConfig.LoadAppConfig();
		builder.Services.AddSingleton<AppConfig>(cfg);

		builder.Services.AddSingleton<ILauncherInstallService, LauncherInstallService>();
		builder.Services.AddSingleton<ILauncherUpdateService, LauncherUpdateService>();
		builder.Services.AddSingleton<IGameSelectionService, GameSelectionService>();
		builder.Services.AddSingleton<HttpClient>();

		builder.Services.AddSingleton<IApiClient, ApiClient>();

		return builder.Build();
	}
}
