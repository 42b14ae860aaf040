/*
 * Opens a single shared shed-design window, and each sealed command differs only in the roof
 * typology it returns through the abstract property. Execute first checks that the service is
 * active. It then does one of two things: if a window is already loaded, it switches that window
 * to the new typology and activates it; otherwise it creates a new modeless window owned by the
 * host's main window. The window reference is static, so all five commands share one instance, and
 * the Closed handler clears it so the next press builds a fresh one.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Helpers.Naves;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.Procesos
{
    /// <summary>
    /// Comandos de pulsador de naves: una tipología por pulsador —
    /// Industrial (dos aguas), Un Agua, 3 Aguas, 4 Aguas o Paraboloide
    /// hiperbólico. Cada uno abre la misma ventana
    /// (<see cref="NavesWindow"/>), preseleccionada en su tipología; si ya
    /// está abierta, se reutiliza y se trae al frente.
    /// </summary>
    public abstract class CmdNaveBase : IExternalCommand
    {
        /// <summary>
        /// Static members of the abstract base are shared across every derived command, so there is
        /// one window for all typologies. A null value means no window is open.
        /// </summary>
        private static NavesWindow _ventana;

        /// <summary>
        /// Each subclass returns a fixed constant, read either to retarget the existing window or
        /// to construct a new one.
        /// </summary>
        protected abstract NaveTipologia Tipologia { get; }

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData,
                                                ref string message,
                                                Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // The portal may activate the service, so the flag is read again. If the
                    // portal is dismissed with the service still inactive, the command cancels
                    // instead of opening anything.
                    if (!App.IsServiceActive) return Autodesk.Revit.UI.Result.Cancelled;
                }

                // Reuse needs both a reference and a loaded window. In any other case a new window
                // replaces the reference.
                if (_ventana != null && _ventana.IsLoaded)
                {
                    _ventana.CargarTipologia(Tipologia);
                    _ventana.Activate();
                    return Autodesk.Revit.UI.Result.Succeeded;
                }

                _ventana = new NavesWindow(commandData.Application, Tipologia);
                // Clearing the reference on Closed is what lets the next press create a new window
                // instead of activating a closed one.
                _ventana.Closed += (_, _) => _ventana = null;
                // Setting the host process main window as owner ties the window to the host while
                // keeping it modeless, so Execute returns right after Show.
                new System.Windows.Interop.WindowInteropHelper(_ventana).Owner =
                    Process.GetCurrentProcess().MainWindowHandle;
                _ventana.Show();
                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Failures are logged under the concrete subclass name and passed back to the host
                // through message.
                Log.Error(GetType().Name + " falló", ex);
                message = ex.Message;
                return Autodesk.Revit.UI.Result.Failed;
            }
        }
    }

    /// <summary>Pulsador "Industrial" — nave a dos aguas.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdNaveIndustrial : CmdNaveBase
    {
        protected override NaveTipologia Tipologia => NaveTipologia.DosAguas;
    }

    /// <summary>Pulsador "Un Agua" — nave de una vertiente.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdNaveUnAgua : CmdNaveBase
    {
        protected override NaveTipologia Tipologia => NaveTipologia.UnAgua;
    }

    /// <summary>Pulsador "3 Aguas" — nave de tres vertientes.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdNaveTresAguas : CmdNaveBase
    {
        protected override NaveTipologia Tipologia => NaveTipologia.TresAguas;
    }

    /// <summary>Pulsador "4 Aguas" — nave de cuatro vertientes.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdNaveCuatroAguas : CmdNaveBase
    {
        protected override NaveTipologia Tipologia => NaveTipologia.CuatroAguas;
    }

    /// <summary>Pulsador "PARABOLOIDE HIPERBÓLICO".</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdNaveParabolica : CmdNaveBase
    {
        protected override NaveTipologia Tipologia => NaveTipologia.Parabolica;
    }
}
