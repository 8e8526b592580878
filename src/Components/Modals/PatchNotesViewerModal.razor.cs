/*
 * Renders a modal only while IsVisible is true, titled with the build's version. It shows the
 * patch notes, or a placeholder when there are none. Both the optional Build and its fields may be
 * missing, and each falls back to a StringHelper constant. Clicks on the overlay and on the Close
 * button invoke OnClose, and the inner panel stops clicks from bubbling up to the overlay.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RenneNo.Services;
using ZaltatecGames.ClientModels;

namespace RenneNo.Components.Modals;

/// <summary>
/// Read-only view of a build's version and patch notes. Closing is left to the owner through
/// OnClose.
/// </summary>
public class PatchNotesViewerModal : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public GameBuild? Build { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
        {
            return;
        }

        // A null Build or a blank BuildVersion gives StringHelper.UnknownBuildVersion. The
        // null-forgiving operator holds because the check already proved that Build is not null.
        var version = string.IsNullOrWhiteSpace(Build?.BuildVersion) ? StringHelper.UnknownBuildVersion : Build!.BuildVersion;
        // Null when Build is null, which leads to the placeholder branch below.
        var patchNotes = Build?.PatchNotes;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-content modal-content-wide");
        // Keeps clicks inside the panel from reaching the overlay's onclick, which would close the
        // modal.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "h3");
        builder.AddContent(7, "Patch Notes - " + version);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "policy-scroll-container");
        // The callers already turn blank notes into the placeholder text; both show as a
        // placeholder.
        if (string.IsNullOrWhiteSpace(patchNotes) || patchNotes == StringHelper.EmptyPatchNotes)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "placeholder-text");
            builder.AddContent(12, StringHelper.EmptyPatchNotes);
            builder.CloseElement();
        }
        else
        {
            // A pre element keeps the notes' line breaks and spacing as written. AddContent
            // renders the text escaped, so markup inside the notes is not interpreted.
            builder.OpenElement(13, "pre");
            builder.AddAttribute(14, "class", "policy-text");
            builder.AddContent(15, patchNotes);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "modal-actions");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn-primary");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(21, "Close");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the panel, then the overlay.
        builder.CloseElement();
        builder.CloseElement();
    }
}
