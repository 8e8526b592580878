namespace RenneNo.Data.Runtime;

/// <summary>
/// A zaltatec:// link turned into the page path it opens, with where it came from.
/// </summary>
public readonly record struct DeepLink(string Url, DeepLinkSource Source);
