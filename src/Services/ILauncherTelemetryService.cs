/*
 * Contract for sending launcher telemetry: generic events plus login and game-start shortcuts,
 * each reporting success.
 */
using RenneNo.Models;

namespace RenneNo.Services;

public interface ILauncherTelemetryService
{
    Task<bool> TrackEventAsync(LauncherTelemetryEvent telemetryEvent);
    Task<bool> TrackLoginAsync(string reason);
    Task<bool> TrackGameStartAsync(long gameId, string gameName);
}
