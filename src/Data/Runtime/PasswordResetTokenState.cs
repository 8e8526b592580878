/*
 * Result of checking a password reset token; Undefined is the default.
 */
namespace RenneNo.Data.Runtime;

public enum PasswordResetTokenState
{
    Undefined,
    Valid,
    Expired,
    Invalid
}
