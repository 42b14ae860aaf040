/*
 * What the block library knows of the running session: the Revit version number (e.g. 2024) that
 * catalog families are checked against. 0 means unknown, and then no family is filtered out.
 * LayoutScale is the zoom the library's pages lay their cards out at (1 = normal size).
 */
namespace MelmeBex.Services.Blocks
{
    public static class BlocksContext
    {
        public static int RevitVersion { get; set; }
        public static double LayoutScale { get; set; } = 1;
    }
}
