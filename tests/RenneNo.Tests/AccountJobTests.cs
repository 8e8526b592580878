/*
 * Drives the launcher's sign-in, registration, password-reset and saved-session flows end to end
 * against the running gateway, through rendered pages and the API client. The tests share the
 * app's session and API services through LauncherTest, so most start by ending the current session
 * or signing in a fresh player with NewPlayerAsync. Gateway.LineAsync waits for a line the gateway
 * process prints, which lets a test confirm what the gateway did, such as a registration or a
 * reset mail it sent. The restart tests build a second app with MauiProgram.CreateMauiApp to check
 * what is loaded from disk.
 */
using System.Globalization;
using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using RenneNo.Models;
using RenneNo.Pages;
using RenneNo.Services;
using RenneNo.Services.States;

namespace RenneNo.Tests;

/// <summary>Jobs 3 to 7 and 16: signing in and out, accounts, passwords, the saved session.</summary>
[Collection(GatewayCollection.Name)]
public class AccountJobTests(GatewayFixture gateway) : LauncherTest(gateway)
{
    /// <summary>
    /// Timeout for bUnit's WaitForAssertion, which retries the assertion until it passes or this
    /// time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private ISessionService Session => Get<ISessionService>();
    private IApiClient Api => Get<IApiClient>();

    [Fact]
    public async Task Job03_SignInShowsTheServerProblemThenOpensTheStartPage()
    {
        Session.EndSession();
        var page = Render<Login>();
        // The address is padded with spaces, yet the later sign-in with the same field succeeds,
        // so the page must trim it before sending.
        page.Find("input[type=email]").Input(" player@example.com ");
        page.Find("input[placeholder=password]").Input("Password2");
        page.Find("button.btn-login").Click();
        // A wrong password first shows the mapped error text on the page rather than navigating.
        page.WaitForAssertion(() => Assert.Equal("Wrong email or password.", page.Find(".error-message").TextContent), Wait);

        page.Find("input[placeholder=password]").Input(Password);
        page.Find("button.btn-login").Click();

        // The newest entry of the fake navigation history must be the start page once sign-in
        // succeeds.
        await Eventually(() => Assert.Equal("/", Navigation.History.FirstOrDefault()?.Uri));
        Assert.True(Session.IsAuthenticated);
        Assert.Equal("3f1c2a4e-8b5d-4c6f-9a7e-1d2b3c4d5e6f", Session.PlayerId);
    }

    [Fact]
    public async Task Job04_CreateAccountSignsInAndTheSameEmailIsRefusedAfter()
    {
        Session.EndSession();
        // Twelve hex characters of a fresh Guid make the address and display name unique to this
        // run, so the first registration is never refused as a duplicate.
        var id = Guid.NewGuid().ToString("N")[..12];
        var page = Register($"r{id}@example.com", $"R{id}");
        await Eventually(() => Assert.Equal("/", Navigation.History.FirstOrDefault()?.Uri));
        Assert.True(Session.IsAuthenticated);
        // The gateway prints the registration, which confirms it stored the account under this
        // address and name.
        await Gateway.LineAsync($"[gateway] Registered: r{id}@example.com 'R{id}'");

        Session.EndSession();
        // Same address with a different display name, so the refusal comes from the address alone.
        var again = Register($"r{id}@example.com", $"S{id}");
        again.WaitForAssertion(() => Assert.Equal("Email address is already in use.", again.Find(".error-message").TextContent), Wait);
        Assert.False(Session.IsAuthenticated);
    }

    [Fact]
    public async Task Job04_BirthDateIsSentInTheGregorianCalendarWhateverTheCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // The default calendar of th-TH is the Thai Buddhist one, whose years run 543 ahead, so
        // 1990 would read as 2533. Registration must still succeed, and the culture is restored in
        // finally so later tests on this thread keep their own.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { await NewPlayerAsync(); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Job05_ForgotPasswordSendsTheResetLink()
    {
        var email = await NewPlayerAsync();
        var page = Render<ForgotPassword>();
        page.Find("input[type=email]").Input(email);
        page.Find("button.btn-login").Click();

        page.WaitForAssertion(() => Assert.StartsWith($"If an account with email address '{email}' exists", page.Find(".info-message").TextContent), Wait);
        // Waiting for the gateway's reset mail line proves the request reached the gateway, not
        // just that the page showed its message.
        await ResetTokenAsync(email);
    }

    [Fact]
    public async Task Job06_ResetPasswordWithTheMailedTokenUsesTheTokenUp()
    {
        var email = await NewPlayerAsync();
        // The reset is requested through the API client directly, so only the ResetPassword page
        // is under test here.
        await Api.RequestPasswordResetAsync(email);
        Navigation.NavigateTo("/reset-password?token=" + await ResetTokenAsync(email));

        // The page takes the token from the query string of the current navigation URI set just
        // above.
        var page = Render<ResetPassword>();
        page.WaitForAssertion(() => page.Find("input[placeholder=password]"), Wait);
        page.Find("input[placeholder=password]").Input("NewPassw0rd");
        page.Find("input[placeholder='confirm password']").Input("NewPassw0rd");
        page.Find("button.btn-login").Click();
        page.WaitForAssertion(() => Assert.Equal("Your password was changed successfully.", page.Find(".info-message").TextContent), Wait);

        // Only the new password signs in afterwards.
        Assert.False((await Api.LoginAsync(email, Password))!.Success);
        Assert.True((await Api.LoginAsync(email, "NewPassw0rd"))!.Success);
        // A second render reads the same token from the same URI, and the gateway now refuses it
        // because the token is used up.
        var used = Render<ResetPassword>();
        used.WaitForAssertion(() => Assert.StartsWith("The reset link is invalid or has already been used.", used.Find(".error-message").TextContent), Wait);
    }

    [Fact]
    public async Task Job07_EncryptedSessionSurvivesARestartUntilSignOut()
    {
        await NewPlayerAsync();
        var playerId = Session.PlayerId!;
        var file = Path.Combine(PathHelper.GetLauncherDataDirectory(), "session-local_dev.dat");
        Assert.DoesNotContain(playerId, Encoding.BigEndianUnicode.GetString(File.ReadAllBytes(file)));

        // A second app built from scratch stands for a restart of the launcher and must load the
        // session saved on disk.
        using (var restart = MauiProgram.CreateMauiApp())
        {
            var session = restart.Services.GetRequiredService<ISessionService>();
            // The loaded session is only Unverified until a call to the gateway accepts its
            // tokens.
            Assert.Equal((SessionState.Unverified, playerId), (session.State, session.PlayerId));
            Assert.Equal(playerId, (await restart.Services.GetRequiredService<IApiClient>().GetPlayerProfileAsync())?.PlayerId);
            Assert.True(session.IsAuthenticated);

            // Signing out in the restarted app must also delete the saved session file.
            Assert.True(await restart.Services.GetRequiredService<IApiClient>().LogoutAsync());
            Assert.False(session.IsAuthenticated);
            Assert.False(File.Exists(file));
        }

        // A third start finds no session file and starts signed out.
        using var next = MauiProgram.CreateMauiApp();
        Assert.Equal(SessionState.Unauthenticated, next.Services.GetRequiredService<ISessionService>().State);
        // The first start still holds the signed-out tokens: the gateway refuses them.
        Assert.Null(await Api.GetPlayerProfileAsync());
        Assert.False(Session.IsAuthenticated);
    }

    [Fact]
    public void Job07_UnreadableLegacySessionFileStartsSignedOut()
    {
        // Starts from a signed-out session before planting the unreadable file.
        Session.EndSession();
        var legacy = Path.Combine(PathHelper.GetLauncherDataDirectory(), "session-local_dev.json");
        File.WriteAllText(legacy, "not a session");

        using var restart = MauiProgram.CreateMauiApp();

        // The legacy file holds text that cannot be read as a session, so the new app must start
        // signed out and delete the file instead of failing.
        Assert.Equal(SessionState.Unauthenticated, restart.Services.GetRequiredService<ISessionService>().State);
        Assert.False(File.Exists(legacy));
    }

    [Fact]
    public async Task Job16_RefusedAccessTokenIsRefreshedOnceElseTheSessionEnds()
    {
        var email = await NewPlayerAsync();
        // Keeps the first sign-in's tokens so its refresh token can be replayed after later
        // sign-ins.
        var first = new SessionCredentials { PlayerId = Session.PlayerId!, AccessToken = Session.AccessToken!, RefreshToken = Session.RefreshToken! };
        // A second sign-in whose access token becomes invalid once the logout below ends that
        // session.
        await Api.LoginAsync(email, Password);
        var signedOutAccessToken = Session.AccessToken!;
        await Api.LogoutAsync();

        // An access token the gateway refuses (its session ended) with the first session's refresh token.
        Session.StartSession(new SessionCredentials { PlayerId = first.PlayerId, AccessToken = signedOutAccessToken, RefreshToken = first.RefreshToken });
        // The profile call is refused, the client refreshes with the first refresh token and
        // retries, and the retry succeeds for the same player.
        Assert.Equal(first.PlayerId, (await Api.GetPlayerProfileAsync())?.PlayerId);
        Assert.True(Session.IsAuthenticated);
        // Both tokens must be replaced by the refresh, which shows the refresh token rotates.
        Assert.NotEqual(signedOutAccessToken, Session.AccessToken);
        Assert.NotEqual(first.RefreshToken, Session.RefreshToken);

        // The refresh token has been used up, so the next refresh fails.
        Session.StartSession(new SessionCredentials { PlayerId = first.PlayerId, AccessToken = signedOutAccessToken, RefreshToken = first.RefreshToken });
        // This time the refresh is refused too, so the call gives null and the session is ended,
        // clearing its tokens.
        Assert.Null(await Api.GetPlayerProfileAsync());
        Assert.Equal(SessionState.Unauthenticated, Session.State);
        Assert.Null(Session.AccessToken);
    }

    /// <summary>
    /// Fills the registration form with the shared test password in both password fields and
    /// submits it, leaving the caller to check the outcome.
    /// </summary>
    private IRenderedComponent<Register> Register(string email, string displayName)
    {
        var page = Render<Register>();
        page.Find("input[type=email]").Input(email);
        page.Find("input[type=text]").Input(displayName);
        page.Find("input[placeholder=password]").Input(Password);
        page.Find("input[placeholder='confirm password']").Input(Password);
        // The date input takes the yyyy-MM-dd form of HTML date fields, and Change is used because
        // the page binds it on change rather than on input.
        page.Find("input[type=date]").Change("1990-04-07");
        page.Find("button.btn-login").Click();
        return page;
    }

    /// <summary>The token of the reset link that the gateway printed for the address.</summary>
    private async Task<string> ResetTokenAsync(string email)
    {
        // The trailing space in the awaited line keeps one address from matching a longer one that
        // starts with it.
        await Gateway.LineAsync($"[gateway] Password reset mail to {email} ");
        // Skips to the mail header for this address so a link from an earlier mail to another
        // address is not picked up.
        var lines = Gateway.Lines.SkipWhile(l => !l.Contains($"[gateway] Password reset mail to {email} "));
        return lines.First(l => l.Contains("zaltatec://reset-password?token=")).Split("token=")[1].Trim();
    }
}
