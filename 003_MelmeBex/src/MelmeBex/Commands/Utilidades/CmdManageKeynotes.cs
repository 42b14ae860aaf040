/*
 * Opens the keynote manager for the active document. After the service and document checks, it
 * reads the document's KeynoteTable and shows KeynotesWindow modally over Revit. When there is no
 * table, it instead shows a notice with a dash as its value. KeynoteRow is the row model for the
 * keynote tree: an empty ParentKey marks a category, while leaf rows carry a text and a usage
 * count.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Abre la ventana de gestión de keynotes del documento.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdManageKeynotes : IExternalCommand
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

                // A null table is a normal outcome, reported to the user and returned as Succeeded
                // rather than as an error.
                KeynoteTable tabla = KeynoteTable.GetKeynoteTable(doc);
                if (tabla == null)
                {
                    UtilUi.Show(uiApp, MelmeBex.Localization.Lang.Get("Util_KN"), "—", MelmeBex.Localization.Lang.Get("Util_KN_NoTable"));
                    return Result.Succeeded;
                }

                // The window receives the UIDocument, not just the Document, along with the table
                // read above.
                var vm = new KeynotesWindow(uiDoc, tabla);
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

    /// <summary>Fila del árbol de keynotes: categoría (sin padre) o clave hoja (con texto y uso).</summary>
    public sealed class KeynoteRow
    {
        public string Key { get; set; } = string.Empty;
        public string ParentKey { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Usage defaults to −1, below any real count.
        /// </summary>
        public int Usage { get; set; } = -1;
        /// <summary>
        /// ParentKey defaults to empty, so a new row counts as a category until a parent key is
        /// set. A null ParentKey also makes the row a category.
        /// </summary>
        public bool IsCategory => string.IsNullOrEmpty(ParentKey);
    }
}
