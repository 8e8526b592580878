namespace RenneNo.Models;

/// <summary>
/// Values start at 1, so a default field (0) matches no member.
/// </summary>
public enum TelemetrySourceType
{
    Trusted = 1,    // Force it into the client side Main Data Bank. This is good for those requests where the result is guaranteed to be a strong pass/fail.
    NotTrusted = 2, // Record the event as a hint and leave it to offline process to analyze and determine the actual trust level.
}
