namespace RenneNo.Models;

/// <summary>
/// Bodies of the gateway's game-player tracking calls.
/// </summary>
public class GamePlayerAcceptanceRequest
{
    public long GameId { get; set; }
    public DateTime? AcceptedAt { get; set; }
}

public class GamePlayerPlayTimeRequest
{
    public long GameId { get; set; }
    public long SessionSeconds { get; set; }
    public DateTime? EndedAt { get; set; }
}

public class GamePlayerPlayCountRequest
{
    public long GameId { get; set; }
    public DateTime? StartedAt { get; set; }
}

public class GamePlayerInstallRequest
{
    public long GameId { get; set; }
    public DateTime? InstalledAt { get; set; }
}

/// <summary>
/// Reply shape <c>{ "data": ... }</c> of some gateway routes.
/// </summary>
public class ApiResponse<T>
{
    public T? Data { get; set; }
}
