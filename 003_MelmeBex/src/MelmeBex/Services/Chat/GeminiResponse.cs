/*
 * The part of a Gemini generateContent reply the chat reads: the first candidate's parts, each a
 * text or a function call with its name and arguments. Property names follow the JSON.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MelmeBex.Services.Chat
{
    public class GeminiResponse
    {
        public GeminiCandidate[]? candidates { get; set; }
    }

    public class GeminiCandidate
    {
        public GeminiContent? content { get; set; }
    }

    public class GeminiContent
    {
        public GeminiPart[]? parts { get; set; }
    }

    public class GeminiPart
    {
        public string? text { get; set; }
        public GeminiFunctionCall? functionCall { get; set; }
    }

    public class GeminiFunctionCall
    {
        public string? name { get; set; }
        public Dictionary<string, JsonElement>? args { get; set; }
    }
}
