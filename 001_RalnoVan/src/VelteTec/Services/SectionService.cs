/*
 * Checks section-cut input and returns the scale list and the document's view templates, both
 * taken from EncuadreVelteTec. ValidateSectionData returns the key of the first rule that fails,
 * or an empty string when all rules pass.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Logica;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Cortes de sección (SSC) y de zona (SAZ): escalas, plantillas de vista y
    /// validación de los datos del corte.
    /// </summary>
    public class SectionService : ISectionService
    {
        private readonly ILogger _logger = Logger.Instance;

        /// <summary>Escalas disponibles.</summary>
        public IList<string> GetAvailableScales(Document doc)
            => EncuadreVelteTec.Escalas();

        /// <summary>Plantillas de vista del documento.</summary>
        public IList<Element> GetAvailableViewTemplates(Document doc)
            => EncuadreVelteTec.Plantillas(doc);

        /// <summary>
        /// Reglas de validación de los datos del corte.
        /// Devuelve una cadena vacía cuando los datos son aceptables.
        /// </summary>
        public string ValidateSectionData(SectionData datos)
        {
            // The checks run in a fixed order and stop at the first failure, so a null object
            // gives SSC_ErrCrear before any field is read, and a blank name hides every later
            // error.
            if (datos == null) return "SSC_ErrCrear";
            if (string.IsNullOrWhiteSpace(datos.Name)) return "SAZ_ErrNombre";
            if (datos.Name.Length > 250) return "SAZ_ErrNombreLargo";
            if (string.IsNullOrWhiteSpace(datos.Scale)) return "SAZ_ErrEscala";
            // Zero counts as invalid, so a depth of 0 returns SAZ_ErrProfundidad just as a
            // negative depth does.
            if (datos.Depth <= 0) return "SAZ_ErrProfundidad";
            if (datos.Height <= 0) return "SSC_ErrAltura";
            return string.Empty;
        }
    }
}
