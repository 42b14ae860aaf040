/*
 * Opens the quick-wall window (a wall between two structural columns), either from this button's
 * Execute or from any caller holding a UIApplication (the chat's suite-module table), through the
 * static OpenFromUiApp. The suite service is checked first, then an already-open window is
 * brought forward; then the two columns are picked the way the window re-picks them, and the
 * window gets the wall-creation handler with its external event. It is shown modeless.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.Muro
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        // Referencia a la ventana para evitar duplicados
        private static MuroWindow _currentWindow;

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

                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc?.Document == null)
                {
                    Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                var filter = new ColumnSelectionFilter();
                var ref1 = uiDoc.Selection.PickObject(ObjectType.Element, filter, Lang.Get("Muro_PromptPickColumn1"));
                var ref2 = uiDoc.Selection.PickObject(ObjectType.Element, filter, Lang.Get("Muro_PromptPickColumn2"));
                if (ref1.ElementId == ref2.ElementId)
                {
                    Dialogs.ShowWarning(Lang.Get("Muro_SameColumn"), Lang.Get("Btn_Muro"), null);
                    return Result.Cancelled;
                }

                var handler = new WallCreationEventHandler();
                var externalEvent = ExternalEvent.Create(handler);
                _currentWindow = new MuroWindow(uiApp, ref1.ElementId, ref2.ElementId, handler, externalEvent);
                _currentWindow.Closed += (s, e) => _currentWindow = null;
                _currentWindow.Show();

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Dialogs.Show("Error", "Error:\n" + ex.Message, null);
                return Result.Failed;
            }
        }
    }
}
