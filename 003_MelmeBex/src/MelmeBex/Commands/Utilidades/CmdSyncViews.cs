/*
 * Applies the active view's visible rectangle to every other open view of the same view type in
 * the active document. It reads the two zoom corners of the active view's UI view and then calls
 * ZoomAndCenterRectangle on each matching open view. A tick or a dash is recorded per view for the
 * result window. Only the display changes, so the command runs in read-only transaction mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Sincronización de vistas abiertas. La vista activa hace de modelo: se aplica
    /// su zoom (rectángulo visible actual, área y posición) a todas las vistas abiertas
    /// del mismo tipo.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdSyncViews : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            using var busy = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");

if (!App.IsServiceActive)
{
    App.ShowServicePortal();
    if (!App.IsServiceActive) return Result.Cancelled;
}
            try
            {
                var uiapp = commandData.Application;
                var uidoc = uiapp.ActiveUIDocument;
                var doc = uidoc?.Document;
                if (uidoc == null || doc == null) return Result.Cancelled;

                var activa = doc.ActiveView;
                if (activa == null) return Result.Cancelled;

                var uiviews = uidoc.GetOpenUIViews();
                // The active view must also be among the open UI views; without it there is no
                // zoom to copy, and a zero result is shown.
                var uiActiva = uiviews.FirstOrDefault(v => v.ViewId == activa.Id);
                if (uiActiva == null)
                {
                    UtilUi.Show(uiapp, Lang.Get("Util_SV"), "0", Lang.Get("Util_SV_NoSource"));
                    return Result.Succeeded;
                }

                // Corners 0 and 1 are opposite corners of the visible area in model coordinates;
                // fewer than two leaves nothing to apply.
                var esquinas = uiActiva.GetZoomCorners();
                if (esquinas == null || esquinas.Count < 2)
                {
                    UtilUi.Show(uiapp, Lang.Get("Util_SV"), "0", Lang.Get("Util_SV_NoZoom"));
                    return Result.Succeeded;
                }

                var rows = new List<UtilResultWindow.Row>();
                var count = 0;
                foreach (var uiView in uiviews)
                {
                    if (uiView.ViewId == activa.Id) continue;
                    var v = doc.GetElement(uiView.ViewId) as View;
                    if (v == null) continue;
                    // Comparing ViewType keeps a plan's rectangle from being applied to a section
                    // or a 3D view.
                    if (v.ViewType != activa.ViewType) continue;   // solo vistas del mismo tipo
                    try
                    {
                        uiView.ZoomAndCenterRectangle(esquinas[0], esquinas[1]);
                        rows.Add(new UtilResultWindow.Row { Label = v.Name, Value = "✓" });
                        count++;
                    }
                    catch
                    {
                        // A view that rejects the zoom is listed with a dash and not counted, so
                        // count is the number of views actually changed.
                        rows.Add(new UtilResultWindow.Row { Label = v.Name, Value = "—" });
                    }
                }

                UtilUi.Show(uiapp, Lang.Get("Util_SV"), count.ToString(),
                    string.Format(Lang.Get("Util_SV_Done"), activa.Name), rows);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

}
