/*
 * Records one automatic fix attempt on an issue: whether it worked, what was applied, the ids of
 * the changed elements and, on failure, the error message.
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Resultado de una corrección automática de AutoFixService.
    /// </summary>
    public class AutoFixedIssue
    {
        public string IssueId { get; set; } = "";
        public string IssueTitle { get; set; } = "";
        public bool Success { get; set; }
        public string FixApplied { get; set; } = "";
        public List<int> ModifiedElementIds { get; set; } = new List<int>();
        public string? ErrorMessage { get; set; }
    }
}
