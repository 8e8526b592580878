/*
 * Turns an ApiProblem from the auth service into an AuthErrorInfo that holds a code, an optional
 * field name and a message for display. Both public entry points take the first meaningful
 * detailed message. If none exists, they use the problem's own detail, title or remedy text. They
 * then overwrite the message with a fixed English string when the code is in the known table.
 * Codes outside the table keep the text the server or the fallback chain produced.
 */
using RenneNo.Models;
using System;

namespace RenneNo.Services
{
    public static class AuthErrorMapper
    {
        /// <summary>
        /// Follows the same steps as GetRegistrationError. A table hit overrides server text, so a
        /// code of "PAUTH_0010" yields "Wrong email or password." whatever ErrorMessage said.
        /// </summary>
        public static AuthErrorInfo GetLoginError(ApiProblem problem)
        {
            var info = BuildErrorInfo(problem);
            var mapped = GetMessageForCode(info.Code);
            // Replaces the message only when the table matched, so a null or unknown code leaves
            // the server-derived text in place.
            if (!string.IsNullOrWhiteSpace(mapped)) info.Message = mapped;
            return info;
        }
        public static AuthErrorInfo GetRegistrationError(ApiProblem problem)
        {
            var info = BuildErrorInfo(problem);
            var mapped = GetMessageForCode(info.Code);
            if (!string.IsNullOrWhiteSpace(mapped)) info.Message = mapped;
            return info;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "pauth_0010" finds nothing. A null code also
        /// falls through to the discard arm and returns null.
        /// </summary>
        public static string GetMessageForCode(string errorCode) => errorCode switch
        {
            // Login
            "PAUTH_0010" => "Wrong email or password.", // Incorrect email or password
            "PAUTH_0012" => "Account is locked.", // Account is locked
            "PAUTH_0013" => "Account is blocked.", // Account is blocked

            // Registration / validation
            "PAUTH_0001" => "Missing required value.", // Required value is missing
            "PAUTH_0004" => "Email address is invalid.", // Email address is invalid
            "PAUTH_0005" => "Email address is already in use.", // Email address is already in use
            "PAUTH_0006" => "Password does not meet the password requirements.", // Provided password does not comply with password rules

            "PAUTH_0007" => "Session expired. Please log in again.", // Session has expired
            "PAUTH_0008" => "Session is invalid or expired. Please log in again.", // Session is invalid or expired
            "PAUTH_0009" => "Device mismatch. Please log in again.", // Device mismatch

            // Registration-specific
            "PLREG_0001" => "Missing required value.",
            "PLREG_0004" => "Email address is invalid.",
            "PLREG_0005" => "Email address is already in use.",
            "PLREG_0006" => "Password does not meet the password requirements.",
            "PLREG_0007" => "Display name is already in use.",
            "PLREG_0008" => "You must be at least 18 years old to create an account.",

            _ => null
        };

        /// <summary>
        /// Code and FieldName stay null when no detailed message exists. Whitespace-only field
        /// names become null, so callers can test a single value.
        /// </summary>
        private static AuthErrorInfo BuildErrorInfo(ApiProblem problem)
        {
            var info = new AuthErrorInfo();

            var primaryDetail = GetPrimaryDetailedMessage(problem);

            if (primaryDetail != null)
            {
                info.Code = primaryDetail.ErrorCode?.Code;
                info.FieldName = string.IsNullOrWhiteSpace(primaryDetail.FieldName) ? null : primaryDetail.FieldName;
                info.Message = GetUserMessage(primaryDetail, problem);
                return info;
            }

            info.Message = GetFallbackMessage(problem);
            return info;
        }

        /// <summary>
        /// Prefers the first entry that carries either a code or error text. If every entry is
        /// blank, the first entry is still returned so its field name survives. For example,
        /// entries [blank, {code "PLREG_0005"}] yield the second entry.
        /// </summary>
        private static ApiDetailedMessage? GetPrimaryDetailedMessage(ApiProblem? problem)
        {
            if (problem?.DetailedMessages == null || problem.DetailedMessages.Count == 0)
            {
                return null;
            }

            foreach (var detail in problem.DetailedMessages)
            {
                if (!string.IsNullOrWhiteSpace(detail.ErrorCode?.Code)
                    || !string.IsNullOrWhiteSpace(detail.ErrorMessage))
                {
                    return detail;
                }
            }

            return problem.DetailedMessages[0];
        }

        /// <summary>
        /// Priority is the detail's own ErrorMessage, then the code's DefaultText, then the
        /// problem-level fallback chain.
        /// </summary>
        private static string GetUserMessage(ApiDetailedMessage message, ApiProblem? problem)
        {
            if (!string.IsNullOrWhiteSpace(message.ErrorMessage))
            {
                return message.ErrorMessage;
            }

            if (!string.IsNullOrWhiteSpace(message.ErrorCode?.DefaultText))
            {
                return message.ErrorCode.DefaultText;
            }

            return GetFallbackMessage(problem);
        }

        /// <summary>
        /// Tries Detail, then Title, then Remedy.Description, and finally the literal "Service
        /// down.". Detail and title are trimmed and skipped when they look like JSON, markup or a
        /// URL. Remedy text is returned as is, without trimming or checking.
        /// </summary>
        private static string GetFallbackMessage(ApiProblem? problem)
        {
            if (!string.IsNullOrWhiteSpace(problem?.Detail))
            {
                var detail = problem.Detail.Trim();

                // Avoid dumping raw payloads into the UI
                if (IsUserSafeMessage(detail))
                    return detail;
            }

            if (!string.IsNullOrWhiteSpace(problem?.Title))
            {
                var title = problem.Title.Trim();

                if (IsUserSafeMessage(title))
                    return title;
            }

            if (!string.IsNullOrWhiteSpace(problem?.Remedy?.Description))
                return problem.Remedy.Description;

            return "Service down.";
        }

        static bool IsUserSafeMessage(string message)
        {
            if (message.StartsWith("{", StringComparison.Ordinal)
                || message.StartsWith("[", StringComparison.Ordinal)
                || message.StartsWith("<", StringComparison.Ordinal)) return false;

            if (message.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || message.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

    }
}
