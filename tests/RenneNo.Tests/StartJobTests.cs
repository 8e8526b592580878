using Bunit;
using RenneNo.Data.Runtime;
using RenneNo.Models;
using RenneNo.Pages;
using RenneNo.Services;

namespace RenneNo.Tests;

/// <summary>
/// Jobs 1 and 2: the start. The single-instance check and the named pipe live in App and the
/// internal DeepLinkService, which a test cannot start without ending its own process; job 1 is
/// taken from where a link lands: the shared DeepLinkModel, which Main turns into a navigation.
/// </summary>
[Collection(GatewayCollection.Name)]
public class StartJobTests(GatewayFixture gateway) : LauncherTest(gateway)
{
    [Fact]
    public async Task Job01_WindowOpensAtTheStartPageThenAtTheDeepLinksPage()
    {
        Get<ISessionService>().EndSession();
        var main = Render<Main>();
        await Eventually(() => Assert.Equal("http://localhost/login", Navigation.Uri));

        // The form a link reaches the model in: zaltatec://reset-password?token=… without the scheme.
        Get<DeepLinkModel>().DeepLink = new DeepLink("reset-password?token=never-issued", DeepLinkSource.NamedPipe);

        main.WaitForAssertion(() => Assert.StartsWith("The reset link is invalid", main.Find(".error-message").TextContent), TimeSpan.FromSeconds(15));
        Assert.Equal("http://localhost/reset-password?token=never-issued", Navigation.Uri);
        Assert.Null(Get<DeepLinkModel>().DeepLink);
    }

    [Theory]
    [InlineData(true, "/game")]
    [InlineData(false, "/login")]
    public async Task Job02_StartPageSendsSignedInPlayersToTheLibraryOthersToLogin(bool signedIn, string page)
    {
        if (signedIn) await NewPlayerAsync();
        else Get<ISessionService>().EndSession();

        Render<Root>();

        await Eventually(() => Assert.Equal("http://localhost" + page, Navigation.Uri));
        Assert.Equal(signedIn, Get<IGameSelectionService>().NumberOfAvailableGames == 3);
    }
}
