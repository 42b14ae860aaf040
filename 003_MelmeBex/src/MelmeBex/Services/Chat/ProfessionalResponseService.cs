/*
 * Turns one chat message into a ProfessionalResponse through a fixed pipeline. AnalyzeInput runs
 * keyword and regex detectors over the text, DetermineResponseType picks a reply kind from the
 * resulting flags, and a randomly chosen canned template for that kind becomes the base text.
 * Element names found in the message add one-line notes from a small knowledge table, and a random
 * prefix and closing question may be added. Follow-up suggestions and a stepped confidence value
 * come from the same analysis. Templates, knowledge and transition phrases are built once in the
 * constructor and only read afterwards, and any exception in the pipeline is replaced by a
 * context-based fallback sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio profesional de generación de respuestas con múltiples estrategias
    /// Implementa diversas técnicas para generar respuestas naturales y contextuales
    /// </summary>
    public class ProfessionalResponseService
    {
        private readonly ILogger<ProfessionalResponseService> _logger;
        /// <summary>
        /// Shared by the template, fallback and transition picks and by both chance checks in
        /// AddProfessionalTouches, so two calls with the same input can give different text.
        /// System.Random is not thread-safe, so concurrent calls on one instance share this
        /// unsynchronized generator.
        /// </summary>
        private readonly Random _random;
        /// <summary>
        /// Keyed by category. GenerateBaseResponse draws one template uniformly from the list for
        /// the category that MapToCategory returns.
        /// </summary>
        private readonly Dictionary<ResponseCategory, List<ResponseTemplate>> _templates;
        /// <summary>
        /// A case-insensitive map from an element term to its notes. It is looked up with the bare
        /// term taken from "element:" entities.
        /// </summary>
        private readonly Dictionary<string, TechnicalKnowledge> _technicalKnowledge;
        /// <summary>
        /// Candidate prefixes that AddProfessionalTouches may place in front of a reply.
        /// </summary>
        private readonly List<string> _transitionPhrases;

        public ProfessionalResponseService(ILogger<ProfessionalResponseService>? logger = null)
        {
            // The null-forgiving operator only silences the nullable warning, and the field can
            // still hold null. That is why every log call in this class goes through ?. instead of
            // calling the logger directly.
            _logger = logger!;
            _random = new Random();
            _templates = InitializeTemplates();
            _technicalKnowledge = InitializeTechnicalKnowledge();
            _transitionPhrases = InitializeTransitionPhrases();
            // Logs the total across all categories. With the six lists of three templates built
            // below, that total is 18.
            _logger?.LogInformation("🏆 ProfessionalResponseService initialized with {Count} templates", 
                _templates.Values.Sum(v => v.Count));
        }

        /// <summary>
        /// Genera una respuesta profesional basada en el contexto y la entrada del usuario
        /// </summary>
        public ProfessionalResponse GenerateResponse(string userInput, ResponseContext context, 
            Dictionary<string, object>? metadata = null)
        {
            // Created before the try so that the input, the context and the local timestamp are
            // kept even when generation fails and the fallback text is returned.
            var response = new ProfessionalResponse
            {
                OriginalInput = userInput,
                Context = context,
                GeneratedAt = DateTime.Now
            };

            try
            {
                // Analizar la entrada del usuario
                var analysis = AnalyzeInput(userInput);
                // Stored at once, so an exception in any later step still leaves the analysis on
                // the returned response.
                response.Analysis = analysis;

                // Determinar el tipo de respuesta necesaria
                var responseType = DetermineResponseType(userInput, context, analysis);

                // Generar respuesta base
                var baseResponse = GenerateBaseResponse(responseType, context);

                // Enriquecer con información técnica si es relevante
                baseResponse = EnrichWithTechnicalContext(baseResponse, analysis);

                // Añadir elementos de naturalidad
                response.Text = AddProfessionalTouches(baseResponse, context);

                // Sugerir siguiente acción
                response.FollowUpSuggestions = GenerateFollowUpSuggestions(analysis, context);

                // Calcular confianza
                response.Confidence = CalculateConfidence(analysis, responseType);

                // Set only after every step has finished; the catch path sets it to false instead.
                response.Success = true;
                _logger?.LogDebug("Generated professional response with confidence {Confidence:P0}", response.Confidence);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error generating professional response");
                // A null userInput ends up here, because NormalizeInput calls Trim on it inside
                // AnalyzeInput. In that case Analysis stays null and FollowUpSuggestions keeps its
                // empty default. The fallback confidence of 0.5 is below the 0.8 floor that
                // CalculateConfidence can return.
                response.Text = GetFallbackResponse(context);
                response.Success = false;
                response.Confidence = 0.5;
            }

            return response;
        }

        /// <summary>
        /// Analiza la entrada del usuario para entender mejor las necesidades
        /// </summary>
        private InputAnalysis AnalyzeInput(string input)
        {
            // Every flag is built from the raw input. WordCount splits only on spaces, so "  crear
            // muro " gives 2, but tabs and line breaks do not separate words. IsQuestion is true
            // for any literal "?" or for an interrogative at the very start. A leading "¿" or
            // space blocks that start-anchored match, and accents must match, so "como" does not
            // count. IsCommand has no such fallback: the verb must sit at position 0 of the
            // untrimmed text, so "  crear muro" is not a command.
            var analysis = new InputAnalysis
            {
                OriginalInput = input,
                NormalizedInput = NormalizeInput(input),
                WordCount = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length,
                IsQuestion = input.Contains("?") || Regex.IsMatch(input, @"^(qué|cómo|cuál|cuánto|dónde|por qué|quién)", RegexOptions.IgnoreCase),
                IsCommand = Regex.IsMatch(input, @"^(crear|hacer|generar|eliminar|modificar|cambiar|mover|copiar|rotar|exportar|importar)", RegexOptions.IgnoreCase),
                IsTechnicalQuery = ContainsTechnicalTerms(input),
                MentionedEntities = ExtractEntities(input),
                Urgency = DetectUrgency(input),
                Sentiment = DetectSentiment(input)
            };

            return analysis;
        }

        /// <summary>
        /// Detecta si el input contiene términos técnicos relacionados con Revit
        /// </summary>
        private bool ContainsTechnicalTerms(string input)
        {
            // Terms are matched as plain substrings, so any word containing a term counts. For
            // example, "planos" matches through "plano" and "vistas" through "vista".
            var technicalTerms = new[]
            {
                "muro", "pared", "puerta", "ventana", "columna", "viga", "losa", "techo",
                "familia", "tipo", "instancia", "parámetro", "nivel", "vista", "plano",
                "schedule", "tablas", "filtro", "workset", "fase", "diseño", "opción",
                "revit", "bim", "cad", "dwg", "ifc", "rvt", "api", "dynamo"
            };

            var lowerInput = input.ToLowerInvariant();
            // Returns true on the first hit, so the order of the list does not change the result.
            return technicalTerms.Any(term => lowerInput.Contains(term));
        }

        /// <summary>
        /// Extrae entidades mencionadas en el texto (elementos BIM, acciones, propiedades)
        /// </summary>
        private List<string> ExtractEntities(string input)
        {
            var entities = new List<string>();
            var lowerInput = input.ToLowerInvariant();

            // Each group keeps its own terms. Only the element group feeds the technical notes and
            // the element follow-ups; "nivel" and "tipo" belong only to the property group here.
            var entityPatterns = new Dictionary<string, string[]>
            {
                ["element"] = new[] { "muro", "pared", "puerta", "ventana", "columna", "viga", "losa", "techo", "piso", "escalera" },
                ["action"] = new[] { "crear", "eliminar", "modificar", "copiar", "mover", "rotar", "alinear" },
                ["property"] = new[] { "altura", "ancho", "largo", "espesor", "nivel", "tipo", "material" }
            };

            foreach (var pattern in entityPatterns)
            {
                foreach (var term in pattern.Value)
                {
                    if (lowerInput.Contains(term))
                    {
                        // Entries are tagged "category:term" in dictionary order and then array
                        // order, with one entry per matching term. For example, "crear muro"
                        // yields "element:muro" followed by "action:crear", and "muro y pared"
                        // yields two element entries.
                        entities.Add($"{pattern.Key}:{term}");
                    }
                }
            }

            return entities;
        }

        /// <summary>
        /// Detecta el nivel de urgencia en el texto
        /// </summary>
        private UrgencyLevel DetectUrgency(string input)
        {
            var lowerInput = input.ToLowerInvariant();
            
            // Apart from "ya", which must stand as a whole word, the patterns have no word
            // boundaries, so a term inside a longer word also matches.
            // High is checked before Low, so "por favor, urgente" is High.
            if (Regex.IsMatch(lowerInput, @"(urgente|\bya\b|rápido|ahora|inmediato|prisa|deadline)"))
                return UrgencyLevel.High;
            
            // Polite phrasing counts as Low only when no high-urgency term appears anywhere in the
            // text.
            if (Regex.IsMatch(lowerInput, @"(cuando puedas|si puedes|por favor)"))
                return UrgencyLevel.Low;
            
            return UrgencyLevel.Normal;
        }

        /// <summary>
        /// Detecta el sentimiento general del mensaje
        /// </summary>
        private SentimentType DetectSentiment(string input)
        {
            var lowerInput = input.ToLowerInvariant();
            
            // The checks run in order and the first hit wins. "gracias, pero hay un error" is
            // Positive. "estoy frustrado, ayuda" is Negative, because "ayuda" is tested before the
            // frustration words.
            if (Regex.IsMatch(lowerInput, @"(gracias|genial|perfecto|excelente|increíble|\bbien\b)"))
                return SentimentType.Positive;
            
            if (Regex.IsMatch(lowerInput, @"(error|problema|\bmal|no funciona|falla|bug|ayuda)"))
                return SentimentType.Negative;
            
            // Frustrated is reached only when no positive or negative term appears, as in "estoy
            // harto".
            if (Regex.IsMatch(lowerInput, @"(frustrado|cansado|estresado|harto)"))
                return SentimentType.Frustrated;
            
            return SentimentType.Neutral;
        }

        /// <summary>
        /// Determina el tipo de respuesta apropiada
        /// </summary>
        private ResponseType DetermineResponseType(string input, ResponseContext context, InputAnalysis analysis)
        {
            // The checks are ordered and the first one that holds decides. A command wins even
            // when it is also a question, as in "crear muro?". Questions are handled before mood
            // and urgency, so "urgente: ¿qué pasa?" becomes InformativeAnswer.
            if (analysis.IsCommand)
                return ResponseType.CommandAcknowledgment;
            
            // A question needs a technical term to get the technical templates; "¿qué es un muro?"
            // qualifies through "muro".
            if (analysis.IsQuestion && analysis.IsTechnicalQuery)
                return ResponseType.TechnicalExplanation;
            
            if (analysis.IsQuestion)
                return ResponseType.InformativeAnswer;
            
            // Frustration outranks urgency: "harto, lo necesito ya" is Empathetic even though "ya"
            // sets High urgency.
            if (analysis.Sentiment == SentimentType.Frustrated)
                return ResponseType.Empathetic;
            
            if (analysis.Urgency == UrgencyLevel.High)
                return ResponseType.Urgent;
            
            // Reached by non-questions and non-commands with no frustration and no high urgency,
            // such as a plain "gracias".
            return ResponseType.Conversational;
        }

        /// <summary>
        /// Genera respuesta base según el tipo y contexto
        /// </summary>
        private string GenerateBaseResponse(ResponseType type, ResponseContext context)
        {
            // The category depends on the response type alone.
            var category = MapToCategory(type, context);
            
            // A category that has no entry, or has an empty list, falls back to the context-based
            // sentence.
            if (_templates.TryGetValue(category, out var templates) && templates.Any())
            {
                // Next(count) returns a value from 0 to count-1, so every template in the list is
                // equally likely.
                var template = templates[_random.Next(templates.Count)];
                return template.Text;
            }
            
            return GetFallbackResponse(context);
        }

        /// <summary>
        /// Mapea tipo de respuesta a categoría de templates
        /// </summary>
        private ResponseCategory MapToCategory(ResponseType type, ResponseContext context)
        {
            // Conversational, and any type not listed here, falls to General.
            return type switch
            {
                ResponseType.CommandAcknowledgment => ResponseCategory.CommandResponse,
                ResponseType.TechnicalExplanation => ResponseCategory.Technical,
                ResponseType.InformativeAnswer => ResponseCategory.Informative,
                ResponseType.Empathetic => ResponseCategory.Empathetic,
                ResponseType.Urgent => ResponseCategory.Urgent,
                _ => ResponseCategory.General
            };
        }

        /// <summary>
        /// Enriquece la respuesta con contexto técnico si es relevante
        /// </summary>
        private string EnrichWithTechnicalContext(string baseResponse, InputAnalysis analysis)
        {
            // The base text is copied unchanged and notes are only appended to it, so a reply with
            // no known elements comes back as it was.
            var enrichedResponse = new StringBuilder(baseResponse);
            
            // Si se menciona un elemento específico, añadir info técnica
            foreach (var entity in analysis.MentionedEntities.Where(e => e.StartsWith("element:")))
            {
                // Strips the prefix to get the bare term used as the knowledge key.
                var element = entity.Replace("element:", "");
                if (_technicalKnowledge.TryGetValue(element, out var knowledge))
                {
                    // Each note goes on its own line after the base text and ends with a line
                    // break, in entity order. For example, "puerta y ventana" appends the puerta
                    // note and then the ventana note. Elements with no knowledge entry, such as
                    // "viga", add nothing.
                    enrichedResponse.AppendLine();
                    enrichedResponse.AppendLine($"Nota sobre {element}: {knowledge.ShortDescription}");
                }
            }

            return enrichedResponse.ToString();
        }

        /// <summary>
        /// Añade toques profesionales para hacer la respuesta más natural
        /// </summary>
        private string AddProfessionalTouches(string response, ResponseContext context)
        {
            var enhanced = new StringBuilder();
            
            // Añadir frase de transición ocasional
            if (_random.NextDouble() > 0.7)
            {
                // The prefix is added when NextDouble() exceeds 0.7, which happens on about 30% of
                // calls. A single space separates it from the reply.
                enhanced.Append(_transitionPhrases[_random.Next(_transitionPhrases.Count)]);
                enhanced.Append(" ");
            }
            
            enhanced.Append(response);
            
            // Añadir llamada a la acción suave si es apropiado
            if (context == ResponseContext.Information && _random.NextDouble() > 0.6)
            {
                // Added only for the Information context, and only when a second, independent draw
                // exceeds 0.6 (about 40% of the time). The two line breaks leave a blank line
                // between the reply and the closing question.
                enhanced.AppendLine();
                enhanced.AppendLine();
                enhanced.Append("¿Te gustaría que profundice en algún aspecto en particular?");
            }

            return enhanced.ToString();
        }

        /// <summary>
        /// Genera sugerencias de seguimiento basadas en el análisis
        /// </summary>
        private List<string> GenerateFollowUpSuggestions(InputAnalysis analysis, ResponseContext context)
        {
            var suggestions = new List<string>();

            // Candidates are added in a fixed order, two per group: element, then technical, then
            // command.
            if (analysis.MentionedEntities.Any(e => e.StartsWith("element:")))
            {
                suggestions.Add("¿Quieres que te muestre cómo crear más elementos?");
                suggestions.Add("¿Necesitas modificar propiedades de estos elementos?");
            }

            if (analysis.IsTechnicalQuery)
            {
                suggestions.Add("¿Quieres una explicación más detallada?");
                suggestions.Add("¿Te muestro un ejemplo práctico?");
            }

            if (analysis.IsCommand)
            {
                suggestions.Add("¿Ejecuto este comando?");
                suggestions.Add("¿Quieres que modifique algo antes de ejecutar?");
            }

            // Only the first three candidates survive, so later groups lose out. "crear muro" sets
            // all three flags ("muro" is also a technical term), which produces six candidates,
            // and both command suggestions are dropped. A message that sets none of the flags
            // yields an empty list.
            return suggestions.Take(3).ToList();
        }

        /// <summary>
        /// Calcula la confianza de la respuesta generada
        /// </summary>
        private double CalculateConfidence(InputAnalysis analysis, ResponseType type)
        {
            // Together with the next line, every response starts from 0.8 regardless of type.
            double confidence = 0.7; // Base

            confidence += 0.1;

            // Ajustar por especificidad del input
            if (analysis.IsTechnicalQuery) confidence += 0.05;
            // Only commands get this step; the other response types add nothing beyond the
            // technical bonus.
            if (type == ResponseType.CommandAcknowledgment) confidence += 0.1;

            // The largest possible sum, 0.8 + 0.05 + 0.1 = 0.95, equals the cap. Results are
            // therefore 0.8, 0.85, 0.9 or 0.95, within floating-point rounding.
            return Math.Min(confidence, 0.95);
        }

        /// <summary>
        /// Respuesta de fallback cuando no se pueden generar respuestas específicas
        /// </summary>
        private string GetFallbackResponse(ResponseContext context)
        {
            // Rebuilt on every call. Only the Greeting, Success, Error and Information contexts
            // have entries.
            var fallbacks = new Dictionary<ResponseContext, string[]>
            {
                [ResponseContext.Greeting] = new[] { 
                    "Hola. Soy tu asistente BIM para Revit. En que puedo ayudarte hoy?",
                    "Bienvenido. Estoy aqui para asistirte con tu proyecto de Revit."
                },
                [ResponseContext.Success] = new[] { 
                    "Operacion completada exitosamente.",
                    "Listo. La tarea se ha ejecutado correctamente."
                },
                [ResponseContext.Error] = new[] { 
                    "Hubo un inconveniente. Puedo ayudarte a resolverlo?",
                    "Encontre un problema. Vamos a solucionarlo juntos."
                },
                [ResponseContext.Information] = new[] { 
                    "Puedo ayudarte con eso. Podrias darme mas detalles?",
                    "Entiendo. Dejame explicarte como podemos proceder."
                }
            };

            if (fallbacks.TryGetValue(context, out var options))
            {
                // One of the two options for the context, chosen at random.
                return options[_random.Next(options.Length)];
            }

            // Any other context always gets this fixed sentence.
            return "Entendido. ¿Cómo puedo ayudarte con tu proyecto de Revit?";
        }

        /// <summary>
        /// Produces the trimmed, invariant-lowercase copy that is stored as NormalizedInput. The
        /// detectors lowercase the raw input themselves.
        /// </summary>
        private string NormalizeInput(string input) => input.Trim().ToLowerInvariant();

        /// <summary>
        /// Inicializa los templates de respuesta
        /// </summary>
        private Dictionary<ResponseCategory, List<ResponseTemplate>> InitializeTemplates()
        {
            // Six categories with three templates each. The texts are returned verbatim as base
            // replies, so editing them here changes replies directly.
            return new Dictionary<ResponseCategory, List<ResponseTemplate>>
            {
                [ResponseCategory.General] = new List<ResponseTemplate>
                {
                    new ResponseTemplate { Text = "Entendido. Estoy procesando tu solicitud.", Priority = 1 },
                    new ResponseTemplate { Text = "Perfecto, dejame ayudarte con eso.", Priority = 1 },
                    new ResponseTemplate { Text = "Claro, vamos a trabajar en eso juntos.", Priority = 1 }
                },
                [ResponseCategory.CommandResponse] = new List<ResponseTemplate>
                {
                    new ResponseTemplate { Text = "Preparando la ejecucion del comando...", Priority = 1 },
                    new ResponseTemplate { Text = "Procesando tu solicitud en Revit...", Priority = 1 },
                    new ResponseTemplate { Text = "Ejecutando la operacion solicitada...", Priority = 1 }
                },
                [ResponseCategory.Technical] = new List<ResponseTemplate>
                {
                    new ResponseTemplate { Text = "Dejame explicarte esto desde una perspectiva tecnica:", Priority = 1 },
                    new ResponseTemplate { Text = "Analizando los detalles tecnicos de tu consulta:", Priority = 1 },
                    new ResponseTemplate { Text = "Aqui tienes la informacion tecnica relevante:", Priority = 1 }
                },
                [ResponseCategory.Informative] = new List<ResponseTemplate>
                {
                    new ResponseTemplate { Text = "Aqui esta la informacion que necesitas:", Priority = 1 },
                    new ResponseTemplate { Text = "Te explico lo que necesitas saber:", Priority = 1 },
                    new ResponseTemplate { Text = "Permiteme darte los detalles:", Priority = 1 }
                },
                [ResponseCategory.Empathetic] = new List<ResponseTemplate>
                {
                    new ResponseTemplate { Text = "Entiendo que esto puede ser frustrante. Dejame ayudarte a resolverlo paso a paso.", Priority = 1 },
                    new ResponseTemplate { Text = "No te preocupes, vamos a encontrar una solucion juntos. Por donde empezamos?", Priority = 1 },
                    new ResponseTemplate { Text = "Comprendo la situacion. Estoy aqui para ayudarte a superar este obstaculo.", Priority = 1 }
                },
                [ResponseCategory.Urgent] = new List<ResponseTemplate>
                {
                    new ResponseTemplate { Text = "Entendido, lo priorizo inmediatamente.", Priority = 1 },
                    new ResponseTemplate { Text = "Trabajando en esto con maxima prioridad.", Priority = 1 },
                    new ResponseTemplate { Text = "Procesando de forma urgente tu solicitud.", Priority = 1 }
                }
            };
        }

        /// <summary>
        /// Inicializa base de conocimiento técnico
        /// </summary>
        private Dictionary<string, TechnicalKnowledge> InitializeTechnicalKnowledge()
        {
            // Keys are compared ignoring case. Entity terms already arrive lowercased, and this
            // class reads only ShortDescription from each entry.
            return new Dictionary<string, TechnicalKnowledge>(StringComparer.OrdinalIgnoreCase)
            {
                ["muro"] = new TechnicalKnowledge
                {
                    Title = "Muros en Revit",
                    ShortDescription = "Elementos verticales que definen espacios y soportan cargas.",
                    Description = "Los muros en Revit son elementos fundamentales que pueden ser estructurales o arquitectónicos. Se crean a partir de tipos de familia que definen su construcción, materiales y dimensiones.",
                    KeyPoints = new List<string>
                    {
                        "Pueden ser de tipo básico, apilado o cortina",
                        "Se asocian automáticamente a niveles",
                        "Permiten inserción de puertas y ventanas",
                        "Soportan uniones automáticas con otros muros"
                    },
                    BestPractices = new List<string>
                    {
                        "Usar tipos de muro apropiados para cada función",
                        "Mantener consistencia en alturas base y superior",
                        "Revisar uniones para evitar problemas de renderizado"
                    },
                    CommonMistakes = new List<string>
                    {
                        "No verificar la orientación del muro",
                        "Ignorar warnings de uniones",
                        "Usar muros genéricos en documentación final"
                    },
                    ProTip = "Usa 'Tab' mientras dibujas para cambiar entre cara interior/exterior/línea central."
                },
                ["puerta"] = new TechnicalKnowledge
                {
                    Title = "Puertas en Revit",
                    ShortDescription = "Componentes de familia que se insertan en muros anfitriones.",
                    Description = "Las puertas son familias cargables que requieren un muro anfitrión. Incluyen geometría, herrajes, y parámetros para documentación como ancho, alto y marca.",
                    KeyPoints = new List<string>
                    {
                        "Requieren un muro anfitrión para su colocación",
                        "Crean automáticamente el hueco en el muro",
                        "Se pueden etiquetar con marcas únicas",
                        "Incluyen swing (barrido) para planos"
                    },
                    BestPractices = new List<string>
                    {
                        "Verificar el lado de apertura antes de colocar",
                        "Usar familias con parámetros editables",
                        "Mantener un sistema de numeración consistente"
                    },
                    CommonMistakes = new List<string>
                    {
                        "Colocar puertas en muros muy delgados",
                        "No verificar la altura del muro vs la puerta",
                        "Duplicar marcas de puerta"
                    },
                    ProTip = "Presiona 'Espacio' mientras colocas para rotar la orientación del swing."
                },
                ["ventana"] = new TechnicalKnowledge
                {
                    Title = "Ventanas en Revit",
                    ShortDescription = "Familias que proporcionan iluminación y ventilación.",
                    Description = "Las ventanas son familias cargables similares a las puertas. Se insertan en muros y crean automáticamente el hueco necesario.",
                    KeyPoints = new List<string>
                    {
                        "Se colocan a una altura específica (alféizar)",
                        "Afectan cálculos de iluminación natural",
                        "Pueden incluir herrajes y divisiones",
                        "Se documentan en tablas de planificación"
                    },
                    BestPractices = new List<string>
                    {
                        "Mantener alturas de alféizar consistentes por nivel",
                        "Verificar que el tipo sea apropiado para el muro",
                        "Usar familias con LOD apropiado"
                    },
                    CommonMistakes = new List<string>
                    {
                        "Ignorar la altura del alféizar",
                        "No verificar dimensiones vs apertura del muro"
                    },
                    ProTip = "Usa 'Align' para alinear ventanas a otras referencias rápidamente."
                },
                ["nivel"] = new TechnicalKnowledge
                {
                    Title = "Niveles en Revit",
                    ShortDescription = "Planos horizontales de referencia que organizan el modelo.",
                    Description = "Los niveles son datums horizontales fundamentales en Revit. Definen pisos del edificio y sirven como referencia para la colocación de elementos.",
                    KeyPoints = new List<string>
                    {
                        "Son la base para vistas de planta",
                        "Los elementos se asocian a niveles",
                        "Definen la estructura vertical del proyecto",
                        "Se pueden copiar con elementos asociados"
                    },
                    BestPractices = new List<string>
                    {
                        "Crear todos los niveles antes de modelar",
                        "Usar nombres descriptivos y consistentes",
                        "Verificar elevaciones antes de compartir modelo"
                    },
                    CommonMistakes = new List<string>
                    {
                        "Eliminar niveles con elementos asociados",
                        "No considerar niveles estructurales vs arquitectónicos"
                    },
                    ProTip = "Mantén presionado Ctrl al mover un nivel para mover también sus elementos asociados."
                },
                ["familia"] = new TechnicalKnowledge
                {
                    Title = "Familias en Revit",
                    ShortDescription = "Contenedores de geometría y datos paramétricos.",
                    Description = "Las familias son la base del contenido en Revit. Contienen la definición geométrica, comportamiento y parámetros de los elementos. Pueden ser de sistema, cargables o in-place.",
                    KeyPoints = new List<string>
                    {
                        "Familias de sistema: muros, pisos, techos",
                        "Familias cargables: mobiliario, puertas, ventanas",
                        "Familias in-place: geometría única del proyecto",
                        "Cada familia puede tener múltiples tipos"
                    },
                    BestPractices = new List<string>
                    {
                        "Usar familias cargables sobre in-place cuando sea posible",
                        "Mantener bibliotecas de familias organizadas",
                        "Documentar parámetros personalizados"
                    },
                    CommonMistakes = new List<string>
                    {
                        "Abusar de familias in-place",
                        "No purgar familias no utilizadas",
                        "Importar CAD dentro de familias"
                    },
                    ProTip = "Usa el Family Editor para crear familias personalizadas con parámetros inteligentes."
                },
                ["workset"] = new TechnicalKnowledge
                {
                    Title = "Worksets en Revit",
                    ShortDescription = "Subdivisiones del modelo para trabajo colaborativo.",
                    Description = "Los worksets permiten dividir el modelo en partes que pueden ser editadas por diferentes usuarios simultáneamente. Son fundamentales en proyectos colaborativos.",
                    KeyPoints = new List<string>
                    {
                        "Permiten trabajo simultáneo en equipos",
                        "Los elementos pertenecen a un workset",
                        "Se pueden prestar (borrow) para edición",
                        "Afectan la visibilidad y carga del modelo"
                    },
                    BestPractices = new List<string>
                    {
                        "Organizar por disciplina o zona",
                        "Sincronizar frecuentemente con el central",
                        "Comunicar cambios importantes al equipo"
                    },
                    CommonMistakes = new List<string>
                    {
                        "No sincronizar antes de cerrar",
                        "Acaparar elementos sin necesidad",
                        "Crear demasiados worksets pequeños"
                    },
                    ProTip = "Usa 'Reload Latest' para actualizar sin sincronizar tus cambios."
                }
            };
        }

        /// <summary>
        /// Inicializa frases de transición para naturalidad
        /// </summary>
        private List<string> InitializeTransitionPhrases()
        {
            // AddProfessionalTouches draws from this list uniformly when its roughly 30% chance
            // fires.
            return new List<string>
            {
                "Entendido.",
                "Perfecto.",
                "Claro.",
                "Por supuesto.",
                "Excelente pregunta.",
                "Buena observación.",
                "Me parece bien."
            };
        }
    }

    /// <summary>
    /// Respuesta profesional generada
    /// </summary>
    public class ProfessionalResponse
    {
        private InputAnalysis? _analysis;
        public string OriginalInput { get; set; } = "";
        public string Text { get; set; } = "";
        public ResponseContext Context { get; set; }
        /// <summary>
        /// Null when AnalyzeInput threw before the analysis could be stored.
        /// </summary>
        public InputAnalysis? Analysis
        {
            get => _analysis;
            set => _analysis = value;
        }
        /// <summary>
        /// A fraction between 0.5 and 0.95: it is 0.5 on failure and otherwise the value from
        /// CalculateConfidence.
        /// </summary>
        public double Confidence { get; set; }
        public bool Success { get; set; }
        public DateTime GeneratedAt { get; set; }
        /// <summary>
        /// Never null. It is empty on the failure path or when no analysis flag produced a
        /// suggestion, and holds at most three entries otherwise.
        /// </summary>
        public List<string> FollowUpSuggestions { get; set; } = new();
    }

    /// <summary>
    /// Análisis de la entrada del usuario
    /// </summary>
    public class InputAnalysis
    {
        public string OriginalInput { get; set; } = "";
        public string NormalizedInput { get; set; } = "";
        /// <summary>
        /// Counts space-separated tokens only.
        /// </summary>
        public int WordCount { get; set; }
        public bool IsQuestion { get; set; }
        public bool IsCommand { get; set; }
        public bool IsTechnicalQuery { get; set; }
        /// <summary>
        /// Entries look like "element:muro", "action:crear" or "property:altura".
        /// </summary>
        public List<string> MentionedEntities { get; set; } = new();
        public UrgencyLevel Urgency { get; set; }
        public SentimentType Sentiment { get; set; }
    }

    /// <summary>
    /// Template de respuesta
    /// </summary>
    public class ResponseTemplate
    {
        /// <summary>
        /// Returned verbatim as the base reply, before notes and touches are added.
        /// </summary>
        public string Text { get; set; } = "";
        public int Priority { get; set; }
        public List<string> Tags { get; set; } = new();
    }

    /// <summary>
    /// Conocimiento técnico de un elemento de Revit
    /// </summary>
    public class TechnicalKnowledge
    {
        public string Title { get; set; } = "";
        /// <summary>
        /// The one line appended to a reply as "Nota sobre {element}: …".
        /// </summary>
        public string ShortDescription { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> KeyPoints { get; set; } = new();
        public List<string> BestPractices { get; set; } = new();
        public List<string> CommonMistakes { get; set; } = new();
        public string ProTip { get; set; } = "";
    }
}
