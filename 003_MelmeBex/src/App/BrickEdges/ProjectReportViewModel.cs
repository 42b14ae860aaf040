/*
 * View model of the descriptive-report window (MemoriaDescriptivaWindow). Built in Revit's API
 * context by the opening command: it reads the project information, extracts the per-discipline
 * model with TakeoffReportBuilder and builds the format-free report with DescriptiveReportBuilder
 * for the disciplines the model holds. The window calls Shutdown when it closes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Excavation;
using MelmeBex.Models.MemoriaDescriptiva;

namespace App.BrickEdges
{
    public partial class ProjectReportViewModel : ObservableObject
    {
        public MemoriaModel? Modelo { get; private set; }
        public MemoriaConfig Config { get; }
        public ReportMetadata? Reporte { get; private set; }

        public ProjectReportViewModel(Document doc, MemoriaConfig? config = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            var pi = doc.ProjectInformation;
            var proyecto = new MemoriaProjectData
            {
                NombreProyecto = pi?.Name ?? "",
                Cliente = pi?.ClientName ?? "",
                Direccion = pi?.Address ?? ""
            };
            var extractor = new TakeoffReportBuilder();
            Config = config ?? new MemoriaConfig { DisciplinasSeleccionadas = new HashSet<DocumentDiscipline>(extractor.GetDisciplinesPresent(doc)) };
            Modelo = extractor.BuildReport(doc, proyecto);
            Reporte = new DescriptiveReportBuilder().Build(Modelo, Config);
        }

        public void Shutdown()
        {
            Modelo = null;
            Reporte = null;
        }
    }
}
