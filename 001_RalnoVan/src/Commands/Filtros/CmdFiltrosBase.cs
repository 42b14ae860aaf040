/*
 * Opens a single visibility-filter manager from several ribbon buttons. Each sealed subclass only
 * supplies the tab index the window opens on, while the base Execute does the checks, shows the
 * window modally and logs whether anything changed. Errors are reported in a dialog, and the
 * result becomes Succeeded anyway when the window had already applied changes.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.Filtros
{
    // Gestor único de filtros de visibilidad: cada botón abre la misma ventana
    // —FiltrosWindow— preseleccionando su pestaña.
    public abstract class CmdFiltrosBase : IExternalCommand
    {
        /// <summary>Pestaña en la que se abre el gestor.</summary>
        protected abstract int Pestana { get; }

        /// <summary>
        /// Both an inactive service and a missing document cancel. A family document is refused
        /// with a message, because the manager works only on projects.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements
        )
        {
            string titulo = Lang.Get("Filtros_Title");
            // The window is declared outside the try so that the catch can still read HuboCambios.
            FiltrosWindow? window = null;
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                UIDocument? uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc?.Document == null)
                    return Result.Cancelled;
                if (uidoc.Document.IsFamilyDocument)
                {
                    EvvilinDialog.Show(titulo, Lang.Get("Filtros_OnlyProject"));
                    return Result.Cancelled;
                }

                window = new FiltrosWindow(uidoc, Pestana);
                // The dialog's return value is ignored. Once the window closes the command always
                // reports Succeeded.
                RebarUtils.ShowRevitDialog(window);
                Log.Info($"CJ_FILTROS: gestor cerrado (cambios: {window.HuboCambios}).");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("CJ_FILTROS: excepcion no controlada", ex);
                EvvilinDialog.Show(titulo, string.Format(Lang.Get("Filtros_Error"), ex.Message));
                // Si ya se aplicó algún cambio, se cierra como éxito para no descartar lo
                // ya escrito. La excepción queda registrada en el log.
                if (window?.HuboCambios == true)
                    return Result.Succeeded;
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    // --- Envoltorios por botón ---

    [Transaction(TransactionMode.Manual)]
    public sealed class CmdFiltros : CmdFiltrosBase
    {
        /// <summary>
        /// Tab indices 0 to 3 correspond to the four buttons, and the window receives each index as
        /// it stands.
        /// </summary>
        protected override int Pestana => 0;
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class CmdFiltrosCrear : CmdFiltrosBase
    {
        protected override int Pestana => 1;
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class CmdFiltrosRenombrar : CmdFiltrosBase
    {
        protected override int Pestana => 2;
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class CmdFiltrosVistas : CmdFiltrosBase
    {
        protected override int Pestana => 3;
    }
}
