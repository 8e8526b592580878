// Stand-in for the game gateway: the launcher's own wire types (request bodies, session
// credentials, profile, problem body), written here as the launcher's ApiClient sends and reads
// them. The maker's types come from the Zaltatec.Client stand-in.
namespace Gateway;

public record DeviceInformation(string? DeviceId, string? Os, string? UserAgent, string? DeviceModel, string? IpAddress);

public record LoginRequest(string? Username, string? Password, DeviceInformation? DeviceInfo);

public record RegistrationRequest(string? Username, string? Password, string? DisplayName, string? DateOfBirth, string? DeviceId);

public record RefreshDevice(string? DeviceId, string? OperatingSystem, string? UserAgent, string? DeviceModel);

public record RefreshRequest(string? RefreshToken, RefreshDevice? CrtString);

public record LogoutRequest(string? RefreshToken);

public record ForgotPasswordRequest(string? Email);

public record ValidatePasswordResetTokenRequest(string? Token);

public record ValidatePasswordResetTokenResponse(string Status);

public record ResetPasswordRequest(string? Token, string? NewPassword);

public record GamePlayerAcceptanceRequest(long GameId, DateTime? AcceptedAt);

public record GamePlayerPlayTimeRequest(long GameId, long SessionSeconds, DateTime? EndedAt);

public record GamePlayerPlayCountRequest(long GameId, DateTime? StartedAt);

public record GamePlayerInstallRequest(long GameId, DateTime? InstalledAt);

public record TelemetryRequest(
    int TelemetryType,
    int SourceType,
    string? AccountId,
    string? PlayerId,
    long MetaClass,
    long MetaSubClass,
    string? MetaValue,
    string? Source,
    string? SourceVersion,
    DateTime? ClientTimestamp);

public record SessionCredentials(string PlayerId, string AccessToken, string RefreshToken);

public record PlayerProfile(string PlayerId, string EmailAddress, string DisplayName);

/// <summary>Problem body of sign-in and registration failures, as ApiClient reads it (ApiProblem).</summary>
public record ApiProblem(string Type, string Title, int Status, string Detail, List<ApiDetailedMessage> DetailedMessages, ApiRemedy? Remedy);

public record ApiDetailedMessage(string? FieldName, string? ErrorMessage, ApiErrorCode ErrorCode);

public record ApiErrorCode(string Code, string DefaultText);

public record ApiRemedy(string Description);
