/*
 * Read-only email and player id, filled from a PlayerProfile through SetData.
 */
namespace RenneNo.Models;

public interface IProfileDataModel
{
    string EmailAddress { get;  }
    string PlayerId { get; }
    void SetData(PlayerProfile profile);
}
