/*
 * Switches the active view between a rebar focus display and its normal display in one run, making
 * the same category changes inline as CmdShowHide3DRebar. In focus mode, the categories in
 * DialogExtensions.CategoryIds get 60% surface transparency plus halftone, and the categories in
 * HideCategoryIds are hidden. Rebar is kept visible with default graphics. Normal mode writes
 * default overrides back to those categories and unhides the hidden ones. The direction is chosen
 * from the view's current overrides, and everything happens in a single transaction that is
 * committed before the view refreshes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RebarPlacement;

namespace RalnoVan.Commands.RebarVisibility;

/// <summary>
/// One-button toggle: switches between Rebar focus mode and Normal mode.
/// Rebar: other 3D elements become ghosted + halftone, text/tags hidden.
/// Normal: restores all category visibility.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CmdShowHideRebar : IExternalCommand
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

            using var trans = new Transaction(doc, Localization.Lang.Get("Tx_ShowHideRebar"));
            trans.Start();

            // Use the first focus category as the toggle indicator
            var rebarCatId = new ElementId(DialogExtensions.CategoryIds[0]);
            var rebarOverrides = activeView.GetCategoryOverrides(rebarCatId);
            bool isRebarMode = rebarOverrides.Halftone;

            if (!isRebarMode)
            {
                // ── Apply Rebar Focus Mode ────────────────────
                var halftoneOverride = new OverrideGraphicSettings();
                halftoneOverride.SetSurfaceTransparency(60);
                halftoneOverride.SetHalftone(true);

                foreach (var catId in DialogExtensions.CategoryIds)
                {
                    var cid = new ElementId(catId);
                    activeView.SetCategoryOverrides(cid, halftoneOverride);
                }

                // Hide text/tags
                foreach (var textCatId in DialogExtensions.HideCategoryIds)
                {
                    var cid = new ElementId(textCatId);
                    // Each hide is tried separately and exceptions are ignored. A category that
                    // cannot be hidden in this view leaves the others hidden.
                    try { activeView.SetCategoryHidden(cid, true); }
                    catch { /* category may not be hideable in this view */ }
                }

                // Ensure rebar stays visible
                var rebarCategoryId = new ElementId(BuiltInCategory.OST_Rebar);
                // This runs after both loops, so rebar ends up unhidden with default overrides
                // even if it is listed among the ghosted or hidden categories.
                try { activeView.SetCategoryHidden(rebarCategoryId, false); }
                catch { /* ignore */ }

                // Clear rebar overrides
                var normalOverrides = new OverrideGraphicSettings();
                activeView.SetCategoryOverrides(rebarCategoryId, normalOverrides);
            }
            else
            {
                // ── Restore Normal Mode ───────────────────────
                var normalOverride = new OverrideGraphicSettings();

                foreach (var catId in DialogExtensions.CategoryIds)
                {
                    var cid = new ElementId(catId);
                    // Default settings replace whatever was set before, including overrides this
                    // command did not make.
                    activeView.SetCategoryOverrides(cid, normalOverride);
                }

                // Show previously hidden categories
                foreach (var textCatId in DialogExtensions.HideCategoryIds)
                {
                    var cid = new ElementId(textCatId);
                    try { activeView.SetCategoryHidden(cid, false); }
                    catch { /* ignore */ }
                }

                // Clear rebar overrides
                var rebarCategoryId = new ElementId(BuiltInCategory.OST_Rebar);
                activeView.SetCategoryOverrides(rebarCategoryId, normalOverride);
            }

            trans.Commit();
            uidoc.RefreshActiveView();
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (System.Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdShowHideRebar failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
