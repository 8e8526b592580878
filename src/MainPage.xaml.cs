/*
 * Page hosting the Blazor web view, opened at the given start route.
 */
namespace RenneNo;

public partial class MainPage : ContentPage
{
    public MainPage(string startPath)
    {
        InitializeComponent();
        blazorWebView.StartPath = startPath;
    }
}
