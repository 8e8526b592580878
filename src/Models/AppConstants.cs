/*
 * Shared constants: the gateway base address and the game executable's file name.
 */
namespace RenneNo.Models;

public static class AppConstants
{
    public const string GatewayUrl = "https://game-gateway.example";
    public const string ExecutableName = "FatalFrontier1869.exe";
}
