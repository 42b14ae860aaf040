/*
 * Collects the straight lines in the current selection and opens MakePatternWindow modally to turn
 * them into a fill pattern. The window receives the document, the active view, the collected
 * segments and the number of non-straight curves that were skipped. When no straight lines are
 * selected, a notice with a count of 0 is shown and the command ends as Succeeded. An inactive
 * service, a missing document or a missing active view ends the command as Cancelled. An exception
 * ends it as Failed, with its message passed back.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Crea un patrón de relleno a partir de líneas seleccionadas.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdMakePattern : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                if (!App.IsServiceActive)
                { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
            try
            {
                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                Document doc = uiDoc?.Document;
                if (uiDoc == null || doc == null) return Result.Cancelled;

                View vista = doc.ActiveView;
                if (vista == null) return Result.Cancelled;

                // The current selection is read once, here. Selected elements that are not curve
                // elements are neither collected nor counted in noRecta.
                List<PatternSegment> lineas = PatternBuilder.CollectLines(doc, uiDoc.Selection.GetElementIds(), out int noRecta);
                if (lineas.Count == 0)
                {
                    UtilUi.Show(uiApp, MelmeBex.Localization.Lang.Get("Util_PAT"), "0", MelmeBex.Localization.Lang.Get("Util_PAT_NoLines"));
                    return Result.Succeeded;
                }

                var vm = new MakePatternWindow(doc, vista, lineas, noRecta);
                UtilUi.Own(vm, uiApp);
                vm.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
        }
    }
}
