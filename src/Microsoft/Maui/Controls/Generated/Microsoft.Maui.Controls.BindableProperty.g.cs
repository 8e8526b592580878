namespace Microsoft.Maui.Controls.Generated;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.BindingSourceGen, Version=10.0.0.0, Culture=neutral, PublicKeyToken=null", "10.0.0.0")]
internal static class GeneratedBindingInterceptors
{
	private static bool ShouldUseSetter(global::Microsoft.Maui.Controls.BindingMode mode, global::Microsoft.Maui.Controls.BindableProperty bindableProperty)
		=> mode == global::Microsoft.Maui.Controls.BindingMode.TwoWay ||
		   mode == global::Microsoft.Maui.Controls.BindingMode.OneWayToSource ||
		   (mode == global::Microsoft.Maui.Controls.BindingMode.Default &&
		 	(bindableProperty.DefaultBindingMode == global::Microsoft.Maui.Controls.BindingMode.TwoWay ||
				bindableProperty.DefaultBindingMode == global::Microsoft.Maui.Controls.BindingMode.OneWayToSource));

	private static bool ShouldUseSetter(global::Microsoft.Maui.Controls.BindingMode mode)
		=> mode == global::Microsoft.Maui.Controls.BindingMode.TwoWay ||
		   mode == global::Microsoft.Maui.Controls.BindingMode.OneWayToSource ||
		   mode == global::Microsoft.Maui.Controls.BindingMode.Default;
}
