/*
 * Levels take values 0 (Info) to 5 (Critical) in declaration order, and Info is the default.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Niveles de severidad para problemas detectados
    /// </summary>
    public enum IssueSeverity
    {
        Info,
        
        Low,
        
        Medium,
        
        High,
        
        Warning,
        
        Critical
    }
}
