// Stand-in for FolderPicker of CommunityToolkit.Maui.Storage. The native folder dialog is replaced by a
// prompt on the console: a typed folder that exists is picked, an empty line or closed input cancels,
// and a folder that does not exist fails.
namespace CommunityToolkit.Maui.Storage;

public sealed class FolderPicker
{
    public static FolderPicker Default { get; } = new();

    public async Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"FolderPicker: type a folder path and press Enter (an empty line cancels). Current: {initialPath}");
        var line = await Task.Run(Console.ReadLine, cancellationToken).WaitAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(line))
        {
            return new FolderPickerResult(null, new OperationCanceledException("Folder selection was cancelled."));
        }

        var path = Path.GetFullPath(line.Trim());
        if (!Directory.Exists(path))
        {
            return new FolderPickerResult(null, new DirectoryNotFoundException($"The folder '{path}' does not exist."));
        }

        return new FolderPickerResult(new Folder(path), null);
    }
}

public record Folder(string Path);

public record FolderPickerResult(Folder? Folder, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;

    public bool IsCancelled => Exception is OperationCanceledException;
}
