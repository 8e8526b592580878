/*
 * A Blazor modal that keeps its accept action locked when scrolling is required, until the content
 * element has been scrolled to the bottom or has nothing to scroll. Parameter updates reset the
 * lock. Checks after render, on scroll, after the scroll-to-bottom action and on accept each ask
 * JavaScript for the element's scroll state. A null result or a JSException unlocks acceptance
 * rather than blocking it.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;


namespace RenneNo.Components.Modals;

public partial class PolicyAcceptanceModal : ComponentBase
{
    public PolicyAcceptanceModal(IJSRuntime jsRuntime)
    {
        _js = jsRuntime;
        Title = string.Empty;
        Content = string.Empty;
        AcceptButtonText = string.Empty;
        RequireScroll = true;
    }

    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public string Title { get; set; }
    [Parameter] public string Content { get; set; }
    [Parameter] public string AcceptButtonText { get; set; }
    [Parameter] public bool RequireScroll { get; set; }
    [Parameter] public EventCallback OnAccept { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private IJSRuntime _js;
    private ElementReference _contentRef;
    private bool _canAccept;
    private bool _needsScrollCheck;

    /// <summary>
    /// Hiding the modal clears both flags. Without a scroll requirement, acceptance unlocks at
    /// once. Otherwise the check waits until after render, when the content element reference is
    /// bound.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!IsVisible)
        {
            _canAccept = false;
            _needsScrollCheck = false;
        }
        else if (!RequireScroll)
        {
            _canAccept = true;
            _needsScrollCheck = false;
        }
        else
        {
            _canAccept = false;
            _needsScrollCheck = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IsVisible && _needsScrollCheck)
        {
            // The flag is cleared before the await, so the re-render caused by StateHasChanged
            // does not run the check again.
            _needsScrollCheck = false;
            _canAccept = await ResolveCanAcceptAsync();
            StateHasChanged();
        }
    }

    private async Task HandleScroll()
    {
        if (!IsVisible || !RequireScroll)
        {
            return;
        }

        _canAccept = await ResolveCanAcceptAsync();
        StateHasChanged();
    }

    private async Task HandleScrollToBottom()
    {
        if (!IsVisible || !RequireScroll)
        {
            return;
        }

        try
        {
            await _js.InvokeVoidAsync("scrollUtils.scrollToBottom", _contentRef);
        }
        catch (JSException)
        {
            // Ignore scroll failures.
        }

        _canAccept = await ResolveCanAcceptAsync();
        StateHasChanged();
    }

    private async Task HandleAccept()
    {
        // Acceptance is re-checked before refusing, in case the bottom was reached without a
        // scroll event updating the flag.
        if (RequireScroll && !_canAccept)
        {
            _canAccept = await ResolveCanAcceptAsync();
            StateHasChanged();
        }

        if (!_canAccept)
        {
            return;
        }

        await OnAccept.InvokeAsync();
    }

    /// <summary>
    /// The result is true when the element is at the bottom or does not overflow. For example, text
    /// that fits without scrolling reports HasOverflow false and unlocks acceptance.
    /// </summary>
    private async Task<bool> ResolveCanAcceptAsync()
    {
        try
        {
            var state = await _js.InvokeAsync<PolicyScrollState>(
                "scrollUtils.getPolicyState",
                _contentRef);

            if (state == null)
            {
                return true;
            }

            return state.AtBottom || !state.HasOverflow;
        }
        catch (JSException)
        {
            return true;
        }
    }

    /// <summary>
    /// Receives the object returned by scrollUtils.getPolicyState through JS interop.
    /// </summary>
    private sealed class PolicyScrollState
    {
        public bool AtBottom { get; set; }
        public bool HasOverflow { get; set; }
    }
}
