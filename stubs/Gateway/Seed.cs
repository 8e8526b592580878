// Stand-in for the game gateway: the shape of seed.json, the data the stand-in starts from (the
// catalogue the real gateway keeps in its database, token lifetimes, demo accounts).
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaltatecGames.ClientModels;

namespace Gateway;

public class Seed
{
    public double AccessTokenMinutes { get; set; } = 15;
    public double RefreshTokenDays { get; set; } = 30;
    public double ResetTokenMinutes { get; set; } = 30;
    public List<SeedAccount> Accounts { get; set; } = [];
    /// <summary>Lines of the terms of service, given to every game that has none of its own.</summary>
    public List<string> TermsOfService { get; set; } = [];
    public List<string> PrivacyPolicy { get; set; } = [];
    public SeedEntry Launcher { get; set; } = new();
    public List<SeedEntry> Games { get; set; } = [];

    public static Seed Load(string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<Seed>(stream, options)
            ?? throw new InvalidDataException("Seed file is empty: " + path);
    }
}

public class SeedAccount
{
    public string PlayerId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DateOfBirth { get; set; } = string.Empty;
}

/// <summary>A catalogue entry (a game or the launcher) with everything the gateway serves for it.</summary>
public class SeedEntry
{
    public GameMetadata Meta { get; set; } = new();
    /// <summary>Name of the game's executable inside its build zip.</summary>
    public string Executable { get; set; } = "Game.exe";
    public List<GameBuild> Builds { get; set; } = [];
    public List<Media> Media { get; set; } = [];
    public List<Notification> Notifications { get; set; } = [];
    public List<Review> Reviews { get; set; } = [];
    public List<SeedAchievement> Achievements { get; set; } = [];
}

/// <summary>An achievement definition and the play count that unlocks it.</summary>
public class SeedAchievement
{
    public long StaticAchievementId { get; set; }
    public int UnlockAtPlayCount { get; set; }
    public AchievementDefinition Definition { get; set; } = new();
}
