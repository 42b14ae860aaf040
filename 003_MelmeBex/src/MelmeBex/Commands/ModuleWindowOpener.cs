/*
 * The opening steps shared by the windows of the sheet tools, detail numbering, Excel import and
 * tagging modules, the block library and the MCP server: the module's own licence gate (the suite's
 * for the last two), showing its portal when shut; an open model; then the window, modal where it
 * runs its own transactions. A failure to open comes back as the message with Failed.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using Diagnostics2;
using MelmeBex.Localization;
using MelmeBex.UI;

namespace MelmeBex.Commands
{
    internal static class ModuleWindowOpener
    {
        internal static Result Open(UIApplication uiApp, Func<bool> servicioActivo, Action mostrarPortal,
            Action<UIApplication> mostrarVentana, out string message)
        {
            message = string.Empty;
            if (!servicioActivo())
            {
                mostrarPortal();
                if (!servicioActivo()) return Result.Cancelled;
            }
            if (uiApp?.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }
            try
            {
                mostrarVentana(uiApp);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        internal static void ShowModal(Window ventana, UIApplication uiApp)
        {
            WindowOwnership.Attach(ventana, uiApp.MainWindowHandle);
            ventana.ShowDialog();
        }
    }
}
