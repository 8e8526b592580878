// Stand-in for the maker's client model library (namespace ZaltatecGames.ClientModels): only the
// types and members that the launcher uses, shaped as the gateway's JSON (camelCase) carries them.
namespace ZaltatecGames.ClientModels;

/// <summary>Content is a game of the catalogue; Launcher is the launcher's own entry.</summary>
public enum GameEntityType { Content, Launcher }

public enum ENotificationType { News, System, Warning, Achievement, Reward, DLC }

public enum EAchievementType { Notable, ClientUnlock }

public class GameListResponse
{
    public List<GameMetadata>? Games { get; set; }
}

public class GameMetadata
{
    public long GameId { get; set; }
    public long BuildId { get; set; }
    public GameEntityType EntityType { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Library { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Genre { get; set; } = string.Empty;
    public string Developer { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string OfficialWebsite { get; set; } = string.Empty;
    public DateTime ReleaseDate { get; set; }
    public DateTime? LastPublishedAt { get; set; }
    public string LogoPath { get; set; } = string.Empty;
    public string BackgroundImagePath { get; set; } = string.Empty;
    public string BackgroundVideoPath { get; set; } = string.Empty;
    public string DescriptionImagePath { get; set; } = string.Empty;
    public string TermsOfService { get; set; } = string.Empty;
    public string PrivacyPolicy { get; set; } = string.Empty;
}

public class GameBuild
{
    public long Id { get; set; }
    public long GameId { get; set; }
    public string BuildVersion { get; set; } = string.Empty;
    public string BuildUrl { get; set; } = string.Empty;
    public string PatchNotes { get; set; } = string.Empty;
    public DateTime CreateDate { get; set; }
    public DateTime? DeployDate { get; set; }
    public bool IsMandatory { get; set; }
}

/// <summary>The signed-in player's tracking record for one game.</summary>
public class GamePlayer
{
    public bool HasAcceptedTos { get; set; }
    public bool HasReadPrivacyPolicy { get; set; }
    public int PlayCount { get; set; }
    public TimeSpan TimePlayed { get; set; }
}

public class Notification
{
    public long Id { get; set; }
    public long GameId { get; set; }
    public ENotificationType Type { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public DateTime? DeleteDate { get; set; }
}

public class Review
{
    public string Author { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public int Rating { get; set; }
    public int Helpful { get; set; }
    public int NotHelpful { get; set; }
    public DateTime Timestamp { get; set; }
}

public class Media
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

/// <summary>An achievement that an account has earned, with its static definition.</summary>
public class Achievement
{
    public long Id { get; set; }
    public long GameId { get; set; }
    public long StaticAchievementId { get; set; }
    public DateTime AchievedAt { get; set; }
    public AchievementDefinition? StaticDefinition { get; set; }
}

public class AchievementDefinition
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public EAchievementType Type { get; set; }
    public string? NotificationMessage { get; set; }
    public int? NotificationDurationMinutes { get; set; }
}
