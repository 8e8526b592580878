/*
 * Renders the shared layout: an UpdateBanner component, then a div with class "page" that wraps
 * the current page's Body.
 */
using Microsoft.AspNetCore.Components;
using RenneNo.Services;
using RenneNo.Models;

namespace RenneNo.Shared;

public class MainLayout : global::Microsoft.AspNetCore.Components.LayoutComponentBase
{
  #pragma warning disable 1998
  protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
  {
    // Sequence numbers 0 to 4 let the renderer diff successive renders, so they must stay unique
    // and increasing when this is edited.
    __builder.OpenComponent<global::RenneNo.Components.UpdateBanner>(0);
    __builder.CloseComponent();
    __builder.AddMarkupContent(1, "\r\n\r\n");
    __builder.OpenElement(2, "div");
    __builder.AddAttribute(3, "class", "page");
    __builder.AddContent(4, Body);
    __builder.CloseElement();
  }
  #pragma warning restore 1998
}
