/*
 * Toggles a focus display in the active view. The categories in DialogExtensions.CategoryIds are
 * drawn 60% transparent and halftone, the categories in HideCategoryIds are hidden, and rebar
 * keeps default graphics. The current state is read from the view itself: IsRebarModeActive checks
 * the halftone flag on the first listed category. Because of this, no state is stored between
 * runs, and a second run undoes the first. Execute makes the whole switch inside one transaction,
 * commits, and then refreshes the view.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RebarPlacement;

namespace RalnoVan.Commands.RebarVisibility;

/// <summary>
/// Toggles rebar focus mode in the active view:
///   - Focus mode: other categories ghosted + halftone, text/tags hidden
///   - Normal mode: overrides cleared and hidden categories shown again
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CmdShowHide3DRebar : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;
        var activeView = doc.ActiveView;

        try
        {
            if (!App.IsActivated())
            {
                App.ShowServicePortal();
                if (!App.IsActivated()) return Result.Cancelled;
            }

            using var trans = new Transaction(doc, Localization.Lang.Get("Tx_ShowHide3D"));
            trans.Start();

            bool isRebarMode = IsRebarModeActive(activeView);

            if (!isRebarMode)
                ShowRebarMode(activeView);
            else
                RestoreNormalMode(activeView);

            trans.Commit();
            uidoc.RefreshActiveView();
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (System.Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdShowHide3DRebar failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    // ── Apply Rebar Focus Mode (ghost + halftone + hide text) ──
    private static void ShowRebarMode(View view)
    {
        var halftoneOverride = new OverrideGraphicSettings();
        halftoneOverride.SetSurfaceTransparency(60);
        halftoneOverride.SetHalftone(true);

        foreach (var catId in DialogExtensions.CategoryIds)
        {
            var cid = new ElementId(catId);
            view.SetCategoryOverrides(cid, halftoneOverride);
        }

        foreach (var textCatId in DialogExtensions.HideCategoryIds)
        {
            var cid = new ElementId(textCatId);
            // Each hide is tried on its own and failures are swallowed. A category that cannot be
            // hidden in this view therefore does not stop the toggle.
            try { view.SetCategoryHidden(cid, true); }
            catch { /* category may not be hideable in this view */ }
        }

        // Rebar is made visible and reset to default overrides after both loops. This keeps it
        // unghosted even if it appears among the categories changed above.
        var rebarCategoryId = new ElementId(BuiltInCategory.OST_Rebar);
        try { view.SetCategoryHidden(rebarCategoryId, false); }
        catch { /* ignore */ }

        var normalOverrides = new OverrideGraphicSettings();
        view.SetCategoryOverrides(rebarCategoryId, normalOverrides);
    }

    // ── Restore Normal Mode ──
    private static void RestoreNormalMode(View view)
    {
        // Restore writes default settings rather than saved earlier ones. Any other overrides on
        // these categories are cleared too.
        var normalOverride = new OverrideGraphicSettings();

        foreach (var catId in DialogExtensions.CategoryIds)
        {
            var cid = new ElementId(catId);
            view.SetCategoryOverrides(cid, normalOverride);
        }

        foreach (var textCatId in DialogExtensions.HideCategoryIds)
        {
            var cid = new ElementId(textCatId);
            try { view.SetCategoryHidden(cid, false); }
            catch { /* ignore */ }
        }

        var rebarCategoryId = new ElementId(BuiltInCategory.OST_Rebar);
        view.SetCategoryOverrides(rebarCategoryId, normalOverride);
    }

    // Use the first focus category as the toggle indicator
    private static bool IsRebarModeActive(View view)
    {
        // Index 0 requires CategoryIds to have at least one entry. If halftone is set on that
        // category by any other means, the next run restores instead of focusing.
        var rebarCatId = new ElementId(DialogExtensions.CategoryIds[0]);
        var rebarOverrides = view.GetCategoryOverrides(rebarCatId);
        return rebarOverrides.Halftone;
    }
}
