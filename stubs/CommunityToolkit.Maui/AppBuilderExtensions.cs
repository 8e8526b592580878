// Stand-in for UseMauiCommunityToolkit of CommunityToolkit.Maui. The toolkit's only part used here,
// FolderPicker, needs no registration, so there is nothing to add to the builder.
namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
