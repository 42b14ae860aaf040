/*
 * Values are explicit: Medium is 0 and the default, Low is 1, Normal is 2 and High is 3.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Niveles de urgencia para entonación verbal
    /// </summary>
    public enum UrgencyLevel
    {
        Normal = 2,
        
        Low = 1,
        
        Medium = 0,
        
        High = 3
    }
}
