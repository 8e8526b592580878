/*
 * Codes and the event shape for launcher telemetry: a type, a class/sub-class pair, a free-text
 * value and optional account and player ids.
 */
namespace RenneNo.Models;

public static class LauncherTelemetryMetaClass
{
    public const long Authentication = 100L;
    public const long Gameplay = 200L;
}

/// <summary>
/// Sub-class numbers repeat across classes (Login and GameStart are both 1), so a sub-class is only
/// meaningful together with its MetaClass.
/// </summary>
public static class LauncherTelemetryMetaSubClass
{
    public const long Login = 1L;
    public const long Logout = 2L;
    public const long GameStart = 1L;
    public const long GameStop = 2L;
}

public enum LauncherTelemetryType
{
    CreateAccount = 1,
    Login = 2,
    Logout = 3,
    GameStart = 5,
    GameStop = 6
}

public enum LauncherTelemetrySourceType
{
    Trusted = 1,
    NotTrusted = 2
}

public sealed class LauncherTelemetryEvent
{
    public LauncherTelemetryType TelemetryType { get; set; }
    /// <summary>
    /// Events start untrusted, and the telemetry service upgrades this once both ids are known.
    /// </summary>
    public LauncherTelemetrySourceType SourceType { get; set; } = LauncherTelemetrySourceType.NotTrusted;
    public Guid? AccountId { get; set; }
    public Guid? PlayerId { get; set; }
    public Guid SessionGuid { get; set; } = Guid.Empty;
    public long MetaClass { get; set; }
    public long MetaSubClass { get; set; }
    public string? MetaValue { get; set; }
}
