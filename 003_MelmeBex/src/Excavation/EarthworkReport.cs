/*
 * Collects the outcome of one excavation run: the result and soil parameters, terrain fit changes,
 * counts of cut pieces, trenches and platforms, created form ids, warning texts, quantity table
 * count, elapsed time and a backup flag.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Addin.BrickPlacement;
using ViewTemplateDefaults;

namespace Excavation
{
    /// <summary>
    /// Informe acumulado de una ejecución de excavación.
    /// </summary>
    public sealed class EarthworkReport
    {
        /// <summary>
        /// Resultado and Parametros start as null until the run fills them.
        /// </summary>
        public EarthworkResult Resultado { get; set; } = null;
        public SoilParameters  Parametros { get; set; } = null;
        public TopographyFitter.FitResult Cambios { get; set; }
        public int PiezasCortadas { get; set; }
        public int ZanjasAbiertas { get; set; }
        public int Plataformas { get; set; }
        public int Zanjas { get; set; }

        /// <summary>
        /// Formas and Avisos have no setter and always return these same lists, so entries are
        /// added in place.
        /// </summary>
        private readonly List<ElementId> forms = new List<ElementId>();
        public List<ElementId> Formas => forms;

        private readonly List<string> advertencias = new List<string>();
        public List<string> Avisos => advertencias;

        public System.TimeSpan Duracion { get; set; }
        public int TablasCuantificacion { get; set; }
        public bool DesdeRespaldo { get; set; }
    }
}
