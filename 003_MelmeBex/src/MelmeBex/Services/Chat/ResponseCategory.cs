/*
 * Parallels ResponseType in count and order, so an int cast pairs Conversational with General.
 * General is 0 and the default.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Categorías para clasificar respuestas verbales
    /// </summary>
    public enum ResponseCategory
    {
        General,
        
        CommandResponse,
        
        Technical,
        
        Informative,
        
        Empathetic,
        
        Urgent
    }
}
