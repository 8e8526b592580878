using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RenneNo.Components.Modals;

/// <summary>
/// A Blazor Modal that shows a title, a message, and a custom logo
/// </summary>
public class ConfirmationModal : ComponentBase
{
    /// <summary>
    /// Modal whose result is read by awaiting the task from ShowAsync.
    /// </summary>
    private bool _isVisible;
    private Options? _options;
    private TaskCompletionSource<bool>? _tcs;


    /// <summary>
    /// Shows a confirmation modal
    /// </summary>
    /// <param name="options">Various options for Confirmation Modal</param>
    /// <returns>True if accepted, false otherwise</returns>
    public Task<bool> ShowAsync(Options options)
    {
        // Options is a struct, so the modal holds its own copy, and later changes by the caller do
        // not reach an open modal.
        _options = options;
        // Each call replaces the pending source. With asynchronous continuations, the caller's
        // code after await does not run inline inside SetResult during the click handler, before
        // Hide.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Show();
        return _tcs.Task;
    }
    
    private void Show()
    {
        _isVisible = true;
        StateHasChanged();
    }
    
    private void Hide()
    {
        _isVisible = false;
        StateHasChanged();
    }
    
    /// <summary>
    /// Called when the user accepts the action
    /// </summary>
    private void OnAccept()
    {
        // The result is set before hiding. The buttons exist only while visible, and only
        // ShowAsync makes it visible.
        _tcs?.SetResult(true);
        Hide();
    }
    
    /// <summary>
    /// Called when the user rejects the action
    /// </summary>
    private void OnReject()
    {
        _tcs?.SetResult(false);
        Hide();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When hidden, nothing is rendered, so the overlay leaves the DOM rather than being styled
        // away.
        if (!_isVisible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "confirm-modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-card");

        // Logo is a nullable struct, so this tests HasValue. A null Path or AltText leaves that
        // attribute off.
        if (_options?.Logo != null)
        {
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "class", "modal-logo");
            builder.AddAttribute(6, "src", _options?.Logo?.Path);
            builder.AddAttribute(7, "alt", _options?.Logo?.AltText);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-title");
        // A null Title, Message or button text renders as empty content.
        builder.AddContent(10, _options?.Title);
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "modal-message");
        builder.AddContent(14, _options?.Message);
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "confirm-modal-actions");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn-secondary");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReject));
        builder.AddContent(21, _options?.RejectButtonText);
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn-primary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAccept));
        builder.AddContent(26, _options?.AcceptButtonText);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Various options for the Confirmation Modal
    /// </summary>
    public struct Options
    {
        /// <summary>
        /// Optional logo to display inside the modal
        /// </summary>
        public LogoOptions? Logo { get; set; }
        
        /// <summary>
        /// Title of the modal
        /// </summary>
        public string? Title { get; set; }
        
        /// <summary>
        /// Message of the modal
        /// </summary>
        public string? Message { get; set; }
        
        /// <summary>
        /// Text of the accept button
        /// </summary>
        public string? AcceptButtonText { get; set; }
        
        /// <summary>
        /// Text of the reject button
        /// </summary>
        public string? RejectButtonText { get; set; }
    }
    
    /// <summary>
    /// Options for the Logo
    /// </summary>
    public struct LogoOptions
    {
        /// <summary>
        /// The path to the logo
        /// </summary>
        public string? Path { get; set; }
        
        /// <summary>
        /// Alt text of the logo
        /// </summary>
        public string? AltText { get; set; }
    }
}
