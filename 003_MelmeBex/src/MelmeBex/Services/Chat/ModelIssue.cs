using System;
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Problema de calidad encontrado por ModelAnalyzer y corregido, si se puede, por AutoFixService.
    /// </summary>
    public class ModelIssue
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public IssueCategory Category { get; set; }
        public IssueSeverity Severity { get; set; }
        public List<int> AffectedElementIds { get; set; } = new List<int>();
        public bool CanAutoFix { get; set; }
        public string SuggestedFix { get; set; } = "";
    }
}
