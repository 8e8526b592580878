/*
 * Builds launcher telemetry events, fills in account and player ids from the current session, then
 * submits them through the API client. Each public method enriches first and submits second,
 * returning the submission's result. An event ends up Trusted only once it carries both ids, taken
 * from the caller, from the session's player id, or from an account id read out of the access
 * token.
 */
using System.Text.Json;
using RenneNo.Models;

namespace RenneNo.Services;

public class LauncherTelemetryService : ILauncherTelemetryService
{
    private readonly IApiClient _apiClient;
    private readonly IAuthService _authService;

    public LauncherTelemetryService(IApiClient apiClient, IAuthService authService)
    {
        _apiClient = apiClient;
        _authService = authService;
    }

    public async Task<bool> TrackEventAsync(LauncherTelemetryEvent telemetryEvent)
    {
        await EnrichWithSessionContextAsync(telemetryEvent);
        return await _apiClient.SubmitTelemetryAsync(telemetryEvent);
    }

    public async Task<bool> TrackLoginAsync(string reason)
    {
        var telemetryEvent = new LauncherTelemetryEvent
        {
            TelemetryType = LauncherTelemetryType.Login,
            SourceType = LauncherTelemetrySourceType.NotTrusted,
            MetaClass = LauncherTelemetryMetaClass.Authentication,
            MetaSubClass = LauncherTelemetryMetaSubClass.Login,
            MetaValue = reason,
            SessionGuid = Guid.Empty
        };

        await EnrichWithSessionContextAsync(telemetryEvent);
        return await _apiClient.SubmitTelemetryAsync(telemetryEvent);
    }

    public async Task<bool> TrackGameStartAsync(long gameId, string gameName)
    {
        // MetaValue packs both values as key=value pairs joined by ';'; for example, id 42 and
        // name Outpost give gameId=42;gameName=Outpost.
        var telemetryEvent = new LauncherTelemetryEvent
        {
            TelemetryType = LauncherTelemetryType.GameStart,
            SourceType = LauncherTelemetrySourceType.NotTrusted,
            MetaClass = LauncherTelemetryMetaClass.Gameplay,
            MetaSubClass = LauncherTelemetryMetaSubClass.GameStart,
            MetaValue = $"gameId={gameId};gameName={gameName}",
            SessionGuid = Guid.Empty
        };

        await EnrichWithSessionContextAsync(telemetryEvent);
        return await _apiClient.SubmitTelemetryAsync(telemetryEvent);
    }

    /// <summary>
    /// Changes the event in place. Caller-supplied ids win: with both present it only sets Trusted.
    /// With no session the event is left untouched.
    /// </summary>
    private async Task EnrichWithSessionContextAsync(LauncherTelemetryEvent telemetryEvent)
    {
        if (telemetryEvent.AccountId.HasValue && telemetryEvent.PlayerId.HasValue)
        {
            telemetryEvent.SourceType = LauncherTelemetrySourceType.Trusted;
            return;
        }

        var session = await _authService.GetSessionAsync();
        if (session == null)
        {
            return;
        }

        // If the caller gave no player id and the session's player id is not a GUID, PlayerId
        // stays unset and the event stays untrusted.
        if (!telemetryEvent.PlayerId.HasValue && Guid.TryParse(session.PlayerId, out var parsedPlayerId))
        {
            telemetryEvent.PlayerId = parsedPlayerId;
        }

        // A null or empty AccountId takes the non-empty player id, so both ids share one value and
        // the event is Trusted without reading the token.
        if (!telemetryEvent.AccountId.HasValue || telemetryEvent.AccountId == Guid.Empty)
        {
            if (telemetryEvent.PlayerId.HasValue && telemetryEvent.PlayerId.Value != Guid.Empty)
            {
                // Current launcher auth payload uses player_id as the account id surrogate.
                telemetryEvent.AccountId = telemetryEvent.PlayerId.Value;
                telemetryEvent.SourceType = LauncherTelemetrySourceType.Trusted;
                return;
            }
        }

        if (!telemetryEvent.AccountId.HasValue || telemetryEvent.AccountId == Guid.Empty)
        {
            // Reached when the player id is missing or Guid.Empty. The token may still supply an
            // account id, but Trusted below also needs a PlayerId.
            telemetryEvent.AccountId = TryGetAccountIdFromAccessToken(session.AccessToken);
        }

        if (telemetryEvent.AccountId.HasValue && telemetryEvent.PlayerId.HasValue)
        {
            telemetryEvent.SourceType = LauncherTelemetrySourceType.Trusted;
        }
    }

    /// <summary>
    /// Reads the second dot-separated segment of a JWT-style token as base64url JSON and looks for
    /// accountId, then account_id. Any failure yields null, including a missing claim, a value that
    /// is not a GUID, or a non-string claim on which GetString throws.
    /// </summary>
    private static Guid? TryGetAccountIdFromAccessToken(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        var parts = accessToken.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        // Restores padding dropped by base64url: a 22-character segment (22 % 4 = 2) gains "==" to
        // reach 24. A remainder of 1 is never valid, and the resulting FromBase64String throw
        // lands in the catch.
        switch (payload.Length % 4)
        {
            case 2:
                payload += "==";
                break;
            case 3:
                payload += "=";
                break;
        }

        try
        {
            var bytes = Convert.FromBase64String(payload);
            using var jsonDoc = JsonDocument.Parse(bytes);
            var root = jsonDoc.RootElement;

            if (root.TryGetProperty("accountId", out var accountIdElement) && Guid.TryParse(accountIdElement.GetString(), out var accountId))
            {
                return accountId;
            }

            if (root.TryGetProperty("account_id", out var accountIdSnake) && Guid.TryParse(accountIdSnake.GetString(), out accountId))
            {
                return accountId;
            }
        }
        catch
        {
            // Ignore token parsing errors; we'll fall back to untrusted source type if needed.
        }

        return null;
    }
}
