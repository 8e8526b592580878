/*
 * Holds a list of Review and a count; both may be null.
 */
using System.Collections.Generic;
using ZaltatecGames.ClientModels;

namespace RenneNo.Models;

public class ReviewsResponse
{
    public List<Review>? Reviews { get; set; }
    public int? Count { get; set; }
}
