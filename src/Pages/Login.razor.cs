/*
 * Runs the login page: it redirects visitors who already have a session, pre-fills the email from
 * the query string, and renders an email and password form. HandleLogin checks the fields, calls
 * the API client and either navigates home or stores an AuthErrorInfo that the next render shows.
 * _email, _password, _showPassword, _isLoading and _authError hold all of the form's state;
 * BuildRenderTree reads them on each render, and the input binders and event handlers write them.
 * Clicks on the create-account and forgot-password links report to telemetry with a page tag of
 * "LoginPage".
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RenneNo.Components;
using RenneNo.Services;
using RenneNo.Models;

namespace RenneNo.Pages;

/// <summary>
/// Login page code-behind
/// </summary>
[Route("/login")]
public class Login : ComponentBase
{
    private readonly NavigationManager _navigationManager;
    private readonly IApiClient _apiClient;
    private readonly ISessionService _sessionService;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Two-way bound to the email input; it starts empty so Trim in HandleLogin and
    /// GetForgotPasswordUrl always has a string to work on.
    /// </summary>
    private string _email;
    private string _password;
    /// <summary>
    /// Null means no error banner; BuildRenderTree shows the banner only when Message is non-empty.
    /// </summary>
    private RenneNo.Models.AuthErrorInfo? _authError;
    /// <summary>
    /// True while a login call is in flight; it disables the login button, swaps its label and
    /// makes HandleKeyPress ignore Enter.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Switches the password input between masked and plain text through GetPasswordInputType.
    /// </summary>
    private bool _showPassword = false;

    /// <summary>
    /// Initializes a new Login page (injected dependencies)
    /// </summary>
    public Login(
        NavigationManager navigationManager,
        IApiClient apiClient,
        ISessionService sessionService,
        ITelemetryService telemetryService)
    {
        _navigationManager = navigationManager;
        _apiClient = apiClient;
        _sessionService = sessionService;
        _telemetryService = telemetryService;
        _email = string.Empty;
        _password = string.Empty;
    }

    /// <summary>
    /// Initializes the page; pre-fills email from the URL query if present; redirects if already authenticated
    /// </summary>
    protected override void OnInitialized()
    {
        // A user with a session never sees the form; replace: true swaps the history entry, so
        // Back does not return to /login.
        if (_sessionService.IsAuthenticated)
        {
            _navigationManager.NavigateTo("/", forceLoad: false, replace: true);
            // Skips the query parsing, since the page is being left anyway.
            return;
        }

        var uri = _navigationManager.ToAbsoluteUri(_navigationManager.Uri);
        var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var emailFromUrl = queryParams["email"];
        // A missing, empty or whitespace-only value leaves _email as the empty string set in the
        // constructor.
        if (!string.IsNullOrWhiteSpace(emailFromUrl))
        {
            _email = emailFromUrl;
        }
    }

    /// <summary>
    /// Handles login button click
    /// </summary>
    private async Task HandleLogin()
    {
        // Clears the previous error first, so each attempt shows only its own outcome.
        _authError = null;

        if (string.IsNullOrWhiteSpace(_email))
        {
            _authError = new AuthErrorInfo { Message = "Please enter your email address." };
            return;
        }

        if (string.IsNullOrWhiteSpace(_password))
        {
            _authError = new AuthErrorInfo { Message = "Please enter your password." };
            return;
        }

        // The re-render here shows "LOGGING IN..." and a disabled button before the await hands
        // control back.
        _isLoading = true;
        StateHasChanged();

        try
        {
            // The email is trimmed but the password is sent exactly as typed, spaces included.
            var result = await _apiClient.LoginAsync(_email.Trim(), _password);

            // If the service returned null
            if (result is null)
            {
                _authError = new AuthErrorInfo { Message = "Service down." };
                return;
            }

            if (result.Success)
            {
                // Track login telemetry for login success
                _telemetryService.TrackLogin();
                // Fetch player profile to ensure we have all the data before navigating to dashboard
                await _apiClient.GetPlayerProfileAsync();
                // The profile is awaited first, so navigation happens only after it finishes; an
                // exception there lands in the catch and shows "Service down." instead.
                _navigationManager.NavigateTo("/", forceLoad: false, replace: true);
            }
            else
            {
                // The failure detail in result.Problem is turned into user-facing text by
                // AuthErrorMapper.
                _authError = Services.AuthErrorMapper.GetLoginError(result.Problem);
            }
        }
        catch (Exception)
        {
            _authError = new AuthErrorInfo { Message = "Service down." };
        }
        finally
        {
            // Runs on every path, including the early return for a null result, so the button is
            // always enabled again.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Handles Enter key press in password field
    /// </summary>
    private async Task HandleKeyPress(KeyboardEventArgs e)
    {
        // The _isLoading check stops a second request from starting while one is still pending;
        // other keys do nothing.
        if (e.Key == "Enter" && !_isLoading)
        {
            await HandleLogin();
        }
    }

    private void TogglePasswordVisibility()
    {
        _showPassword = !_showPassword;
    }

    /// <summary>
    /// Read during rendering to set the password input's type attribute.
    /// </summary>
    private string GetPasswordInputType() => _showPassword ? "text" : "password";

    private string GetForgotPasswordUrl()
    {
        var url = "/forgot-password";
        var trimmedEmail = _email.Trim();
        if (!string.IsNullOrWhiteSpace(trimmedEmail))
        {
            url += "?email=" + Uri.EscapeDataString(trimmedEmail);
        }
        return url;
    }

    /// <summary>
    /// Drives only the "meets requirements" hint in BuildRenderTree; HandleLogin does not call it.
    /// After trimming, the password must have at least 8 characters with at least one letter and
    /// one digit. Examples: "abc12345" is true, "abcdefgh" is false (no digit), and " abc123 "
    /// trims to 6 characters, so it is false.
    /// </summary>
    internal static bool IsPasswordValid(string password)
    {
        if (string.IsNullOrWhiteSpace(password)) return false;
        var trimmed = password.Trim();
        if (trimmed.Length < 8) return false;
        var hasLetter = false;
        var hasDigit = false;
        foreach (var c in trimmed)
        {
            if (char.IsLetter(c)) hasLetter = true;
            else if (char.IsDigit(c)) hasDigit = true;
            // Returns as soon as both kinds are seen; if the loop ends without that, the method
            // returns false.
            if (hasLetter && hasDigit) return true;
        }
        return false;
    }

    private void OnClickCreateAccount()
    {
        TrackPreAuthClick("CreateAccount");
    }

    private void OnClickForgotPassword()
    {
        TrackPreAuthClick("ForgotPassword");
    }

    private void TrackPreAuthClick(string targetName)
    {
        // Every pre-auth click from this page is tagged "LoginPage" so it can be told apart from
        // the same targets on other pages.
        _telemetryService.TrackPreAuthClick(targetName, "LoginPage");
    }

    /// <summary>
    /// Renders the login page layout
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants that the renderer uses to match elements between
        // renders. Both branches of each conditional get their own numbers (46/47, 60/61), so the
        // renderer can tell which branch was drawn.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-page");

        builder.OpenComponent<BackgroundMedia>(2);
        builder.AddComponentParameter(3, "ImagePath", "/Assets/loginbackground.png");
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "auth-content");
        builder.AddMarkupContent(7, "<img src=\"Assets/Zaltatec.png\" alt=\"Zaltatec Games\" height=\"156\">\r\n        ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "auth-form");

        // Error message
        if (!string.IsNullOrEmpty(_authError?.Message))
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "error-message");
            builder.AddContent(12, _authError!.Message);
            builder.CloseElement();
        }

        // Email field
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "form-group");
        builder.AddMarkupContent(15, "<label class=\"form-label\">EMAIL</label>\r\n                ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "email");
        builder.AddAttribute(18, "class", "form-input");
        builder.AddAttribute(19, "placeholder", "email address");
        // This value attribute and the oninput binder on the next line make a two-way binding:
        // every keystroke writes _email, and the next render writes it back.
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_email, (CultureInfo?)null));
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, value => _email = value, _email, (CultureInfo?)null));
        // Tells the renderer that the oninput handler updates the value attribute, so re-rendering
        // does not overwrite what the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n\r\n            ");

        // Password field
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-group");
        builder.AddMarkupContent(25, "<label class=\"form-label\">PASSWORD</label>\r\n                ");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "password-input-wrapper");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "type", GetPasswordInputType());
        builder.AddAttribute(30, "class", "form-input password-input-with-toggle");
        builder.AddAttribute(31, "placeholder", "password");
        // Enter in the password field submits the form through HandleKeyPress, just as the login
        // button does.
        builder.AddAttribute(32, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyPress));
        builder.AddAttribute(33, "value", BindConverter.FormatValue(_password, (CultureInfo?)null));
        builder.AddAttribute(34, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n                    ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "password-toggle-btn");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
        builder.AddAttribute(40, "aria-label", _showPassword ? "Hide password" : "Show password");
        builder.AddAttribute(41, "title", _showPassword ? "Hide password" : "Show password");
        builder.AddContent(42, _showPassword ? "Hide" : "Show");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n                ");

        // Password info and forgot password link
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "form-info form-info--space");
        // Re-checked on every render, so the hint appears and disappears as the password is typed;
        // the empty span keeps the forgot link in its place.
        if (IsPasswordValid(_password))
        {
            builder.AddMarkupContent(46, "<span class=\"password-is-valid\">✓ Password meets requirements</span>");
        }
        else
        {
            builder.AddMarkupContent(47, "<span></span>");
        }
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "password-forgot");
        // The click handler is on the wrapping span, so telemetry is recorded while the inner
        // anchor does the navigation.
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickForgotPassword));
        builder.OpenElement(51, "a");
        // The URL is rebuilt each render, so it always carries the current email.
        builder.AddAttribute(52, "href", GetForgotPasswordUrl());
        builder.AddAttribute(53, "class", "link-form-help");
        builder.AddContent(54, "Forgot password?");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n\r\n            ");

        // Login button
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", "btn-login");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogin));
        // Disables the button while a request is in flight; HandleKeyPress checks the same flag
        // for the Enter key.
        builder.AddAttribute(59, "disabled", _isLoading);
        if (_isLoading)
        {
            builder.AddMarkupContent(60, "<span>LOGGING IN...</span>");
        }
        else
        {
            builder.AddMarkupContent(61, "<span>LOGIN</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n\r\n            ");

        // Footer
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "auth-footer");
        builder.AddMarkupContent(65, "<span>No account?</span>\r\n                ");
        builder.OpenElement(66, "span");
        // As with the forgot link, the span records telemetry and the anchor goes to /register.
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickCreateAccount));
        builder.AddMarkupContent(68, "<a href=\"/register\" class=\"link-footer link-footer--right\">Create Account</a>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
