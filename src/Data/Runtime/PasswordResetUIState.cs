namespace RenneNo.Data.Runtime;

/// <summary>
/// Represents the possible states of the password reset request flow.
/// Drives the reset page. Sending disables the button, Success replaces the form with the notice,
/// and Error shows the message.
/// </summary>
public enum PasswordResetUIState
{
    /// <summary>
    /// Initial state when the password reset page loads.
    /// </summary>
    Initializing,

    /// <summary>
    /// Idle state and ready to request the password reset.
    /// </summary>
    Idle,

    /// <summary>
    /// Sending the password reset link or authenticating.  Waiting for a response.
    /// </summary>
    Sending,  

    /// <summary>
    /// User email requested successfully.
    /// </summary>
    Success,

    /// <summary>
    /// Unable to send password reset link.
    /// </summary>
    Error  
}
