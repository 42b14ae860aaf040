/*
 * One reply of the chat's AI service: the message, follow-up suggestions, and whether it
 * succeeded with the error text when it did not.
 */
using System.Collections.Generic;

namespace MelmeBex.Helpers.Chat
{
    public class AIResponse
    {
        public string Message { get; set; } = string.Empty;
        public List<string> Suggestions { get; set; } = new List<string>();
        public bool IsSuccessful { get; set; } = true;
        public string ErrorMessage { get; set; }
    }
}
