/*
 * Exposes the email address and player id from the last profile passed to SetData; both are null
 * until then.
 */
namespace RenneNo.Models;

internal class ProfileDataModel : IProfileDataModel
{
    private PlayerProfile? _profile;

    public string? EmailAddress => _profile?.EmailAddress;

    public string? PlayerId => _profile?.PlayerId;

    public void SetData(PlayerProfile profile) => _profile = profile;
}
