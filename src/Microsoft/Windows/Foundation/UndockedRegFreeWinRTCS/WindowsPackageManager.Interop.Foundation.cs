namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;

    /// <summary>
    /// AutoInitialize class.
    /// </summary>
    internal class AutoInitialize
    {
        // Access this so that we cause AppContext.BaseDirectory to be cached
        // *before* a call to SetDllDirectory or SetDefaultDllDirectories happens.
        internal static void AccessWindowsAppSDK()
        {
            // The base directory must be read and published before any DLL search path change,
            // because later loads resolve runtime files relative to it.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // Loading the runtime only after the variable is set lets it find its files.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
