/*
 * The signed-in user's session as the windows read it. Only the sign-in can grant the admin role
 * and no sign-in is reachable here (see README, 'Stand-ins'), so the session is never admin.
 */
namespace Finishes
{
    public static class UserSession
    {
        public static bool IsAdmin => false;
    }
}
