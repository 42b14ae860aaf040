/*
 * Opens the brick-slab (Ladrillo) window, either from this button's Execute or from any caller holding a
 * UIApplication (the chat's suite-module table), through the static OpenFromUiApp. The suite
 * service is checked first, then an already-open window is brought forward, and only after that
 * is an open model required. The slab is the floor already selected, else one the user picks;
 * the window raises its work through its own external events, so it is shown modeless.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.Ladrillo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        // Referencia a la ventana para evitar duplicados
        private static LadrilloWindow _currentWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Result result = OpenFromUiApp(commandData.Application, out string msg);
            // An empty message from OpenFromUiApp leaves the host's message unchanged.
            if (!string.IsNullOrEmpty(msg)) message = msg;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!SuiteServiceHost.IsServiceActive)
                {
                    SuiteServiceHost.ShowPortal();
                    if (!SuiteServiceHost.IsServiceActive)
                    {
                        return Result.Cancelled;
                    }
                }

                // Si la ventana ya existe, traerla al frente
                if (_currentWindow != null && _currentWindow.IsLoaded)
                {
                    _currentWindow.Activate();
                    if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
                        _currentWindow.WindowState = System.Windows.WindowState.Normal;
                    return Result.Succeeded;
                }

                if (uiApp.ActiveUIDocument?.Document == null)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                Element losa = SelectSlab(uiApp.ActiveUIDocument);
                if (losa == null) return Result.Cancelled;

                _currentWindow = new LadrilloWindow(uiApp, losa);
                _currentWindow.Closed += (s, e) => _currentWindow = null;
                _currentWindow.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Dialogs.Show("Error", "Error:\n" + ex.Message, null);
                return Result.Failed;
            }
        }

        /// <summary>The single floor in the selection, else a floor the user picks; null when cancelled or not a floor.</summary>
        private static Element SelectSlab(UIDocument uiDoc)
        {
            var seleccion = uiDoc.Selection.GetElementIds();
            if (seleccion.Count == 1 && uiDoc.Document.GetElement(seleccion.First()) is Floor elegida) return elegida;
            try
            {
                Reference r = uiDoc.Selection.PickObject(ObjectType.Element, Lang.Get("Btn_Ladrillo"));
                return r == null ? null : uiDoc.Document.GetElement(r) as Floor;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }
    }
}
