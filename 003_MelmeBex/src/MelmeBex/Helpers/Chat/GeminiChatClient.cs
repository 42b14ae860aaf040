/*
 * Nested types mirror the candidates, content, parts and text layout of a Gemini chat response,
 * keeping the lowercase key names.
 */
namespace MelmeBex.Helpers.Chat
{
    internal class GeminiChatResponse
    {
        public GeminiChatCandidate[] candidates { get; set; }
    }

    internal class GeminiChatCandidate
    {
        public GeminiChatContent content { get; set; }
    }

    internal class GeminiChatContent
    {
        public GeminiChatPart[] parts { get; set; }
    }

    internal class GeminiChatPart
    {
        /// <summary>
        /// Defaults to empty so a part without text reads as an empty string.
        /// </summary>
        public string text { get; set; } = "";
    }
}
