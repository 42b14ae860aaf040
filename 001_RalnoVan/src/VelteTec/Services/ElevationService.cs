/*
 * Serves the quick section-creation flow: it passes scales, view templates and the section view
 * type through from EncuadreVelteTec and checks the input data.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Gestión de secciones con ventana: aplicar escalas, cargar plantillas de
    /// vista y validar los datos del flujo rápido de creación.
    /// </summary>
    public class ElevationService : Interfaces.IElevationService
    {
        private readonly Logging.ILogger _logger = Logging.Logger.Instance;

        public IList<string> GetAvailableScales(Document doc) =>
            EncuadreVelteTec.Escalas();

        public IList<Element> GetAvailableViewTemplates(Document doc) =>
            EncuadreVelteTec.Plantillas(doc);

        public IList<Element> GetElevationTypes(Document doc)
        {
            // The list holds at most the one type chosen by TipoDeSeccion, and it is empty when
            // the document has no section type.
            ElementId tipo = EncuadreVelteTec.TipoDeSeccion(doc);
            List<Element> tipos = new List<Element>();
            if (tipo != ElementId.InvalidElementId)
                tipos.Add(doc.GetElement(tipo));
            return tipos;
        }

        /// <summary>
        /// Checks run in order and return the resource key of the first failure; an empty string
        /// means the data are valid.
        /// </summary>
        public string ValidateElevationData(Models.ElevationData datos)
        {
            if (datos == null) return "SAZ_ErrCrear";
            if (string.IsNullOrWhiteSpace(datos.Name)) return "SAZ_ErrNombre";
            if (datos.Name.Length > 250) return "SAZ_ErrNombreLargo";
            if (string.IsNullOrWhiteSpace(datos.Scale)) return "SAZ_ErrEscala";
            if (datos.CropDepth <= 0) return "SAZ_ErrProfundidad";
            return string.Empty;
        }
    }
}
