/*
 * Adapts a MAUI file pick result to Blazor's IBrowserFile so pickers can feed components that
 * expect browser uploads. Size and modification time are read once from the file on disk.
 * OpenReadStream enforces the size limit using that cached size and then blocks until the MAUI
 * stream opens.
 */
using Microsoft.AspNetCore.Components.Forms;

namespace RenneNo.Services;

/// <summary>
/// Implementation of IBrowserFile that wraps MAUI FileResult
/// </summary>
public class MauiBrowserFile : IBrowserFile
{
    private readonly FileResult _fileResult;

    public MauiBrowserFile(FileResult fileResult)
    {
        _fileResult = fileResult;
        
        // Try to get file info if available
        try
        {
            // If the file does not exist, no exception occurs: Size stays 0 and LastModified keeps
            // its default value. Only a thrown exception, such as from a null or empty path, takes
            // the fallback below.
            var fileInfo = new FileInfo(fileResult.FullPath);
            if (fileInfo.Exists)
            {
                Size = fileInfo.Length;
                LastModified = new DateTimeOffset(fileInfo.LastWriteTimeUtc);
            }
        }
        catch
        {
            // Fallback to defaults if we can't get file info
            Size = 0;
            LastModified = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Gets the name of the file
    /// </summary>
    public string Name => _fileResult.FileName;

    /// <summary>
    /// Gets the last modified date
    /// </summary>
    public DateTimeOffset LastModified { get; }

    /// <summary>
    /// Gets the size in bytes
    /// </summary>
    public long Size { get; }

    /// <summary>
    /// Gets the content type
    /// </summary>
    public string ContentType => _fileResult.ContentType;

    /// <summary>
    /// Opens a read stream for the file content
    /// </summary>
    public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default)
    {
        // The limit defaults to 512000 bytes. When the size could not be read it is 0, so the
        // check always passes.
        if (Size > maxAllowedSize)
        {
            // Checked before any stream is opened.
            throw new IOException($"The file size {Size} exceeds the maximum allowed size {maxAllowedSize}.");
        }

        // Run the async read stream task synchronously - not ideal but this is how Blazor's interface works
        return Task.Run(async () => await _fileResult.OpenReadAsync(), cancellationToken).Result;
    }
}
