/*
 * Opens the Navisworks coordination window and keeps only one instance open. Execute wraps
 * OpenFromUiApp in a busy indicator and copies any failure message back to Revit. OpenFromUiApp
 * checks the licence service and requires an open project document. It initializes the logger,
 * then reuses the open window or builds a new view model and window. Closing the window clears the
 * static field and disposes the view model, so the next call starts fresh.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using ContractDocuments;
using MelmeBex.Helpers.RevitNavisworks;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;

namespace MelmeBex.Commands.RevitNavisworks;

/// <summary>
/// Comando para abrir la herramienta RevitNavisworks
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PushButton : IExternalCommand
{
    /// <summary>
    /// Null when no window exists; reset by the Closed handler.
    /// </summary>
    private static RevitNavisworksWindow? _windowInstance;
    
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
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

    public static Result OpenFromUiApp(UIApplication uiApp, out string message)
    {
        // Starts empty so Execute copies a message only on failure.
        message = string.Empty;

        try
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive)
                {
                    return Result.Cancelled;
                }
            }

            // Obtener el documento activo
            Document? doc = uiApp.ActiveUIDocument?.Document;
            
            // A family document is rejected with the same warning as a missing document.
            if (doc == null || doc.IsFamilyDocument)
            {
                Dialogs.ShowWarning(Lang.Get("NAV_SinDocumento"), Lang.Get("NAV_Titulo"));
                return Result.Cancelled;
            }
        
            // Inicializar el logger
            RevitNavisworksLogger.Initialize();
            
            // Si ya existe una ventana abierta, traerla al frente
            if (_windowInstance != null && _windowInstance.IsLoaded)
            {
                // A minimized window is restored before Show and Activate so that it comes forward
                // visibly.
                if (_windowInstance.WindowState == System.Windows.WindowState.Minimized)
                {
                    _windowInstance.WindowState = System.Windows.WindowState.Normal;
                }
                _windowInstance.Show();
                _windowInstance.Activate();
                return Result.Succeeded;
            }
            
            // Crear una nueva instancia del ViewModel y la ventana
            var viewModel = new RevitNavisworksViewModel(uiApp, doc);
            // The view model is built from the document active at this call and lives until the
            // window closes.
            _windowInstance = new RevitNavisworksWindow(viewModel);
            _windowInstance.Closed += (a, b) =>
            {
                _windowInstance = null;
                // Disposal errors are logged so the close event never throws.
                try { viewModel.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("RevitNavisworks", "PushButton.Cerrar", ex); }
            };
            
            // Mostrar la ventana
            _windowInstance.Show();
            
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The exception message goes both to Revit's message and to an error dialog, and the
            // result is Failed.
            message = ex.Message;
            RevitNavisworksLogger.Error("PushButton.Execute", ex);
            Dialogs.ShowError(ex.Message, Lang.Get("NAV_Titulo"));
            return Result.Failed;
        }
    }
}
