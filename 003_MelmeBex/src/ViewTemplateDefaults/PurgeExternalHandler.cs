/*
 * Cuts walls with elements of the chosen categories from a Revit external event. The caller sets
 * Options and the callbacks, then raises the event, and Execute runs in the Revit API context.
 * Execute works out the walls and the other element ids for the scope and hands them to
 * WallCutter.CutWalls. The result goes to OnDone, and any failure goes to OnError as a message.
 * CategorySelectionFilter limits manual picking to walls and the chosen categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Annotations;
using App.BrickEdges;
using MelmeBex.Localization;

namespace ViewTemplateDefaults
{
    public class PurgeExternalHandler : IExternalEventHandler
    {
        public CategoryFilter Options { get; set; } = new CategoryFilter();
        /// <summary>
        /// Receives the done and total counts that WallCutter reports.
        /// </summary>
        public Action<int, int> OnProgress { get; set; }
        public Action<WallCutReport> OnDone { get; set; }
        public Action<string> OnError { get; set; }

        public void Execute(UIApplication app)
        {
            try
            {
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc?.Document;
                // With no active document, the handler reports an error and does nothing else.
                if (doc == null) { OnError?.Invoke(Lang.Get(TextKey.PurgeErrNoDocument)); return; }
                // This is checked before any picking, so the user is never asked to select with
                // nothing to cut against.
                if (Options.GetSupportedCategories().Count == 0)
                {
                    OnError?.Invoke(Lang.Get(TextKey.PurgeErrNoCategory));
                    return;
                }

                // Alcance Manual delega la elección al usuario dentro de Revit; si no elige
                // otros elementos, se toman los de las categorías marcadas.
                List<Wall> walls;
                List<ElementId> otherIds;
                if (Options.Scope == CategoryScope.Manual)
                {
                    IList<Reference> picked;
                    try
                    {
                        // The filter allows whole elements only, walls or the chosen categories.
                        // AllowReference always refuses sub-element references.
                        picked = uidoc.Selection.PickObjects(ObjectType.Element, new CategorySelectionFilter(Options),
                            Lang.Get(TextKey.PurgeSelectPrompt));
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Pressing Escape while picking ends the run with the canceled message.
                        OnError?.Invoke(Lang.Get(TextKey.PurgeCanceled));
                        return;
                    }

                    walls = new List<Wall>();
                    otherIds = new List<ElementId>();
                    foreach (var r in picked)
                    {
                        var e = doc.GetElement(r.ElementId);
                        // Picks are split into walls and everything else. Example: 3 walls and
                        // nothing else picked gives 3 walls, and otherIds then falls back to every
                        // element of the chosen categories in the document.
                        if (e is Wall wall) walls.Add(wall);
                        else if (e != null) otherIds.Add(e.Id);
                    }
                    if (walls.Count == 0)
                    {
                        OnError?.Invoke(Lang.Get(TextKey.PurgeErrNoWallsIn));
                        return;
                    }
                    if (otherIds.Count == 0) otherIds = WallCutter.CollectCategoryElementIds(doc, Options);
                }
                else
                {
                    // Any scope other than Manual takes its walls from WallCutter.GetWalls and its
                    // cutting elements from the category filter.
                    walls = WallCutter.GetWalls(doc);
                    otherIds = WallCutter.CollectCategoryElementIds(doc, Options);
                }
                // Both scopes need at least one wall and one cutting element before any change is
                // made.
                if (walls.Count == 0)
                {
                    OnError?.Invoke(Lang.Get(TextKey.PurgeErrNoWallsIn));
                    return;
                }
                if (otherIds.Count == 0)
                {
                    OnError?.Invoke(Lang.Get(TextKey.PurgeErrNoOthers));
                    return;
                }

                // The lambda reads OnProgress on every call, so a null callback just skips that
                // progress update.
                var result = WallCutter.CutWalls(doc, walls, otherIds, (d, t) => OnProgress?.Invoke(d, t));
                OnDone?.Invoke(result);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancellation raised later, during the cut, gets the same canceled message.
                OnError?.Invoke(Lang.Get(TextKey.PurgeCanceled));
            }
            catch (Exception ex)
            {
                // Any other failure passes only the raw exception message to OnError.
                OnError?.Invoke(ex.Message);
            }
        }

        /// <summary>
        /// Returns the TextKey constant itself, without going through Lang.Get.
        /// </summary>
        public string GetName() => TextKey.PurgeHandlerName;
    }

    /// <summary>Resalta solo muros y elementos de las categorías seleccionadas.</summary>
    public class CategorySelectionFilter : ISelectionFilter
    {
        private readonly HashSet<int> _cats;

        public CategorySelectionFilter(CategoryFilter opts)
        {
            // Walls are always allowed, whatever categories are chosen. Ids are compared as ints
            // of BuiltInCategory.
            _cats = new HashSet<int> { (int)BuiltInCategory.OST_Walls };
            foreach (var c in opts.GetSupportedCategories()) _cats.Add((int)c);
        }

        public bool AllowElement(Element e)
        {
            // Elements with no category are refused, and any exception also counts as refused, so
            // the picker keeps working.
            try { return e?.Category != null && _cats.Contains((int)ModelExtensions.ElementIdToLong(e.Category.Id)); }
            catch { return false; }
        }

        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
