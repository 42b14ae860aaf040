/*
 * Opens one of the SketchUp windows for a command: a window still open is brought to the front,
 * otherwise the factory builds a new one, titled from the localization key, and shows it modeless.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using MelmeBex.Localization;

namespace MelmeBex.Commands.Skp
{
    internal static class SkpVentanas
    {
        public static Result Abrir<T>(ExternalCommandData commandData, ref string message, ref T window,
            Func<T> crear, string claveTitulo) where T : Window
        {
            try
            {
                if (window != null && window.IsLoaded)
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Activate();
                    return Result.Succeeded;
                }
                window = crear();
                window.Title = Lang.Get(claveTitulo);
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Skp", "SkpVentanas.Abrir", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
