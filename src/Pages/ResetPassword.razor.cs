/*
 * Runs the password-reset page reached from a reset link. OnInitializedAsync reads the token from
 * the query string and checks it with the API. If the token is missing or the check fails, the
 * page leaves for the home page; otherwise it sets _state and _isTokenValid, which BuildRenderTree
 * reads to pick what to show. While the token is usable, the key and click handlers call
 * SendPassword. SendPassword validates the input in the NewPasswordInput reference captured during
 * rendering, posts the new password and moves _state to Success or Error.
 */
using RenneNo.Components;
using RenneNo.Data.Runtime;
using RenneNo.Models;
using RenneNo.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Zaltatec.API;

using System.Web;
using System.Collections.Specialized;

namespace RenneNo.Pages;

[Route("/reset-password")]
public class ResetPassword(
    NavigationManager navigationManager,
    IApiClient apiClient) : ComponentBase
{
    #region Controls

    private readonly NavigationManager _navigationManager = navigationManager;
    private readonly IApiClient _apiClient = apiClient;

    /// <summary>
    /// Message for the error banner; when it is null, GetErrorMessage falls back to a generic text.
    /// </summary>
    private AuthErrorInfo? _authError;
    /// <summary>
    /// Holds the token only after the API has confirmed it is valid; SendPassword sends this stored
    /// copy.
    /// </summary>
    private string _token = string.Empty;

    /// <summary>
    /// Stays at the enum's default until OnInitializedAsync assigns Error or Idle, and
    /// BuildRenderTree reads the default as "still validating".
    /// </summary>
    private PasswordResetUIState _state;
    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree, so it is null until the form
    /// has rendered at least once.
    /// </summary>
    private NewPasswordInput? _newPasswordInput;

    /// <summary>
    /// Chooses between the password form and the "send new link" button. It is set only once the
    /// token is confirmed valid, and SendPassword clears it when the server rejects the token as
    /// invalid or expired.
    /// </summary>
    private bool _isTokenValid = false;

    #endregion
    #region Lifecycle

    protected override async Task OnInitializedAsync()
    {
        // Extract token from URL
        Uri uri = _navigationManager.ToAbsoluteUri(_navigationManager.Uri);
        // Query parsing URL-decodes the value, so an encoded token reaches the API in its decoded
        // form.
        NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);
        string? token = queryParams["token"];

        // A missing or blank token leaves the page without showing any error.
        if (string.IsNullOrWhiteSpace(token))
        {
            PathHelper.Log("[ResetPassword] The reset token was not found.");
            // replace: true swaps out the current history entry, so Back does not return to the
            // reset URL.
            _navigationManager.NavigateTo("/", replace: true);
            return;
        }

        // Validate token with API
        APIResponse<PasswordResetTokenState> validationResponse = await _apiClient.ValidatePasswordResetTokenAsync(token);

        // This is a failed API call rather than a bad token, and it is handled like a missing
        // token: log and redirect.
        if (validationResponse.Succeeded is false)
        {
            PathHelper.Log($"[ResetPassword] The attempt to validate the reset token failed with code {validationResponse.ResponseCode}");
            _navigationManager.NavigateTo("/", replace: true);
            return;
        }

        // Handle different token states
        if (validationResponse.Data != PasswordResetTokenState.Valid)
        {
            // Any token state other than Expired or Invalid gets the generic message.
            // _isTokenValid stays false, so the page shows this error with the "send new link"
            // button.
            string errorMessage = validationResponse.Data switch
            {
                PasswordResetTokenState.Expired => "The reset link has expired. Please request a new password reset.",
                PasswordResetTokenState.Invalid => "The reset link is invalid or has already been used. Please request a new password reset.",
                _ => "An unexpected error occurred. Please request a new password reset."
            };

            // Logs the enum name in lower case, for example "The reset token is expired."
            PathHelper.Log($"[ResetPassword] The reset token is {validationResponse.Data.ToString().ToLowerInvariant()}.");
            _authError = new AuthErrorInfo { Message = errorMessage };
            _state = PasswordResetUIState.Error;
            return;
        }

        // Token is valid - store it for later use
        _token = token;
        // The fields are set after every early return, so a rendered form always has a confirmed
        // token behind it.
        _isTokenValid = true;
        _state = PasswordResetUIState.Idle;
    }

    #endregion
    #region Templates

    private string GetErrorMessage()
    {
        return _authError != null
            ? _authError.Message
            : $"An error occurred while setting the new password. Please try again.";
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the diffing can match elements between
    /// renders; each branch uses its own distinct numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Still validating the reset token
        if (_state == default)
        {
            // Shown only until OnInitializedAsync assigns a state; a redirect can also happen
            // while this notice is up.
            builder.OpenComponent<TransitionNotice>(0);
            builder.AddComponentParameter(1, "Title", "Reset Password");
            builder.AddComponentParameter(2, "Subtitle", "Validating reset token...");
            builder.AddComponentParameter(3, "LogoPath", "Assets/Zaltatec.png");
            builder.AddComponentParameter(4, "BackgroundImagePath", "/Assets/loginbackground.png");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "basic-page");

        builder.OpenComponent<BackgroundMedia>(7);
        builder.AddComponentParameter(8, "ImagePath", "/Assets/loginbackground.png");
        builder.AddComponentParameter(9, "SoundsEnabled", false);
        builder.AddComponentParameter(10, "MasterVolume", 0d);
        builder.AddComponentParameter(11, "ShowVideo", false);
        builder.CloseComponent();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "auth-content");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "auth-form");
        // The title and an empty form-group div are emitted as one static markup block.
        builder.AddMarkupContent(16, "<h2 class=\"form-title\">RESET PASSWORD</h2><div class=\"form-group\"></div>");

        // The banner shows for token errors found at start-up and for failures from SendPassword.
        if (_state == PasswordResetUIState.Error)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "error-message");
            builder.AddContent(19, GetErrorMessage());
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form-group");

        // The token may be invalid either from the start or after a failed submit; both cases fall
        // through to the "send new link" button.
        if (_isTokenValid)
        {
            if (_state == PasswordResetUIState.Success)
            {
                builder.AddMarkupContent(22, "<div class=\"info-message centered\">Your password was changed successfully.</div>");
            }
            else
            {
                builder.OpenComponent<NewPasswordInput>(23);
                // Both fields share one key handler, so Enter in either field submits.
                builder.AddComponentParameter(24, "OnKeyPressPassword", new Action<KeyboardEventArgs>(OnKeyPress));
                builder.AddComponentParameter(25, "OnKeyPressConfirmPassword", new Action<KeyboardEventArgs>(OnKeyPress));
                // Keeps a handle on the rendered input so SendPassword can ask it for validation
                // and the password.
                builder.AddComponentReferenceCapture(26, value => _newPasswordInput = (NewPasswordInput)value);
                builder.CloseComponent();

                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "btn-login");
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickSendPassword));
                // Disabling the button while Sending stops a second click from starting a parallel
                // request.
                builder.AddAttribute(30, "disabled", _state == PasswordResetUIState.Sending);
                if (_state == PasswordResetUIState.Sending)
                {
                    builder.AddMarkupContent(31, "<span>SETTING PASSWORD...</span>");
                }
                else
                {
                    builder.AddMarkupContent(32, "<span>SET PASSWORD</span>");
                }
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn-login");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickSendLink));
            builder.AddMarkupContent(36, "<span>SEND NEW LINK</span>");
            builder.CloseElement();
        }

        // The footer sits inside the form-group div opened above.
        builder.AddMarkupContent(37, "<div class=\"auth-footer\"><a href=\"/login\" class=\"link-footer\">Return to Login</a></div>");

        // These four closes match the form-group, auth-form, auth-content and basic-page divs,
        // innermost first.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion    
    #region Handlers

    private void OnClickSendLink()
    {
        // Sends the user back to request a fresh reset email, replacing this page in history.
        _navigationManager.NavigateTo("/forgot-password", replace: true);
    }

    private void OnClickSendPassword()
    {
        // Not awaited; SendPassword reports its progress through StateHasChanged calls of its own.
        SendPassword();
    }

    private void OnKeyPress(KeyboardEventArgs e)
    {
        // The Sending check stops Enter from submitting again while a request is in flight, just
        // as the disabled button does for clicks.
        if (e.Key == "Enter" && _state != PasswordResetUIState.Sending)
        {
            SendPassword();
        }
    }

    /// <summary>
    /// async void lets the synchronous handlers start it. Each state change calls StateHasChanged
    /// explicitly, because no awaited task exists to trigger a re-render.
    /// </summary>
    private async void SendPassword()
    {
        // Validate passwords before sending
        string? validatedPassword = null;
        // Checks run in order (empty, requirements, match), and only the first failure is
        // reported.
        if (_newPasswordInput != null)
        {
            if (!_newPasswordInput.HasEnteredPassword())
            {
                _state = PasswordResetUIState.Error;
                _authError = new AuthErrorInfo { Message = "Please enter a password." };
                StateHasChanged();
                return;
            }
            else if (!_newPasswordInput.IsPasswordValid())
            {
                _state = PasswordResetUIState.Error;
                _authError = new AuthErrorInfo { Message = "Password does not meet the requirements." };
                StateHasChanged();
                return;
            }
            else if (!_newPasswordInput.PasswordsMatch())
            {
                _state = PasswordResetUIState.Error;
                _authError = new AuthErrorInfo { Message = "Passwords do not match." };
                StateHasChanged();
                return;
            }
            else
            {
                validatedPassword = _newPasswordInput.GetValidatedPassword();
            }
        }

        // Also catches the case where the input reference was never captured, or where
        // GetValidatedPassword returned null.
        if (validatedPassword is null)
        {
            _state = PasswordResetUIState.Error;
            _authError = new AuthErrorInfo { Message = "Invalid password." };
            StateHasChanged();
            return;
        }

        // Passwords are valid, proceed with reset
        _state = PasswordResetUIState.Sending;
        _authError = null;
        // Renders the Sending state before the await, so the button shows "SETTING PASSWORD..."
        // during the request.
        StateHasChanged();

        try
        {
            APIResponse response = await _apiClient.ResetPasswordAsync(_token, validatedPassword);

            if (response.Succeeded)
            {
                PathHelper.Log("[ResetPassword] Password set successfully.");
                _state = PasswordResetUIState.Success;
            }
            else
            {
                // Extract error details from the error response
                if (response.ErrorData != null)
                {
                    string detail = response.ErrorData.Detail;
                    Zaltatec.API.Remedy remedy = response.ErrorData.Remedy;
                    // Prefers the remedy's description and falls back to the detail text when the
                    // description is blank.
                    string errorMessage = remedy.Description;
                    if (string.IsNullOrWhiteSpace(errorMessage))
                    {
                        errorMessage = detail; // Fallback to detail
                    }

                    // Check for error codes that indicate the token can no longer be used.
                    if (remedy.RemedyCode == "RESET_TOKEN_INVALID" ||
                        remedy.RemedyCode == "RESET_TOKEN_EXPIRED")
                    {
                        // A token the server calls invalid or expired makes the next render swap
                        // the form for the "send new link" button.
                        _isTokenValid = false;
                    }

                    PathHelper.Log($"[ResetPassword] Password set failed: {detail}");
                    _authError = new AuthErrorInfo { Message = errorMessage };
                }
                else
                {
                    string errorMessage = "An unexpected error occurred while setting the password.";
                    PathHelper.Log($"[ResetPassword] Password set failed: {errorMessage}");
                    _authError = new AuthErrorInfo { Message = errorMessage };
                }
            }
        }
        catch (Exception exception)
        {
            // Only the exception message is logged; the user sees a fixed "Service down." text.
            PathHelper.Log($"[ResetPassword] Password set failed: {exception.Message}");
            _authError = new AuthErrorInfo { Message = $"Service down." };
        }
        finally
        {
            // Every outcome that is not Success, including exceptions and failed responses, ends
            // in Error, so the button is enabled again.
            if (_state != PasswordResetUIState.Success)
            {
                _state = PasswordResetUIState.Error;
            }
            StateHasChanged();
        }
    }

    #endregion
}
