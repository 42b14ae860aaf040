/*
 * Opens the union tool window and keeps at most one instance alive, held in a static field shared
 * by every call. OpenFromUiApp checks that the service is active and a document is open, then
 * either hands off to Reusar or creates, anchors and shows a new window. It then asks that window
 * for its first Seleccionar run. Execute only adapts Revit's command signature to this static
 * entry point.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.Electrico
{
    /// <summary>
    /// Abre la ventana de union (no modal). Si la ventana ya esta abierta,
    /// reutiliza la existente. El comando sale inmediatamente - Revit NO se bloquea.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed partial class CmdUnion : IExternalCommand
    {
        /// <summary>
        /// Cleared by the Closed handler, so a later call creates a fresh window instead of using a
        /// closed one.
        /// </summary>
        private static UnionWindow? _ventana;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            // Revit's incoming message is overwritten only when there is error text, so it stays
            // as it was on success or cancel.
            if (!string.IsNullOrEmpty(err)) message = err;
            return r;
        }

        /// <summary>Si la ventana ya está abierta la trae al frente en lugar de abrir otra.</summary>
        private static bool Reusar()
        {
            if (_ventana == null) return false;
            if (_ventana.WindowState == System.Windows.WindowState.Minimized) _ventana.WindowState = System.Windows.WindowState.Normal;
            _ventana.Activate();
            return true;
        }

        /// <summary>La ventana flota sobre Revit: su dueño es la ventana principal de Revit.</summary>
        private static void Anclar(System.Windows.Window ventana)
        {
            try { new System.Windows.Interop.WindowInteropHelper(ventana).Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
            catch (Exception ex) { Log.Debug("CmdUnion: sin dueño: " + ex.Message); }
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // The check runs again after the portal call, so the command continues only if
                    // the service is active once that call returns.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // The null-conditional covers both a missing UI document and a missing document,
                // ending as Cancelled with an empty message.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdUnion: no hay documento activo");
                    return Result.Cancelled;
                }

                // Reusar ventana existente si esta abierta
                if (Reusar())
                    return Result.Succeeded;

                Log.Info("CmdUnion: abriendo ventana");

                _ventana = new UnionWindow();
                _ventana.Closed += (_, _) => _ventana = null;
                Anclar(_ventana);
                _ventana.Show();

                // Pedir run inicial automaticamente al abrir
                _ventana.Pedir(OpUnion.Seleccionar);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("CmdUnion failed", ex);
                // When Failed is returned, Revit shows this text to the user.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
