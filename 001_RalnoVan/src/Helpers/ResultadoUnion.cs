/*
 * The tally of one joining command: warnings counted on commit and the elements left with an error,
 * which UnionComando.Informar selects for the user.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    /// <summary>Las cifras de un comando de la unión.</summary>
    internal sealed class ResultadoUnion
    {
        public int Avisos { get; set; }
        public HashSet<ElementId> ConError { get; } = new HashSet<ElementId>();
    }
}
