// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class WallUtils
    {
        /// <summary>Stand-in: wall joins are the host's work.</summary>
        public static void DisallowWallJoinAtEnd(Wall wall, int end) { }
    }
}
