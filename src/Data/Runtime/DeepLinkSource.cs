namespace RenneNo.Data.Runtime;

/// <summary>
/// Identifies the origin of a deep link request.
/// </summary>
public enum DeepLinkSource
{
    /// <summary>Origin is unspecified.</summary>
    Unknown = 0,

    /// <summary>Link was provided as a command-line argument.</summary>
    CommandLine = 1,

    /// <summary>Link was delivered via a named pipe.</summary>
    NamedPipe = 2
}
