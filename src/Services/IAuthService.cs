using RenneNo.Models;

namespace RenneNo.Services;

public interface IAuthService
{
    /// <summary>
    /// The bool argument carries the new authentication state.
    /// </summary>
    event EventHandler<bool>? AuthenticationStateChanged;
    /// <summary>
    /// Whether the user is authenticated (available synchronously for performance)
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Login with username/email and password
    /// </summary>
    Task<AuthResult> LoginAsync(string username, string password);

    /// <summary>
    /// Register a new player account
    /// </summary>
    Task<RegistrationResult> RegisterAsync(RegistrationRequest request);

    /// <summary>
    /// Logout and clear session
    /// </summary>
    Task LogoutAsync();

    /// <summary>
    /// Check if user is currently authenticated
    /// </summary>
    Task<bool> IsAuthenticatedAsync();

    /// <summary>
    /// Refresh access token using refresh token
    /// </summary>
    Task<bool> RefreshTokenAsync();

    /// <summary>
    /// Ensure the current access token is valid for launching the game.
    /// Proactively refreshes if the token is about to expire.
    /// Returns true if token is valid (or was refreshed), false if refresh failed.
    /// </summary>
    Task<bool> EnsureFreshTokenAsync();

    /// <summary>
    /// Get current session credentials
    /// </summary>
    Task<SessionCredentials?> GetSessionAsync();

    /// <summary>
    /// Get player ID from session
    /// </summary>
    string GetPlayerId();
}
