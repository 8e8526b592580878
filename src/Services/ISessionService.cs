/*
 * Contract for holding the player's session: credentials start or update it, and callers can read
 * its state, tokens, player id and authentication status.
 */
using RenneNo.Models;
using RenneNo.Services.States;

namespace RenneNo.Services
{
    public interface ISessionService
    {
        event Action<SessionState>? StateChanged;

        SessionState State { get; }
        string? PlayerId { get; }
        string? AccessToken { get; }
        string? RefreshToken { get; }
        bool IsAuthenticated { get; }

        void StartSession(SessionCredentials credentials);
        void EndSession();
        void UpdateSession(SessionCredentials credentials);
        void ValidateSession();
    }
}
