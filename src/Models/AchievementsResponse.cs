using System.Collections.Generic;
using ZaltatecGames.ClientModels;

namespace RenneNo.Models;

/// <summary>
/// Response holding a list of achievements and their count.
/// </summary>
public class AchievementsResponse
{
    /// <summary>
    /// Either may be null; Count is set separately from the list.
    /// </summary>
    public List<Achievement>? Achievements { get; set; }
    public int? Count { get; set; }
}
