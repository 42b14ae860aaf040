/*
 * Turns rebar visibility off or restores it. A plain click acts on the current view, while holding
 * Shift when the command starts runs the automatic mode. Both paths share the service guard and
 * the exception handling. User cancellation is reported as Cancelled rather than Failed.
 * EsDeModelo decides which views count as model views.
 */
using System;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.Commands.RebarVisibility;

/// <summary>
/// Apaga o restaura la visibilidad de las barras. Con Shift alterna en modo
/// automatico; el clic normal alterna en la vista actual.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed partial class CmdRebarOnOff : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application;

        try
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            // Shift dispara la alternancia AUTOMÁTICA; el clic normal, EN VISTA.
            bool porVistas = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Keyboard.Modifiers is read at the moment the command runs, so Shift must still be
            // held when the button is clicked.
            return porVistas ? AlternarAutomatico(uiapp) : AlternarEnVista(uiapp);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            // Other exceptions are logged and their text is handed to Revit through message.
            Log.Error("CmdRebarOnOff failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// TRUE para las vistas de modelo: plantas, elevaciones, cortes, detalles y 3D.
    /// </summary>
    private static bool EsDeModelo(View v)
    {
        // A view template still reports an ordinary ViewType, so it is rejected before the type
        // test.
        if (v.IsTemplate) return false;
        ViewType t = v.ViewType;
        // Sheets, schedules, legends, drafting views and every type not listed here return false.
        return t == ViewType.FloorPlan || t == ViewType.CeilingPlan
               || t == ViewType.Elevation || t == ViewType.ThreeD
               || t == ViewType.EngineeringPlan || t == ViewType.AreaPlan
               || t == ViewType.Section || t == ViewType.Detail;
    }

}
