/*
 * Holds a list of Media and a count; both may be null.
 */
using System.Collections.Generic;
using ZaltatecGames.ClientModels;

namespace RenneNo.Models;

public class MediaResponse
{
    public List<Media>? Media { get; set; }
    public int? Count { get; set; }
}
