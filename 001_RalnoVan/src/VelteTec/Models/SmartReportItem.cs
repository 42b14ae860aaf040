/*
 * Describes one report row: a group key, detail text, a severity and the ids of the elements
 * involved. From the severity it derives a localised label and a hex colour. SmartReportExporter
 * writes the label to both CSV and HTML, uses the colour in the HTML cell style, and lists the ids
 * only in the CSV. The constructors chain, so the id overload sets the text fields first and then
 * copies the ids.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.Localization;

namespace RalnoVan.VelteTec.Models
{
    /// <summary>
    /// Fila de informe/revisión.
    /// </summary>
    public class SmartReportItem
    {
        /// <summary>Clave del grupo o sección en que aparece el ítem</summary>
        public string Group { get; set; }

        public string Detail { get; set; }

        public ReportSeverity Severity { get; set; }

        /// <summary>Elementos que ejemplifican o componen el ítem</summary>
        public IList<ElementId> ElementIds { get; set; } = new List<ElementId>();

        /// <summary>
        /// This is false both when ElementIds has been set to null and when it is empty.
        /// </summary>
        public bool HasElements => ElementIds != null && ElementIds.Count > 0;

        public string NombreCorregido { get; set; }

        public string SeverityText
        {
            get
            {
                // The label is looked up on every read, so it follows the current interface
                // language.
                switch (Severity)
                {
                    case ReportSeverity.Critical: return Lang.Get("RPT_Critico");
                    case ReportSeverity.Medium:   return Lang.Get("RPT_Medio");
                    case ReportSeverity.Low:      return Lang.Get("RPT_Bajo");
                    // Any severity not listed above falls through to the "RPT_Info" label.
                    default:                      return Lang.Get("RPT_Info");
                }
            }
        }

        /// <summary>Color del indicador de severidad (texto sobre fondo claro)</summary>
        public string SeverityColor
        {
            get
            {
                switch (Severity)
                {
                    case ReportSeverity.Critical: return "#FF3B30";
                    case ReportSeverity.Medium:   return "#FF9500";
                    case ReportSeverity.Low:      return "#8E8E93";
                    // Any severity not listed above falls through to the blue used for
                    // information.
                    default:                      return "#007AFF";
                }
            }
        }

        public SmartReportItem() { }

        /// <summary>
        /// ElementIds keeps the empty list from its initialiser, so it is never null after this
        /// constructor.
        /// </summary>
        public SmartReportItem(string group, string detail, ReportSeverity severity)
        {
            Group = group;
            Detail = detail;
            Severity = severity;
        }

        public SmartReportItem(string group, string detail, ReportSeverity severity, IEnumerable<ElementId> ids)
            : this(group, detail, severity)
        {
            // The ids are copied into a new list, so later changes to the source do not reach the
            // item. A null argument leaves the empty list in place.
            if (ids != null)
                ElementIds = new List<ElementId>(ids);
        }
    }
}
