// Stand-in for RootComponent of Microsoft.AspNetCore.Components.WebView.Maui: a component type and
// the CSS selector of the host page element it is rendered into.
namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
