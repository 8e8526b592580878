namespace RenneNo.Utils;

public static class DebugUtils
{
    /// <summary>
    /// True in a Debug build, where the developer menu items show.
    /// </summary>
    public static bool IsDebug()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}
