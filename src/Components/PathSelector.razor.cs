using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RenneNo.Components;

/// <summary>
/// A path input box with a file picker button.
/// </summary>
public class PathSelector : ComponentBase
{
    private string _initialPath = string.Empty;
    private string _errorMessage = string.Empty;
    private string _path = string.Empty;

    /// <summary>
    /// The path to initialize the component with.
    /// </summary>
    [Parameter]
    public string InitialPath
    {
        get { return _initialPath; }
        set
        {
            // Only a changed value overwrites Path, so re-rendering the parent with the same
            // InitialPath keeps a path the user has since picked.
            if (_initialPath != value)
            {
                _initialPath = value;
                Path = value;
            }
        }
    }

    /// <summary>
    /// An action to do when a path is changed. The string parameter will be a new, valid path.
    /// </summary>
    [Parameter]
    public EventCallback<string> PathChanged { get; set; }

    /// <summary>
    /// An error message that appeared in response to being unable to set a new path. 
    /// </summary>
    public string ErrorMessage
    {
        get { return _errorMessage; }
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// The installation directory where games are/will be installed.
    /// </summary>
    public string Path
    {
        get { return _path; }
        set
        {
            if (_path != value)
            {
                _path = value;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Convenience method for determine if the user's installation directory exists.
    /// </summary>
    private bool PathExists
    {
        get
        {
            // Blank or whitespace paths count as missing without touching the file system.
            return !string.IsNullOrWhiteSpace(Path) && Directory.Exists(Path);
        }
    }

    /// <summary>
    /// Change the installation directory. The user will be shown a picker and the old installation directory will be preloaded.
    /// </summary>
    private async Task OnClickBrowseInstallationDirectory()
    {
        // Clearing first means an error from an earlier attempt disappears as soon as a new browse
        // starts.
        ErrorMessage = string.Empty;
        var previousPath = Path;
        try
        {
            // The current path is handed to the picker as its starting folder, so an empty or
            // missing path still opens the picker.
            FolderPickerResult result = await FolderPicker.Default.PickAsync(Path);
            if (result.IsSuccessful && result.Folder != null)
            {
                Path = result.Folder.Path;
                StateHasChanged();
                // Listeners are told only after a successful pick, never when the value arrives
                // through InitialPath.
                await PathChanged.InvokeAsync(Path);
            }
            else if (result.IsCancelled == false)
            {
                // A failed pick that was not a cancel is thrown only so the catch below sets the
                // shared error text; a cancel leaves the old path and no error.
                throw new Exception("Folder selection failed.");
            }
        }
        catch (Exception ex)
        {
            // A listener that failed has not taken the new path, so the old one is shown again.
            Path = previousPath;
            Services.PathHelper.Log($"[PathSelector] Folder change failed: {ex.Message}");
            ErrorMessage = "Failed to change the installation directory. Please try again.";
        }
    }

    /// <summary>
    /// Renders the path row with its browse button and, when present, the error message.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position; conditional blocks keep their own
        // numbers so the diff matches regions between renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "selector-info-row");

        builder.OpenElement(2, "div");
        // A missing path keeps its text but gets the faulted class and, below, a warning sign.
        string valueClass = "selector-info-value " + (PathExists ? "" : "selector-info-value-faulted");
        builder.AddAttribute(3, "class", valueClass);
        builder.OpenElement(4, "span");
        builder.AddContent(5, Path);
        builder.CloseElement();
        if (!PathExists)
        {
            builder.AddMarkupContent(6, "<span class=\"selector-warning\" title=\"The directory cannot be found.\">⚠</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(7, "\r\n    ");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "selector-btn-container");
        builder.OpenElement(10, "button");
        EventCallback<MouseEventArgs> onBrowse = EventCallback.Factory.Create<MouseEventArgs>(this, OnClickBrowseInstallationDirectory);
        builder.AddAttribute(11, "onclick", onBrowse);
        builder.AddContent(12, "Browse...");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "status-message error");
            builder.AddAttribute(15, "style", "margin-top: 12px;");
            builder.AddContent(16, ErrorMessage);
            builder.CloseElement();
        }
    }
}
