/*
 * Checks that there is a document and a selection, works out the elevation of the source level,
 * and opens a modal window that receives the UI application, the selected ids and that elevation.
 * The elevation comes from the level of the active plan view when there is one. Otherwise it comes
 * from the first selected element with a readable level parameter, and otherwise it is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using Dialogs = Diagnostics2.Dialogs;
using MessageIcon = Diagnostics2.Dialogs.MessageIcon;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Entrada del comando Replicar: valida el documento y la selección, y abre la
    /// ventana modal, anclada a la de Revit. El trabajo pesado está en
    /// <see cref="UI.Views.ReplicateWindow"/>.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdReplicate : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
                // COMUTADOR OPERATIVO: exige licencia. Sin servicio activo se
                // abre el portal de licencias; si el usuario cierra sin activar, salimos.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // The check runs again after the portal closes, so an activation made there
                    // lets the command continue.
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                try
                {
                    UIApplication uiApp = commandData.Application;
                    UIDocument uiDoc = uiApp.ActiveUIDocument;
                    Document doc = uiDoc?.Document;
                    if (doc is null)
                    {
                        Dialogs.ShowPretty("Evvilin", Localization.Lang.Get("Common_NoDocument"), default(MessageIcon?));
                        return Result.Cancelled;
                    }

                    // The selection is copied into a list before the window opens, and that list
                    // is what the window receives.
                    List<ElementId> selIds = uiDoc.Selection.GetElementIds().ToList();
                    if (selIds.Count == 0)
                    {
                        Dialogs.ShowPretty(Localization.Lang.Get("Util_Replicate"), Localization.Lang.Get("Util_NoSelection"), default(MessageIcon?));
                        return Result.Cancelled;
                    }

                    // The elevation is resolved here, once, and passed to the window as a number.
                    double origenZ = ResolveSourceElevation(doc, selIds);

                    var win = new UI.Views.ReplicateWindow(uiApp, selIds, origenZ);
                    IntPtr owner = uiApp.MainWindowHandle;
                    // The owner keeps the modal window above the main window. When the handle is
                    // zero, no owner is set.
                    if (owner != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(win) { Owner = owner };
                    win.ShowDialog();
                    // Succeeded is returned however the window was closed.
                    return Result.Succeeded;
                }
                catch (Exception ex) { message = ex.Message; return Result.Failed; }
            }
        }

        /// <summary>
        /// Elevación del nivel de origen: el del plano activo si lo es; si no, el del
        /// primer elemento seleccionado que pertenezca a algún nivel.
        /// </summary>
        private static double ResolveSourceElevation(Document doc, List<ElementId> ids)
        {
            // The active plan view takes priority even when the selected elements sit on other
            // levels.
            if (doc.ActiveView is ViewPlan vp && vp.GenLevel is Level lv) return lv.Elevation;

            foreach (ElementId id in ids)
            {
                Element el = doc.GetElement(id);
                // Ids that no longer resolve to an element are skipped.
                if (el is null) continue;
                ElementId lid = LevelIdOf(el);
                // The first selected element whose level id resolves to a Level wins, in selection
                // order. Ids that point to something other than a Level are passed over.
                if (lid != ElementId.InvalidElementId && doc.GetElement(lid) is Level lv2) return lv2.Elevation;
            }
            // When no level is found, 0 is returned, which cannot be told apart from a level that
            // really sits at elevation 0.
            return 0;
        }

        /// <summary>
        /// The listed built-in parameters are read in order, and the first one holding a valid
        /// element id is returned. A parameter missing on the element gives null through ?. and is
        /// skipped. When none matches, InvalidElementId is returned.
        /// </summary>
        private static ElementId LevelIdOf(Element el)
        {
            // Primer parámetro de nivel que tenga valor.
            var read = new[]
            {
                (BuiltInParameter)(-1002062), (BuiltInParameter)(-1001352),
                (BuiltInParameter)(-1001383), (BuiltInParameter)(-1001952),
                (BuiltInParameter)(-1001350)
            };
            foreach (BuiltInParameter bip in read)
            {
                ElementId id = el.get_Parameter(bip)?.AsElementId();
                if (id != null && id != ElementId.InvalidElementId) return id;
            }
            return ElementId.InvalidElementId;
        }
    }
}
