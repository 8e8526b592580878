using System;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RenneNo.Components;

/// <summary>
/// The new-password and confirm-password fields. The owning page keeps a reference to it and reads
/// the password only through GetValidatedPassword, after its own checks.
/// </summary>
public class NewPasswordInput : ComponentBase
{
    /// <summary>
    /// Both fields bind on oninput, so a key press such as Enter sees everything typed before it.
    /// </summary>
    private string _password = string.Empty;
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// Called on every key press in the password field.
    /// </summary>
    [Parameter]
    public Action<KeyboardEventArgs>? OnKeyPressPassword { get; set; }

    /// <summary>
    /// Called on every key press in the confirm field.
    /// </summary>
    [Parameter]
    public Action<KeyboardEventArgs>? OnKeyPressConfirmPassword { get; set; }

    /// <summary>
    /// False while the password field is empty or holds only whitespace.
    /// </summary>
    public bool HasEnteredPassword()
    {
        return !string.IsNullOrWhiteSpace(_password);
    }

    /// <summary>
    /// The rule the login page hints at: after trimming, at least 8 characters, with at least one
    /// letter and one digit.
    /// </summary>
    public bool IsPasswordValid() => Pages.Login.IsPasswordValid(_password);

    /// <summary>
    /// Compares both fields exactly as typed.
    /// </summary>
    public bool PasswordsMatch()
    {
        return string.Equals(_password, _confirmPassword, StringComparison.Ordinal);
    }

    /// <summary>
    /// The password as typed (untrimmed, as the login page sends it), or null unless it is entered,
    /// valid and confirmed.
    /// </summary>
    public string? GetValidatedPassword()
    {
        if (!HasEnteredPassword() || !IsPasswordValid() || !PasswordsMatch())
        {
            return null;
        }
        return _password;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Password field
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-group");
        builder.AddMarkupContent(2, "<label class=\"form-label\">PASSWORD</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "password");
        builder.AddAttribute(5, "class", "form-input");
        builder.AddAttribute(6, "placeholder", "password");
        if (OnKeyPressPassword != null)
        {
            builder.AddAttribute(7, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyPressPassword));
        }
        builder.AddAttribute(8, "value", BindConverter.FormatValue(_password, (CultureInfo?)null));
        builder.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Confirm field
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-group");
        builder.AddMarkupContent(16, "<label class=\"form-label\">CONFIRM PASSWORD</label>");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "password");
        builder.AddAttribute(19, "class", "form-input");
        builder.AddAttribute(20, "placeholder", "confirm password");
        if (OnKeyPressConfirmPassword != null)
        {
            builder.AddAttribute(21, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyPressConfirmPassword));
        }
        builder.AddAttribute(22, "value", BindConverter.FormatValue(_confirmPassword, (CultureInfo?)null));
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => _confirmPassword = value, _confirmPassword, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }
}
