/*
 * Makes a WPF window owned by the main window handle of the current Revit process. Any failure is
 * logged as a warning and then swallowed, so the window still opens without an owner.
 */
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;
using System.Windows;
using App.Resources;

namespace Core
{
    /// <summary>
    /// Servicios de integracion con WPF y Revit.
    /// </summary>
    public static class WindowOwnerHelper
    {
        /// <summary>
        /// Configura una ventana WPF como hija de la ventana principal de Revit.
        /// </summary>
        public static void SetMainWindowOwner(Window window)
        {
            try
            {
                IntPtr revitHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                // Setting Owner in the initializer applies the handle, so the helper needs no
                // further use.
                var helper = new System.Windows.Interop.WindowInteropHelper(window)
                {
                    Owner = revitHandle
                };
            }
            catch (Exception ex)
            {
                FileLogger.WriteWarning(ResourceStrings.GetString190() + ex.Message);
            }
        }
    }
}
