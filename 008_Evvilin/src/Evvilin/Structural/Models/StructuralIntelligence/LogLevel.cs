/*
 * Log severities, declared in rising order from Debug to Critical.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public enum LogLevel { Debug, Info, Warning, Error, Critical }
}
