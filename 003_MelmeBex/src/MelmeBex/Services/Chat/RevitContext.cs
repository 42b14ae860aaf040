/*
 * What the chat tells the AI about the open model: version, document, active view, how many
 * elements are selected and any extra key/value facts.
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    public class RevitContext
    {
        public string RevitVersion { get; set; } = string.Empty;
        public string DocumentName { get; set; } = string.Empty;
        public string ActiveViewName { get; set; } = string.Empty;
        public int SelectedElementCount { get; set; }
        public Dictionary<string, string>? AdditionalInfo { get; set; }
    }
}
