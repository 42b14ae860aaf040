/*
 * Opens a small bridge window to a structural analysis product, keeping one window per product.
 * PuenteCsi.Abrir holds the windows in a dictionary keyed by the product's BridgeApp value. ETABS
 * and SAP2000 windows can therefore be open together, while a second click for the same product
 * reuses its window. Each window's Closed handler removes its entry and disposes its view model.
 * PushButton here opens the ETABS variant.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Bridge;
using ContractDocuments;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Localization;
using MelmeBex.Services.RevitETABS;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.RevitETABS;

/// <summary>Ventanitas del puente ETABS/SAP2000, una por producto.</summary>
internal static class PuenteCsi
{
    /// <summary>
    /// Entries are added when a window is shown and removed on close, so at most one is held per
    /// product.
    /// </summary>
    private static readonly Dictionary<BridgeApp, PuenteCsiWindow> Ventanas = new();

    /// <summary>Abre la ventanita del puente (o trae al frente si ya esta abierta) para un producto.</summary>
    public static Result Abrir(UIApplication uiApp, CsiProducto producto, out string message)
    {
        message = string.Empty;
        // Built before the try so the error dialog in the catch can use the title.
        string titulo = string.Format(Lang.Get("CSI_Titulo"), producto.Nombre);

        try
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                Dialogs.ShowWarning(Lang.Get("CSI_SinDocumento"), titulo);
                return Result.Cancelled;
            }

            // Initialized on every call that passes the document check, before any reuse or
            // creation.
            RevitETABSLogger.Initialize();

            // An entry whose window is no longer loaded is overwritten below by the new window.
            if (Ventanas.TryGetValue(producto.App, out var existente) && existente.IsLoaded)
            {
                if (existente.WindowState == System.Windows.WindowState.Minimized)
                    existente.WindowState = System.Windows.WindowState.Normal;
                existente.Show();
                existente.Activate();
                return Result.Succeeded;
            }

            var viewModel = new PuenteCsiViewModel(uiApp, doc, producto);
            var win = new PuenteCsiWindow(viewModel);
            // Removal uses the same product key, so closing one window leaves the other products'
            // windows registered; disposal errors are logged rather than thrown from the event.
            win.Closed += (_, _) =>
            {
                Ventanas.Remove(producto.App);
                try { viewModel.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("RevitETABS", "PuenteCsi.Cerrar", ex); }
            };
            Ventanas[producto.App] = win;
            win.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            RevitETABSLogger.Error("PuenteCsi.Abrir", ex);
            Dialogs.ShowError(ex.Message, titulo);
            return Result.Failed;
        }
    }
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PushButton : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
        {
            var result = OpenFromUiApp(commandData.Application, out var failureMessage);
            if (!string.IsNullOrEmpty(failureMessage))
            {
                message = failureMessage;
            }
            return result;
        }
    }

    /// <summary>
    /// Static, so it can be called without a command instance; it always opens the ETABS bridge.
    /// </summary>
    public static Result OpenFromUiApp(UIApplication uiApp, out string message) => PuenteCsi.Abrir(uiApp, CsiProducto.ETABS, out message);
}
