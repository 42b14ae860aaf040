/*
 * Logger2's writer: lines under MinimumLevel are dropped; the rest go to the shared FileLogger at
 * the matching level.
 */
namespace Core
{
    public static partial class Logger2
    {
        private static void Write(LogLevel level, string message)
        {
            if (level < _minimumLevel) return;
            switch (level)
            {
                case LogLevel.Debug: FileLogger.WriteDebug(message); break;
                case LogLevel.Info: FileLogger.WriteInfo(message); break;
                case LogLevel.Warning: FileLogger.WriteWarning(message); break;
                case LogLevel.Error: FileLogger.WriteError(message); break;
                default: FileLogger.WriteCritical(message); break;
            }
        }
    }
}
