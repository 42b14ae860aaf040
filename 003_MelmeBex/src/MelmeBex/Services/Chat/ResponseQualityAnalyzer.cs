/*
 * Grades one chat reply at a time against seven heuristic sub-scores, each on a 0-to-1 scale, and
 * a fixed list of rule checks, then folds them into a weighted overall score and a grade.
 * AnalyzeResponse runs every sub-analysis in a fixed order, subtracts penalties for rule
 * violations, builds up to five suggestions and then records the result. Per-context running
 * totals, a capped history of recent scores and an all-time running mean are kept in instance
 * fields shared by every call. GetQualityReport and GetReportAsText only read that state, turning
 * it into category averages and a recent trend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Analyzes and evaluates the quality of AI responses
    /// Provides quality metrics and improvement suggestions
    /// </summary>
    public class ResponseQualityAnalyzer
    {
        /// <summary>
        /// Optional logger; every logging call goes through ?. so the analyzer works without one.
        /// </summary>
        private readonly ILogger<ResponseQualityAnalyzer>? _logger;
        /// <summary>
        /// Running totals keyed by the context name produced by ResponseContext.ToString(), one
        /// entry per context seen.
        /// </summary>
        private readonly ConcurrentDictionary<string, ResponseMetrics> _responseMetrics;
        /// <summary>
        /// Per-context score history, capped at 100 entries per list; each list is locked while an
        /// entry is appended.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<QualityScore>> _qualityHistory;
        /// <summary>
        /// Built once in the constructor and only read afterwards, so every analysis applies the
        /// same eight rules.
        /// </summary>
        private readonly List<QualityRule> _qualityRules;
        /// <summary>
        /// Count of completed analyses; it is also the divisor for the running mean kept in
        /// _averageQualityScore.
        /// </summary>
        private long _totalAnalyzed = 0;
        /// <summary>
        /// Mean overall score across every successful analysis, updated incrementally instead of
        /// being recomputed from history.
        /// </summary>
        private double _averageQualityScore = 0;
        private readonly object _statsLock = new object();

        public ResponseQualityAnalyzer(ILogger<ResponseQualityAnalyzer>? logger = null)
        {
            _logger = logger;
            _responseMetrics = new ConcurrentDictionary<string, ResponseMetrics>();
            _qualityHistory = new ConcurrentDictionary<string, List<QualityScore>>();
            _qualityRules = InitializeQualityRules();
            
            _logger?.LogInformation("ResponseQualityAnalyzer initialized with {Count} quality rules", _qualityRules.Count);
        }

        /// <summary>
        /// Only context and aiConfidence may be null-free value types; userInput and response are
        /// dereferenced by the analyses, so null input lands in the catch block.
        /// </summary>
        public QualityAnalysisResult AnalyzeResponse(string userInput, string response, ResponseContext context, double? aiConfidence = null)
        {
            // Built before the try so the catch can still return the inputs together with a
            // fallback score.
            var result = new QualityAnalysisResult
            {
                UserInput = userInput,
                Response = response,
                Context = context,
                AnalyzedAt = DateTime.Now
            };

            try
            {
                // Calculate individual metrics
                result.LengthScore = AnalyzeLength(response, context);
                // The sub-scores are independent of each other; only CalculateOverallScore and
                // GenerateImprovementSuggestions below need all of them filled in first.
                result.RelevanceScore = AnalyzeRelevance(userInput, response);
                result.ProfessionalismScore = AnalyzeProfessionalism(response);
                result.ClarityScore = AnalyzeClarity(response);
                result.CompletenessScore = AnalyzeCompleteness(userInput, response, context);
                result.ToneScore = AnalyzeTone(response, context);
                result.UsefulnessScore = AnalyzeUsefulness(userInput, response);
                
                // Check against quality rules
                result.RuleViolations = ApplyQualityRules(response, context);

                // Calculate overall score
                result.OverallScore = CalculateOverallScore(result);

                // Generate improvement suggestions
                result.ImprovementSuggestions = GenerateImprovementSuggestions(result);
                // The grade is taken from the final score after rule penalties, not from the
                // weighted sub-scores alone.
                result.Grade = DetermineGrade(result.OverallScore);

                // Record metrics
                RecordMetrics(context.ToString(), result);
                // Must run before UpdateAverageScore, which divides by the new count; with the
                // count at 1 the old mean is multiplied by zero.
                lock (_statsLock)
                {
                    _totalAnalyzed++;
                    UpdateAverageScore(result.OverallScore);
                }

                _logger?.LogDebug("Response analyzed: Score={Score:F2}, Grade={Grade}", 
                    result.OverallScore, result.Grade);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error analyzing response quality");
                // A failed analysis is returned with a fixed 0.5 and NeedsImprovement, and it is
                // not counted in totals, history or the running mean; sub-scores computed before
                // the failure stay on the result.
                result.OverallScore = 0.5;
                result.Grade = QualityGrade.NeedsImprovement;
            }

            return result;
        }

        /// <summary>
        /// Full marks inside the context's character range; too short scales down with a floor of
        /// 0.3, too long loses 0.1 per 50 extra characters with a floor of 0.5.
        /// </summary>
        private double AnalyzeLength(string response, ResponseContext context)
        {
            var length = response.Length;
            var (minLength, maxLength) = context switch
            {
                ResponseContext.Greeting => (50, 200),
                ResponseContext.Success => (20, 100),
                ResponseContext.Error => (50, 300),
                ResponseContext.Information => (100, 500),
                ResponseContext.Explanation => (200, 800),
                ResponseContext.Warning => (50, 200),
                _ => (50, 300)
            };

            // Greeting range 50 to 200: a 25-character reply gives 25/50 = 0.5, and a 10-character
            // reply gives 0.2, raised to the 0.3 floor; an Information reply of 600 characters
            // gives 1 - 100/500 = 0.8.
            if (length < minLength)
                return Math.Max(0.3, (double)length / minLength);
            else if (length > maxLength)
                return Math.Max(0.5, 1.0 - ((length - maxLength) / 500.0));
            else
                return 1.0;
        }

        /// <summary>
        /// Share of the input's keywords that reappear in the response, mapped onto 0.5 to 1.0.
        /// </summary>
        private double AnalyzeRelevance(string userInput, string response)
        {
            var inputKeywords = ExtractKeywords(userInput);
            var responseWords = ExtractKeywords(response);

            // Input with no keywords left after filtering, such as a bare greeting, gets a neutral
            // 0.7 instead of dividing by zero.
            if (!inputKeywords.Any()) return 0.7;

            // Matching is by substring in either direction, so "planos" in the input matches
            // "plano" in the reply and the other way round.
            var matches = inputKeywords.Count(w => 
                responseWords.Any(rw => rw.Contains(w) || w.Contains(rw)));
            
            // Four input keywords with two matched give 0.5 + 0.5 * 0.5 = 0.75; matches never
            // exceed the count, so Math.Min only guards the upper bound.
            return Math.Min(1.0, 0.5 + (matches / (double)inputKeywords.Count) * 0.5);
        }

        /// <summary>
        /// Starts at 1.0, loses 0.1 per matching informal pattern (at most four), and gains up to
        /// 0.1 for formatting; the clamp means the bonuses only count once some penalty has
        /// applied.
        /// </summary>
        private double AnalyzeProfessionalism(string response)
        {
            var score = 1.0;
            
            // Check for unprofessional elements
            var unprofessionalPatterns = new[]
            {
                @"\b(jaja|lol|xd|omg)\b",
                @"!!+",
                @"\?\?+",
                @"\.\.\.+"
            };

            // Each pattern counts once however often it occurs: "jaja!! jaja!!" loses 0.2, not
            // 0.4.
            foreach (var pattern in unprofessionalPatterns)
            {
                if (Regex.IsMatch(response, pattern, RegexOptions.IgnoreCase))
                    score -= 0.1;
            }

            // Check for proper formatting
            if (response.Contains("•") || response.Contains("-"))
                score += 0.05; // Bonus for list formatting

            // Requires at least one non-asterisk character between two pairs of asterisks, i.e.
            // Markdown bold.
            if (Regex.IsMatch(response, @"\*\*[^*]+\*\*"))
                score += 0.05; // Bonus for bold emphasis

            return Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Penalizes long average sentences (up to 0.2) and heavy use of listed technical terms
        /// (0.1), so the score never drops below 0.7.
        /// </summary>
        private double AnalyzeClarity(string response)
        {
            var score = 1.0;

            // Check sentence length
            var sentences = response.Split(new[] { '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            // Word counts are pieces split on single spaces, so the space after a sentence mark
            // adds one empty piece: "Hola. Que tal" averages (1 + 3) / 2 = 2.
            var avgSentenceLength = sentences.Any() ? sentences.Average(s => s.Split(' ').Length) : 0;
            
            if (avgSentenceLength > 25)
                score -= 0.2;
            else if (avgSentenceLength > 20)
                score -= 0.1;

            // Check for technical jargon
            var jargonTerms = new[] { "API", "SDK", "JSON", "XML", "DLL", "GUID" };
            // Word boundaries mean "JSON" counts but "JSONs" does not; each term counts once at
            // most.
            var jargonCount = jargonTerms.Count(t => Regex.IsMatch(response, $@"\b{t}\b", RegexOptions.IgnoreCase));
            // More than three means at least four of the six different terms must appear.
            if (jargonCount > 3)
                score -= 0.1;

            return Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Starts at 0.7; questions earn up to 0.3 for a longer or structured reply, and Success or
        /// Information replies earn 0.1 for offering further help, with the sum capped at 1.0.
        /// </summary>
        private double AnalyzeCompleteness(string userInput, string response, ResponseContext context)
        {
            var score = 0.7;

            // Check if response addresses the user's question
            if (userInput.Contains("?") || 
                Regex.IsMatch(userInput, @"^(qué|cómo|cuál|cuánto|dónde|por qué|quién)", RegexOptions.IgnoreCase))
            {
                // User asked a question, response should be informative
                if (response.Length > 50) score += 0.2;
                // A question answered in 60 characters with a colon reaches 0.7 + 0.2 + 0.1 = 1.0.
                if (response.Contains(":") || response.Contains("-") || response.Contains("•")) score += 0.1;
            }

            // Check if response provides next steps
            if (context == ResponseContext.Success || context == ResponseContext.Information)
            {
                // The phrases are unanchored, so they also match inside longer text.
                if (Regex.IsMatch(response, @"(algo más|puedo ayudar|necesitas|quieres)", RegexOptions.IgnoreCase))
                    score += 0.1;
            }

            return Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Only Success, Error and Warning contexts are adjusted, so every other context scores
        /// 1.0; the result always lies between 0.8 and 1.0.
        /// </summary>
        private double AnalyzeTone(string response, ResponseContext context)
        {
            var score = 1.0;

            // Check for appropriate tone based on context
            var positivePhrases = new[] { "😊", "🎉", "✅", "perfecto", "excelente", "genial" };
            // Negative phrases are matched after lower-casing both sides, while positive phrases
            // are matched case-sensitively against the raw response.
            var negativePhrases = new[] { "❌", "error", "problema", "falla" };
            var neutralPhrases = new[] { "entiendo", "comprendo", "no te preocupes", "juntos" };

            var hasPositive = positivePhrases.Any(p => response.Contains(p));
            var hasNegative = negativePhrases.Any(p => response.ToLower().Contains(p.ToLower()));
            var hasNeutral = neutralPhrases.Any(p => response.ToLower().Contains(p));

            // Adjust score based on context
            switch (context)
            {
                // A Success reply needs one of the emojis or words "perfecto", "excelente" or
                // "genial" in that exact case.
                case ResponseContext.Success:
                    if (!hasPositive) score -= 0.2;
                    break;
                // An Error reply needs an empathetic phrase such as "entiendo" or "juntos".
                case ResponseContext.Error:
                    if (!hasNeutral) score -= 0.2;
                    break;
                case ResponseContext.Warning:
                    // A Warning reply passes with either a negative word or the warning emoji.
                    if (!hasNegative && !response.Contains("⚠️")) score -= 0.1;
                    break;
            }

            return Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Starts at 0.7 and adds 0.1 per matched kind of actionable hint plus 0.1 for a backtick
        /// or double quote, so three of the four signals already reach the 1.0 cap.
        /// </summary>
        private double AnalyzeUsefulness(string userInput, string response)
        {
            var score = 0.7;

            // Check for actionable content
            var actionableIndicators = new[]
            {
                @"(puedes|debes|intenta|prueba|haz|ejecuta|crea)",
                @"(paso \d|primero|segundo|luego|después|finalmente)",
                @"(ejemplo|comando|código)"
            };

            // The patterns have no word boundaries, so "crea" also matches inside "crear" or
            // "creación".
            foreach (var pattern in actionableIndicators)
            {
                if (Regex.IsMatch(response, pattern, RegexOptions.IgnoreCase))
                    score += 0.1;
            }

            // Check if response includes code or commands
            if (response.Contains("`") || response.Contains("\""))
                score += 0.1;

            return Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Each rule is a predicate on the response text alone; true means the rule is violated.
        /// </summary>
        private List<QualityRule> InitializeQualityRules()
        {
            return new List<QualityRule>
            {
                new QualityRule
                {
                    // Under 20 characters is a Warning; AnalyzeLength also lowers the score for
                    // short replies, so such a reply is penalized twice.
                    Name = "TooShort",
                    Description = "La respuesta es demasiado corta",
                    Check = r => r.Length < 20,
                    Severity = RuleSeverity.Warning
                },
                new QualityRule
                {
                    Name = "TooLong",
                    Description = "La respuesta es demasiado larga",
                    Check = r => r.Length > 1000,
                    Severity = RuleSeverity.Info
                },
                new QualityRule
                {
                    Name = "NoGreeting",
                    Description = "Falta saludo o cierre amigable",
                    Check = r => !Regex.IsMatch(r, @"(hola|gracias|gusto|placer|ayud)", RegexOptions.IgnoreCase),
                    Severity = RuleSeverity.Info
                },
                new QualityRule
                {
                    Name = "AllCaps",
                    Description = "Contiene texto en mayúsculas excesivo",
                    Check = r => 
                    {
                        // Splits on spaces only, so punctuation stays attached and "OK," counts as
                        // a three-character word.
                        var words = r.Split(' ');
                        // A word counts when upper-casing leaves it unchanged, which also holds
                        // for tokens without letters such as "1000".
                        var capsCount = words.Count(w => w.Length > 2 && w == w.ToUpper());
                        return capsCount > 3;
                    },
                    Severity = RuleSeverity.Warning
                },
                new QualityRule
                {
                    Name = "NoEmoji",
                    Description = "Sin emojis (puede parecer impersonal)",
                    Check = r => !r.Contains("✅") && !r.Contains("❌") && !r.Contains("⚠️") && 
                                  !r.Contains("😊") && !r.Contains("💡") && !r.Contains("🔍") &&
                                  !r.Contains("📊") && !r.Contains("💰") && !r.Contains("🏗️") &&
                                  !r.Contains("🔗") && !r.Contains("🎯"),
                    Severity = RuleSeverity.Info
                },
                new QualityRule
                {
                    Name = "TooManyEmojis",
                    Description = "Demasiados emojis (puede parecer poco profesional)",
                    Check = r => CountEmojis(r) > 5,
                    Severity = RuleSeverity.Warning
                },
                new QualityRule
                {
                    Name = "SpellingIssues",
                    Description = "Posibles errores ortográficos",
                    Check = r => Regex.IsMatch(r, @"\b(tanbien|aver|ahi)\b", RegexOptions.IgnoreCase),
                    Severity = RuleSeverity.Error
                },
                new QualityRule
                {
                    Name = "NoFollowUp",
                    Description = "Sin ofrecimiento de ayuda adicional",
                    Check = r => !Regex.IsMatch(r, @"(algo más|ayuda|necesitas|quieres|\?$)", RegexOptions.IgnoreCase),
                    Severity = RuleSeverity.Info
                }
            };
        }

        /// <summary>
        /// A rule that throws is reported through Diagnostics2.ErrorLogger and skipped, so the
        /// remaining rules still run and the violation list simply omits it.
        /// </summary>
        private List<RuleViolation> ApplyQualityRules(string response, ResponseContext context)
        {
            var violations = new List<RuleViolation>();

            foreach (var rule in _qualityRules)
            {
                try
                {
                    if (rule.Check(response))
                    {
                        violations.Add(new RuleViolation
                        {
                            RuleName = rule.Name,
                            Description = rule.Description,
                            Severity = rule.Severity
                        });
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Chat", "ResponseQualityAnalyzer.ApplyQualityRules", ex);
                }
            }

            return violations;
        }

        /// <summary>
        /// The weights add up to 1.0, so the weighted sum stays within 0 to 1 before penalties.
        /// </summary>
        private double CalculateOverallScore(QualityAnalysisResult result)
        {
            var weights = new Dictionary<string, double>
            {
                ["Length"] = 0.10,
                ["Relevance"] = 0.20,
                ["Professionalism"] = 0.15,
                ["Clarity"] = 0.15,
                ["Completeness"] = 0.15,
                ["Tone"] = 0.10,
                ["Usefulness"] = 0.15
            };

            var score = 
                result.LengthScore * weights["Length"] +
                result.RelevanceScore * weights["Relevance"] +
                result.ProfessionalismScore * weights["Professionalism"] +
                result.ClarityScore * weights["Clarity"] +
                result.CompletenessScore * weights["Completeness"] +
                result.ToneScore * weights["Tone"] +
                result.UsefulnessScore * weights["Usefulness"];

            // Apply penalty for rule violations
            foreach (var violation in result.RuleViolations)
            {
                // Every violation subtracts its penalty independently: all sub-scores at 1.0 with
                // NoEmoji and NoGreeting (both Info) gives 1.0 - 0.04 = 0.96.
                switch (violation.Severity)
                {
                    case RuleSeverity.Error:
                        score -= 0.1;
                        break;
                    case RuleSeverity.Warning:
                        score -= 0.05;
                        break;
                    case RuleSeverity.Info:
                        score -= 0.02;
                        break;
                }
            }

            // The clamp keeps a reply with many violations at 0 instead of negative.
            return Clamp(score, 0.0, 1.0);
        }

        /// <summary>
        /// Lower bounds are inclusive: 0.8 is VeryGood and 0.799 is Good.
        /// </summary>
        private QualityGrade DetermineGrade(double score)
        {
            return score switch
            {
                >= 0.9 => QualityGrade.Excellent,
                >= 0.8 => QualityGrade.VeryGood,
                >= 0.7 => QualityGrade.Good,
                >= 0.6 => QualityGrade.Acceptable,
                >= 0.5 => QualityGrade.NeedsImprovement,
                _ => QualityGrade.Poor
            };
        }

        /// <summary>
        /// Score-based advice is added first, in fixed order, then advice for violations of
        /// severity Warning or higher; because only five are kept, violation advice is the first to
        /// be dropped.
        /// </summary>
        private List<string> GenerateImprovementSuggestions(QualityAnalysisResult result)
        {
            var suggestions = new List<string>();

            if (result.LengthScore < 0.7)
            {
                suggestions.Add("Considera ajustar la longitud de la respuesta para el contexto");
            }

            if (result.RelevanceScore < 0.7)
            {
                suggestions.Add("Incluir más términos relacionados con la consulta del usuario");
            }

            if (result.ProfessionalismScore < 0.8)
            {
                suggestions.Add("Mantener un tono más formal y profesional");
            }

            if (result.ClarityScore < 0.7)
            {
                suggestions.Add("Usar oraciones más cortas y claras");
            }

            if (result.CompletenessScore < 0.7)
            {
                suggestions.Add("Proporcionar información más completa o estructurada");
            }

            if (result.ToneScore < 0.8)
            {
                suggestions.Add("Ajustar el tono según el contexto de la respuesta");
            }

            if (result.UsefulnessScore < 0.7)
            {
                suggestions.Add("Incluir ejemplos o pasos accionables");
            }

            // Relies on the RuleSeverity enum order placing Error at or above Warning, so Info
            // violations are never turned into suggestions.
            foreach (var violation in result.RuleViolations.Where(v => v.Severity >= RuleSeverity.Warning))
            {
                suggestions.Add($"Corregir: {violation.Description}");
            }

            return suggestions.Take(5).ToList();
        }

        /// <summary>
        /// Updates the per-context totals and appends to the per-context history; both dictionaries
        /// are keyed by the same category string.
        /// </summary>
        private void RecordMetrics(string category, QualityAnalysisResult result)
        {
            _responseMetrics.AddOrUpdate(category,
                _ => new ResponseMetrics
                {
                    Category = category,
                    TotalAnalyzed = 1,
                    TotalScore = result.OverallScore,
                    BestScore = result.OverallScore,
                    WorstScore = result.OverallScore
                },
                (_, existing) =>
                {
                    // The existing ResponseMetrics object is modified in place and returned, so
                    // the dictionary keeps the same instance.
                    lock (existing)
                    {
                        existing.TotalAnalyzed++;
                        existing.TotalScore += result.OverallScore;
                        existing.BestScore = Math.Max(existing.BestScore, result.OverallScore);
                        existing.WorstScore = Math.Min(existing.WorstScore, result.OverallScore);
                    }
                    return existing;
                });

            _qualityHistory.AddOrUpdate(category,
                _ => new List<QualityScore>
                {
                    new() { Score = result.OverallScore, Timestamp = DateTime.Now }
                },
                (_, list) =>
                {
                    lock (list)
                    {
                        list.Add(new QualityScore { Score = result.OverallScore, Timestamp = DateTime.Now });
                        // Holds the 100 most recent scores per category; RemoveAt(0) drops the
                        // oldest because entries are only appended.
                        if (list.Count > 100) list.RemoveAt(0);
                    }
                    return list;
                });
        }

        /// <summary>
        /// Incremental mean: a mean of 0.8 over 4 analyses plus a new 0.6 with the count now 5
        /// gives (0.8 * 4 + 0.6) / 5 = 0.76.
        /// </summary>
        private void UpdateAverageScore(double newScore)
        {
            _averageQualityScore = ((_averageQualityScore * (_totalAnalyzed - 1)) + newScore) / _totalAnalyzed;
        }

        /// <summary>
        /// A snapshot built from current state; nothing here changes counters or history.
        /// </summary>
        public QualityReport GetQualityReport()
        {
            var report = new QualityReport
            {
                GeneratedAt = DateTime.Now,
                TotalAnalyzed = _totalAnalyzed,
                AverageQualityScore = _averageQualityScore,
                OverallGrade = DetermineGrade(_averageQualityScore)
            };

            // Category breakdown
            report.CategoryMetrics = _responseMetrics.Values.ToList();

            // Quality trend
            var recentScores = _qualityHistory.Values
                .SelectMany(list => { lock (list) { return list.ToList(); } })
                .OrderByDescending(s => s.Timestamp)
                .Take(50)
                .ToList();

            // With more than ten scores, the average of the ten newest is compared with the
            // average of the next ten older ones; a higher newest average means Improving; with
            // ten or fewer, QualityTrend keeps its default value.
            if (recentScores.Count > 10)
            {
                var first10 = recentScores.Take(10).Average(s => s.Score);
                // With 11 to 19 recent scores this averages fewer than ten values.
                var last10 = recentScores.Skip(10).Take(10).Average(s => s.Score);
                report.QualityTrend = first10 > last10 ? TrendDirection.Improving :
                                      first10 < last10 ? TrendDirection.Declining :
                                      TrendDirection.Stable;
            }

            return report;
        }

        /// <summary>
        /// Plain-text rendering of GetQualityReport, with categories listed from highest to lowest
        /// average.
        /// </summary>
        public string GetReportAsText()
        {
            var report = GetQualityReport();
            var sb = new StringBuilder();

            sb.AppendLine("REPORTE DE CALIDAD DE RESPUESTAS");
            sb.AppendLine($"Generado: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Total analizado: {report.TotalAnalyzed:N0}");
            // The P1 format multiplies by 100 and uses the current culture, so 0.765 prints as
            // 76.5 with a percent sign.
            sb.AppendLine($"Score promedio: {report.AverageQualityScore:P1}");
            sb.AppendLine($"Calificación: {report.OverallGrade}");
            sb.AppendLine($"Tendencia: {report.QualityTrend}");

            sb.AppendLine("POR CATEGORÍA:");
            foreach (var cat in report.CategoryMetrics.OrderByDescending(m => m.AverageScore))
            {
                sb.AppendLine($"• {cat.Category}: {cat.AverageScore:P1} ({cat.TotalAnalyzed} análisis)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lower-cases, splits on spaces and common punctuation, and keeps distinct words longer
        /// than two characters that are not in the stop list.
        /// </summary>
        private List<string> ExtractKeywords(string text)
        {
            // Inverted marks such as ¿ are not separators, so they stay attached to the following
            // word.
            var stopWords = new HashSet<string> { "el", "la", "los", "las", "un", "una", "unos", "unas", "de", "del", "a", "al", "en", "con", "por", "para", "que", "qué", "cómo", "cuál", "cuándo", "dónde", "y", "o", "pero", "si", "no", "es", "son", "está" };
            return text.ToLowerInvariant()
                .Split(new[] { ' ', '.', ',', '!', '?', ':', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length > 2 && !stopWords.Contains(w))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Counts every occurrence of each listed emoji: splitting "😊 ok 😊" on 😊 gives three
        /// pieces, so it adds 2.
        /// </summary>
        private static int CountEmojis(string text)
        {
            var emojis = new[] { "😀", "😃", "😄", "😁", "😆", "😅", "😂", "🤣", "😊", "😇", "🙂", "🙃", "😉", "😌", "😍", "🥰", "😘", "😗", "😙", "😚", "😋", "😛", "😜", "😝", "🤪", "🤨", "🧐", "🤓", "😎", "🥸", "🤩", "🥳", "😏", "😒", "😞", "😔", "😟", "😕", "🙁", "☹️", "😣", "😖", "😫", "😩", "🥺", "😢", "😭", "😤", "😠", "😡", "🤬", "🤯", "😳", "🥵", "🥶", "😱", "😨", "😰", "😥", "😓", "🤗", "🤔", "🤭", "🤫", "🤥", "😶", "😐", "😑", "😬", "🙄", "😮", "💧", "😪", "🤤", "😴", "😷", "🤒", "🤕", "🤢", "🤮", "🤧", "🥵", "🥶", "🥴", "😵", "🤯", "🤠", "🥳", "🥸", "😎" };
            return emojis.Distinct().Sum(emoji => text.Split(new[] { emoji }, StringSplitOptions.None).Length - 1);
        }

        /// <summary>
        /// Assumes min is not greater than max; every sub-score and the overall score pass through
        /// it.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }

    /// <summary>
    /// Carries the inputs, the seven sub-scores, the final score and grade, and the derived
    /// violations and suggestions for one analysis.
    /// </summary>
    public class QualityAnalysisResult
    {
        public string UserInput { get; set; } = "";
        public string Response { get; set; } = "";
        public ResponseContext Context { get; set; }
        public DateTime AnalyzedAt { get; set; }
        public double LengthScore { get; set; }
        public double RelevanceScore { get; set; }
        public double ProfessionalismScore { get; set; }
        public double ClarityScore { get; set; }
        public double CompletenessScore { get; set; }
        public double ToneScore { get; set; }
        public double UsefulnessScore { get; set; }
        public double OverallScore { get; set; }
        public QualityGrade Grade { get; set; }
        public List<RuleViolation> RuleViolations { get; set; } = new();
        public List<string> ImprovementSuggestions { get; set; } = new();
    }

    /// <summary>
    /// The default Check returns false, so a rule created without a predicate never fires.
    /// </summary>
    public class QualityRule
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public Func<string, bool> Check { get; set; } = _ => false;
        public RuleSeverity Severity { get; set; }
    }

    /// <summary>
    /// Copy of a rule's name, text and severity at the moment it fired.
    /// </summary>
    public class RuleViolation
    {
        public string RuleName { get; set; } = "";
        public string Description { get; set; } = "";
        public RuleSeverity Severity { get; set; }
    }

    /// <summary>
    /// Running totals for one context category; the average is derived on read instead of stored.
    /// </summary>
    public class ResponseMetrics
    {
        public string Category { get; set; } = "";
        public long TotalAnalyzed { get; set; }
        public double TotalScore { get; set; }
        public double BestScore { get; set; }
        /// <summary>
        /// Starting at 1.0 lets Math.Min find the lowest score; RecordMetrics also sets it on
        /// creation.
        /// </summary>
        public double WorstScore { get; set; } = 1.0;
        /// <summary>
        /// Returns 0 rather than dividing by zero when nothing has been counted.
        /// </summary>
        public double AverageScore => TotalAnalyzed > 0 ? TotalScore / TotalAnalyzed : 0;
    }

    /// <summary>
    /// One history entry; the timestamp is used to find the newest scores across all categories.
    /// </summary>
    public class QualityScore
    {
        public double Score { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Snapshot returned by GetQualityReport; CategoryMetrics holds the same ResponseMetrics
    /// instances the analyzer keeps updating.
    /// </summary>
    public class QualityReport
    {
        public DateTime GeneratedAt { get; set; }
        public long TotalAnalyzed { get; set; }
        public double AverageQualityScore { get; set; }
        public QualityGrade OverallGrade { get; set; }
        public TrendDirection QualityTrend { get; set; }
        public List<ResponseMetrics> CategoryMetrics { get; set; } = new();
    }
}
