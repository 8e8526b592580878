using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace RenneNo.Components;

/// <summary>
/// Shows a full shell transition with logo, title, subtitle, and animated dots.
/// </summary>
public class TransitionNotice : ComponentBase
{
    /// <summary>
    /// The headline shown in the transition card.
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "Loading";

    /// <summary>
    /// Optional lower-priority status line shown below the title.
    /// </summary>
    [Parameter]
    public string? Subtitle { get; set; }

    /// <summary>
    /// Logo image path shown at the top of the transition card.
    /// </summary>
    [Parameter]
    public string? LogoPath { get; set; }

    /// <summary>
    /// Alt text for the logo image. The default uses the branded company name.
    /// </summary>
    [Parameter]
    public string LogoAlt { get; set; } = "Zaltatec Games";

    /// <summary>
    /// Background image shown behind the transition card.
    /// </summary>
    [Parameter]
    public string? BackgroundImagePath { get; set; }

    /// <summary>
    /// Background video path passed to the background behind the transition card.
    /// </summary>
    [Parameter]
    public string? BackgroundVideoPath { get; set; }

    /// <summary>
    /// Renders the overlay, the optional background and the transition card.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Role status with polite live region lets screen readers announce the title and subtitle
        // without interrupting, and aria-busy marks the area as still loading.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "transition-overlay");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "aria-live", "polite");
        builder.AddAttribute(4, "aria-busy", "true");

        // The background component is added only when at least one of the image or video paths is
        // non-blank, so no media element exists otherwise.
        bool hasBackground = !string.IsNullOrWhiteSpace(BackgroundImagePath) || !string.IsNullOrWhiteSpace(BackgroundVideoPath);
        if (hasBackground)
        {
            builder.OpenComponent<BackgroundMedia>(5);
            builder.AddComponentParameter(6, "ImagePath", BackgroundImagePath);
            builder.AddComponentParameter(7, "VideoPath", BackgroundVideoPath);
            // Sound is off, volume is zero and video display is off, so the overlay shows a silent
            // background even when a video path is given.
            builder.AddComponentParameter(8, "SoundsEnabled", false);
            builder.AddComponentParameter(9, "MasterVolume", 0d);
            builder.AddComponentParameter(10, "ShowVideo", false);
            builder.CloseComponent();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "transition-card");

        // With a blank logo path no image element is rendered, so LogoAlt has no effect then.
        if (!string.IsNullOrWhiteSpace(LogoPath))
        {
            builder.OpenElement(13, "img");
            builder.AddAttribute(14, "class", "transition-logo");
            builder.AddAttribute(15, "src", LogoPath);
            builder.AddAttribute(16, "alt", LogoAlt);
            builder.CloseElement();
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "transition-title");
        builder.AddContent(19, Title);
        builder.CloseElement();

        // A null, empty or whitespace subtitle leaves out the whole line rather than rendering an
        // empty block.
        if (!string.IsNullOrWhiteSpace(Subtitle))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "transition-subtitle");
            builder.AddContent(22, Subtitle);
            builder.CloseElement();
        }

        // The dots are decorative, hidden from assistive technology, and their animation comes
        // from the stylesheet for these spans.
        builder.AddMarkupContent(23, "<div class=\"transition-dots\" aria-hidden=\"true\"><span></span>\r\n            <span></span>\r\n            <span></span></div>");

        builder.CloseElement();
        builder.CloseElement();
    }
}
