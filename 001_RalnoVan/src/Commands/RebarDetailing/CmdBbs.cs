/*
 * Opens the bar bending schedule window in a read-only transaction. It loads the saved BbsConfig
 * and builds a takeoff reader and a numbering helper. It then hands the window a Resolver closure
 * that turns a scope into the bars to schedule, using the current selection and the active view.
 * Before the window opens, a saved scope that yields no bars falls back to the whole model. After
 * the window closes, the config is saved only if it validates.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarDetailing;

/// <summary>
/// Comando Revit: calcula el BBS (lista de despiece y pesos) de las barras. La
/// ventana permite elegir el alcance (vista / selección / modelo).
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdBbs : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        // The null-conditional check covers both a missing UI document and a missing document.
        if (uidoc?.Document == null)
        {
            EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
            return Result.Cancelled;
        }
        var doc = uidoc.Document;

        try
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            // cfg is handed to the window and validated afterwards, so any changes the window
            // makes to this object are what gets saved.
            var cfg = EvvilinSettings.Load<BbsConfig>();
            var reader = new RebarTakeoffReader(doc);
            var numbering = new RebarNumbering(doc);

            // Si el alcance guardado no tiene barras y no es el modelo completo,
            // se pasa al modelo completo.
            List<Rebar> Resolver(BbsScope scope)
                => numbering.CollectTakeoffElements(
                    (NumberingScope)scope, uidoc.Selection.GetElementIds(), doc.ActiveView);
            // This runs a full collection only to test for emptiness. For example, a
            // selection-based scope with nothing selected yields 0 bars and switches to the whole
            // model. The cast in Resolver relies on BbsScope and NumberingScope sharing underlying
            // values.
            if (Resolver(cfg.Scope).Count == 0 && cfg.Scope != BbsScope.WholeModel)
            {
                cfg.Scope = BbsScope.WholeModel;
            }

            // El dialogo se muestra como hijo de la ventana de Revit.
            var ventana = new BbsWindow(cfg, new BbsService(reader), Resolver);
            // The dialog result is ignored, so the command reports Succeeded however the window
            // was closed.
            RebarUtils.ShowRevitDialog(ventana);

            // Persistir la eleccion del operador solo si la configuracion es valida.
            var errores = ConfigValidator.Validate(cfg);
            // An invalid config is logged as a warning and not written, so the previously stored
            // settings stay in place.
            if (errores.Count == 0) EvvilinSettings.Save(cfg);
            else Log.Warn("CmdBbs: configuracion invalida, no se persiste — "
                + ConfigValidator.FormatErrors(errores));
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            Log.Error("CmdBbs failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
