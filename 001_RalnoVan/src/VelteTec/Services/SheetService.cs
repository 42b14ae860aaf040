/*
 * Builds a drawing sheet from views in two steps. Elegir sorts the selected ids, or the active
 * view when none of them is a view, into placeable views, views already on a sheet and non-views.
 * CrearLamina then works inside one transaction: it creates the sheet, with or without a title
 * block, names it from the views, places each view at the origin as a viewport or schedule
 * instance, and passes the placed pieces to Repartir. GetTitleBlockTypes lists the title block
 * types that can be chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Logica;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Creación de láminas (SSH): elección de las vistas, creación de la hoja
    /// y colocación de las vistas sobre ella.
    /// </summary>
    public partial class SheetService : ISheetService
    {
        /// <summary>
        /// Feet per millimetre (1/304.8), because Revit API lengths are in feet; a 15 mm margin is
        /// about 0.0492 ft.
        /// </summary>
        private const double PiesPorMm = 0.0032808398950131233;
        private const double MargenMm = 15d;
        private const double SeparacionMm = 18d;
        private const double AnchoA1Mm = 841d;
        private const double AltoA1Mm = 594d;

        private readonly ILogger _logger = Logger.Instance;

        /// <summary>Cajetines cargados en el proyecto.</summary>
        public IList<Element> GetTitleBlockTypes(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .ToElements();
            }
            catch (Exception ex)
            {
                // A failed query is logged and returned as an empty list, so callers cannot tell
                // an error from a project with no title blocks.
                _logger.Error("SheetService", "Error al obtener cajetines", ex);
                return new List<Element>();
            }
        }

        /// <summary>
        /// Decide qué se colocará. Si no hay selección de vistas se usa la
        /// vista activa.
        /// </summary>
        public VistasParaLamina Elegir(
            Document doc, ICollection<ElementId> seleccion, ElementId vistaActiva)
        {
            var resultado = new VistasParaLamina();
            if (doc == null) return resultado;

            // Only ids that resolve to a View are kept, and a null selection is treated as empty.
            var aColocar = (seleccion ?? new List<ElementId>())
                .Where(id => doc.GetElement(id) is View).ToList();
            // Counts the non-views: selecting 5 elements of which 3 are views gives 2.
            resultado.NoSonVistas = (seleccion?.Count ?? 0) - aColocar.Count;

            // The active view is used only when the selection held no view at all; NoSonVistas is
            // reset because the selected non-views no longer matter.
            if (aColocar.Count == 0 && vistaActiva != null
                && vistaActiva != ElementId.InvalidElementId)
            {
                aColocar.Add(vistaActiva);
                resultado.DeVistaActiva = true;
                resultado.NoSonVistas = 0;
            }

            // Cuáles ya están en una lámina: se respetan.
            var yaColocadas = VistasEnLaminas(doc);
            foreach (var id in aColocar)
            {
                var vista = doc.GetElement(id) as View;
                if (vista == null || !EsColocable(vista))
                {
                    // A rejected view adds to NoSonVistas only for a real selection; a rejected
                    // active view is dropped without being counted.
                    if (!resultado.DeVistaActiva) resultado.NoSonVistas++;
                    continue;
                }
                // Legends and schedules skip the already-on-a-sheet check and are always offered,
                // since Revit lets them appear on several sheets.
                bool hojaInterior = vista.ViewType == ViewType.Legend
                                    || vista is ViewSchedule;
                if (!hojaInterior && yaColocadas.Contains(id))
                    resultado.YaEnLamina++;
                else
                    resultado.Colocables.Add(id);
            }
            return resultado;
        }

        /// <summary>
        /// Crea la lámina y coloca las vistas en una sola transacción; las
        /// vistas que no se pueden colocar se registran y se omiten.
        /// </summary>
        public LaminaInfo CrearLamina(
            Document doc, ElementId titleBlockTypeId, IList<ElementId> viewIds)
        {
            var resultado = new LaminaInfo();
            if (doc == null) return resultado;

            // Everything below runs in one transaction, so a failure anywhere after Start rolls
            // back the sheet and its viewports together.
            using (var t = new Transaction(doc, "Crear lámina (SSH)"))
            {
                try
                {
                    t.Start();

                    bool conCajetin = titleBlockTypeId != null
                                      && titleBlockTypeId != ElementId.InvalidElementId;
                    // A family symbol must be active before instances of it are created, so an
                    // inactive title block type is activated first.
                    if (conCajetin && doc.GetElement(titleBlockTypeId) is FamilySymbol tipo
                        && !tipo.IsActive) tipo.Activate();

                    // With InvalidElementId the sheet is created without a title block.
                    var sheet = ViewSheet.Create(doc,
                        conCajetin ? titleBlockTypeId : ElementId.InvalidElementId);
                    if (sheet == null) { t.RollBack(); return resultado; }

                    var vistas = (viewIds ?? new List<ElementId>())
                        .Select(id => doc.GetElement(id) as View)
                        .Where(v => v != null).ToList();

                    Nombrar(sheet, vistas);

                    var piezas = new List<Pieza>();
                    // Schedules are added as schedule sheet instances and other views as
                    // viewports, but only when CanAddViewToSheet allows; views that fail that test
                    // are skipped without a log entry. Every piece starts at the origin.
                    foreach (var v in vistas)
                    {
                        try
                        {
                            if (v is ViewSchedule)
                            {
                                piezas.Add(new Pieza
                                {
                                    Tabla = ScheduleSheetInstance.Create(
                                        doc, sheet.Id, v.Id, XYZ.Zero)
                                });
                            }
                            else if (Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id))
                            {
                                piezas.Add(new Pieza
                                {
                                    Ventana = Viewport.Create(
                                        doc, sheet.Id, v.Id, XYZ.Zero)
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A view that throws while being placed is logged and skipped, so the
                            // remaining views still go on the sheet.
                            _logger.Warning("SheetService",
                                $"No se pudo colocar la vista {v.Id}: {ex.Message}");
                        }
                    }

                    // Keeps only the pieces that were actually created, so Colocadas counts what
                    // is on the sheet.
                    piezas = piezas.Where(p => p.Ventana != null || p.Tabla != null).ToList();
                    if (piezas.Count > 0)
                    {
                        // Regenerates so the new viewports and schedule instances are current
                        // before Repartir receives them. With no pieces nothing is arranged and
                        // Caben keeps its default.
                        doc.Regenerate();
                        resultado.Caben = Repartir(sheet, piezas, conCajetin);
                    }

                    t.Commit();
                    resultado.Lamina = sheet;
                    resultado.Colocadas = piezas.Count;
                    _logger.Information("SheetService",
                        $"Lámina creada {sheet.SheetNumber} con {piezas.Count} vistas (caben={resultado.Caben}).");
                }
                catch (Exception ex)
                {
                    _logger.Error("SheetService", "Error al crear la lámina", ex);
                    // Rolls back only if the transaction is still open. Lamina is set to null and
                    // Detalle carries the message, so callers can see the failure.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    resultado.Lamina = null;
                    resultado.Detalle = ex.Message;
                }
            }
            return resultado;
        }

        /// <summary>Nombre propuesto, sólo si se ha podido calcular.</summary>
        private void Nombrar(ViewSheet sheet, List<View> vistas)
        {
            try
            {
                // The name is built from the view names. A blank result keeps the name the sheet
                // was created with, and any exception is only logged, so the sheet is still
                // created.
                var nombre = ReglasVelteTec.NombreDeLamina(
                    vistas.Select(v => v.Name).ToList());
                if (!string.IsNullOrWhiteSpace(nombre)) sheet.Name = nombre;
            }
            catch (Exception ex)
            {
                _logger.Warning("SheetService", "No se pudo nombrar la lámina: " + ex.Message);
            }
        }

        /// <summary>Qué tipos de vista son admisibles en una lámina.</summary>
        private static bool EsColocable(View v)
        {
            // Templates and sheets are never placeable, whatever their ViewType.
            if (v.IsTemplate || v is ViewSheet) return false;

            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Elevation:
                case ViewType.ThreeD:
                case ViewType.Section:
                case ViewType.Detail:
                case ViewType.Legend:
                case ViewType.DraftingView:
                case ViewType.Walkthrough:
                case ViewType.Rendering:
                    return true;
                case ViewType.Schedule:
                case ViewType.ColumnSchedule:
                case ViewType.PanelSchedule:
                    // Schedule types count only when the view really is a ViewSchedule and is
                    // neither a title block revision schedule nor an internal keynote schedule.
                    return v is ViewSchedule sch
                           && !sch.IsTitleblockRevisionSchedule
                           && !sch.IsInternalKeynoteSchedule;
                default:
                    return false;
            }
        }

        /// <summary>Una pieza ya situada sobre la hoja.</summary>
        private sealed class Pieza
        {
            /// <summary>
            /// CrearLamina sets exactly one of Ventana or Tabla per piece, and pieces with neither
            /// are filtered out before Repartir.
            /// </summary>
            public Viewport Ventana;
            public ScheduleSheetInstance Tabla;
            public double Ancho;
            public double Alto;
        }
    }
}
