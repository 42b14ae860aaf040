/*
 * Rule result levels: Info is 0 and the default, Warning is 1 and Error is 2.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Nivel de severidad de las resoluciones por reglas.
    /// </summary>
    public enum RuleSeverity
    {
        Info,
        Warning,
        Error
    }
}
