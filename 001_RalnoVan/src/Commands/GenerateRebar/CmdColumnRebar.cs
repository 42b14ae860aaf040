/*
 * Runs the column rebar command through a generic Abrir that takes every command-specific step as
 * a delegate: showing the settings window, validating, and building the per-host placer for a
 * document. OpenFromUiApp supplies the column filter and the text keys. Its delegates open
 * ColumnRebarWindow, call ValidateColumn and bind PlaceColumnRebar of a new ColumnRebarGenerator.
 * Abrir keeps the shared order of activation check, picking, name lists, window, validation, then
 * one transaction that places bars host by host and logs and counts per-host failures. Its only
 * requirement on the settings type is a parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RebarPlacement;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Generate column rebar on selected columns.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdColumnRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);
            // Revit's message is replaced only when Abrir returns a non-empty error text.
            if (!string.IsNullOrEmpty(msg)) message = msg;
            return r;
        }

        /// <summary>
        /// The placer delegate builds one ColumnRebarGenerator for the given document and returns
        /// its PlaceColumnRebar as an Action, so every host in the run shares that generator.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => Abrir<ColumnRebarConfig>(uiApp, new ColumnSelectionFilter(), "Sel_Columns", "Tx_ColumnRebar", nameof(CmdColumnRebar),
                (c, tipos, formas, nombres) => DialogExtensions.ShowDialogSafe(new ColumnRebarWindow(c, tipos, formas, nombres)),
                RebarConfigValidator.ValidateColumn, doc => new ColumnRebarGenerator(doc).PlaceColumnRebar, out message);

        /// <summary>
        /// The flow of the rebar commands that generate on picked hosts: licence check, pick with
        /// the filter, the settings window (<paramref name="mostrar"/>), validation, then one
        /// transaction placing the bars host by host.
        /// </summary>
        internal static Result Abrir<TCfg>(UIApplication uiApp, ISelectionFilter filtro, string claveSeleccion,
            string claveTransaccion, string nombre, Func<TCfg, List<string>, List<string>, List<string>, bool?> mostrar,
            Func<TCfg, List<string>> validar, Func<Document, Action<Element, TCfg>> colocador, out string message)
            where TCfg : new()
        {
            // Set first so cancelled and successful paths leave the empty string that Execute
            // treats as no error.
            message = string.Empty;
            try
            {
                // The service portal is offered once when activation is missing, and a second
                // failed check cancels.
                if (!App.IsActivated())
                {
                    RalnoVan.App.ShowServicePortal();
                    if (!App.IsActivated()) return Result.Cancelled;
                }
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                Autodesk.Revit.DB.Document doc = uiDoc.Document;
                // Escape during this pick throws OperationCanceledException, returned below as
                // Cancelled.
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    filtro, Lang.Get(claveSeleccion));
                if (refs.Count == 0) return Result.Cancelled;

                // Only ids are kept, and each host is fetched again inside the transaction loop.
                var elementIds = refs.Select(r => r.ElementId).ToList();

                var rebarTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(bt => bt.Name)
                    .OrderBy(n => n)
                    .ToList();
                var rebarShapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
                    .Cast<RebarShape>()
                    .Select(s => s.Name)
                    .OrderBy(n => n)
                    .ToList();
                // The third list is the distinct, sorted names of the picked hosts, so repeated
                // names collapse to one entry.
                var rebarCovers = elementIds
                    .Select(id => doc.GetElement(id).Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                // Because TCfg needs only new(), this flow can serve settings types outside the
                // BeamRebarConfig family.
                var config = new TCfg();
                // mostrar returns the window's nullable dialog result, and only true continues.
                if (mostrar(config, rebarTypes, rebarShapes, rebarCovers) != true) return Result.Cancelled;

                // validar returns a list of messages, and an empty list means the settings are
                // accepted.
                var errors = validar(config);
                if (errors.Count > 0)
                {
                    TaskDialog.Show(Lang.Get("Validation_Title"),
                        Lang.Get("Validation_ErrorPrefix") + "\n" + RebarConfigValidator.JoinMessages(errors));
                    return Result.Cancelled;
                }

                RebarLogger.LogInfo($"{nombre}: generating for {elementIds.Count} element(s)");
                using var tx = new Transaction(doc, Lang.Get(claveTransaccion));
                tx.Start();
                // colocador runs once, after the transaction has started, and the returned action
                // is reused for every host.
                var colocar = colocador(doc);
                int ok = 0, fail = 0;
                foreach (ElementId id in elementIds)
                {
                    try
                    {
                        Element elem = doc.GetElement(id);
                        colocar(elem, config);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        // A failing host is logged with its id and counted, and the loop
                        // continues.
                        RebarLogger.LogWarning($"{nombre}: element {id} failed — {ex.Message}");
                        fail++;
                    }
                }
                // The commit happens regardless of how many hosts failed, and the counts go only
                // to the log.
                tx.Commit();
                RebarLogger.LogInfo($"{nombre}: completed — {ok} ok, {fail} failed");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext($"{nombre} failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
