/*
 * Sentiment of a user message; Neutral is 0 and the default, and Frustrated is 3.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Tipos de análisis de sentimiento para respuestas empáticas
    /// </summary>
    public enum SentimentType
    {
        Neutral,
        
        Positive,
        
        Negative,
        
        Frustrated
    }
}
