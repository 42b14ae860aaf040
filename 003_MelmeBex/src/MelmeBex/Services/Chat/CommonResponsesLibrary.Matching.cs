/*
 * Answers offline by scoring the user's text against the trigger phrases of each stored pattern
 * and returning one of that pattern's canned responses. Both input and triggers pass through
 * NormalizeText, which lowercases the text and strips Spanish accents and question and exclamation
 * marks. Then comes a tiered score: exact match, substring either way, word overlap, and finally
 * Levenshtein distance. FindResponse keeps the single best-scoring trigger, while
 * FindMultipleMatches keeps at most one hit per pattern and ranks them with the coarser
 * CalculateConfidence scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Services.Chat;

/// <summary>
/// Common responses library for offline AI fallback.
/// Provides fuzzy matching of transcribed voice input against stored patterns.
/// When Gemini is unavailable, this serves as the local response layer.
/// </summary>
public partial class CommonResponsesLibrary
{
    // _patterns (keys unused in matching; only the values are scanned) and _random are declared in
    // the other part of this class.

    /// <summary>
    /// Finds the best matching response for the given input.
    /// Uses exact match → substring match → word overlap → Levenshtein fuzzy match.
    /// </summary>
    public ResponseMatch? FindResponse(string userInput)
    {
        // Input made only of stripped marks, such as "¿?", passes this check but normalizes to
        // empty, so it is rejected again after normalizing.
        if (string.IsNullOrWhiteSpace(userInput))
            return null;

        var normalized = NormalizeText(userInput);
        if (normalized.Length == 0)
            return null;
        ResponseMatch? bestMatch = null;
        double bestScore = 0;

        // Only a strictly higher score replaces the best match, so on a tie the first trigger met
        // in dictionary order wins.
        foreach (var kvp in _patterns)
        {
            foreach (var trigger in kvp.Value.Triggers)
            {
                var normalizedTrigger = NormalizeText(trigger);
                double score = 0;

                // 1. Exact match = highest confidence
                if (normalized == normalizedTrigger)
                {
                    score = 1.0;
                }
                // 2. Input contains trigger
                else if (normalized.Contains(normalizedTrigger))
                {
                    // A substring test, not a whole-word one, so a short trigger also matches
                    // inside a longer word.
                    score = 0.9;
                }
                // 3. Trigger contains input (partial)
                else if (normalizedTrigger.Contains(normalized))
                {
                    score = 0.8;
                }
                else
                {
                    // 4. Word overlap
                    var inputWords = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var triggerWords = normalizedTrigger.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var matchingWords = inputWords.Count(w => triggerWords.Contains(w));

                    if (matchingWords > 0)
                    {
                        // Example: input "que hora es ahora" (4 words) against trigger "que dia
                        // es" (3 words) shares "que" and "es", giving 2 / 4 = 0.5.
                        score = (double)matchingWords / Math.Max(inputWords.Length, triggerWords.Length);
                        // Reordered words containing every trigger word are capped at 0.85. For
                        // example, "estas como" against "como estas" scores 2 / 2 = 1.0, then
                        // Min(0.85, 1.2) = 0.85, which keeps them below substring matches.
                        if (triggerWords.All(tw => inputWords.Contains(tw)))
                            score = Math.Min(0.85, score + 0.2);
                    }
                }

                // 5. Last resort: Levenshtein distance for fuzzy match (transcribed speech)
                if (score == 0)
                {
                    int distance = LevenshteinDistance(normalized, normalizedTrigger);
                    // Distance 1, 2 or 3 gives about 0.5, 0.4 or 0.3. Distance 0 cannot occur here
                    // because an equal pair already scored 1.0.
                    if (distance <= 3)
                        score = 0.6 - (distance * 0.1);
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    // A random response is drawn each time the best score improves, not once at
                    // the end.
                    bestMatch = new ResponseMatch
                    {
                        Found = true,
                        Response = GetRandomResponse(kvp.Value.Responses),
                        Category = kvp.Value.Category,
                        Confidence = score,
                        MatchedTrigger = trigger
                    };
                }
            }
        }

        return bestMatch;
    }

    /// <summary>
    /// Returns multiple possible responses ranked by confidence.
    /// Useful when the voice recognition is ambiguous and the engine
    /// needs to pick the best contextual option.
    /// </summary>
    public List<ResponseMatch> FindMultipleMatches(string userInput, int maxResults = 3)
    {
        if (string.IsNullOrWhiteSpace(userInput))
            return new List<ResponseMatch>();

        var matches = new List<ResponseMatch>();
        var normalized = NormalizeText(userInput);
        if (normalized.Length == 0)
            return matches;

        foreach (var kvp in _patterns)
        {
            foreach (var trigger in kvp.Value.Triggers)
            {
                var normalizedTrigger = NormalizeText(trigger);

                // Passing this gate with distance 3 still scores 0.4 in CalculateConfidence,
                // because that method keeps 0.6 only for distances of 2 or less.
                if (normalized.Contains(normalizedTrigger) ||
                    normalizedTrigger.Contains(normalized) ||
                    LevenshteinDistance(normalized, normalizedTrigger) <= 3)
                {
                    matches.Add(new ResponseMatch
                    {
                        Found = true,
                        Response = GetRandomResponse(kvp.Value.Responses),
                        Category = kvp.Value.Category,
                        Confidence = CalculateConfidence(normalized, trigger),
                        MatchedTrigger = trigger
                    });
                    // Stops at the first qualifying trigger of a pattern, so each pattern appears
                    // at most once, with that trigger's confidence rather than its best one.
                    break;
                }
            }
        }

        return matches.OrderByDescending(m => m.Confidence).Take(maxResults).ToList();
    }

    private string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Lowercasing comes first, so uppercase accented vowels are also reduced. Other
        // punctuation such as commas is kept, and it affects the word split, which uses spaces
        // only.
        return text.ToLowerInvariant()
            .Replace("á", "a")
            .Replace("é", "e")
            .Replace("í", "i")
            .Replace("ó", "o")
            .Replace("ú", "u")
            .Replace("ñ", "n")
            .Replace("¿", "")
            .Replace("?", "")
            .Replace("¡", "")
            .Replace("!", "")
            .Trim();
    }

    private string GetRandomResponse(string[] responses)
    {
        // An empty or missing response list falls back to a fixed reply.
        if (responses == null || responses.Length == 0)
            return "Entendido. ¿Algo más?";
        // Next(n) returns 0 to n − 1, which is always a valid index.
        return responses[_random.Next(responses.Length)];
    }

    private double CalculateConfidence(string input, string trigger)
    {
        var normalizedTrigger = NormalizeText(trigger);

        // The input is already normalized, so the case-insensitive comparison only matters for the
        // trigger.
        if (input.Equals(normalizedTrigger, StringComparison.OrdinalIgnoreCase))
            return 1.0;
        if (input.Contains(normalizedTrigger))
            return 0.8;
        if (normalizedTrigger.Contains(input))
            return 0.7;

        int distance = LevenshteinDistance(input, normalizedTrigger);
        if (distance <= 2)
            return 0.6;

        return 0.4;
    }

    /// <summary>
    /// Standard edit distance, where each insertion, deletion or substitution costs 1. For example,
    /// "hola" to "ola" is 1. A null or empty side returns the other side's length.
    /// </summary>
    private int LevenshteinDistance(string s, string t)
    {
        if (string.IsNullOrEmpty(s))
            return string.IsNullOrEmpty(t) ? 0 : t.Length;
        if (string.IsNullOrEmpty(t))
            return s.Length;

        // Uses (|s|+1) × (|t|+1) cells. Row and column 0 hold the cost of building each prefix
        // from nothing.
        var matrix = new int[s.Length + 1, t.Length + 1];

        for (int i = 0; i <= s.Length; i++)
            matrix[i, 0] = i;
        for (int j = 0; j <= t.Length; j++)
            matrix[0, j] = j;

        for (int j = 1; j <= t.Length; j++)
        {
            for (int i = 1; i <= s.Length; i++)
            {
                int cost = (s[i - 1] == t[j - 1]) ? 0 : 1;
                // Takes the cheapest of deleting from s, inserting from t, or substituting, where
                // cost is 0 when the characters already match.
                matrix[i, j] = Math.Min(
                    Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                    matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[s.Length, t.Length];
    }

    public class ResponsePattern
    {
        public string[] Triggers { get; set; }
        public string[] Responses { get; set; }
        public string Category { get; set; } = "";
    }

    public class ResponseMatch
    {
        public bool Found { get; set; }
        public string Response { get; set; } = "";
        public string Category { get; set; } = "";
        public double Confidence { get; set; }
        public string MatchedTrigger { get; set; } = "";

        public override string ToString()
        {
            // The P format shows the confidence as a percentage in the current culture, for
            // example 0.85 as 85 percent.
            return $"[{Category}] {Response} (Confianza: {Confidence:P})";
        }
    }
}
