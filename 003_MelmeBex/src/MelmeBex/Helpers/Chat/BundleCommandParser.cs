/*
 * Maps free-form Spanish chat text onto one phrase from a fixed list of bundle commands. Parse
 * normalizes the input, then tries three steps in order and stops at the first that gives a
 * result: an exact match, a substring match ranked by shared-word ratio, and an
 * action-plus-category keyword lookup. Every comparison runs both sides through NormalizeText, so
 * the command list can hold plain lowercase phrases. The outcome is a ParseResult: a success with
 * a confidence, an ambiguous result with up to three suggestions, or a failure with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

// ============================================================================
// Parser Robusto para Reconocimiento de Comandos en Bundle
// Ubicación: MelmeBex/Helpers/Chat/BundleCommandParser.cs
// ============================================================================

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Parser robusto para reconocer comandos del bundle con tolerancia a errores.
    /// Entender el comando aunque el usuario cometa errores menores.
    /// </summary>
    public class BundleCommandParser
    {
        // Lista completa de comandos del bundle
        private static readonly List<string> _commandList = new List<string>
        {
            // Crear vistas
            "crear vistas por nivel",
            "crear vistas nivel",
            "vistas por nivel",
            "crear hojas por nivel",
            "crear hojas nivel",
            "hojas por nivel",
            "crear vistas scope box",
            "vistas scope box",
            "crear vistas habitacion",
            "crear vistas por habitacion",
            "vistas habitacion",
            "crear hojas categoria",
            "hojas categoria",
            
            // Otros comandos
            "crear leyendas",
            "leyendas"
        };

        // Diccionario de palabras clave por categoría
        private static readonly Dictionary<string, List<string>> _categoryKeywords = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
        {
            // Verbos de acción
            { "crear", new List<string> { "crear", "generar", "hacer" } },
            { "etiquetar", new List<string> { "etiquetar", "tag", "taggear", "etiqueta" } },
            { "acotar", new List<string> { "acotar", "acota", "dimensionar", "dimension" } },
            { "colocar", new List<string> { "colocar", "poner", "ubicar" } },
            
            // Categorías de elementos
            { "muros", new List<string> { "muros", "muro", "wall", "walls" } },
            { "puertas", new List<string> { "puertas", "puerta", "door", "doors" } },
            { "ventanas", new List<string> { "ventanas", "ventana", "window", "windows" } },
            { "habitaciones", new List<string> { "habitaciones", "habitacion", "room", "rooms" } },
            { "columnas", new List<string> { "columnas", "columna", "column", "columns" } },
            { "vigas", new List<string> { "vigas", "viga", "beam", "beams" } },
            { "luminarias", new List<string> { "luminarias", "luminaria", "luces", "luz", "fixture", "fixtures" } }
        };

        /// <summary>
        /// Intenta reconocer el comando del usuario con alta tolerancia a errores.
        /// Usar coincidencia flexible para entender lo que el usuario quiso decir.
        /// </summary>
        /// <param name="userInput">Texto ingresado por el usuario.</param>
        /// <returns>Resultado del reconocimiento (éxito, ambiguo o fallido).</returns>
        public static ParseResult Parse(string userInput)
        {
            // Null, empty or whitespace-only input fails before normalization, so NormalizeText
            // never receives null.
            if (string.IsNullOrWhiteSpace(userInput))
                return ParseResult.Failed("Comando vacío");

            // Paso 1: Normalizar el texto (sin tildes, minúsculas, sin espacios extra)
            var normalized = NormalizeText(userInput);

            // Paso 2: Intentar coincidencia exacta primero
            var exactMatch = _commandList.FirstOrDefault(cmd => 
                NormalizeText(cmd) == normalized);
            
            // Equality is checked after normalizing both sides, so case, accents, punctuation and
            // repeated spaces never block it; e.g. 'Crear Vistas por Nivel!' matches 'crear vistas
            // por nivel'.
            if (exactMatch != null)
            {
                return ParseResult.Success(exactMatch, "Comando reconocido (exacto)", 1.0);
            }

            // Paso 3: Buscar coincidencias parciales (sin palabras extra)
            var partialMatches = _commandList
                .Where(cmd => normalized.Contains(NormalizeText(cmd)) || NormalizeText(cmd).Contains(normalized))
                .OrderByDescending(cmd => CalculateSimilarity(normalized, NormalizeText(cmd)))
                .ToList();

            // Containment is by characters in either direction, not by words. A fragment such as
            // 'vistas' is contained in many commands, and input that wraps a command also matches
            // it. Candidates are sorted by CalculateSimilarity, and ties keep list order because
            // OrderByDescending is stable.
            if (partialMatches.Any())
            {
                var bestMatch = partialMatches.First();
                // Example: 'por favor crear vistas por nivel' has six words and shares four
                // distinct words with 'crear vistas por nivel', giving 4/6 ≈ 0.67, which is above
                // 0.6.
                var confidence = CalculateSimilarity(normalized, NormalizeText(bestMatch));
                
                // Si la coincidencia es muy alta (>0.6), asumir que es el comando correcto
                if (confidence > 0.6)
                {
                    return ParseResult.Success(bestMatch, $"Comando reconocido (similar a '{bestMatch}')", confidence);
                }
                
                // Si hay coincidencias similares, pedir aclaración
                if (partialMatches.Count >= 1)
                {
                    // Example: 'vistas' scores 0.5 against 'vistas habitacion' and 1/3 or 1/4
                    // against the rest, so it returns 'vistas habitacion', 'crear vistas nivel'
                    // and 'vistas por nivel'. A single weak candidate is offered as the only
                    // suggestion.
                    var suggestions = partialMatches.Take(3).ToList();
                    return ParseResult.Ambiguous(suggestions);
                }
            }

            // Paso 4: Buscar por palabras clave de categoría
            var keywordResult = SearchByKeywords(normalized);
            // A null here means the keyword step inferred nothing, which leads to the failure
            // result below.
            if (keywordResult != null)
                return keywordResult;

            // Paso 5: No se puede reconocer
            return ParseResult.Failed($"No se reconoció el comando: '{userInput}'");
        }

        /// <summary>
        /// Normaliza el texto: lowercase, sin tildes, sin espacios extra.
        /// </summary>
        private static string NormalizeText(string text)
        {
            // Lowercasing runs first so accented capitals become the lowercase vowels replaced
            // next. Only the five acute vowels are mapped; letters such as ñ survive the regex
            // because \w matches them.
            var normalized = text.ToLowerInvariant().Trim();
            
            // Remover tildes
            normalized = normalized
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u");
            
            // Remover caracteres especiales excepto espacios
            normalized = Regex.Replace(normalized, @"[^\w\s]", "");
            
            // Remover espacios múltiples
            normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
            
            return normalized;
        }

        /// <summary>
        /// Calcula similitud entre dos strings (porcentaje de palabras en común).
        /// </summary>
        private static double CalculateSimilarity(string a, string b)
        {
            // Identical strings score 1.0 even when both are empty; otherwise an empty side scores
            // 0.
            if (a == b) return 1.0;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;

            var wordsA = a.Split(' ');
            var wordsB = b.Split(' ');
            
            // Intersect counts distinct shared words, so repeated input words add nothing here but
            // still raise totalWords.
            var commonWords = wordsA.Intersect(wordsB).Count();
            var totalWords = Math.Max(wordsA.Length, wordsB.Length);
            
            // Dividing by the longer word count penalizes extra words on either side; totalWords
            // is at least 1 because neither string is empty here.
            return (double)commonWords / totalWords;
        }

        /// <summary>
        /// Busca comandos por palabras clave de categoría.
        /// </summary>
        private static ParseResult SearchByKeywords(string normalized)
        {
            string detectedAction = "";
            string detectedCategory = "";

            // Buscar verbo de acción
            foreach (var kvp in _categoryKeywords)
            {
                // Only the four action keys are checked, matching synonyms as substrings. The
                // first key in dictionary order wins, and short synonyms like 'tag' can match
                // inside longer words.
                if (kvp.Key == "crear" || kvp.Key == "etiquetar" || kvp.Key == "acotar" || kvp.Key == "colocar")
                {
                    if (kvp.Value.Any(keyword => normalized.Contains(keyword)))
                    {
                        detectedAction = kvp.Key;
                        break;
                    }
                }
            }

            // Buscar categoría
            foreach (var kvp in _categoryKeywords)
            {
                // Mirrors the action loop but skips the same four keys, so it takes the first
                // category whose synonym appears.
                if (kvp.Key == "crear" || kvp.Key == "etiquetar" || kvp.Key == "acotar" || kvp.Key == "colocar")
                    continue; // Skip verbos
                
                if (kvp.Value.Any(keyword => normalized.Contains(keyword)))
                {
                    detectedCategory = kvp.Key;
                    break;
                }
            }

            // Si detectó acción + categoría, buscar comando coincidente
            if (!string.IsNullOrEmpty(detectedAction) && !string.IsNullOrEmpty(detectedCategory))
            {
                // The canonical keys form the phrase, not the user's synonyms. It succeeds with
                // fixed confidence 0.7 only when it equals a listed command after normalization.
                var searchKey = $"{detectedAction} {detectedCategory}";
                var match = _commandList.FirstOrDefault(cmd => 
                    NormalizeText(cmd) == NormalizeText(searchKey));
                
                if (match != null)
                {
                    return ParseResult.Success(match, $"Comando inferido: '{searchKey}'", 0.7);
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Resultado del parsing de comandos.
    /// </summary>
    public class ParseResult
    {
        public bool IsSuccess { get; set; }
        public string Command { get; set; } = "";
        public string Message { get; set; } = "";
        public double Confidence { get; set; }
        /// <summary>
        /// Only Ambiguous fills this list. Callers tell an ambiguous result from a failure by
        /// IsSuccess being false while Suggestions is non-empty.
        /// </summary>
        public List<string> Suggestions { get; set; } = new List<string>();

        public static ParseResult Success(string command, string message, double confidence)
        {
            return new ParseResult
            {
                IsSuccess = true,
                Command = command,
                Message = message,
                Confidence = confidence
            };
        }

        public static ParseResult Failed(string message)
        {
            return new ParseResult
            {
                IsSuccess = false,
                Message = message,
                Suggestions = new List<string>()
            };
        }

        public static ParseResult Ambiguous(List<string> suggestions)
        {
            return new ParseResult
            {
                IsSuccess = false,
                Message = "Comando ambiguo. Te refieres a...?",
                Suggestions = suggestions
            };
        }
    }
}
