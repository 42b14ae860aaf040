/*
 * Severity levels for logging, ordered so a higher number means more severe.
 */
namespace MelmeBex.Helpers.expCAD
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Critical = 4,
    }
}
