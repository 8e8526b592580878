/*
 * Session authentication stages, from none through unverified to authenticated.
 */
namespace RenneNo.Services.States
{
    public enum SessionState
    {
        Unauthenticated,
        Unverified,
        Authenticated
    }
}
