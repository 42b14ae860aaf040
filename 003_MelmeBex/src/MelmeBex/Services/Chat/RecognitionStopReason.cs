/*
 * Why speech recognition stopped; MaxTimeReached is 0 and the default.
 */
namespace MelmeBex.Services.Chat
{
    public enum RecognitionStopReason
    {
        MaxTimeReached,
        
        SilenceDetected,
        
        UserCancelled
    }
}
