/*
 * Exports bars to a BVBS fabrication file in a read-only transaction. The saved BvbsConfig is
 * loaded, and a blank project code defaults to a shortened document title. The export window
 * receives a reader and a Resolver closure that maps a scope to bars through the current selection
 * and active view. After the window closes, a valid config is saved whether or not anything was
 * exported. Only a confirmed dialog then shows the block count and file path.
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
/// Comando Revit: exporta las barras al formato BVBS para su fabricación.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdBvbsExport : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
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

            var cfg = EvvilinSettings.Load<BvbsConfig>();
            // A blank or whitespace project code is replaced by the document title, cut to at most
            // 24 characters.
            if (string.IsNullOrWhiteSpace(cfg.ProjectCode)) cfg.ProjectCode = SafeTitle(doc);

            var reader = new RebarTakeoffReader(doc);
            var numbering = new RebarNumbering(doc);

            // The cast relies on BvbsScope and NumberingScope sharing underlying values.
            List<Rebar> Resolver(BvbsScope scope)
                => numbering.CollectTakeoffElements(
                    (NumberingScope)scope, uidoc.Selection.GetElementIds(), doc.ActiveView);

            var ventana = new BvbsExportWindow(cfg, new BvbsService(reader), Resolver);
            // Only true counts as confirmation; false or null end the command as Cancelled after
            // the config save below.
            bool? ok = RebarUtils.ShowRevitDialog(ventana);

            // Settings are saved before the cancel check, so valid choices made in a dialog closed
            // without exporting are still kept.
            var errores = ConfigValidator.Validate(cfg);
            if (errores.Count == 0) EvvilinSettings.Save(cfg);
            else Log.Warn("CmdBvbsExport: configuracion invalida, no se persiste — "
                + ConfigValidator.FormatErrors(errores));

            if (ok != true) return Result.Cancelled;

            // ExportedBlocks and ExportedPath are read from the window after it has closed.
            EvvilinDialog.Show(Lang.Get("Bvbs_Title"),
                string.Format(Lang.Get("Bvbs_Done"), ventana.ExportedBlocks) + "\n" + ventana.ExportedPath
                + "\n\n" + Lang.Get("Bvbs_ValidateWarn"));
            Log.Info($"CmdBvbsExport: {ventana.ExportedBlocks} bloques -> {ventana.ExportedPath}");
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            Log.Error("CmdBvbsExport failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Returns the document title cut to 24 characters, so a 30-character title keeps its first 24.
    /// A null title, or any exception while reading it, yields an empty string, and the exception
    /// is logged at debug level.
    /// </summary>
    private static string SafeTitle(Document doc)
    {
        try
        {
            var t = doc.Title ?? "";
            return t.Length > 24 ? t.Substring(0, 24) : t;
        }
        catch (Exception ex)
        {
            Log.Debug("CmdBvbsExport.SafeTitle: " + ex.GetType().Name + ": " + ex.Message);
            return "";
        }
    }
}
