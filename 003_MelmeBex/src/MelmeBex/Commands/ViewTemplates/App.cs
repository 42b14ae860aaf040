/*
 * Opens the view-template manager, from this button's Execute or from the chat's suite-module
 * table, which names this class. The service is checked first and an open model is required; the
 * window is modal, its work going through ViewTemplateService.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.UI;
using MelmeBex.UI.Views;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.ViewTemplates
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class App : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out var m);
            if (!string.IsNullOrEmpty(m)) message = m;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            if (!MelmeBex.App.IsServiceActive) { MelmeBex.App.ShowServicePortal(); if (!MelmeBex.App.IsServiceActive) return Result.Cancelled; }
            if (uiApp?.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }
            try
            {
                var ventana = new ViewTemplateManagerWindow(uiApp);
                WindowOwnership.Attach(ventana, uiApp.MainWindowHandle);
                ventana.ShowDialog();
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
