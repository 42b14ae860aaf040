using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Sugerencia de mejora generada por ModelAnalyzer a partir del análisis.
    /// </summary>
    public class AiSuggestion
    {
        public SuggestionType Type { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Rationale { get; set; } = "";
        public int ImpactScore { get; set; }
        public List<string> Benefits { get; set; } = new List<string>();
    }
}
