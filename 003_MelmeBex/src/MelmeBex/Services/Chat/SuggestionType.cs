/*
 * Kinds of proactive suggestion; Performance is 0 and the default, and BestPractice is 6, the
 * highest.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Tipos de sugerencias proactivas que puede generar el asistente
    /// </summary>
    public enum SuggestionType
    {
        Performance,
        
        Quality,
        
        Standard,
        
        Organization,
        
        Documentation,
        
        Optimization,

        BestPractice
    }
}
