/*
 * Three directions; Improving is 0 and the default, and Declining is 2.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Direcciones de tendencia para análisis predictivo
    /// </summary>
    public enum TrendDirection
    {
        Improving,
        
        Stable,
        
        Declining
    }
}
