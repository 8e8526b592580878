/*
 * Renders the registration page with a fake API and fills in its form through Submit, to check
 * which local rules stop a registration before RegisterAsync is called. The API fake records its
 * calls and returns a null result by default, which the page shows as an unexpected error.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RenneNo.Models;
using RenneNo.Pages;
using RenneNo.Services;

namespace RenneNo.Tests;

public class RegisterTests : BunitContext
{
    private readonly Fake<IApiClient> _api = Fake<IApiClient>.Create();

    public RegisterTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        // A null result is what the page turns into its generic error message.
        _api.On[nameof(IApiClient.RegisterAsync)] = _ => Task.FromResult<AuthResult?>(null);
        Services.AddSingleton(_api.Object);
        Services.AddSingleton(Fake<ITelemetryService>.Create().Object);
    }

    /// <summary>
    /// A blank password is caught first. Seven characters, or eight letters with no digit, fail the
    /// rules, and so do passwords that differ. A birth date one day after eighteen years ago is too
    /// young.
    /// </summary>
    [Theory]
    [InlineData(" ", " ", 0, "Please enter a password.")]
    [InlineData("abc1234", "abc1234", 0, "Password does not meet the requirements.")]
    [InlineData("abcdefgh", "abcdefgh", 0, "Password does not meet the requirements.")]
    [InlineData("abcdefg1", "abcdefg2", 0, "Passwords do not match.")]
    [InlineData("abcdefg1", "abcdefg1", 1, "You must be at least 18 years old to create an account.")]
    public void LocalRuleStopsTheRegistration(string password, string confirm, int daysAfter18YearsAgo, string message)
    {
        var page = Submit(password, confirm, DateTime.Today.AddYears(-18).AddDays(daysAfter18YearsAgo));

        Assert.Equal(message, page.Find(".error-message").TextContent);
        // Each rule must stop the form before the API is called.
        Assert.DoesNotContain(nameof(IApiClient.RegisterAsync), _api.Calls);
    }

    [Fact]
    public void EighteenTodayWithAStrongConfirmedPasswordIsSent()
    {
        string? sentPassword = null;
        // The password is the second argument of RegisterAsync.
        _api.On[nameof(IApiClient.RegisterAsync)] = args => { sentPassword = (string?)args[1]; return Task.FromResult<AuthResult?>(null); };

        // Someone born exactly eighteen years ago today is old enough.
        var page = Submit(" abcdefg1", " abcdefg1", DateTime.Today.AddYears(-18));

        // The leading space is sent unchanged, so the password is not trimmed.
        Assert.Equal(" abcdefg1", sentPassword);
        Assert.Equal("An unexpected error occurred. Please try again.", page.Find(".error-message").TextContent);
    }

    private IRenderedComponent<Register> Submit(string password, string confirm, DateTime dateOfBirth)
    {
        var page = Render<Register>();
        page.Find("input[type=email]").Input("p@example.com");
        page.Find("input[type=text]").Input("Player");
        page.Find("input[placeholder=password]").Input(password);
        page.Find("input[placeholder='confirm password']").Input(confirm);
        // The date goes in the yyyy-MM-dd form that a date input holds.
        page.Find("input[type=date]").Change(dateOfBirth.ToString("yyyy-MM-dd"));
        page.Find("button.btn-login").Click();
        return page;
    }
}
