/*
 * Telemetry class and subclass codes; subclass numbers repeat across classes, so GameStart 1 and
 * Login 1 differ only by their class.
 */
namespace RenneNo.Models;

public static class TelemetryMetaClass
{
    public const long Account = 100;
    public const long Gameplay = 200;
    public const long Application = 300;
}

public static class TelemetryMetaSubClass
{
    public const long Login = 1;
    public const long Logout = 2;
    public const long AutoLogin = 3;
    public const long Registration = 4;

    public const long GameStart = 1; 
    public const long GameStop = 2; 

    public const long ApplicationStart = 1;
}
