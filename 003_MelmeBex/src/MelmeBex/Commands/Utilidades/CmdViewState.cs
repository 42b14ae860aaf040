/*
 * Three Revit commands share this code. The view-range command reads the active floor plan and
 * shows each plane as its level plus a signed offset in project units. The copy command reads the
 * active view's look into a ViewStateSnapshot and stores it in the static
 * ViewStateClipboard.Current, which is the only link to the later paste command because each
 * command runs as its own instance. The paste command checks that the slot is filled and that the
 * snapshot comes from the same document, then hands it to PasteStateWindow. ViewStateApplier holds
 * the writes: Apply for view settings and ApplyZoom for the on-screen zoom. Every read and write
 * sits in its own try, so one failing part is logged and the rest still go through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

// Utilidades — VISIÓN (rango de vista del plano activo) y ESTADO de vista (copiar/pegar lo
//   que hace que "esta vista se ve así" [zoom, recorte, caja de sección, propiedades, rango]).
//   Captura por VISTA de planta/3D; no crea tipos, solo aplica contenido a una vista.

namespace MelmeBex.Commands.Utilidades;

// ---------- VISIÓN: rango de vista ----------

[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdViewRange : IExternalCommand
{
    /// <summary>
    /// Runs read-only: it takes one PlanViewRange from the active plan and turns it into four plane
    /// rows plus the plan's level, with the cut plane as the headline value.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The using declaration disposes the busy indicator when Execute leaves, so it covers
        // every return path, including the early cancels.
        using var _busy = ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
        // If the service is inactive, the portal is shown once and the check is repeated; the
        // command is cancelled only if the service is still inactive afterwards.
        if (!App.IsServiceActive)
        {
            App.ShowServicePortal();
            if (!App.IsServiceActive) return Result.Cancelled;
        }
        try
        {
            var uiApp = commandData.Application;
            // ActiveUIDocument is null when no document is open, which makes the command cancel
            // without a message.
            var doc = uiApp.ActiveUIDocument?.Document;
            if (doc == null) return Result.Cancelled;

            // El rango de vista solo existe en las vistas de planta. En cualquier otra vista
            //   (alzado, sección, 3D, leyenda…) no hay rango: se explica en lugar de fallar.
            if (doc.ActiveView is not ViewPlan plan)
            {
                // The message is shown with no rows, and the command returns Succeeded rather than
                // Failed, so Revit raises no error dialog.
                UtilUi.Show(uiApp, Lang.Get("Util_VR"), "—", Lang.Get("Util_VR_NotPlan"), null);
                return Result.Succeeded;
            }
            // The range is read once and the same object is passed to every Describe call.
            var range = plan.GetViewRange();

            var rows = new List<UtilResultWindow.Row>();
            // Rows go from the highest plane to the lowest: top clip, cut, bottom clip, then view
            // depth.
            AddPlane(rows, doc, range, PlanViewPlane.TopClipPlane, Lang.Get("Util_VR_Top"));
            AddPlane(rows, doc, range, PlanViewPlane.CutPlane, Lang.Get("Util_VR_Cut"));
            AddPlane(rows, doc, range, PlanViewPlane.BottomClipPlane, Lang.Get("Util_VR_Bottom"));
            AddPlane(rows, doc, range, PlanViewPlane.ViewDepthPlane, Lang.Get("Util_VR_Depth"));
            // GenLevel can be null; the fallback InvalidElementId makes GetElement return null,
            // and the row then shows "—".
            rows.Add(new UtilResultWindow.Row
            {
                Label = Lang.Get("Util_VR_Level"),
                Value = doc.GetElement(plan.GenLevel?.Id ?? ElementId.InvalidElementId)?.Name ?? "—"
            });

            // Foco: el plano de corte, que es el que manda qué se dibuja en esta planta.
            var cut = Describe(doc, range, PlanViewPlane.CutPlane);
            // The cut-plane text becomes the main value, and the plan name fills the {0} slot of
            // the localized subtitle.
            UtilUi.Show(uiApp, Lang.Get("Util_VR"), cut, string.Format(Lang.Get("Util_VR_Subtitle"), plan.Name), rows);
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }

    /// <summary>
    /// Pairs one label with the Describe text for that plane, so all four plane rows are built the
    /// same way.
    /// </summary>
    private static void AddPlane(List<UtilResultWindow.Row> rows, Document doc, PlanViewRange range,
                                 PlanViewPlane plane, string label)
    {
        rows.Add(new UtilResultWindow.Row { Label = label, Value = Describe(doc, range, plane) });
    }

    // Un plano no es un número, es un nivel más un desplazamiento. Revit guarda dos cosas:
    //   a qué NIVEL está atado el plano (Level.Id, o LevelAbove/LevelBelow, o Unlimited) y cuántos pies
    //   de desplazamiento tiene sobre ese nivel. Dar un número suelto sin el nombre es dato muerto.
    private static string Describe(Document doc, PlanViewRange range, PlanViewPlane plane)
    {
        // Any API exception for this plane turns into "—", so one unreadable plane does not fail
        // the whole report.
        try
        {
            ElementId levelId = range.GetLevelId(plane);
            // Unlimited is checked first because it has no meaningful offset, so no offset is
            // printed for it.
            if (levelId == PlanViewRange.Unlimited) return Lang.Get("Util_VR_Unlimited");

            string where;
            // LevelAbove, LevelBelow and Current are sentinel ids. Any other id is looked up as a
            // real Level, and if it is not one, the "current level" label is used.
            if (levelId == PlanViewRange.LevelAbove) where = Lang.Get("Util_VR_LevelAbove");
            else if (levelId == PlanViewRange.LevelBelow) where = Lang.Get("Util_VR_LevelBelow");
            else if (levelId == PlanViewRange.Current) where = Lang.Get("Util_VR_LevelCurrent");
            else where = doc.GetElement(levelId) is Level lv ? lv.Name : Lang.Get("Util_VR_LevelCurrent");

            // The offset is in internal feet. The sign is written separately and the absolute
            // value is formatted. For example, -0.5 gives the level name, two spaces, "−", a
            // space, and then 0.5 ft formatted in project units.
            double off = range.GetOffset(plane);
            string sign = off < 0 ? "−" : "+";
            return where + "  " + sign + " " + FormatLength(doc, Math.Abs(off));
        }
        catch { return "—"; }
    }

    /// <summary>
    /// Formats a length in the document's length units; false asks for display text rather than
    /// text for editing.
    /// </summary>
    private static string FormatLength(Document doc, double feet)
    {
        // If formatting throws, the value is converted to metres with three decimals, so 1.0 ft
        // becomes "0.305 m".
        try { return UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Length, feet, false); }
        catch { return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters).ToString("0.000") + " m"; }
    }
}

// ---------- ESTADO DE VISTA: copiar / pegar ----------

// Lo que hace que una vista "se vea así": escala, detalle, estilo, disciplina, categorías ocultas
//   + overrides, filtros + su visibilidad, recorte, caja de sección, rango y zoom. Se guarda en
//   memoria, así que EL PORTAPAPELES DE ESTE COMANDO NO TOCA EL PORTAPAPELES DEL SISTEMA: solo copia entre vistas.
public sealed class ViewStateSnapshot
{
    /// <summary>
    /// The view name is shown in the copy report's subtitle.
    /// </summary>
    public string SourceName { get; set; } = "";
    /// <summary>
    /// On paste this key is compared without regard to case against the target document's key.
    /// </summary>
    public string DocKey { get; set; } = "";   // documento del que se copió

    public ViewType SourceViewType { get; set; }
    public int Scale { get; set; }
    public ViewDetailLevel DetailLevel { get; set; }
    public DisplayStyle DisplayStyle { get; set; }
    /// <summary>
    /// Nullable because reading Discipline can throw. Null means paste leaves the target's
    /// discipline unchanged.
    /// </summary>
    public ViewDiscipline? Discipline { get; set; }
    /// <summary>
    /// The keys are only the categories the source view could hide, whether they were hidden or
    /// not. CategoryOverrides receives the same keys in the same loop.
    /// </summary>
    public Dictionary<ElementId, bool> CategoryHidden { get; }
        = new Dictionary<ElementId, bool>();
    public Dictionary<ElementId, OverrideGraphicSettings> CategoryOverrides { get; }
        = new Dictionary<ElementId, OverrideGraphicSettings>();
    /// <summary>
    /// The ids are kept in the order GetFilters returned them. The override and visibility
    /// dictionaries can lack an id whose read failed, and Apply then skips just that setting.
    /// </summary>
    public List<ElementId> FilterIds { get; } = new List<ElementId>();
    public Dictionary<ElementId, OverrideGraphicSettings> FilterOverrides { get; }
        = new Dictionary<ElementId, OverrideGraphicSettings>();
    public Dictionary<ElementId, bool> FilterVisibility { get; }
        = new Dictionary<ElementId, bool>();
    public bool CropActive { get; set; }
    public bool CropVisible { get; set; }
    /// <summary>
    /// Only the first loop of the crop shape is kept.
    /// </summary>
    public CurveLoop? CropShape { get; set; }
    public BoundingBoxXYZ? SectionBox { get; set; }
    /// <summary>
    /// Set only when the source is a plan; Apply uses it only on plan targets.
    /// </summary>
    public PlanViewRange? Range { get; set; }
    /// <summary>
    /// Both corners are set together, or neither is.
    /// </summary>
    public XYZ? ZoomMin { get; set; }      // esquinas del zoom actual
    public XYZ? ZoomMax { get; set; }

    /// <summary>
    /// Bit flags. Each one is set only after its part was read without an exception; Mark uses them
    /// for the copy report.
    /// </summary>
    public ViewStateParts Available { get; set; } = ViewStateParts.None;
}

// El slot único. Estático porque el comando de copiar y el de pegar son instancias distintas: sin esto
//   pegar no puede encontrar lo copiado.
public static class ViewStateClipboard
{
    /// <summary>
    /// Null until the first copy. Each copy replaces the previous snapshot, even a partly captured
    /// one.
    /// </summary>
    public static ViewStateSnapshot? Current { get; set; }

    /// <summary>
    /// Saved documents are keyed by file path; unsaved ones have an empty PathName and fall back to
    /// their title.
    /// </summary>
    internal static string KeyOf(Document doc) =>
        string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
}

// --- COPIAR ---

[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdCopyViewState : IExternalCommand
{
    /// <summary>
    /// Captures the active view, stores the result in the shared slot, and reports which parts were
    /// captured.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using var _busy = ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
        if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
        try
        {
            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (uiDoc == null || doc == null) return Result.Cancelled;
            var view = doc.ActiveView;
            // View templates are rejected with a message instead of being captured.
            if (view == null || view.IsTemplate)
            {
                UtilUi.Show(uiApp, Lang.Get("Util_CS"), "—", Lang.Get("Util_CS_BadView"), null);
                return Result.Succeeded;
            }

            // The snapshot is stored even if some parts failed; Available records what is really
            // in it.
            var snap = Capture(uiDoc, doc, view);
            ViewStateClipboard.Current = snap;

            // El reporte enseña exactamente QUÉ hay en el portapapeles, para que el usuario
            //   sepa qué se va a pegar.
            var rows = new List<UtilResultWindow.Row>
            {
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_Zoom"), Value = Mark(snap, ViewStateParts.Zoom) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_Crop"), Value = Mark(snap, ViewStateParts.Crop) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_SectionBox"), Value = Mark(snap, ViewStateParts.SectionBox) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_ViewProps"), Value = Mark(snap, ViewStateParts.ViewProps) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_ViewRange"), Value = Mark(snap, ViewStateParts.ViewRange) },
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_Categories"),
                    Value = snap.CategoryHidden.Count > 0 ? snap.CategoryHidden.Count.ToString() : "—" },
                new UtilResultWindow.Row { Label = Lang.Get("Util_ST_Filters"),
                    Value = snap.FilterIds.Count > 0 ? snap.FilterIds.Count.ToString() : "—" }
            };
            // The report marks each part with ✓ or —. The categories row counts every hideable
            // category captured, hidden or not, so 120 means 120 entries, not 120 hidden
            // categories.
            UtilUi.Show(uiApp, Lang.Get("Util_CS"), "✓",
                string.Format(Lang.Get("Util_CS_Done"), snap.SourceName), rows);
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }

    // Solo se capturan las categorías que la vista permite ocultar (CanCategoryBeHidden); de cada
    //   una se guarda también su override gráfico: oculta sin color no es el mismo estado.
    private static ViewStateSnapshot Capture(UIDocument uiDoc, Document doc, View view)
    {
        // Each part's flag is the last statement in its try, so an exception in that part leaves
        // its flag off while the other parts are still captured.
        var s = new ViewStateSnapshot { SourceName = view.Name, DocKey = ViewStateClipboard.KeyOf(doc),
                                        SourceViewType = view.ViewType };

        try
        {
            s.Scale = view.Scale;
            s.DetailLevel = view.DetailLevel;
            s.DisplayStyle = view.DisplayStyle;
            // Discipline has its own try so that a failure here keeps the scale, detail level and
            // style already read.
            try { s.Discipline = view.Discipline; } catch { s.Discipline = null; }
            s.Available |= ViewStateParts.ViewProps;
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
        try
        {
            s.CropActive = view.CropBoxActive;
            s.CropVisible = view.CropBoxVisible;
            // A failure to read the shape is logged, but the Crop flag is still set, so paste
            // still applies the active and visible states and skips the null shape.
            try { s.CropShape = view.GetCropRegionShapeManager().GetCropShape().FirstOrDefault(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
            s.Available |= ViewStateParts.Crop;
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }

        // A section box is read only from 3D views; other view types never set this flag.
        if (view is View3D v3d)
        {
            try { s.SectionBox = v3d.GetSectionBox(); s.Available |= ViewStateParts.SectionBox; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
        }
        if (view is ViewPlan plan)
        {
            try { s.Range = plan.GetViewRange(); s.Available |= ViewStateParts.ViewRange; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
        }

        try
        {
            foreach (Category c in doc.Settings.Categories)
            {
                if (c == null) continue;
                ElementId cid = c.Id;
                try
                {
                    // Categories the view cannot hide are skipped, so both category dictionaries
                    // stay limited to hideable ones.
                    if (!view.CanCategoryBeHidden(cid)) continue;
                    s.CategoryHidden[cid] = view.GetCategoryHidden(cid);
                    s.CategoryOverrides[cid] = view.GetCategoryOverrides(cid);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
            }
            // The Categories flag depends on having at least one captured category; an empty view
            // leaves it off.
            if (s.CategoryHidden.Count > 0) s.Available |= ViewStateParts.Categories;
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }

        try
        {
            foreach (ElementId fid in view.GetFilters())
            {
                // The id is added before its settings are read, so it is kept even if both reads
                // fail, and paste will still add the filter to the target.
                s.FilterIds.Add(fid);
                try { s.FilterOverrides[fid] = view.GetFilterOverrides(fid); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
                try { s.FilterVisibility[fid] = view.GetFilterVisibility(fid); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
            }
            if (s.FilterIds.Count > 0) s.Available |= ViewStateParts.Filters;
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }

        try
        {
            // The zoom comes from the open UI view whose id matches; if there is none, the Zoom
            // flag stays off.
            var open = uiDoc.GetOpenUIViews()
                            .FirstOrDefault(v => v.ViewId == view.Id);
            var corners = open?.GetZoomCorners();
            // The first two corners are stored as the opposite corners of the zoom rectangle.
            if (corners != null && corners.Count >= 2)
            {
                s.ZoomMin = corners[0];
                s.ZoomMax = corners[1];
                s.Available |= ViewStateParts.Zoom;
            }
        }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Capture", ex); }
        // Always returns a snapshot, even when every part failed and Available is still None.
        return s;
    }

    /// <summary>
    /// A part shows ✓ only if its bit is set in Available.
    /// </summary>
    private static string Mark(ViewStateSnapshot s, ViewStateParts p)
        => (s.Available & p) != 0 ? "✓" : "—";
}

// --- PEGAR ---

[Transaction(TransactionMode.Manual)]
public sealed class CmdPasteViewState : IExternalCommand
{
    /// <summary>
    /// Opens the paste dialog for the active document only after the slot and document checks pass.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        using var _busy = ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
        if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
        try
        {
            var uiApp = commandData.Application;
            var uiDoc = uiApp.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (uiDoc == null || doc == null) return Result.Cancelled;

            // Pasting before any copy shows a message and changes nothing.
            var snap = ViewStateClipboard.Current;
            if (snap == null)
            {
                UtilUi.Show(uiApp, Lang.Get("Util_PS"), "—", Lang.Get("Util_PS_Empty"), null);
                return Result.Succeeded;
            }
            // Element ids in the snapshot belong to the source document, so a snapshot from
            // another document is refused.
            if (!string.Equals(snap.DocKey, ViewStateClipboard.KeyOf(doc), StringComparison.OrdinalIgnoreCase))
            {
                UtilUi.Show(uiApp, Lang.Get("Util_PS"), "—", Lang.Get("Util_PS_OtherDoc"), null);
                return Result.Succeeded;
            }

            // The dialog receives the UI document and the snapshot, and runs modally. Execute
            // returns Succeeded whatever the dialog does.
            var win = new PasteStateWindow(uiDoc, snap);
            UtilUi.Own(win, uiApp);
            win.ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }

}

// Aplica las partes elegidas a la vista de destino. Cada parte va en su propio try: si una no
//   aplica (vista de diseño no 3D, por ejemplo), no debe tumbar las demás. Las categorías se acotan
//   a las que la vista permite ocultar.
internal static class ViewStateApplier
{
    /// <summary>
    /// Writes only the parts whose bits are set in parts. These setters change the document, so a
    /// transaction must be open; the paste command is in Manual mode and does not open one itself.
    /// </summary>
    internal static void Apply(Document doc, View target, ViewStateSnapshot s, ViewStateParts parts)
    {
        if ((parts & ViewStateParts.ViewProps) != 0)
        {
            // The scale is compared first so an unchanged scale is not written again.
            try { if (target.Scale != s.Scale) target.Scale = s.Scale; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            try { target.DetailLevel = s.DetailLevel; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            try { target.DisplayStyle = s.DisplayStyle; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            // A null Discipline leaves the target's discipline as it is.
            try { if (s.Discipline.HasValue) target.Discipline = s.Discipline.Value; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
        }
        if ((parts & ViewStateParts.Crop) != 0)
        {
            // Active and visible are set before the shape, and each has its own try, so a shape
            // failure does not undo them.
            try { target.CropBoxActive = s.CropActive; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            try { target.CropBoxVisible = s.CropVisible; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            if (s.CropShape != null)
            {
                try { target.GetCropRegionShapeManager().SetCropShape(s.CropShape); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            }
        }
        // A section box is applied only to 3D targets and only if one was captured.
        if ((parts & ViewStateParts.SectionBox) != 0 && s.SectionBox != null && target is View3D v3d)
        {
            try { v3d.SetSectionBox(s.SectionBox); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
        }
        // A view range is applied only to plan targets.
        if ((parts & ViewStateParts.ViewRange) != 0 && s.Range != null && target is ViewPlan plan)
        {
            try { plan.SetViewRange(s.Range); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
        }
        if ((parts & ViewStateParts.Categories) != 0)
        {
            foreach (var kv in s.CategoryHidden)
            {
                try
                {
                    // Hideability is checked again on the target, because it can differ from the
                    // source view's.
                    if (!target.CanCategoryBeHidden(kv.Key)) continue;   // ej. Detail Items en 3D
                    target.SetCategoryHidden(kv.Key, kv.Value);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            }
            // Overrides are applied to every captured category without that check; each failure is
            // logged on its own.
            foreach (var kv in s.CategoryOverrides)
            {
                try { target.SetCategoryOverrides(kv.Key, kv.Value); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            }
        }
        if ((parts & ViewStateParts.Filters) != 0)
        {
            // The filters already on the target are read once. If that read fails, the list is
            // empty and AddFilter is tried for every id, with any failures logged.
            ICollection<ElementId> existing;
            try { existing = target.GetFilters(); }
            catch { existing = new List<ElementId>(); }
            foreach (var fid in s.FilterIds)
            {
                try
                {
                    // The filter is added first because overrides and visibility can only be set
                    // for a filter already applied to the view.
                    if (!existing.Contains(fid)) target.AddFilter(fid);
                    if (s.FilterOverrides.TryGetValue(fid, out var ogs)) target.SetFilterOverrides(fid, ogs);
                    if (s.FilterVisibility.TryGetValue(fid, out var vis)) target.SetFilterVisibility(fid, vis);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdViewState.Apply", ex); }
            }
        }
    }

    // Zoom sobre la vista abierta en la interfaz: es UI pura, no toca el modelo.
    internal static bool ApplyZoom(UIDocument uiDoc, View target, ViewStateSnapshot s)
    {
        // Returns false when no zoom was captured.
        if (s.ZoomMin == null || s.ZoomMax == null) return false;
        try
        {
            // The target must be open in the UI; otherwise nothing happens and the method returns
            // false.
            var open = uiDoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == target.Id);
            if (open == null) return false;
            // Zooms and centres the open view on the rectangle given by the two captured corners.
            open.ZoomAndCenterRectangle(s.ZoomMin, s.ZoomMax);
            return true;
        }
        catch { return false; }
    }
}
