/*
 * Holds one row of review results. The element id starts invalid, the texts start empty, severity
 * defaults to Error and the count to 1. SeveridadTexto turns the severity into a localized label
 * on every read.
 */
using App.Text;

namespace CompletenessCheck
{
    /// <summary>Renglón de un hallazgo de la revisión.</summary>
    public sealed class ValidationFinding
    {
        public Autodesk.Revit.DB.ElementId Id { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;

        public string Nombre { get; set; } = "";

        public string Categoria { get; set; } = "";

        public string Nivel { get; set; } = "";

        /// <summary>Motivo o enganche, en el idioma que se mire.</summary>
        public string Detalle { get; set; } = "";

        /// <summary>Clave libre para agrupar: bajada, torre, conflicto...</summary>
        public string Grupo { get; set; } = "";

        public IssueSeverity Severidad { get; set; } = IssueSeverity.Error;

        public int Conteo { get; set; } = 1;

        /// <summary>
        /// Error and Aviso each map to their own string, and any other severity falls back to a
        /// third one.
        /// </summary>
        public string SeveridadTexto => Severidad switch
        {
            IssueSeverity.Error => SelreTix.Localization.Lang.Get(StringTable.GetString235()),
            IssueSeverity.Aviso => SelreTix.Localization.Lang.Get(StringTable.GetString236()),
            _ => SelreTix.Localization.Lang.Get(StringTable.GetString237()),
        };
    }
}
