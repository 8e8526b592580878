/*
 * Declares a platform-invoke binding to a Windows App Runtime export that takes no arguments and
 * returns an int.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
	internal static class NativeMethods
	{
		[DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true)]
		internal static extern int WindowsAppRuntime_EnsureIsLoaded();
	}
}
