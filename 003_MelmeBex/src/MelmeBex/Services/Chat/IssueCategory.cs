/*
 * Kinds of quality issue, in declaration order from Warning at 0, the default, to Overlap at 9.
 * Inserting a member renumbers the ones after it.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Categorías de problemas de calidad BIM
    /// </summary>
    public enum IssueCategory
    {
        Warning,
        
        Error,
        
        Collision,
        
        Performance,
        
        Standard,
        
        Quality,
        
        Optimization,
        
        Documentation,

        Duplication,

        Overlap
    }
}
