/*
 * Sends usage events to the API client without letting failures reach the caller. Account and
 * gameplay events are built as TelemetryEvent objects marked NotTrusted. TrackSafe then fills in
 * ids from the session service and raises the source to Trusted when both ids end up present.
 * Pre-auth events skip the session step and are sent as a flat string dictionary holding an
 * "event" entry plus the pairs the caller passes in. Both send paths are async void, so callers
 * never wait, and any exception is logged instead of thrown.
 */
using Zaltatec.API;
using RenneNo.Models;
using RenneNo.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RenneNo.Services
{
    public class TelemetryService : ITelemetryService
    {
        private readonly IApiClient _apiClient;
        private readonly ISessionService _sessionService;

        public TelemetryService(IApiClient apiClient, ISessionService sessionService)
        {
            _apiClient = apiClient;
            _sessionService = sessionService;
        }

        public void TrackEvent(TelemetryEvent telemetryEvent)
        {
            TrackSafe(telemetryEvent);
        }

        public void TrackAppStart()
        {
            TrackSafePreAuth("AppStart");
        }

        public void TrackAutoLogin()
        {
            var telemetryEvent = new TelemetryEvent()
            {
                TelemetryType = TelemetryType.Login,
                SourceType = TelemetrySourceType.NotTrusted,
                MetaClass = TelemetryMetaClass.Account,
                MetaSubClass = TelemetryMetaSubClass.AutoLogin,
                MetaValue = "Auto-login"
            };

            TrackSafe(telemetryEvent);
        }

        public void TrackLogin()
        {
            var telemetryEvent = new TelemetryEvent()
            {
                TelemetryType = TelemetryType.Login,
                SourceType = TelemetrySourceType.NotTrusted,
                MetaClass = TelemetryMetaClass.Account,
                MetaSubClass = TelemetryMetaSubClass.Login,
                MetaValue = "Login"
            };

            TrackSafe(telemetryEvent);
        }

        /// <summary>
        /// MetaValue is a semicolon-separated key=value string, and gameName is inserted as it is
        /// without escaping.
        /// </summary>
        public void TrackGameStart(long gameId, string gameName)
        {
            var telemetryEvent = new TelemetryEvent()
            {
                TelemetryType = TelemetryType.GameStart,
                SourceType = TelemetrySourceType.NotTrusted,
                MetaClass = TelemetryMetaClass.Gameplay,
                MetaSubClass = TelemetryMetaSubClass.GameStart,
                MetaValue = $"gameId={gameId};gameName={gameName}"
            };

            TrackSafe(telemetryEvent);
        }

        public void TrackPreAuthClick(string targetName, string context)
        {
            // Pre-auth clicks go out without any session data, so they work before anyone has
            // logged in.
            TrackSafePreAuth(
                "Click",
                ("target", targetName),
                ("context", context));
        }

        public void TrackRegistration()
        {
            var telemetryEvent = new TelemetryEvent()
            {
                TelemetryType = TelemetryType.Registration,
                SourceType = TelemetrySourceType.NotTrusted,
                MetaClass = TelemetryMetaClass.Account,
                MetaSubClass = TelemetryMetaSubClass.Registration,
                MetaValue = "Registration"
            };

            TrackSafe(telemetryEvent);
        }

        /// <summary>
        /// If the event already carries both ids, it is marked Trusted and nothing is overwritten.
        /// Otherwise it is enriched only when the session is authenticated and has a non-null
        /// PlayerId. An event that is not enriched keeps the SourceType it was created with.
        /// </summary>
        private void EnrichWithSessionContext(TelemetryEvent telemetryEvent)
        {
            if (!string.IsNullOrWhiteSpace(telemetryEvent.AccountId) &&
                !string.IsNullOrWhiteSpace(telemetryEvent.PlayerId))
            {
                telemetryEvent.SourceType = TelemetrySourceType.Trusted;
                return;
            }

            if (!_sessionService.IsAuthenticated)
            {
                return;
            }

            var playerId = _sessionService.PlayerId;
            if (playerId is null)
            {
                return;
            }

            // The ??= operator only replaces null, so an empty or whitespace PlayerId already on
            // the event is kept, and neither branch below then marks the event Trusted.
            telemetryEvent.PlayerId ??= playerId;

            if (string.IsNullOrWhiteSpace(telemetryEvent.AccountId) &&
                !string.IsNullOrWhiteSpace(telemetryEvent.PlayerId))
            {
                // With no account id supplied, the player id is used for both fields.
                telemetryEvent.AccountId = telemetryEvent.PlayerId;
                telemetryEvent.SourceType = TelemetrySourceType.Trusted;
            }
            else if (!string.IsNullOrWhiteSpace(telemetryEvent.AccountId) &&
                     !string.IsNullOrWhiteSpace(telemetryEvent.PlayerId))
            {
                telemetryEvent.SourceType = TelemetrySourceType.Trusted;
            }
        }

        /// <summary>
        /// Because this is async void, the caller continues once the first await yields, and an
        /// exception could not be observed by the caller. The catch-all is therefore the only
        /// handling. Enrichment sits inside the try, so failures in the session lookup are logged
        /// as well.
        /// </summary>
        private async void TrackSafe(TelemetryEvent telemetryEvent)
        {
            try
            {
                EnrichWithSessionContext(telemetryEvent);

                await _apiClient.SubmitTelemetryAsync(telemetryEvent);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[Telemetry] Failed to track telemetry event: {ex}");
            }
        }

        /// <summary>
        /// The payload always starts with an "event" entry holding eventType. A caller pair with
        /// the key "event" would replace it.
        /// </summary>
        private async void TrackSafePreAuth(string eventType, params (string Key, string Value)[] eventData)
        {
            try
            {
                var payload = new Dictionary<string, string>
                {
                    ["event"] = eventType,
                };

                foreach (var (key, value) in eventData)
                {
                    // Assigning through the indexer instead of calling Add means a repeated key
                    // overwrites the earlier value instead of throwing.
                    payload[key] = value;
                }

                await _apiClient.SubmitPreAuthTelemetryAsync(payload);
            }
            catch (Exception ex)
            {
                PathHelper.Log($"[Telemetry] Failed to track pre-auth telemetry event: {ex}");
            }
        }
    }
}
