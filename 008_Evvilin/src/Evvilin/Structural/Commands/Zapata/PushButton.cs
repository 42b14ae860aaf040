/*
 * Opens one modeless footing design window for a structural foundation. After the license check, a
 * window that is already open is brought forward instead of a new one being created. Otherwise the
 * command uses the first structural foundation in the current selection, or asks the user to pick
 * one through a filter limited to that category. The static window reference is cleared when the
 * window closes, which lets the next call create a new window.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Evvilin.Structural.UI.Views;
using Core;
using ModPushButton = Evvilin.Structural.Commands.Zapata.PushButton;

namespace Evvilin.Structural.Commands.Zapata
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        /// <summary>
        /// Static, so it is shared by every invocation of the command and holds the single open
        /// window.
        /// </summary>
        private static ZapataWindow _currentWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string mensaje;
            Result resultado = OpenFromUiApp(commandData.Application, out mensaje);
            // Revit's message is overwritten only when there is text to report.
            if (!string.IsNullOrEmpty(mensaje)) message = mensaje;
            return resultado;
        }

        private class FootingFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // Ids of built-in categories equal their BuiltInCategory value, so this numeric
                // comparison identifies structural foundations.
                return elem.Category != null && RevitApiExtensions.ElementIdToLong(elem.Category.Id) == (long)BuiltInCategory.OST_StructuralFoundation;
            }
            /// <summary>
            /// Returning false rejects sub-element references, so only whole elements can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            if (!LicenseGate.IsServiceActive)
            {
                LicenseGate.ShowServicePortal();
                // The portal may activate the service, so the state is checked again and the
                // command cancels if it is still inactive.
                if (!LicenseGate.IsServiceActive) return Result.Cancelled;
            }
            // IsLoaded excludes a reference whose window has not loaded yet or has already closed.
            if (_currentWindow != null && _currentWindow.IsLoaded)
            {
                _currentWindow.Activate();
                if (_currentWindow.WindowState == WindowState.Minimized) _currentWindow.WindowState = WindowState.Normal;
                return Result.Succeeded;
            }

            UIDocument uidoc = uiApp.ActiveUIDocument;
            Document doc = uidoc.Document;
            Element footingElement = null;
            // Only the first foundation found is used; other selected elements are ignored.
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                Element el = doc.GetElement(id);
                if (el?.Category != null && RevitApiExtensions.ElementIdToLong(el.Category.Id) == (long)BuiltInCategory.OST_StructuralFoundation)
                {
                    footingElement = el;
                    break;
                }
            }

            if (footingElement == null)
            {
                try
                {
                    // Pressing Escape makes PickObject throw OperationCanceledException, which is
                    // returned as Cancelled rather than Failed; other exceptions propagate.
                    Reference r = uidoc.Selection.PickObject(
                        ObjectType.Element, new FootingFilter(),
                        Localization.Lang.Get("Zapata_SelectFootingPrompt"));
                    footingElement = doc.GetElement(r.ElementId);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            if (footingElement == null) return Result.Cancelled;
            _currentWindow = new ZapataWindow(uiApp, footingElement);
            // Clearing the field on Closed lets the next invocation open a fresh window instead of
            // activating a dead one.
            _currentWindow.Closed += (s, e) => _currentWindow = null;
            _currentWindow.Show();
            return Result.Succeeded;
        }
    }
}
