/*
 * Defines the JSON bodies for password-recovery requests and the reply to a reset-token check. The
 * attribute names fix the wire keys, so renaming a C# property does not change what is sent.
 */
using System.Text.Json.Serialization;

namespace RenneNo.API.Payloads
{
    internal readonly struct ForgotPasswordRequest
    {
        [JsonPropertyName("email")]
        public string Email { get; }

        public ForgotPasswordRequest(string email)
        {
            Email = email;
        }
    }

    internal readonly struct ResetPasswordRequest
    {
        [JsonPropertyName("token")]
        public string Token { get; }

        [JsonPropertyName("newPassword")]
        public string NewPassword { get; }

        public ResetPasswordRequest(string token, string newPassword)
        {
            Token = token;
            NewPassword = newPassword;
        }
    }

    internal readonly struct ValidatePasswordResetTokenRequest
    {
        [JsonPropertyName("token")]
        public string Token { get; }

        public ValidatePasswordResetTokenRequest(string token)
        {
            Token = token;
        }
    }

    /// <summary>
    /// Unlike the request types, this one is mutable with a public setter, so the deserializer can
    /// fill Status on a default instance.
    /// </summary>
    internal struct ValidatePasswordResetTokenResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }
    }
}
