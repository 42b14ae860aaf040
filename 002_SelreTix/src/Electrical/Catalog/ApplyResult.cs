using System.Collections.Generic;
using Autodesk.Revit.DB;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    /// <summary>
    /// Resultado de aplicar el Set Profesional.
    /// </summary>
    public sealed class ApplyResult
    {
        /// <summary>Parámetros retirados.</summary>
        public int Quitados { get; set; }
        /// <summary>Parámetros agregados por primera vez.</summary>
        public int Agregados { get; set; }
        /// <summary>Parámetros que Revit no pudo tocar.</summary>
        public int Fallidos { get; set; }
        /// <summary>Archivo con el estado previo del proyecto.</summary>
        public string RutaRespaldo { get; set; } = string.Empty;
        /// <summary>Detalle de cada parámetro que rechazó Revit.</summary>
        public List<string> Errores { get; } = new List<string>();
    }
}
