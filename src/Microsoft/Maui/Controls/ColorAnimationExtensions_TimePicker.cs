using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Graphics;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

namespace Microsoft.Maui.Controls;

[GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "15.0.1.0")]
[ExcludeFromCodeCoverage]
static class ColorAnimationExtensions_TimePicker
{
	public static Task<bool> TextColorTo(this TimePicker element, Color color, uint rate = 16U, uint length = 250U, Easing? easing = default, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(element);
		ArgumentNullException.ThrowIfNull(color);

		if (element is null)
		{
			throw new ArgumentException("Element must implement ITextStyle", nameof(element));
		}
		var textStyleableElement = element;
		if (textStyleableElement.TextColor is null)
		{
			textStyleableElement.TextColor = Microsoft.Maui.Graphics.Colors.Transparent;
		}

		var animationCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();
			animation.Add(0, 1, CreateRedAnimation(element, color.Red));
			animation.Add(0, 1, CreateGreenAnimation(element, color.Green));
			animation.Add(0, 1, CreateBlueAnimation(element, color.Blue));
			animation.Add(0, 1, CreateAlphaAnimation(element, color.Alpha));

			animation.Commit(element, "TextColorTo", rate, length, easing, (v, c) => animationCompletionSource.SetResult(true));
		}
		catch (ArgumentException e)
		{
			Trace.WriteLine($"{e.GetType().Name} thrown in {typeof(ColorAnimationExtensions_TimePicker).FullName}: {e.Message}");
			animationCompletionSource.SetResult(false);
		}

		return animationCompletionSource.Task.WaitAsync(token);
	}

	internal static Animation CreateRedAnimation(TimePicker element,float targetRed) => new Animation(v => element.TextColor = element.TextColor.WithRed(v), element.TextColor.Red, targetRed);

	internal static Animation CreateGreenAnimation(TimePicker element, float targetGreen) => new Animation(v => element.TextColor = element.TextColor.WithGreen(v), element.TextColor.Green, targetGreen);

	internal static Animation CreateBlueAnimation(TimePicker element, float targetBlue) => new Animation(v => element.TextColor = element.TextColor.WithBlue(v), element.TextColor.Blue, targetBlue);

	internal static Animation CreateAlphaAnimation(TimePicker element, float targetAlpha) => new Animation(v => element.TextColor = element.TextColor.WithAlpha((float)v), element.TextColor.Alpha, targetAlpha);
}
