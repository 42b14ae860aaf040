/*
 * Reads footings picked by the user and turns each one into FootingData. It then discovers column
 * family types and sorted levels, and hands these, together with a one-off placement analysis, to
 * a view model shown in a modeless window. The command itself only reads the document; later work
 * goes through a bridge that wraps an orchestrator and holds the host UIApplication. Window,
 * orchestrator and bridge are static, and any earlier window is closed before the new pick starts,
 * so at most one panel is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.Localization;
using RalnoVan.UI.ViewModels;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.Procesos
{
    /// <summary>
    /// Smart Column: pide las zapatas, descubre las familias de pilar y los
    /// niveles del proyecto y abre el panel de colocación de pilares.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed partial class CmdSmartColumn : IExternalCommand
    {
        /// <summary>
        /// Static so that a later run can close the previous window. The orchestrator and bridge
        /// stay referenced for as long as the window they serve.
        /// </summary>
        private static SmartColumnWindow _openWindow;
        private static SmartColumnOrchestrator? _handler;
        private static SmartColumnBridge? _bridge;

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData,
                                                 ref string message,
                                                 Autodesk.Revit.DB.ElementSet elements)
        {
            UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
            // Handles both a missing active UI document and a null document here, before the
            // service check.
            if (uiDoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Autodesk.Revit.UI.Result.Cancelled;
            }

            Document doc = uiDoc.Document;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Autodesk.Revit.UI.Result.Cancelled;
                }

                // Runs before the pick prompt so the old panel never coexists with a new
                // selection. Any failure while closing is only logged, and the run continues.
                CloseExistingWindow();

                IList<Reference> refs;
                try
                {
                    // A cancelled pick surfaces as OperationCanceledException and maps to
                    // Cancelled rather than Failed.
                    refs = SeleccionPrevia.Pedir(uiDoc,
                        new FootingSelectionFilter(),
                        Lang.Get("SmartCol_SelectFootings"));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Autodesk.Revit.UI.Result.Cancelled; }

                // An empty pick also cancels, silently.
                if (refs.Count == 0) return Autodesk.Revit.UI.Result.Cancelled;

                List<FootingData> allFootings = new();
                int discarded = 0;
                // Picks that FootingAnalyzer cannot turn into data are only counted. For example,
                // 5 picks with 2 unusable leave 3 footings and discarded = 2, and the user is
                // warned only if all of them fail.
                foreach (Reference r in refs)
                {
                    Element el = doc.GetElement(r.ElementId);
                    FootingData? data = FootingAnalyzer.FromPick(doc, el);
                    if (data != null) allFootings.Add(data);
                    else discarded++;
                }

                if (allFootings.Count == 0)
                {
                    EvvilinDialog.Show("RalnoVan", Lang.Get("SmartCol_NoUsableFootings"));
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                // With no column types the panel would have nothing to place, so the run stops
                // with a message.
                List<ColumnSymbolInfo> columnTypes = ColumnFamilyDiscovery.Discover(doc);
                if (columnTypes.Count == 0)
                {
                    EvvilinDialog.Show("RalnoVan", Lang.Get("SmartCol_NoColumnFamilies"));
                    return Autodesk.Revit.UI.Result.Cancelled;
                }

                // Niveles de referencia para el selector del panel.
                var levels = LevelCollector.Sorted(doc)
                    .Select(l => new LevelInfo
                    {
                        IdValue = l.Id.Value,
                        Name = l.Name,
                        ElevationFt = l.ProjectElevation,
                    }).ToList();

                // A new orchestrator is built on every run. JobFailed only logs a warning, so a
                // failed job leaves the panel open.
                _handler = SmartColumnOrchestrator.InCurrentProcess();
                _handler.JobFailed += (name, ex) => Log.Warn(
                    $"SmartColumn job '{name}' falló: {ex.Message}");
                _bridge = new SmartColumnBridge(_handler, commandData.Application);

                // The view model receives the bridge, not the orchestrator, plus a placement
                // analysis computed once here from all usable footings and the preferred family.
                var viewModel = new SmartColumnViewModel(
                    allFootings,
                    ColumnPlacementAnalyzer.Analyze(doc, allFootings),
                    columnTypes,
                    levels,
                    _bridge,
                    ColumnFamilyDiscovery.Preferred(doc));

                _openWindow = new SmartColumnWindow(viewModel);
                _openWindow.Closed += (_, _) => OnWindowClosed();
                new System.Windows.Interop.WindowInteropHelper(_openWindow).Owner =
                    Process.GetCurrentProcess().MainWindowHandle;
                _openWindow.Show();

                // Logged after Show. The count covers footings already left out of the panel.
                if (discarded > 0) Log.Info($"SmartColumn: {discarded} zapata(s) descartada(s) por geometría no utilizable.");

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("CmdSmartColumn falló", ex);
                message = ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        /// <summary>
        /// Errors from closing a stale window are logged at debug level only, so a new run is never
        /// blocked by the old one.
        /// </summary>
        private static void CloseExistingWindow()
        {
            try { _openWindow?.Close(); }
            catch (Exception ex) { Log.Debug($"CmdSmartColumn.CloseExistingWindow: {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
