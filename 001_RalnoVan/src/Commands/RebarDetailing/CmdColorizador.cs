/*
 * Opens the modeless rebar colorizer panel and keeps at most one instance across runs. It does
 * this through a static field that the window's Closed handler clears. Running the command again
 * while the panel is loaded restores and focuses it instead of creating another. Having no
 * document, or having a family document, is refused with a dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarDetailing;

/// <summary>
/// Abre el panel modeless del Colorizador de Refuerzo. Reabrir lo enfoca.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CmdColorizador : IExternalCommand
{
    /// <summary>
    /// Shared by every run of the command; it is null whenever no panel is open.
    /// </summary>
    private static ColorizadorWindow? _ventana;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            var doc = commandData.Application.ActiveUIDocument?.Document;
            // Family documents are rejected along with the no-document case.
            if (doc == null || doc.IsFamilyDocument)
            {
                EvvilinDialog.Show(Lang.Get("Colz_Titulo"), Lang.Get("Colz_SinModelo"));
                return Result.Cancelled;
            }

            // Ya abierto -> traer al frente (no abrir una segunda instancia).
            if (_ventana is { IsLoaded: true })
            {
                // Setting Normal first restores a minimized panel, which Activate alone would
                // leave minimized.
                _ventana.WindowState = WindowState.Normal;
                _ventana.Activate();
                return Result.Succeeded;
            }

            _ventana = new ColorizadorWindow();
            // Clearing the field on close drops the closed window, so the next run creates a fresh
            // one.
            _ventana.Closed += (_, _) => _ventana = null;
            // Hija de la ventana principal de Revit.
            new WindowInteropHelper(_ventana).Owner = Process.GetCurrentProcess().MainWindowHandle;
            // Show returns immediately, so Execute ends while the panel stays open as a child of
            // Revit's main window.
            _ventana.Show();

            Log.Info("CmdColorizador: ventana abierta.");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("CmdColorizador falló", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
