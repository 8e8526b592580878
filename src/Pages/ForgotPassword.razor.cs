/*
 * Backs the forgot-password page: it prefills the email from the query string, sends a reset
 * request through the API client, and turns the outcome into a PasswordResetUIState and an error
 * message for the markup. SendResetRequest moves the state to Sending, then to Success or Error.
 * GetErrorMessage reads the AuthErrorInfo that SendResetRequest leaves behind, and GetLoginUrl
 * carries the typed email back to the login page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using RenneNo.Models;
using RenneNo.Services;
using System;
using System.Web;
using RenneNo.Data.Runtime;

namespace RenneNo.Pages;

[Route("/forgot-password")]
public  partial class ForgotPassword : ComponentBase
{
    private readonly NavigationManager _navigationManager;
    private readonly IApiClient _apiClient;
    private readonly ITelemetryService _telemetryService;

    /// <summary>
    /// Set by SendResetRequest on every failure and cleared when a request starts; while it is
    /// null, GetErrorMessage falls back to its generic text.
    /// </summary>
    private AuthErrorInfo? _authError;

    public ForgotPassword(NavigationManager navigationManager, IApiClient apiClient, ITelemetryService telemetryService)
    {
        _navigationManager = navigationManager;
        _apiClient = apiClient;
        _telemetryService = telemetryService;

        _email = string.Empty;
    }

    private string _email;

    private PasswordResetUIState _state;

    protected override void OnInitialized()
    {
        // Only a non-blank email parameter replaces the empty default, so
        // /forgot-password?email=%20 decodes to a space and leaves the field empty.
        var query = HttpUtility.ParseQueryString(_navigationManager.ToAbsoluteUri(_navigationManager.Uri).Query);
        var email = query["email"];
        if (!string.IsNullOrWhiteSpace(email))
        {
            _email = email;
        }
        _state = PasswordResetUIState.Idle;
    }

    private string GetErrorMessage()
    {
        if (_authError != null)
        {
            return _authError.Message;
        }

        return "An error occurred while sending the password reset link. Please try again.";
    }

    private string GetLoginUrl()
    {
        var url = $"/login";
        var trimmedEmail = _email.Trim();
        if (!string.IsNullOrWhiteSpace(trimmedEmail))
        {
            url += $"?email={Uri.EscapeDataString(trimmedEmail)}";
        }
        return url;
    }

    private void OnClickLogin()
    {
        TrackPreAuthClick("Login");
    }

    private void OnClickSend()
    {
        SendResetRequest();
    }

    private void OnKeyPress(KeyboardEventArgs e)
    {
        // Enter is ignored while a request is in flight, so a held or repeated key does not send
        // duplicate requests.
        if (e.Key == "Enter" && _state != PasswordResetUIState.Sending)
        {
            SendResetRequest();
        }
    }

    private async void SendResetRequest()
    {
        // Trimming writes back to the bound field, so the form shows the same value that is sent.
        _email = _email.Trim();

        // Validate inputs
        if (string.IsNullOrWhiteSpace(_email))
        {
            this._state = PasswordResetUIState.Error;
            _authError = new AuthErrorInfo { Message = "Please enter your email address." };
            return;
        }

        _state = PasswordResetUIState.Sending;
        _authError = null;
        // Rendered before the await so the Sending state, which disables the button, is visible
        // while the request runs.
        StateHasChanged();

        try
        {
            var response = await _apiClient.RequestPasswordResetAsync(_email);

            // Handle response
            if (response.Succeeded)
            {
                PathHelper.Log("[ForgotPassword] Password reset request sent successfully.");
                this._state = PasswordResetUIState.Success;
            }
            else
            {
                string? mappedMessage = null;
                if (response.ErrorData != null)
                {
                    // A null DetailedMessages array gives a null length, so the comparison is
                    // false and the loop is skipped. Otherwise the first code with a mapped
                    // message wins, and each unmapped code before it is logged.
                    for (int i = 0; i < response.ErrorData.DetailedMessages?.Length; i++)
                    {
                        var code = response.ErrorData.DetailedMessages[i].ErrorCode;
                        mappedMessage = AuthErrorMapper.GetMessageForCode(code);
                        if (mappedMessage != null)
                            break;
                        PathHelper.Log($"[ForgotPassword] Unmapped error code: {code}");
                    }
                    // The problem title is used when no code maps to a message.
                    if (mappedMessage == null)
                        mappedMessage = response.ErrorData.Title;

                    PathHelper.Log($"[ForgotPassword] Password reset request failed: {response.ErrorData.Detail}");

                    _authError = new AuthErrorInfo { Message = mappedMessage };
                }
                else
                {
                    string failedMessage = "An unexpected error occurred while sending the password reset request.";
                    PathHelper.Log($"[ForgotPassword] Password reset request failed: {failedMessage}");

                    _authError = new AuthErrorInfo { Message = failedMessage };
                }
            }
        }
        catch (Exception ex)
        {
            // Something went wrong with request itself (networking).
            PathHelper.Log($"[ForgotPassword] Password reset request failed: {ex.Message}");

            _authError = new AuthErrorInfo { Message = "Service down." };

        }
        finally 
        {
            // Any path that did not reach Success, including failed responses and thrown
            // exceptions, ends in Error, and the final render shows it.
            if (this._state != PasswordResetUIState.Success)
            {
                this._state = PasswordResetUIState.Error;
            }
            StateHasChanged();
        }
    }

    private void TrackPreAuthClick(string targetName)
    {
        _telemetryService.TrackPreAuthClick(targetName, "ForgotPasswordPage");
    }
}
