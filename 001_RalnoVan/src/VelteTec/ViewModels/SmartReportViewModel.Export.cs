/*
 * The export command of SmartReportViewModel: writes the items as CSV and HTML through
 * SmartReportExporter under the report code, opens the HTML and, like every other command,
 * closes the window. A failed export is logged and the window stays open.
 */
using System;
using System.Diagnostics;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Services.Export;

namespace RalnoVan.VelteTec.ViewModels
{
    public partial class SmartReportViewModel
    {
        private void Exportar()
        {
            try
            {
                string html = SmartReportExporter.Exportar(_codigo, Title, Subtitle, Items);
                Process.Start(html);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SmartReportViewModel", "Error al exportar el informe", ex);
                return;
            }
            Cerrar();
        }
    }
}
