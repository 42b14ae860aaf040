/*
 * Opens the EAR BIM topography window (terrain from satellite tiles or a survey file), from this
 * button's Execute or from the chat's suite-module table, which names this class. Same form as
 * the excavation command: the service is checked first, an open window is brought forward, an
 * open model is required, and one static dispatcher carries every window's Revit work.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.UI;
using MelmeBex.UI.Views.BIM;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.BIM
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        private static Budgeting.RevitDispatcher2 _handler;
        private static EarBimWindow _ventana;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out var m);
            if (!string.IsNullOrEmpty(m)) message = m;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

            if (_ventana != null && _ventana.IsLoaded)
            {
                _ventana.Activate();
                return Result.Succeeded;
            }
            if (uiApp?.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            try
            {
                if (_handler == null) _handler = new Budgeting.RevitDispatcher2();
                _ventana = new EarBimWindow(uiApp, _handler);
                _ventana.Closed += (s, e) => _ventana = null;
                WindowOwnership.Attach(_ventana, uiApp.MainWindowHandle);
                _ventana.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                Dialogs.Show("Evvilin", message);
                return Result.Failed;
            }
        }
    }
}
