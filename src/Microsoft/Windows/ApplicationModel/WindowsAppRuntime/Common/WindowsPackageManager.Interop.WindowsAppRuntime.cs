namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// AutoInitialize class.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Runs once when this module loads, before any user code, so the Windows App SDK runtime
        /// is ready before anything calls into it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // We now access one of the methods below, which will cause this class to
            // to be initialized if it hasn't been initialized yet.
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
