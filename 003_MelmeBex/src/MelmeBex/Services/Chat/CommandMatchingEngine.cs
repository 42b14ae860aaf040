/*
 * Holds the outcome of matching a typed request to an editing command. CommandPattern pairs a set
 * of pattern strings and a command type with a function that turns a regex Match into named
 * parameters. CommandMatch carries the result: whether it matched, the parameters, the confidence
 * and the input.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelmeBex.Services.Chat
{
    // === Clases de Matching de Comandos ===

    public class CommandMatch
    {
        public bool Matched { get; set; }
        public string CommandName { get; set; } = "";
        public string Description { get; set; } = "";
        public Dictionary<string, object> Parameters { get; set; } = new();
        public double Confidence { get; set; }
        public RevitCommandType CommandType { get; set; }
        public string OriginalInput { get; set; } = "";

        public override string ToString()
        {
            // The P format shows Confidence as a percentage in the current culture, so 0.85 prints
            // as 85.00 % or 85,00 % depending on locale.
            return $"{CommandType} - {Description} (Confianza: {Confidence:P})";
        }
    }

    public class CommandPattern
    {
        public string[] Patterns { get; set; }
        public RevitCommandType CommandType { get; set; }
        public string Description { get; set; } = "";
        public Func<Match, Dictionary<string, object>> ParameterExtractor { get; set; }
    }
}
