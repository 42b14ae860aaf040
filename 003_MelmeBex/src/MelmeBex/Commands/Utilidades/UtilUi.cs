/*
 * Opens utility result windows with Revit's main window as their owner. Show builds and modally
 * shows a UtilResultWindow. Own only attaches the owner, so callers can configure their own window
 * and call ShowDialog themselves.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Ventanas de resultado de las utilidades, abiertas con la aplicación de Revit como dueña.
    /// </summary>
    internal static class UtilUi
    {
        /// <summary>
        /// Muestra el resultado de una utilidad en una ventana modal con la aplicación
        /// de Revit como dueña.
        /// </summary>
        internal static void Show(UIApplication uiApp, string title, string bigValue, string subtitle,
                                  IEnumerable<MelmeBex.UI.Views.UtilResultWindow.Row>? rows = null)
        {
            MelmeBex.UI.Views.UtilResultWindow win = new MelmeBex.UI.Views.UtilResultWindow(title, bigValue, subtitle, rows);
            // MainWindowHandle can be zero, and the owner is then left unset so the window opens
            // unowned instead of failing.
            System.IntPtr owner = uiApp.MainWindowHandle;
            if (owner != System.IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(win).Owner = owner;
            win.ShowDialog();
        }

        /// <summary>Fija la aplicación de Revit como dueña de una ventana propia de la utilidad.</summary>
        internal static void Own(System.Windows.Window win, UIApplication uiApp)
        {
            // This gives the same owner handling as Show but leaves showing the window to the
            // caller.
            System.IntPtr owner = uiApp.MainWindowHandle;
            if (owner != System.IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(win).Owner = owner;
        }
    }
}
