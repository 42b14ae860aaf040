/*
 * Three alert levels in rising order; Info is 0 and the default, and Critical is 2.
 */
namespace MelmeBex.Services.Chat
{
    public enum AlertSeverity { Info, Warning, Critical }
}
