/*
 * Maps a discipline code to a handler object and caches it, so repeated lookups for the same code
 * return the same instance for the life of the process. A static lock guards the shared
 * dictionary, so GetHandler can be called from several threads.
 */
using System.Collections.Generic;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Factory para obtener el handler de disciplina según el código
    /// </summary>
    public class DisciplineHandlerFactory
    {
        private static readonly Dictionary<string, IDisciplineHandler> _handlers = new Dictionary<string, IDisciplineHandler>();
        private static readonly object _lock = new object();

        /// <summary>
        /// Obtiene el handler apropiado para la disciplina indicada
        /// </summary>
        /// <param name="disciplineCode">Código de disciplina (ej: DISCIPLINE_ARCHITECTURE)</param>
        public static IDisciplineHandler GetHandler(string disciplineCode)
        {
            lock (_lock)
            {
                // The cache is keyed by the code exactly as passed, while CreateHandler trims and
                // upper-cases it. As a result, "discipline_architecture" and
                // "DISCIPLINE_ARCHITECTURE" each create and cache their own instance.
                if (disciplineCode != null && _handlers.TryGetValue(disciplineCode, out var handler))
                {
                    return handler;
                }
                else
                {
                    var newHandler = CreateHandler(disciplineCode);
                    // Null, blank and unknown codes yield null and are never cached, which also
                    // keeps a null key out of the dictionary; each such call runs CreateHandler
                    // again.
                    if (newHandler != null)
                    {
                        _handlers[disciplineCode] = newHandler;
                    }
                    return newHandler;
                }
            }
        }

        private static IDisciplineHandler CreateHandler(string disciplineCode)
        {
            if (string.IsNullOrWhiteSpace(disciplineCode))
                return null;

            // Normalizar el código
            disciplineCode = disciplineCode.Trim().ToUpperInvariant();

            return disciplineCode switch
            {
                "DISCIPLINE_ARCHITECTURE" => new ArchitectureDiscipline(),
                "DISCIPLINE_STRUCTURE" => new StructureDiscipline(),
                "DISCIPLINE_ELECTRICAL" => new ElectricalDiscipline(),
                "DISCIPLINE_PLUMBING" => new PlumbingDiscipline(),
                "DISCIPLINE_MECHANICAL" => new MechanicalDiscipline(),
                _ => null
            };
        }
    }
}
