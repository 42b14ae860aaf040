/*
 * Situations that a spoken reply is generated for. The values follow declaration order, so
 * Greeting is 0 and the default, and Information is 10.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Contexto para la generación de respuestas verbales de Project Chiru
    /// </summary>
    public enum ResponseContext
    {
        Greeting,
        
        Success,
        
        Confirmation,
        
        Warning,
        
        Error,
        
        Processing,
        
        ProactiveSuggestion,
        
        Explanation,
        
        FollowUp,
        
        Analysis,
        
        Information
    }
}
