// Stand-in for AddMauiBlazorWebView of Microsoft.AspNetCore.Components.WebView.Maui. It keeps the MAUI
// service collection, so that BlazorWebView can hand the MAUI singletons on to its components.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddSingleton(new MauiServiceCollection(services));
        return services;
    }
}

/// <summary>The MAUI app's service collection, read when the BlazorWebView starts.</summary>
internal sealed record MauiServiceCollection(IServiceCollection Services);
