using System.Text.Json.Serialization;

namespace RenneNo.Models;

/// <summary>
/// Problem carries the failure detail when Success is false; Session is expected only on success.
/// </summary>
public class LoginResult
{
    public bool Success { get; set; }
    public SessionCredentials? Session { get; set; }
    public ApiProblem? Problem { get; set; }
}

public class RegisteredPlayer
{
    [JsonPropertyName("playerId")]
    public string PlayerId { get; set; } = string.Empty;
    
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;
    
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Default DateTime (year 1) remains when the reply omits createdAt.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}

public class RegistrationResult
{
    public bool Success { get; set; }
    public RegisteredPlayer? Player { get; set; }
    public ApiProblem? Problem { get; set; }
}
