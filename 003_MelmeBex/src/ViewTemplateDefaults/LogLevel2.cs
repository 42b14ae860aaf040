/*
 * Severity of a log entry, lowest first: Logger drops entries below the configured minimum.
 */
namespace ViewTemplateDefaults
{
    public enum LogLevel2 { Debug, Info, Warning, Error, Critical }
}
