/*
 * Runs the registration page: it renders fields for email, display name, password and date of
 * birth, and HandleRegister checks them before calling the API client's register endpoint. The
 * password lives inside a NewPasswordInput child component. The page captures a reference to that
 * component while rendering and, after validation, asks it for the checked password. On success
 * the page records telemetry, awaits the player profile and navigates home; on failure it stores
 * an AuthErrorInfo that the next render shows above the form.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RenneNo.Services;
using RenneNo.Models;
using RenneNo.Components;

namespace RenneNo.Pages;

/// <summary>
/// Register page code-behind
/// </summary>
[Route("/register")]
public class Register : ComponentBase
{
    private readonly NavigationManager _navigationManager;
    private readonly IApiClient _apiClient;
    private readonly ITelemetryService _telemetryService;
    private string _email;
    private string _displayName;
    private DateTime? _dateOfBirth;
    /// <summary>
    /// Null means no error banner; each failed check replaces it, and it is cleared only once all
    /// checks pass.
    /// </summary>
    private RenneNo.Models.AuthErrorInfo? _authError;
    /// <summary>
    /// True while the register request is pending; it disables the create button and swaps its
    /// label.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set by the reference capture in BuildRenderTree, so it stays null until the first render has
    /// run.
    /// </summary>
    private NewPasswordInput? _newPasswordInput;

    /// <summary>
    /// Initializes a new Register page (injected dependencies)
    /// </summary>
    public Register(NavigationManager navigationManager, IApiClient apiClient, ITelemetryService telemetryService)
    {
        _navigationManager = navigationManager;
        _apiClient = apiClient;
        _telemetryService = telemetryService;
        _email = string.Empty;
        _displayName = string.Empty;
    }

    /// <summary>
    /// Handles the registration process, validating user input and submitting to API.
    /// </summary>
    private async Task HandleRegister()
    {
        // Stays null unless the child component exists and passes all three of its checks.
        string? validatedPassword = null; // Password read only after successful validation

        // The checks run in a fixed order (email, display name, password entered, password rules,
        // confirmation, date of birth, age), and only the first failure is shown.
        if (string.IsNullOrWhiteSpace(_email))
        {
            _authError = new RenneNo.Models.AuthErrorInfo { Message = "Please enter your email address." };
            return;
        }

        if (string.IsNullOrWhiteSpace(_displayName))
        {
            _authError = new RenneNo.Models.AuthErrorInfo { Message = "Please enter a display name." };
            return;
        }

        // Validate password through the component reference
        if (_newPasswordInput != null)
        {
            if (!_newPasswordInput.HasEnteredPassword())
            {
                _authError = new RenneNo.Models.AuthErrorInfo { Message = "Please enter a password." };
                return;
            }

            if (!_newPasswordInput.IsPasswordValid())
            {
                _authError = new RenneNo.Models.AuthErrorInfo { Message = "Password does not meet the requirements." };
                return;
            }

            // Check password confirmation
            if (!_newPasswordInput.PasswordsMatch())
            {
                _authError = new RenneNo.Models.AuthErrorInfo { Message = "Passwords do not match." };
                return;
            }

            // Only read the password here, after all validations are complete
            validatedPassword = _newPasswordInput.GetValidatedPassword();
        }

        // If the password component has not been captured yet, the code reaches this check with
        // null and shows "Invalid password." instead of a more specific message.
        if (validatedPassword == null)
        {
            _authError = new RenneNo.Models.AuthErrorInfo { Message = "Invalid password." };
            return;
        }

        if (!_dateOfBirth.HasValue)
        {
            _authError = new RenneNo.Models.AuthErrorInfo { Message = "Please enter your date of birth." };
            return;
        }

        // Validate age (must be at least 18)
        var age = DateTime.Today.Year - _dateOfBirth.Value.Year;
        // Subtracting years alone overcounts when this year's birthday is still ahead. Example:
        // someone whose 18th birthday is tomorrow first gets 18; their birth date is later than
        // today minus 18 years, so age drops to 17 and they are rejected.
        if (_dateOfBirth.Value > DateTime.Today.AddYears(-age)) age--;
        // Someone whose 18th birthday is today passes, because their birth date equals today minus
        // 18 years rather than exceeding it.
        if (age < 18)
        {
            _authError = new RenneNo.Models.AuthErrorInfo { Message = "You must be at least 18 years old to create an account." };
            return;
        }

        _isLoading = true;
        // Clears any earlier error only once every check has passed, then re-renders to show
        // "CREATING ACCOUNT..." before the await.
        _authError = null;
        StateHasChanged();

        try
        {
            // The email and display name are trimmed; the password is sent exactly as the
            // component returned it.
            var result = await _apiClient.RegisterAsync(_email.Trim(), validatedPassword, _displayName.Trim(), _dateOfBirth.Value);
            
            if (result is null)
            {
                _authError = new RenneNo.Models.AuthErrorInfo { Message = "An unexpected error occurred. Please try again." };
                return;
            }

            if (result.Success)
            {
                // Track registration telemetry for register success
                _telemetryService.TrackRegistration();
                // Redirect to dashboard after successful registration
                await _apiClient.GetPlayerProfileAsync();
                // Runs only after the profile fetch finishes; an exception from that fetch lands
                // in the catch below.
                _navigationManager.NavigateTo("/", forceLoad: false, replace: true);
            }
            else
            {
                // AuthErrorMapper turns result.Problem into user-facing text.
                _authError = Services.AuthErrorMapper.GetRegistrationError(result.Problem);
                return;
            }
        }
        catch (Exception)
        {
            _authError = new RenneNo.Models.AuthErrorInfo { Message = "Unable to connect to server. Please check your connection." };
            return;
        }
        finally
        {
            // Runs after every return inside the try, so the button is always enabled again.
            _isLoading = false;
            StateHasChanged();
        }
    }

    private void OnClickLogin()
    {
        TrackPreAuthClick("Login");
    }

    private void TrackPreAuthClick(string targetName)
    {
        // Clicks from this page are tagged "RegisterPage".
        _telemetryService.TrackPreAuthClick(targetName, "RegisterPage");
    }

    /// <summary>
    /// Renders the registration page layout
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants for render diffing; the error banner and the
        // two button labels each use their own numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-page");

        builder.OpenComponent<BackgroundMedia>(2);
        builder.AddComponentParameter(3, "ImagePath", "/Assets/loginbackground.png");
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n    \r\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "auth-content");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "auth-form registration-form");

        // Error message
        if (!string.IsNullOrEmpty(_authError?.Message))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "error-message");
            builder.AddContent(11, _authError!.Message);
            builder.CloseElement();
        }

        // Email field
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-group");
        builder.AddMarkupContent(14, "<label class=\"form-label\">EMAIL</label>\r\n                ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "email");
        builder.AddAttribute(17, "class", "form-input");
        builder.AddAttribute(18, "placeholder", "email address");
        // This value attribute and the oninput binder on the next line make a two-way binding that
        // updates the field on every keystroke.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_email, (CultureInfo?)null));
        builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => _email = value, _email, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n\r\n            ");

        // Display name field
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "form-group");
        builder.AddMarkupContent(24, "<label class=\"form-label\">DISPLAY NAME</label>\r\n                ");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "text");
        builder.AddAttribute(27, "class", "form-input");
        builder.AddAttribute(28, "placeholder", "display name");
        builder.AddAttribute(29, "value", BindConverter.FormatValue(_displayName, (CultureInfo?)null));
        builder.AddAttribute(30, "oninput", EventCallback.Factory.CreateBinder(this, value => _displayName = value, _displayName, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n\r\n            ");

        // Password input component
        builder.OpenComponent<NewPasswordInput>(32);
        // Stores the child component's instance so HandleRegister can call its validation methods.
        builder.AddComponentReferenceCapture(33, component => _newPasswordInput = (NewPasswordInput)component);
        builder.CloseComponent();
        builder.AddMarkupContent(34, "\r\n\r\n            ");

        // Date of birth field
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "form-group");
        builder.AddMarkupContent(37, "<label class=\"form-label\">DATE OF BIRTH</label>\r\n                ");
        // Unlike the other fields, the date is bound through component parameters: ValueChanged
        // writes the picked date, or null, into _dateOfBirth.
        builder.OpenComponent<InputDate<DateTime?>>(38);
        builder.AddComponentParameter(39, "class", "form-input");
        builder.AddComponentParameter(40, "Value", _dateOfBirth);
        builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => _dateOfBirth = value));
        // Gives InputDate an expression that identifies the bound field.
        builder.AddComponentParameter(42, "ValueExpression", (Expression<Func<DateTime?>>)(() => _dateOfBirth));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n\r\n            ");

        // Create account button
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "btn-login");
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRegister));
        // Blocks repeat clicks while a request is pending.
        builder.AddAttribute(47, "disabled", _isLoading);
        if (_isLoading)
        {
            builder.AddMarkupContent(48, "<span>CREATING ACCOUNT...</span>");
        }
        else
        {
            builder.AddMarkupContent(49, "<span>CREATE ACCOUNT</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n\r\n            ");

        // Footer
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "auth-footer");
        builder.AddMarkupContent(53, "<span>Already have an account?</span>\r\n                ");
        builder.OpenElement(54, "span");
        // The span records telemetry; the anchor inside it does the navigation to /login.
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickLogin));
        builder.AddMarkupContent(56, "<a href=\"/login\" class=\"link-footer link-footer--right\">Login</a>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
