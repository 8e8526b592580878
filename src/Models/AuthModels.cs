/*
 * Data shapes for sign-in, registration and gateway errors. Request objects carry credentials
 * outward. Result objects pair a Success flag with a payload (session tokens or the registered
 * player) or with an ApiProblem describing the failure. ApiProblem nests per-field messages with
 * codes and an optional remedy, and AuthErrorInfo is the flattened form a screen shows. Login and
 * registration requests share Username and Password through AuthRequest, and each adds its own
 * device data.
 */
using System.Text.Json.Serialization;

namespace RenneNo.Models;

public class AuthResult
{
    public bool Success { get; set; }
    public SessionCredentials? Session { get; set; }
    public ApiProblem? Problem { get; set; }
}

/// <summary>
/// This is the only type here that maps its properties to camelCase JSON names explicitly.
/// CreatedAt is a non-nullable DateTime, so it holds DateTime.MinValue unless set.
/// </summary>
public class RegisteredPlayer
{
    [JsonPropertyName("playerId")]
    public string PlayerId { get; set; } = string.Empty;
    
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;
    
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;
    
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}

public class RegistrationResult
{
    public bool Success { get; set; }
    public RegisteredPlayer? Player { get; set; }
    public ApiProblem? Problem { get; set; }
}

/// <summary>
/// Tokens that the gateway returns on sign-in, registration and refresh; kept in the session file.
/// </summary>
public class SessionCredentials
{
    public string PlayerId { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
}

/// <summary>
/// Problem body of a failed gateway call.
/// </summary>
public class ApiProblem
{
    public string? Type { get; set; }
    public string? Title { get; set; }
    public int? Status { get; set; }
    public string? Detail { get; set; }
    /// <summary>
    /// One entry per field or rule that failed. FieldName ties a message to an input, and ErrorCode
    /// carries a code plus fallback text.
    /// </summary>
    public List<ApiDetailedMessage>? DetailedMessages { get; set; }
    public ApiRemedy? Remedy { get; set; }
}

public class ApiDetailedMessage
{
    public string? FieldName { get; set; }
    public string? ErrorMessage { get; set; }
    public ApiErrorCode? ErrorCode { get; set; }
}

public class ApiErrorCode
{
    public string? Code { get; set; }
    public string? DefaultText { get; set; }
}

public class ApiRemedy
{
    public string? Description { get; set; }
}

/// <summary>
/// What a sign-in, registration or reset screen shows for a failure.
/// </summary>
public class AuthErrorInfo
{
    /// <summary>
    /// Code and FieldName may stay null for failures not tied to a code or input, while Message
    /// starts empty rather than null.
    /// </summary>
    public string? Code { get; set; }
    public string? FieldName { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class PlayerProfile
{
    public string PlayerId { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public abstract class AuthRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class LoginRequest : AuthRequest
{
    /// <summary>
    /// Optional and structured, whereas registration sends only a device id string.
    /// </summary>
    public DeviceInformation? DeviceInfo { get; set; }
}

public class RegistrationRequest : AuthRequest
{
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>yyyy-MM-dd</summary>
    public string DateOfBirth { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
}

public class DeviceInformation
{
    public string DeviceId { get; set; } = string.Empty;
    public string Os { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
}
