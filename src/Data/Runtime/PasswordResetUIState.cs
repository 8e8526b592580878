namespace RenneNo.Data.Runtime;

/// <summary>
/// Drives the reset page. Sending disables the button, Success replaces the form with the notice,
/// and Error shows the message.
/// </summary>
public enum PasswordResetUIState
{
    Idle,
    Sending,
    Success,
    Error
}
