/*
 * Shell page whose content comes from its XAML, loaded by InitializeComponent.
 */
namespace RenneNo;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
