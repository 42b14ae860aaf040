/*
 * Holds the keyword triggers, reply text and follow-up suggestions for one chat intent.
 */
namespace MelmeBex.Helpers.Chat
{
    internal class IntentPattern
    {
        public string[] Keywords { get; set; }
        public string[] Suggestions { get; set; }
        public string Response { get; set; } = "";
    }
}
