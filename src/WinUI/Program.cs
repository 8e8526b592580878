namespace RenneNo.WinUI;

/// <summary>
/// The start that the WinUI XAML compiler would generate for App.xaml. The app reads its command line
/// itself (Environment.GetCommandLineArgs), as it does on Windows.
/// </summary>
static class Program
{
    static void Main() => new App().Run();
}
