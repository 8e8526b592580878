/*
 * Renders a modal only while IsVisible is true, with one card per Notification showing its message
 * and its timestamp in local time. Clicks on the dimmed overlay and on the Close button both
 * invoke OnClose. The inner panel stops clicks from bubbling up to the overlay. The component
 * keeps no state of its own, so the owner shows and hides it through IsVisible.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZaltatecGames.ClientModels;

namespace RenneNo.Components.Modals;

/// <summary>
/// Lists the account's achievements in the order given. Closing is left to the owner through
/// OnClose.
/// </summary>
public class AchievementsModal : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public List<Notification> Achievements { get; set; } = new();
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered while hidden, so no overlay catches clicks.
        if (!IsVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        // A click on the dimmed area outside the panel closes the modal through the owner.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-content modal-content-wide");
        // Without this, a click anywhere inside the panel would bubble up to the overlay's onclick
        // and close the modal.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddMarkupContent(6, "<h3>Achievements</h3>");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "policy-scroll-container");
        // Achievements must not be null; an empty list shows the placeholder instead of cards.
        if (Achievements.Count == 0)
        {
            builder.AddMarkupContent(9, "<p class=\"placeholder-text\">No achievements unlocked yet.</p>");
        }
        else
        {
            foreach (var achievement in Achievements)
            {
                // Every card reuses sequence numbers 10 to 20 and sets no key, so the renderer
                // matches cards by their position in the list.
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "achievement-card unlocked");
                builder.AddMarkupContent(12, "<div class=\"achievement-card-icon\">🏆</div>");
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "achievement-card-info");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "achievement-card-name");
                builder.AddContent(17, achievement.Message);
                builder.CloseElement();
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "achievement-card-date");
                // Format "g" gives the short date and short time of the current culture.
                builder.AddContent(20, achievement.Timestamp.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "modal-actions");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn-primary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(26, "Close");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the panel, then the overlay.
        builder.CloseElement();
        builder.CloseElement();
    }
}
