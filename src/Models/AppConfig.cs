using RenneNo.Services;
using Zaltatec.Client.Core.Data;

namespace RenneNo.Models;

/// <summary>
/// The gateway that this launcher talks to, read from app_config.json next to the program.
/// </summary>
public class AppConfig
{
    public const string FileName = "app_config.json";
    /// <summary>
    /// The file next to the program, which LoadAppConfig reads and the Header's menu opens.
    /// </summary>
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, FileName);

    public string? GatewayUrl { get; set; }
    public HostKey ServerKey { get; set; } = HostKey.LIVE_WEST;
    /// <summary>
    /// Where pre-auth telemetry goes instead of the host key's analytics address, when set.
    /// </summary>
    public string? PreAuthTelemetryUrl { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults: the production key and AppConstants.GatewayUrl.
    /// </summary>
    public static AppConfig LoadAppConfig()
    {
        var path = FilePath;
        try
        {
            if (File.Exists(path))
            {
                return Json.Deserialize<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
            }
        }
        catch (Exception ex)
        {
            PathHelper.Log($"[AppConfig] Could not read {path}: {ex.Message}");
        }
        return new AppConfig();
    }

    public string GetGatewayUrl() => string.IsNullOrWhiteSpace(GatewayUrl) ? AppConstants.GatewayUrl : GatewayUrl;

    public string GetEnvironmentId() => ServerKey.ToString().ToLowerInvariant();
}
