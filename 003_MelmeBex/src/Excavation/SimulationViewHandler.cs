/*
 * Drives a schedule simulation in the active Revit view through one queued action at a time.
 * Callers set a pending action and its data through the Queue methods and then raise the external
 * event. Revit later calls Execute, which runs ApplyFrame, RestoreView, WriteParams or
 * HighlightElements inside a transaction and then raises the matching event. Three shared sets
 * track the view's state across calls: affected ids, the last applied key per element, and hidden
 * ids. ApplyFrame uses them to skip unchanged elements, and RestoreView uses them to undo
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Planning4D;
using App.Resources;
using App.BrickEdges;
using Annotations;
using Diagnostics2;

namespace Excavation
{
    /// <summary>
    /// IExternalEventHandler que aplica cambios al modelo Revit.
    /// Solo este handler debe llamar a doc.Regenerate().
    /// </summary>
    internal sealed class SimulationViewHandler : IExternalEventHandler
    {
        /// <summary>
        /// Execute runs exactly one of these values per call. None makes Execute do nothing apart
        /// from resetting IsReady.
        /// </summary>
        public enum ViewAction
        {
            None,
            ApplyFrame,
            RestoreView,
            WriteParams,
            HighlightElements
        }

        /// <summary>
        /// Only the most recently queued action survives. Queueing twice before Execute runs
        /// replaces the first action, although both actions' data fields stay set.
        /// </summary>
        private ViewAction _pendingAction = ViewAction.None;
        private SimulationFrame _pendingFrame;
        /// <summary>
        /// Only ApplyFrame reads these settings, and only for FutureMode. The default instance
        /// covers the case where no frame has been queued yet.
        /// </summary>
        private SimulationSettings _settings = new SimulationSettings();
        private List<Activity4D> _pendingActivities;
        private List<int> _pendingElementIds;
        /// <summary>
        /// False from any Queue call until Execute's finally block or its early return. Callers can
        /// poll it to avoid queueing over an action that has not run yet.
        /// </summary>
        public bool IsReady { get; private set; } = true;

        public event Action<SimulationFrame> FrameApplied;
        public event Action ViewRestored;
        public event Action ParamsWritten;
        public event Action<int> ElementsHighlighted;
        public event Action<string> LogMessage;

        /// <summary>
        /// Stores the frame and settings that ApplyFrame will read on the next Execute.
        /// </summary>
        public void QueueApplyFrame(SimulationFrame frame, SimulationSettings settings) { _pendingFrame = frame; _settings = settings; _pendingAction = ViewAction.ApplyFrame; IsReady = false; }
        public void QueueRestoreView() { _pendingAction = ViewAction.RestoreView; IsReady = false; }
        /// <summary>
        /// This overload stores activities for WriteParams and queues that action. Only the int
        /// overload queues HighlightElements.
        /// </summary>
        public void QueueHighlightElements(List<Activity4D> a) { _pendingActivities = a; _pendingAction = ViewAction.WriteParams; IsReady = false; }
        public void QueueHighlightElements(List<int> a) { _pendingElementIds = a; _pendingAction = ViewAction.HighlightElements; IsReady = false; }

        // Track todos los elementos afectados para restauración limpia
        private readonly HashSet<int> _allAffectedIds = new HashSet<int>();
        // Cache con dirty-check: elementId → clave de estado para saltar elementos sin cambios
        private readonly Dictionary<int, string> _appliedKey = new Dictionary<int, string>();
        // Set de elementIds actualmente ocultos para diferenciar SOLO los que necesitan visibilidad
        private readonly HashSet<int> _hiddenIds = new HashSet<int>();

        /// <summary>
        /// Runs on Revit's API thread when the external event fires, which is where model and view
        /// changes are allowed.
        /// </summary>
        public void Execute(UIApplication app)
        {
            using (ExecutionScope.Begin(null, false, 250, false, false))
            {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { IsReady = true; return; }
            var doc = uidoc.Document;

            // Copying the action and resetting the field means a repeated Execute without a new
            // Queue call does nothing.
            var action = _pendingAction;
            _pendingAction = ViewAction.None;

            try
            {
                switch (action)
                {
                    case ViewAction.ApplyFrame:
                        ApplyFrame(doc, uidoc);
                        break;
                    case ViewAction.RestoreView:
                        RestoreView(doc);
                        break;
                    case ViewAction.WriteParams:
                        WriteParams(doc, app.Application);
                        break;
                    case ViewAction.HighlightElements:
                        HighlightElements(doc, uidoc);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the chosen action ends up here as a log message instead of
                // propagating into Revit.
                LogMessage?.Invoke(StringTable.GetString809() + ex.Message);
            }
            finally
            {
                // IsReady o no, restaurar para la próxima vez
                IsReady = true;
            }
            }
        }

        public string GetName() => StringTable.GetString810();

        /// <summary>
        /// Per-frame context. ogsCache lets all elements with the same key in one ApplyFrame call
        /// share a single OverrideGraphicSettings, and solidFill supplies the pattern id used for
        /// every override.
        /// </summary>
        private struct OverrideState
        {
            public Dictionary<string, OverrideGraphicSettings> ogsCache;
            public FillPatternElement solidFill;
        }

        // ── Aplicar frame con cache de OGS compartidos y caché persistente ──
        private void ApplyFrame(Document doc, UIDocument uidoc)
        {
            // With no frame queued, the method returns before any transaction starts, and
            // FrameApplied is not raised.
            if (_pendingFrame == null) return;

            var snap = _pendingFrame;
            var activeView = doc.ActiveView;
            var ctx = new OverrideState {
                solidFill = GetSolidFill(doc)
            };

            // Decides whether an activity's hidden elements get the hide key (actually hidden) or
            // the faded key (greyed at 88%).
            bool hideMode = _settings.FutureMode == FutureElementMode.Hide;

            // Construir mapa de cambios necesarios
            var changeMap = new Dictionary<int, string>();
            // The map is keyed by element id, so an element listed by several activities takes the
            // key of the last one. Within one activity, the hidden list overwrites the visible
            // list.
            foreach (var state in snap.ActivityStates)
            {
                // The key combines status, transparency and colour. Elements whose three values
                // match get identical keys, and therefore one shared override and one dirty-check
                // value.
                string key = string.Format(StringTable.GetString811(), (int)state.Status, GetTransparency(state), state.Color);
                foreach (int id in state.VisibleElementIds) changeMap[id] = key;
                foreach (int id in state.HiddenElementIds) changeMap[id] = hideMode ? StringTable.GetString813() : StringTable.GetString812();
            }

            // Cache local de OGS para esta tanda (una clave -> un OGS)
            ctx.ogsCache = new Dictionary<string, OverrideGraphicSettings>();

            using var t = new Transaction(doc, StringTable.GetString814());
            t.Start();

            var idsToHide = new List<ElementId>();
            var idsToUnhide = new List<ElementId>();
            var hiddenById = new List<int>();
            var unhiddenById = new List<int>();

            foreach (var kvp in changeMap)
            {
                int id = kvp.Key; string newKey = kvp.Value;
                // Dirty check: an element whose key equals the one applied last frame is skipped
                // entirely, so it costs no API calls.
                if (_appliedKey.TryGetValue(id, out string old) && old == newKey) continue;

                ElementId eid = ElementIdConverter.ToElementId((long)id);
                var elem = doc.GetElement(eid);
                // Ids whose elements no longer exist are skipped without recording a key, so they
                // are looked up again every frame.
                if (elem == null) continue;

                // Only elements that the view reports as hideable go into the batch hide. Elements
                // already in _hiddenIds are left alone.
                if (newKey == StringTable.GetString813() && elem.CanBeHidden(activeView))
                {
                    if (!_hiddenIds.Contains(id)) { idsToHide.Add(eid); hiddenById.Add(id); }
                }
                else
                {
                    // Hidden sin CanBeHidden (MEP, columnas...) → transparencia visible al 88%
                    if (newKey == StringTable.GetString813()) newKey = StringTable.GetString812();

                    // An element that was hidden earlier but now needs an override must be
                    // unhidden, or the override would not show.
                    if (_hiddenIds.Contains(id))
                    {
                        idsToUnhide.Add(eid);
                        unhiddenById.Add(id);
                    }

                    // Usar cache local para OGS compartidos
                    try
                    {
                        // A failure to set an override is logged per element, so the rest of the
                        // frame still applies. The id is then not added to _allAffectedIds.
                        activeView.SetElementOverrides(eid, GetOrCreateOverride(newKey, ref ctx));
                        _allAffectedIds.Add(id);
                    }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetString816(), ex); }
                }

                // The recorded key is the adjusted one. An unhideable element therefore stores the
                // faded key, even though the frame asked for the hide key.
                _appliedKey[id] = newKey;
            }

            // BATCH: un solo HideElements/UnhideElements para todos los elementos del frame
            UnhideElementsBatch(activeView, idsToUnhide);
            // The unhide and hide lists cannot share an id, because the hide list only takes ids
            // outside _hiddenIds and the unhide list only takes ids inside it.
            HideElementsBatch(activeView, idsToHide);
            // _hiddenIds is updated after both batch calls. An element whose single fallback call
            // failed is still recorded as hidden.
            foreach (int id in hiddenById) _hiddenIds.Add(id);
            foreach (int id in unhiddenById) _hiddenIds.Remove(id);

            // All overrides and visibility changes of the frame land in this one commit. An
            // exception before it leaves the transaction uncommitted when it is disposed.
            t.Commit();

            FrameApplied?.Invoke(snap);
        }

        /// <summary>
        /// Surface transparency in percent, where 0 is opaque. For InProgress, Progress 40 gives
        /// 100 − 34 = 66 and Progress 100 gives 15. Any result below 5 is clamped to 5, so an
        /// in-progress element never turns fully opaque.
        /// </summary>
        private static int GetTransparency(ActivitySnapshot state) => state.Status switch
        {
            ActivityStatus.NotStarted => 88,
            ActivityStatus.InProgress => Math.Max(5, (int)(100 - state.Progress * 0.85)),
            ActivityStatus.Completed => 0,
            ActivityStatus.Delayed => 10,
            ActivityStatus.Critical => 5,
            _ => 50,
        };

        // Batch con fallback uno a uno
        private static void HideElementsBatch(View view, ICollection<ElementId> ids)
        {
            // An empty list returns early, so the view API is not called with nothing to do.
            if (ids.Count == 0) return;
            // If the batch call throws, each id is retried on its own, so one bad element cannot
            // block the others. Each individual failure is logged.
            try { view.HideElements(ids); }
            catch
            {
                foreach (var id in ids)
                    try { view.HideElements(new List<ElementId> { id }); }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetString817(), ex); }
            }
        }

        private static void UnhideElementsBatch(View view, ICollection<ElementId> ids)
        {
            if (ids.Count == 0) return;
            try { view.UnhideElements(ids); }
            catch
            {
                foreach (var id in ids)
                    try { view.UnhideElements(new List<ElementId> { id }); }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetString818(), ex); }
            }
        }

        // ── Restaurar ─────────────────────────────────────────────────────
        private void RestoreView(Document doc)
        {
            // Restoring overrides and visibility changes the view, so it needs its own
            // transaction.
            using var t = new Transaction(doc, StringTable.GetString819());
            t.Start();

            var activeView = doc.ActiveView;
            var emptyOgs = new OverrideGraphicSettings();
            // Resets overrides on every element that ApplyFrame or HighlightElements touched, by
            // applying an empty OverrideGraphicSettings.
            foreach (int id in _allAffectedIds)
            {
                try { activeView.SetElementOverrides(ElementIdConverter.ToElementId((long)id), emptyOgs); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetString820(), ex); }
            }
            if (_hiddenIds.Count > 0)
            {
                // Unhides only the ids this handler hid. Elements hidden by other means are not in
                // the set.
                var ids = _hiddenIds.Select(id => ElementIdConverter.ToElementId((long)id)).ToList();
                UnhideElementsBatch(activeView, ids);
            }

            // Desactivar aislamiento temporal (isolate elements)
            if (activeView.IsTemporaryHideIsolateActive())
            {
                // Also turns off a temporary hide/isolate mode if one is active in the view.
                var tempMode = TemporaryViewMode.TemporaryHideIsolate;
                activeView.DisableTemporaryViewMode(tempMode);
            }

            t.Commit();
            // The tracking sets are cleared only after Commit succeeds. Clearing _appliedKey
            // forces the next ApplyFrame to reapply every element.
            _allAffectedIds.Clear();
            _appliedKey.Clear();
            _hiddenIds.Clear();

            ViewRestored?.Invoke();
        }

        // ── Parámetros compartidos ────────────────────────────────────────
        private void WriteParams(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            // A null or empty activity list returns before any transaction starts, and
            // ParamsWritten is not raised.
            if (_pendingActivities == null || _pendingActivities.Count == 0) return;

            using var t = new Transaction(doc, StringTable.GetString821());
            t.Start();

            // Runs inside the transaction because creating parameter bindings changes the
            // document.
            EnsureSharedParameters(doc, app);

            int written = 0;

            foreach (var act in _pendingActivities)
            {
                // Summary activities are skipped, so only non-summary activities write data into
                // their linked elements.
                if (act.Type == ActivityType.Summary) continue;
                foreach (var link in act.LinkedElements)
                {
                    var elem = doc.GetElement(ElementIdConverter.ToElementId((long)link.ElementId));
                    if (elem == null) continue;

                    // Each write silently does nothing when the element lacks that parameter. See
                    // SetStringParameter.
                    SetStringParameter(elem, StringTable.GetCachedString822(), act.Name);
                    SetStringParameter(elem, StringTable.GetCachedString823(), act.Type.ToString());
                    SetStringParameter(elem, StringTable.GetCachedString824(), act.PlannedStart.ToString(StringTable.GetCachedString825()));
                    SetStringParameter(elem, StringTable.GetCachedString826(), act.PlannedEnd.ToString(StringTable.GetCachedString825()));
                    // Counts every existing linked element visited, whether or not its parameters
                    // accepted a value.
                    written++;
                }
            }

            t.Commit();
            LogMessage?.Invoke(string.Format(StringTable.GetCachedString827(), written));
            ParamsWritten?.Invoke();
        }

        /// <summary>
        /// Writes v only when parameter k exists, is writable and stores a string. Any other case
        /// is skipped without an error.
        /// </summary>
        private static void SetStringParameter(Element e, string k, string v)
        {
            var p = e.LookupParameter(k);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(v);
        }

        private static void EnsureSharedParameters(Document doc, Autodesk.Revit.ApplicationServices.Application app)
        {
            var names = new[] { StringTable.GetCachedString822(), StringTable.GetCachedString823(), StringTable.GetCachedString824(), StringTable.GetCachedString826() };
            // Checks just one FamilyInstance for the first parameter name, and treats its presence
            // as proof that all bindings exist. With no family instances at all, it goes on to
            // create the bindings.
            var sample = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).FirstOrDefault();
            if (sample != null && sample.LookupParameter(StringTable.GetCachedString822()) != null) return;

            // The definition file lives in the user's temp folder. It is written only when
            // missing, so an existing file is reused as it is.
            var defFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), StringTable.GetCachedString828());
            // Revit's shared parameter file setting is application-wide, so the current value is
            // saved here and put back in finally.
            string oldFile = app.SharedParametersFilename;

            try
            {
                if (!System.IO.File.Exists(defFile)) System.IO.File.WriteAllText(defFile, StringTable.DecodedString195());
                app.SharedParametersFilename = defFile;
                var sp = app.OpenSharedParameterFile();
                // If the file cannot be opened, the method returns, and finally still restores the
                // previous filename.
                if (sp == null) return;

                // Reuses the group if it already exists, otherwise creates it.
                var group = sp.Groups[StringTable.GetCachedString829()] ?? sp.Groups.Create(StringTable.GetCachedString829());
                var cats = new CategorySet();
                foreach (var bic in new[]
                {
                        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralColumns,
                        BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Walls,
                        BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs,
                        BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Rebar,
                        BuiltInCategory.OST_GenericModel
                    })
                {
                    // Categories that the document does not have are skipped, so the binding
                    // covers only those present.
                    var cat = doc.Settings.Categories.get_Item(bic);
                    if (cat != null) cats.Insert(cat);
                }
                // Instance binding: each element gets its own value rather than sharing one per
                // type.
                var bind = new InstanceBinding(cats);

                foreach (var name in names)
                {
                    // Definitions are created only when missing. Created ones are not
                    // user-modifiable and take the text spec.
                    var def = group.Definitions[name];
                    if (def == null)
                    {
                        var opts = new ExternalDefinitionCreationOptions(name, SpecTypeId.String.Text)
                        { Description = StringTable.GetCachedString830() + name, UserModifiable = false };
                        def = group.Definitions.Create(opts);
                    }
                    // Binding is skipped when the definition is already bound, so repeated runs
                    // add no duplicates.
                    if (def != null && !doc.ParameterBindings.Contains(def))
                        doc.ParameterBindings.Insert(def, bind, GroupTypeId.IdentityData);
                }
            }
            finally { app.SharedParametersFilename = oldFile ?? StringTable.DecodedString195(); }
        }

        private void HighlightElements(Document doc, UIDocument uidoc)
        {
            // A null or empty id list returns early: no selection change and no event.
            if (_pendingElementIds == null || _pendingElementIds.Count == 0) return;

            var ids = new List<ElementId>();
            foreach (int id in _pendingElementIds)
            {
                var eid = ElementIdConverter.ToElementId((long)id);
                // Ids without an existing element are dropped. If none remain, nothing is
                // selected.
                if (doc.GetElement(eid) != null) ids.Add(eid);
            }
            if (ids.Count == 0) return;

            // Changing the selection needs no transaction, so it happens before the one below
            // starts.
            uidoc.Selection.SetElementIds(ids);

            using var t = new Transaction(doc, StringTable.GetCachedString831());
            t.Start();

            var view = doc.ActiveView;
            // One shared opaque solid override for every highlighted element. If no solid fill
            // exists, only colours are set, without patterns.
            var focusColor = new Autodesk.Revit.DB.Color(10, 132, 255);

            var solidFill = GetSolidFill(doc);
            var ogs = new OverrideGraphicSettings();
            ogs.SetSurfaceForegroundPatternColor(focusColor);
            ogs.SetSurfaceBackgroundPatternColor(focusColor);
            ogs.SetProjectionLineColor(focusColor);
            ogs.SetSurfaceTransparency(0);
            if (solidFill != null)
            {
                ogs.SetSurfaceForegroundPatternId(solidFill.Id);
                ogs.SetSurfaceBackgroundPatternId(solidFill.Id);
            }

            foreach (var id in ids)
            {
                view.SetElementOverrides(id, ogs);
                // Recorded so RestoreView clears the highlight. _appliedKey is left unchanged.
                _allAffectedIds.Add(ModelExtensions.ElementIdToInt(id));
            }

            t.Commit();
            ElementsHighlighted?.Invoke(ids.Count);
        }

        // ── Conversión status → color RGB ──────────────────────────────
        private static Autodesk.Revit.DB.Color GetStatusColor(ActivityStatus status) => status switch
        {
            ActivityStatus.NotStarted => new Autodesk.Revit.DB.Color(210, 210, 215),
            ActivityStatus.InProgress => new Autodesk.Revit.DB.Color(10, 132, 255),
            ActivityStatus.Completed => new Autodesk.Revit.DB.Color(50, 215, 75),
            ActivityStatus.Delayed => new Autodesk.Revit.DB.Color(255, 69, 58),
            ActivityStatus.Critical => new Autodesk.Revit.DB.Color(255, 159, 10),
            _ => new Autodesk.Revit.DB.Color(142, 142, 147),
        };

        // ── Conversión hex "#RRGGBB" → Color RGB ───────────────────────
        private static Autodesk.Revit.DB.Color ParseHexColor(string hex, Autodesk.Revit.DB.Color fallback)
        {
            // Null, blank, or anything other than six characters after removing leading '#'
            // returns the fallback colour.
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string clean = hex.TrimStart('#');
            if (clean.Length != 6) return fallback;
            try
            {
                // Reads the three byte pairs as hex. For example, "#FF8000" gives 255, 128, 0. A
                // non-hex pair makes Convert throw, which is logged, and the fallback is returned.
                return new Autodesk.Revit.DB.Color(
                    Convert.ToByte(clean.Substring(0, 2), 16),
                    Convert.ToByte(clean.Substring(2, 2), 16),
                    Convert.ToByte(clean.Substring(4, 2), 16));
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetCachedString832(), ex); return fallback; }
        }

        // ── Buscar patrón de relleno sólido del documento ───────────────
        // Caché actualizable cuando cambia el documento activo.
        // Se comprueba IsValidObject antes de retornar la caché.
        private static FillPatternElement _rellenoSolido = null;
        /// <summary>
        /// Holds path plus title of the document the cached fill belongs to. The cache is static,
        /// so it is shared by all handler instances.
        /// </summary>
        private static string _docDelRelleno = null;

        /// <summary>
        /// Returns a solid fill pattern element of the document, or null if none exists.
        /// </summary>
        private static FillPatternElement GetSolidFill(Document doc)
        {
            // Si el documento cambió, invalidar la caché
            string docId = doc?.PathName + StringTable.GetString547() + doc?.Title;
            // A different document identity drops the cached element, so a fill from another
            // document is never returned.
            if (_docDelRelleno != docId) { _docDelRelleno = docId; _rellenoSolido = null; }

            // Si ya tenemos caché y es válida, devolverla
            if (_rellenoSolido != null && _rellenoSolido.IsValidObject) return _rellenoSolido;

            // Takes the first fill pattern that reports itself as solid. The order comes from the
            // collector.
            _rellenoSolido = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fp => fp.GetFillPattern().IsSolidFill);

            // Repeats the identity assignment made above, so the cache stays tied to this
            // document.
            _docDelRelleno = docId;
            return _rellenoSolido;
        }

        // ────────────────────────────────────────────────────────────────
        // Cache local de OverrideGraphicSettings
        // Evita crear cientos de objetos idénticos en cada frame.
        // ────────────────────────────────────────────────────────────────
        private static OverrideGraphicSettings GetOrCreateOverride(string newKey, ref OverrideState ctx)
        {
            // Repeated keys within one frame return the same object, so each key is built once per
            // ApplyFrame call.
            if (ctx.ogsCache.TryGetValue(newKey, out var cached)) return cached;

            Autodesk.Revit.DB.Color fg, ln;
            int transPct;

            // The faded key gets a fixed light grey for both surface and lines at 88%
            // transparency.
            if (newKey == StringTable.GetString812())
            {
                fg = new Autodesk.Revit.DB.Color(190, 190, 195);
                ln = fg;
                transPct = 88;
            }
            else
            {
                // The parse drops the key's first character and splits on ':', reading part 0 as
                // the status number and part 1 as the transparency.
                string[] parts = newKey.Substring(1).Split(':');
                ActivityStatus st = (ActivityStatus)int.Parse(parts[0]);
                transPct = int.Parse(parts[1]);
                ln = GetStatusColor(st);
                // The line colour always comes from the status. The surface uses part 2 as a hex
                // colour when present, falling back to the status colour.
                fg = parts.Length > 2 ? ParseHexColor(parts[2], ln) : ln;
            }

            var og = new OverrideGraphicSettings();
            og.SetSurfaceForegroundPatternColor(fg);
            og.SetSurfaceBackgroundPatternColor(fg);
            og.SetProjectionLineColor(ln);
            og.SetSurfaceTransparency(transPct);
            og.SetCutForegroundPatternColor(fg);
            og.SetCutBackgroundPatternColor(fg);
            og.SetCutLineColor(ln);
            // Solid patterns make the colours fill surfaces and cut faces. Without a solid fill,
            // only colours are applied.
            if (ctx.solidFill != null)
            {
                og.SetSurfaceForegroundPatternId(ctx.solidFill.Id);
                og.SetSurfaceBackgroundPatternId(ctx.solidFill.Id);
                og.SetCutForegroundPatternId(ctx.solidFill.Id);
                og.SetCutBackgroundPatternId(ctx.solidFill.Id);
            }

            // Stored in the frame's dictionary, which both ctx and ApplyFrame's local context
            // refer to.
            ctx.ogsCache[newKey] = og;
            return og;
        }
    }
}
