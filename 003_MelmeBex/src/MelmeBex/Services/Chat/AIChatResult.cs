/*
 * One answer of the AI chat service: its text, whether it carries code or asks for a Revit action,
 * and the tool call it names, or the error when it failed.
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    public class AIChatResult
    {
        public bool Success { get; set; }
        public string ResponseText { get; set; } = string.Empty;
        public bool HasCode { get; set; }
        public bool RequiresRevitAction { get; set; }
        public string? ActionType { get; set; }
        public string? ToolCallName { get; set; }
        public Dictionary<string, string>? ToolCallParameters { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
