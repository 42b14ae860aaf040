/*
 * What the block library knows of the running session: the Revit version number (e.g. 2024) that
 * catalog families are checked against. 0 means unknown, and then no family is filtered out.
 */
namespace MelmeBex.Services.Blocks
{
    public static class BlocksContext
    {
        public static int RevitVersion { get; set; }
    }
}
