/*
 * The block library's log: warnings go to the add-in's log under the "Blocks" module.
 */
namespace MelmeBex.Services.Blocks
{
    public static class BlocksLog
    {
        public static void Warn(string message) => Diagnostics2.ErrorLogger.LogWarning("Blocks", message);
    }
}
