/*
 * Bundles session tokens, player id, host key and gateway address under camelCase JSON names.
 * Timestamp is set to the UTC creation time in round-trip ("O") format unless overwritten.
 */
using System.Text.Json.Serialization;
using Zaltatec.Client.Core.Data;

namespace RenneNo.Models;

public class GameLaunchToken
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = string.Empty;
    
    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = string.Empty;
    
    [JsonPropertyName("playerId")]
    public string PlayerId { get; set; } = string.Empty;
    
    [JsonPropertyName("hostKey")]
    public HostKey HostKey { get; set; }

    [JsonPropertyName("gatewayUrl")]
    public string GatewayUrl { get; set; } = string.Empty;
    
    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = DateTime.UtcNow.ToString("O");
}
