// Stand-in for the game gateway that the launcher's ApiClient talks to: sign-in, registration,
// token refresh and sign-out, password reset (the mail is replaced by printing the reset link),
// the game catalogue, per-player tracking, achievements, telemetry, and the build, installer and
// media downloads. ASP.NET Core minimal API on http://127.0.0.1:5080 unless --urls or
// ASPNETCORE_URLS says otherwise; state in memory, seeded from seed.json beside the program (or
// the file that --Seed names).
using System.Globalization;
using System.Net.Mail;
using System.Text.Json;
using Gateway;
using Zaltatec.API;
using ZaltatecGames.ClientModels;

var builder = WebApplication.CreateBuilder(args);
// The console shows the stand-in's own lines (reset links, telemetry, tracking), not every request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

var seedPath = builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var state = new GatewayState(Seed.Load(seedPath));
Console.WriteLine($"[gateway] Seeded from {seedPath}: {state.Seed.Games.Count} games, launcher '{state.Seed.Launcher.Meta.Name}', {state.Seed.Accounts.Count} accounts");

// The downloads are built once, at start.
var downloads = new Dictionary<long, (string FileName, string ContentType, byte[] Content)>();
foreach (var (buildId, (entry, build)) in state.Builds)
{
    downloads[buildId] = entry == state.Seed.Launcher
        ? (Downloads.InstallerFileName, "application/octet-stream", Downloads.InstallerScript(build))
        : (Downloads.ZipFileName(entry, build), "application/zip", Downloads.BuildGameZip(entry, build));
    Console.WriteLine($"[gateway] Build {buildId}: {entry.Meta.Name} {build.BuildVersion} -> {downloads[buildId].FileName} ({downloads[buildId].Content.Length} bytes)");
}

var app = builder.Build();
var api = app.MapGroup("/api");

// Routes that need a signed-in player: a missing, expired or unknown bearer token gets 401.
var secured = api.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var token = BearerToken(context.HttpContext.Request);
    var (check, account) = token == null ? (TokenCheck.Invalid, null) : state.Authenticate(token);
    if (check != TokenCheck.Valid)
    {
        context.HttpContext.Response.Headers.WWWAuthenticate = "Bearer";
        return check == TokenCheck.Expired
            ? MakerError(401, "Unauthorized", "The access token has expired.", "PAUTH_0007", "Session has expired.")
            : MakerError(401, "Unauthorized", "A valid bearer token is required.", "PAUTH_0008", "Session is invalid or expired.");
    }
    context.HttpContext.Items[nameof(Account)] = account;
    return await next(context);
});

#region Accounts and sessions

api.MapPost("/login", (LoginRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Username))
        return AuthProblem(400, "Missing value", "The email address is required.", "PAUTH_0001", "Required value is missing", "username");
    if (string.IsNullOrEmpty(request.Password))
        return AuthProblem(400, "Missing value", "The password is required.", "PAUTH_0001", "Required value is missing", "password");

    var account = state.FindAccountByEmail(request.Username.Trim());
    if (account == null || account.Password != request.Password)
        return AuthProblem(401, "Authentication failed", "Incorrect email or password.", "PAUTH_0010", "Incorrect email or password", null);

    Console.WriteLine($"[gateway] Signed in: {account.Email} (player {account.PlayerId}, device {request.DeviceInfo?.DeviceId})");
    return Results.Ok(state.StartSession(account));
});

api.MapPost("/registration/register", (string? type, RegistrationRequest request) =>
{
    if (type != "BASIC_PROFILE_ACCOUNT")
        return AuthProblem(400, "Invalid registration type", $"Unknown registration type '{type}'.", "PLREG_0001", "Required value is missing", "type");
    if (string.IsNullOrWhiteSpace(request.Username))
        return AuthProblem(400, "Missing value", "The email address is required.", "PLREG_0001", "Required value is missing", "username");
    if (string.IsNullOrEmpty(request.Password))
        return AuthProblem(400, "Missing value", "The password is required.", "PLREG_0001", "Required value is missing", "password");
    if (string.IsNullOrWhiteSpace(request.DisplayName))
        return AuthProblem(400, "Missing value", "The display name is required.", "PLREG_0001", "Required value is missing", "displayName");
    if (string.IsNullOrWhiteSpace(request.DateOfBirth))
        return AuthProblem(400, "Missing value", "The date of birth is required.", "PLREG_0001", "Required value is missing", "dateOfBirth");

    var email = request.Username.Trim();
    if (!IsEmail(email))
        return AuthProblem(400, "Invalid email", "The email address is invalid.", "PLREG_0004", "Email address is invalid", "username");
    if (!MeetsPasswordRules(request.Password))
        return AuthProblem(400, "Invalid password", "The password needs at least 8 characters with a letter and a digit.", "PLREG_0006", "Provided password does not comply with password rules", "password");
    if (!DateOnly.TryParseExact(request.DateOfBirth, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateOfBirth))
        return AuthProblem(400, "Invalid date of birth", "The date of birth must be given as yyyy-MM-dd.", "PLREG_0001", "Required value is missing", "dateOfBirth");
    if (dateOfBirth.AddYears(18) > DateOnly.FromDateTime(DateTime.UtcNow))
        return AuthProblem(400, "Too young", "The player must be at least 18 years old.", "PLREG_0008", "Player is under the minimum age", "dateOfBirth");
    if (state.IsDisplayNameTaken(request.DisplayName.Trim()))
        return AuthProblem(409, "Display name in use", "The display name is already in use.", "PLREG_0007", "Display name is already in use", "displayName");

    var account = new Account
    {
        PlayerId = Guid.NewGuid().ToString(),
        Email = email,
        Password = request.Password,
        DisplayName = request.DisplayName.Trim(),
        DateOfBirth = dateOfBirth
    };
    if (!state.TryAddAccount(account))
        return AuthProblem(409, "Email in use", "The email address is already registered.", "PLREG_0005", "Email address is already in use", "username");

    Console.WriteLine($"[gateway] Registered: {account.Email} '{account.DisplayName}' born {account.DateOfBirth:yyyy-MM-dd} (player {account.PlayerId}, device {request.DeviceId})");
    return Results.Ok(state.StartSession(account));
});

api.MapPost("/refresh", (HttpRequest http, RefreshRequest request) =>
{
    var playerId = http.Headers["X-Player-Id"].ToString();
    var accessToken = BearerToken(http);
    if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(request.RefreshToken))
        return AuthProblem(401, "Refresh failed", "X-Player-Id and a refresh token are required.", "PAUTH_0008", "Session is invalid or expired", null);

    var (check, credentials) = state.Refresh(request.RefreshToken, playerId, accessToken);
    if (check == TokenCheck.Expired)
        return AuthProblem(401, "Refresh failed", "The refresh token has expired.", "PAUTH_0007", "Session has expired", null);
    if (check != TokenCheck.Valid)
        return AuthProblem(401, "Refresh failed", "The refresh token is invalid.", "PAUTH_0008", "Session is invalid or expired", null);

    Console.WriteLine($"[gateway] Refreshed session of player {playerId} (device {request.CrtString?.DeviceId}); the old refresh token no longer works");
    return Results.Ok(credentials);
});

api.MapPost("/logout", (LogoutRequest request) =>
{
    if (string.IsNullOrEmpty(request.RefreshToken) || !state.EndSession(request.RefreshToken))
        return AuthProblem(401, "Sign-out failed", "The refresh token is invalid.", "PAUTH_0008", "Session is invalid or expired", null);
    Console.WriteLine("[gateway] Signed out a session");
    return Results.NoContent();
});

secured.MapGet("/players/me", (HttpContext http) =>
{
    var account = CurrentAccount(http);
    return Results.Ok(new PlayerProfile(account.PlayerId, account.Email, account.DisplayName));
});

#endregion

#region Password reset

api.MapPost("/forgot-password", (ForgotPasswordRequest request) =>
{
    var email = request.Email?.Trim();
    if (string.IsNullOrEmpty(email) || !IsEmail(email))
        return MakerError(400, "Invalid email", "The email address is invalid.", "PAUTH_0004", "Email address is invalid.");

    // The answer is the same whether or not an account exists; only an account gets a link.
    var account = state.FindAccountByEmail(email);
    if (account == null)
    {
        Console.WriteLine($"[gateway] Password reset asked for {email}: no such account, no mail sent");
        return Results.NoContent();
    }

    var token = state.IssueResetToken(account);
    Console.WriteLine($"[gateway] Password reset mail to {account.Email} (valid {state.Seed.ResetTokenMinutes} min):");
    Console.WriteLine($"[gateway]   zaltatec://reset-password?token={token}");
    return Results.NoContent();
});

api.MapPost("/validate-reset-token", (ValidatePasswordResetTokenRequest request) =>
{
    var check = string.IsNullOrEmpty(request.Token) ? TokenCheck.Invalid : state.CheckResetToken(request.Token);
    var status = check switch
    {
        TokenCheck.Valid => "VALID",
        TokenCheck.Expired => "EXPIRED",
        _ => "INVALID"
    };
    return Results.Ok(new ValidatePasswordResetTokenResponse(status));
});

api.MapPut("/reset-password", (ResetPasswordRequest request) =>
{
    if (string.IsNullOrEmpty(request.NewPassword) || !MeetsPasswordRules(request.NewPassword))
        return MakerError(400, "Invalid password", "The password needs at least 8 characters with a letter and a digit.", "PAUTH_0006",
            "Provided password does not comply with password rules.", "PASSWORD_RULES", "Password does not meet the password requirements.");

    var check = string.IsNullOrEmpty(request.Token) ? TokenCheck.Invalid : state.ResetPassword(request.Token, request.NewPassword);
    if (check == TokenCheck.Expired)
        return MakerError(400, "Reset token expired", "The password reset token has expired.", "PAUTH_0007",
            "The reset link has expired.", "RESET_TOKEN_EXPIRED", "The reset link has expired. Please request a new password reset.");
    if (check != TokenCheck.Valid)
        return MakerError(400, "Reset token invalid", "The password reset token is invalid or has already been used.", "PAUTH_0008",
            "The reset link is invalid.", "RESET_TOKEN_INVALID", "The reset link is invalid or has already been used. Please request a new password reset.");

    Console.WriteLine("[gateway] Password reset completed");
    return Results.NoContent();
});

#endregion

#region Reading

secured.MapGet("/games/list", (HttpRequest http) =>
    Results.Ok(new GameListResponse { Games = state.Entries.Values.Select(e => PublicMeta(http, e.Meta)).ToList() }));

secured.MapGet("/games/system", (HttpRequest http) => Results.Ok(PublicMeta(http, state.Seed.Launcher.Meta)));

secured.MapGet("/games/{gameId:long}/media", (HttpRequest http, long gameId) =>
    WithEntry(gameId, entry =>
    {
        var media = entry.Media.Select(m => { var copy = Clone(m); copy.Url = AbsoluteUrl(http, copy.Url); return copy; }).ToList();
        return Results.Ok(new { media, count = media.Count });
    }));

secured.MapGet("/games/{gameId:long}/notifications", (long gameId) =>
    WithEntry(gameId, entry => Results.Ok(new { notifications = entry.Notifications, count = entry.Notifications.Count })));

secured.MapGet("/games/{gameId:long}/reviews", (long gameId) =>
    WithEntry(gameId, entry => Results.Ok(new { reviews = entry.Reviews, count = entry.Reviews.Count })));

secured.MapGet("/games/{gameId:long}/player", (HttpContext http, long gameId) =>
    WithEntry(gameId, _ =>
    {
        var record = state.GetGamePlayer(CurrentAccount(http).PlayerId, gameId);
        return record == null
            ? MakerError(404, "Not found", $"No player record for game {gameId}.", "GPLR_0001", "No player record.")
            : Results.Ok(record);
    }));

secured.MapGet("/builds/{buildId:long}", (HttpRequest http, long buildId) =>
{
    if (!state.Builds.TryGetValue(buildId, out var found))
        return MakerError(404, "Not found", $"Build {buildId} does not exist.", "BUILD_0001", "Build not found.");
    var build = Clone(found.Build);
    build.BuildUrl = AbsoluteUrl(http, $"/downloads/{buildId}/{downloads[buildId].FileName}");
    return Results.Ok(build);
});

secured.MapGet("/achievements/account/{playerId}", (HttpContext http, string playerId) =>
{
    if (!string.Equals(playerId, CurrentAccount(http).PlayerId, StringComparison.OrdinalIgnoreCase))
        return MakerError(403, "Forbidden", "Achievements can only be read for the signed-in player.", "PAUTH_0008", "Not your account.");
    var achievements = state.GetAchievements(CurrentAccount(http).PlayerId);
    return Results.Ok(new { achievements, count = achievements.Count });
});

#endregion

#region Tracking

secured.MapPost("/gameplayer/install", (HttpContext http, GamePlayerInstallRequest request) =>
    Track(http, request.GameId, $"installed at {request.InstalledAt:O}", _ => { }));

secured.MapPost("/gameplayer/accept-tos", (HttpContext http, GamePlayerAcceptanceRequest request) =>
    Track(http, request.GameId, $"accepted the terms of service at {request.AcceptedAt:O}", r => r.HasAcceptedTos = true));

secured.MapPost("/gameplayer/accept-privacy", (HttpContext http, GamePlayerAcceptanceRequest request) =>
    Track(http, request.GameId, $"accepted the privacy policy at {request.AcceptedAt:O}", r => r.HasReadPrivacyPolicy = true));

secured.MapPost("/gameplayer/play-count", (HttpContext http, GamePlayerPlayCountRequest request) =>
    Track(http, request.GameId, $"started playing at {request.StartedAt:O}", r => r.PlayCount++));

secured.MapPost("/gameplayer/play-time", (HttpContext http, GamePlayerPlayTimeRequest request) =>
    Track(http, request.GameId, $"played {request.SessionSeconds} s, ended at {request.EndedAt:O}",
        r => r.TimePlayed += TimeSpan.FromSeconds(Math.Max(0, request.SessionSeconds))));

#endregion

#region Telemetry

var telemetryTypes = new Dictionary<int, string>
{
    [1] = "Registration", [2] = "Login", [3] = "Logout", [5] = "GameStart", [6] = "GameStop", [7] = "ApplicationStart"
};

secured.MapPost("/telemetry", (HttpContext http, TelemetryRequest request) =>
{
    state.RecordTelemetry(request);
    var type = telemetryTypes.GetValueOrDefault(request.TelemetryType, "Unknown");
    var source = request.SourceType switch { 1 => "Trusted", 2 => "NotTrusted", _ => "Unknown" };
    Console.WriteLine($"[gateway] Telemetry from player {CurrentAccount(http).PlayerId}: {type}({request.TelemetryType}) source={source}({request.SourceType}) " +
                      $"account={request.AccountId} player={request.PlayerId} meta={request.MetaClass}/{request.MetaSubClass} value='{request.MetaValue}' " +
                      $"from {request.Source} {request.SourceVersion} at {request.ClientTimestamp:O}");
    return Results.NoContent();
});

// The pre-auth analytics beacon (app start, clicks before sign-in): its fields come as the query.
app.MapGet("/analytics/analytics.dat", (HttpContext http) =>
{
    Console.WriteLine($"[gateway] Pre-auth telemetry: {string.Join(' ', http.Request.Query.Select(q => $"{q.Key}={q.Value}"))}");
    return Results.NoContent();
});

#endregion

#region Downloads

app.MapGet("/downloads/{buildId:long}/{fileName}", (long buildId, string fileName) =>
{
    if (!downloads.TryGetValue(buildId, out var download) || download.FileName != fileName)
        return Results.NotFound();
    Console.WriteLine($"[gateway] Download of {fileName} ({download.Content.Length} bytes)");
    return Results.File(download.Content, download.ContentType, download.FileName);
});

// The launcher page, on another origin, fetches media to save it (downloadUtils.downloadFile).
app.MapGet("/media/{**path}", (HttpResponse response, string path) =>
{
    response.Headers.AccessControlAllowOrigin = "*";
    return path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        ? Results.File(Downloads.BlankPng, "image/png")
        : Results.NotFound();
});

#endregion

app.Run();

Account CurrentAccount(HttpContext http) => (Account)http.Items[nameof(Account)]!;

IResult WithEntry(long gameId, Func<SeedEntry, IResult> answer) =>
    state.Entries.TryGetValue(gameId, out var entry)
        ? answer(entry)
        : MakerError(404, "Not found", $"Game {gameId} does not exist.", "GAME_0001", "Game not found.");

IResult Track(HttpContext http, long gameId, string what, Action<GamePlayer> change) =>
    WithEntry(gameId, entry =>
    {
        var account = CurrentAccount(http);
        var record = state.UpdateGamePlayer(account.PlayerId, gameId, change);
        Console.WriteLine($"[gateway] {account.Email} {what} on '{entry.Meta.Name}': tos={record.HasAcceptedTos} privacy={record.HasReadPrivacyPolicy} plays={record.PlayCount} time={record.TimePlayed}");
        return Results.Ok(record);
    });

// Catalogue entries carry paths; the answer carries absolute URLs on the address the caller used.
GameMetadata PublicMeta(HttpRequest http, GameMetadata meta)
{
    var copy = Clone(meta);
    copy.LogoPath = AbsoluteUrl(http, copy.LogoPath);
    copy.BackgroundImagePath = AbsoluteUrl(http, copy.BackgroundImagePath);
    copy.BackgroundVideoPath = AbsoluteUrl(http, copy.BackgroundVideoPath);
    copy.DescriptionImagePath = AbsoluteUrl(http, copy.DescriptionImagePath);
    return copy;
}

static string AbsoluteUrl(HttpRequest http, string path) =>
    string.IsNullOrEmpty(path) || path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        ? path
        : $"{http.Scheme}://{http.Host}{(path.StartsWith('/') ? "" : "/")}{path}";

// The token of an "Authorization: Bearer ..." header, or null without one.
static string? BearerToken(HttpRequest http)
{
    var header = http.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
}

static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value))!;

static bool IsEmail(string email)
{
    return MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.');
}

// The rule NewPasswordInput applies: after trimming, at least 8 characters with a letter and a digit.
static bool MeetsPasswordRules(string password)
{
    var trimmed = password.Trim();
    return trimmed.Length >= 8 && trimmed.Any(char.IsLetter) && trimmed.Any(char.IsDigit);
}

// Problem body of sign-in and registration failures, which ApiClient reads as ApiProblem: the
// error code is an object { code, defaultText } that AuthErrorMapper maps.
static IResult AuthProblem(int status, string title, string detail, string code, string defaultText, string? fieldName) =>
    Results.Json(
        new ApiProblem("about:blank", title, status, detail, [new ApiDetailedMessage(fieldName, null, new ApiErrorCode(code, defaultText))], null),
        statusCode: status, contentType: "application/problem+json");

// Error body of the other routes, which ApiClient reads as the maker's ErrorData: the error code is
// a plain string, and the password-reset page reads the remedy's code and description.
static IResult MakerError(int status, string title, string detail, string code, string message, string? remedyCode = null, string? remedyDescription = null) =>
    Results.Json(
        new ErrorData
        {
            Type = "about:blank",
            Title = title,
            Detail = detail,
            DetailedMessages = [new DetailedMessage { ErrorCode = code, ErrorMessage = message }],
            Remedy = remedyCode == null ? null : new Remedy { RemedyCode = remedyCode, Description = remedyDescription }
        },
        statusCode: status, contentType: "application/problem+json");
