/*
 * Turns rebar visibility off or restores it. A plain click acts on the current view, while holding
 * Shift when the command starts runs the automatic mode. Both paths share the service guard and
 * the exception handling. User cancellation is reported as Cancelled rather than Failed.
 * EsDeModelo decides which views count as model views.
 */
using System;
using System.Linq;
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

    /// <summary>
    /// Oculta las barras en la vista actual o las vuelve a mostrar. Una vista que no es de
    /// modelo, o cuya plantilla no deja ocultar la categoría, queda igual.
    /// </summary>
    private static Result AlternarEnVista(UIApplication uiapp)
    {
        Document doc = uiapp.ActiveUIDocument.Document;
        View vista = doc.ActiveView;
        var barras = new ElementId(BuiltInCategory.OST_Rebar);
        if (vista == null || !EsDeModelo(vista) || !vista.CanCategoryBeHidden(barras)) return Result.Cancelled;

        using var t = new Transaction(doc, Lang.Get("Tx_ShowHideRebar"));
        t.Start();
        vista.SetCategoryHidden(barras, !vista.GetCategoryHidden(barras));
        t.Commit();
        return Result.Succeeded;
    }

    /// <summary>
    /// En todas las vistas de modelo a la vez: si alguna muestra barras, se ocultan en todas;
    /// si ninguna las muestra, se restauran en todas.
    /// </summary>
    private static Result AlternarAutomatico(UIApplication uiapp)
    {
        Document doc = uiapp.ActiveUIDocument.Document;
        var barras = new ElementId(BuiltInCategory.OST_Rebar);
        var vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => EsDeModelo(v) && v.CanCategoryBeHidden(barras)).ToList();
        if (vistas.Count == 0) return Result.Cancelled;

        bool ocultar = vistas.Any(v => !v.GetCategoryHidden(barras));
        using var t = new Transaction(doc, Lang.Get("Tx_ShowHideRebar"));
        t.Start();
        foreach (View v in vistas) v.SetCategoryHidden(barras, ocultar);
        t.Commit();
        return Result.Succeeded;
    }

}
