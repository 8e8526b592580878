using RenneNo.Models;

namespace RenneNo.Services
{
    /// <summary>
    /// Centralized telemetry service for collecting launcher events and submitting them to API
    /// </summary>
    public interface ITelemetryService
    {
        /// <summary>
        /// Track a telemetry event
        /// </summary>
        /// <param name="telemetryEvent"><c>TelemetryEvent</c> to track</param>
        void TrackEvent(TelemetryEvent telemetryEvent);

        /// <summary>
        /// Track app launch
        /// </summary>
        void TrackAppStart();

        /// <summary>
        /// Track auto login
        /// </summary>
        void TrackAutoLogin();

        /// <summary>
        /// Track login
        /// </summary>
        void TrackLogin();

        /// <summary>
        /// Track game start
        /// </summary>
        /// <param name="gameId">Game ID</param>
        /// <param name="gameName">Game name</param>
        void TrackGameStart(long gameId, string gameName);

        /// <summary>
        /// Track pre-authentication click events
        /// </summary>
        void TrackPreAuthClick(string targetName, string context);

        /// <summary>
        /// Track user registration event
        /// </summary>
        void TrackRegistration();
    }
}
