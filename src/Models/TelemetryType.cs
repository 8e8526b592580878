/*
 * Telemetry event type codes; the value 4 is not assigned.
 */
namespace RenneNo.Models;

public enum TelemetryType
{
    Registration = 1,
    Login = 2,
    Logout = 3,
    
    GameStart = 5,
    GameStop = 6,

    ApplicationStart = 7,
}
