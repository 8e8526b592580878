// Stand-in for BlazorWebView of Microsoft.AspNetCore.Components.WebView.Maui. Instead of rendering into
// a WebView2 control, it serves the host page's folder and renders the root components with ASP.NET
// Core Blazor Server on 127.0.0.1; a browser opened at the printed URL takes the place of the control.
// The address is read from the environment variable BLAZORWEBVIEW_URL (default http://127.0.0.1:5100).
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    private const string DefaultUrl = "http://127.0.0.1:5100";

    public string? HostPage { get; set; }

    public string StartPath { get; set; } = "/";

    public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();

    /// <summary>
    /// Serves the page with the components getting the singletons of <paramref name="mauiServices"/>,
    /// until the process is stopped (Ctrl+C).
    /// </summary>
    internal void Run(IServiceProvider mauiServices)
    {
        var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage ?? throw new InvalidOperationException("HostPage is not set."));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.GetDirectoryName(hostPage),
        });
        var url = (Environment.GetEnvironmentVariable("BLAZORWEBVIEW_URL") ?? DefaultUrl).TrimEnd('/');
        builder.WebHost.UseUrls(url);
        // Serves _framework/blazor.server.js outside Development too.
        builder.WebHost.UseStaticWebAssets();
        // As in the ASP.NET Core templates' settings: no log line per request.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        builder.Services.AddServerSideBlazor(options =>
        {
            foreach (var type in ComponentTypes())
            {
                options.RootComponents.RegisterForJavaScript(type, type.FullName!);
            }
        });
        ForwardSingletons(builder.Services, mauiServices);

        var app = builder.Build();
        app.UseStaticFiles();
        var startScript = StartScript();
        app.MapGet("/_framework/blazor.webview.js", () => Results.Content(startScript, "text/javascript"));
        app.MapBlazorHub();
        // Every other path is a page of the app.
        app.MapFallbackToFile(Path.GetFileName(hostPage));

        app.Start();
        Console.WriteLine($"BlazorWebView: open {url}/{StartPath.TrimStart('/')}");
        app.WaitForShutdown();
    }

    private IEnumerable<Type> ComponentTypes() =>
        RootComponents.Select(c => c.ComponentType ?? throw new InvalidOperationException("A root component has no ComponentType.")).Distinct();

    /// <summary>
    /// The host page's blazor.webview.js: loads blazor.server.js, starts it and adds each root
    /// component at its selector.
    /// </summary>
    private string StartScript()
    {
        var adds = new StringBuilder();
        foreach (var component in RootComponents)
        {
            adds.Append($"    await Blazor.rootComponents.add(document.querySelector({JsonSerializer.Serialize(component.Selector)}), {JsonSerializer.Serialize(component.ComponentType!.FullName)}, {{}});\n");
        }

        return "(() => {\n"
            + "  const script = document.createElement('script');\n"
            + "  script.src = '_framework/blazor.server.js';\n"
            + "  script.setAttribute('autostart', 'false');\n"
            + "  script.onload = async () => {\n"
            + "    await Blazor.start();\n"
            + adds
            + "  };\n"
            + "  document.body.appendChild(script);\n"
            + "})();\n";
    }

    /// <summary>
    /// Registers in the web host each singleton of the MAUI service collection that the web host does
    /// not register itself, resolved from the MAUI provider so that both share one instance.
    /// </summary>
    private static void ForwardSingletons(IServiceCollection webServices, IServiceProvider mauiServices)
    {
        var mauiCollection = mauiServices.GetRequiredService<MauiServiceCollection>().Services;
        var webTypes = webServices.Select(d => d.ServiceType).ToHashSet();
        var forwarded = mauiCollection
            .Where(d => d.Lifetime == ServiceLifetime.Singleton && !d.IsKeyedService && !d.ServiceType.ContainsGenericParameters)
            .Select(d => d.ServiceType)
            .Where(t => !webTypes.Contains(t))
            .Distinct()
            .ToList();
        foreach (var serviceType in forwarded)
        {
            webServices.AddSingleton(serviceType, _ => mauiServices.GetRequiredService(serviceType));
        }
    }
}
