/*
 * Logger's writer: each line goes to the shared FileLogger, headed by the level text it was given.
 */
namespace Core
{
    public static partial class Logger
    {
        private static void WriteLog(string level, string message) => FileLogger.WriteInfo($"{level} {message}");
    }
}
