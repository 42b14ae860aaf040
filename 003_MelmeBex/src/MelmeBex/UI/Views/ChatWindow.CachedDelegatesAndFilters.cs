/*
 * Holds the small helpers behind a Revit chat assistant window. A single shared instance of
 * stateless predicates, selectors and converters covers walls, doors, windows, floors, levels,
 * grids, views, sheets, materials, worksets, phases and design options. Revit stores lengths,
 * areas and volumes in feet-based internal units, and the converters scale these to metres, square
 * metres and cubic metres. Small capture classes carry a search string, a level id or the owning
 * window into a filter or callback, and their public fields must be set before their methods run.
 * If posting the "services unavailable" message throws, the error is logged and does not
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Annotations;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Interfaz de Asistente IA (ChatWindow) para Revit con contexto avanzado.
    /// </summary>
    public partial class ChatWindow : Window
    {
        private sealed partial class CachedDelegates
        {
            /// <summary>
            /// The one shared instance. Every member reads only its arguments or static data, so
            /// callers can share it without any per-call state.
            /// </summary>
            public static readonly CachedDelegates Instance = new CachedDelegates();

            internal bool IsBasicWall(Wall w) => w.WallType.Kind == WallKind.Basic;

            /// <summary>
            /// Returns the location curve length in internal feet. Walls whose location is not a
            /// curve, or has no curve, yield 0 instead of throwing.
            /// </summary>
            internal double GetWallLength(Wall w) => (w.Location as LocationCurve)?.Curve.Length ?? 0d;

            internal ElementId GetSymbolId(FamilyInstance d) => d.Symbol.Id;

            internal int CountInstancesByType(IGrouping<ElementId, FamilyInstance> g) => g.Count();

            internal bool IsBasicWallType(Wall w) => w.WallType.Kind == WallKind.Basic;

            internal double GetWallCurveLength(Wall w) => (w.Location as LocationCurve)?.Curve.Length ?? 0d;

            internal bool IsInteriorWall(Wall w) => w.WallType.Function == WallFunction.Exterior;

            internal ElementId GetFamilySymbolId(FamilyInstance w) => w.Symbol.Id;

            internal int CountInstancesByFamily(IGrouping<ElementId, FamilyInstance> g) => g.Count();

            internal bool HasFamily(FamilySymbol fs) => fs.Family != null;

            /// <summary>
            /// Unlike the other symbol selectors, this tolerates an instance with no symbol and
            /// returns null for it.
            /// </summary>
            internal ElementId GetOptionalSymbolId(FamilyInstance c) => c.Symbol?.Id;

            internal int CountGroupedInstances(IGrouping<ElementId, FamilyInstance> g) => g.Count();

            /// <summary>
            /// Matches case-insensitively on any of three substrings in the family name. A null
            /// Family throws here, so callers should filter with HasFamily first.
            /// </summary>
            internal bool IsStructuralConcreteFamily(FamilySymbol ct) =>
                ct.Family.Name.IndexOf("Structural", StringComparison.OrdinalIgnoreCase) >= 0
                || ct.Family.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0
                || ct.Family.Name.IndexOf("Concreto", StringComparison.OrdinalIgnoreCase) >= 0;

            internal double GetLevelElevation(Level l) => l.Elevation;

            /// <summary>
            /// Returns null for instances placed by a curve or with no location. HasPoint exists to
            /// drop those nulls.
            /// </summary>
            internal XYZ GetLocationPoint(FamilyInstance c) => (c.Location as LocationPoint)?.Point;

            internal bool HasPoint(XYZ p) => p != null;

            internal double GetLevelHeight(Level l) => l.Elevation;

            internal bool IsNotFoundationSlabType(FloorType ft) => !ft.IsFoundationSlab;

            internal bool HasFloorType(Floor f) => f.FloorType != null;

            internal ElementId GetFloorTypeId(Floor f) => f.FloorType.Id;

            internal int CountFloorGroup(IGrouping<ElementId, Floor> g) => g.Count();

            internal double GetLevelOffset(Level l) => l.Elevation;

            internal ElementId GetCeilingTypeId(Ceiling c) => c.GetTypeId();

            internal int CountCeilingGroup(IGrouping<ElementId, Ceiling> g) => g.Count();

            internal bool IsViewFamilyTypeA(ViewFamilyType x) => x.ViewFamily == ViewFamily.ThreeDimensional;

            internal string GetView3DName(View3D v) => v.Name;

            /// <summary>
            /// Passing a null view to get_BoundingBox asks Revit for the model-space box. Elements
            /// without a category, without a model category, or with no box are rejected.
            /// </summary>
            internal bool HasModelBoundingBox(Element e) =>
                e.Category != null && e.Category.CategoryType == CategoryType.Model && e.get_BoundingBox(null) != null;

            internal double GetLevelBaseElevation(Level l) => l.Elevation;

            internal bool IsViewFamilyTypeB(ViewFamilyType x) => x.ViewFamily == ViewFamily.FloorPlan;

            /// <summary>
            /// Accepts a view family type whose name contains either substring, ignoring case.
            /// </summary>
            internal bool IsFloorPlanName(ViewFamilyType vft) =>
                vft.Name.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0
                || vft.Name.IndexOf("Planta", StringComparison.OrdinalIgnoreCase) >= 0;

            internal string GetViewPlanName(ViewPlan v) => v.Name;

            internal bool IsViewFamilyTypeC(ViewFamilyType x) => x.ViewFamily == ViewFamily.Section;

            internal bool HasVisibleBoundingBox(Element e) =>
                e.Category != null && e.Category.CategoryType == CategoryType.Model && e.get_BoundingBox(null) != null;

            internal string GetViewSectionName(ViewSection v) => v.Name;

            /// <summary>
            /// Templates are excluded, so only placed legend views pass.
            /// </summary>
            internal bool IsLegendView(View v) => v.ViewType == ViewType.Legend && !v.IsTemplate;

            /// <summary>
            /// Only straight grids (Line curves) give a real origin. Arc grids and grids without a
            /// curve fall back to 0.
            /// </summary>
            internal double GetGridOriginY(Grid g) => (g.Curve as Line)?.Origin.Y ?? 0d;

            internal double GetGridOriginX(Grid g) => (g.Curve as Line)?.Origin.X ?? 0d;

            /// <summary>
            /// Puts the count before the label, for example ("Muros", 12) becomes "12 Muros".
            /// </summary>
            internal string FormatCountEntry(KeyValuePair<string, int> kv) => string.Format("{0} {1}", kv.Value, kv.Key);

            internal double GetFirstBoundsX((ElementId, XYZ, BoundingBoxXYZ) e) => e.Item2.X;

            internal double GetSecondBoundsX((ElementId, XYZ, BoundingBoxXYZ) e) => e.Item2.X;

            internal double GetFirstBoundsY((ElementId, XYZ, BoundingBoxXYZ) e) => e.Item2.Y;

            internal double GetSecondBoundsY((ElementId, XYZ, BoundingBoxXYZ) e) => e.Item2.Y;

            internal double GetPointX((ElementId, XYZ) e) => e.Item2.X;

            internal double GetOriginX((ElementId, XYZ) e) => e.Item2.X;

            internal double GetPointY((ElementId, XYZ) e) => e.Item2.Y;

            internal double GetOriginY((ElementId, XYZ) e) => e.Item2.Y;

            internal double GetLocationX((ElementId, XYZ) e) => e.Item2.X;

            internal double GetLocationY((ElementId, XYZ) e) => e.Item2.Y;

            internal IEnumerable<LinkElementId> GetTagLinkIds(IndependentTag t) => ModelExtensions.EnumerateTaggedLinkElementIds(t);

            /// <summary>
            /// A LinkElementId with an invalid linked id points at an element in the host model.
            /// Otherwise the id of the element inside the link is returned.
            /// </summary>
            internal ElementId ResolveLinkedId(LinkElementId linkId) =>
                linkId.LinkedElementId == ElementId.InvalidElementId ? linkId.HostElementId : linkId.LinkedElementId;

            internal bool HasCurveLocation(Wall w) => w.Location is LocationCurve;

            internal bool IsNotPlaceholderSheet(ViewSheet s) => !s.IsPlaceholder;

            /// <summary>
            /// Keeps views that can be printed, excluding templates and sheets themselves.
            /// </summary>
            internal bool IsPrintableView(View v) => !v.IsTemplate && v.CanBePrinted && !(v is ViewSheet);

            internal IEnumerable<ElementId> GetPlacedViewIds(ViewSheet s) => s.GetAllPlacedViews();

            internal bool IsNonSheetView(View v) => !v.IsTemplate && !(v is ViewSheet);

            /// <summary>
            /// Converts the computed area from square feet to square metres, for example 100 ft² ×
            /// 0.092903 = 9.29 m². A missing parameter gives 0.
            /// </summary>
            internal double GetWallAreaSquareMeters(Wall w) =>
                (w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            /// <summary>
            /// Converts feet to metres, for example 10 ft × 0.3048 = 3.048 m.
            /// </summary>
            internal double GetWallLengthMeters(Wall w) =>
                (w.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0d) * 0.3048;

            internal double GetFloorAreaSquareMeters(Floor f) =>
                (f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            /// <summary>
            /// Converts cubic feet to cubic metres, for example 50 ft³ × 0.0283168 ≈ 1.416 m³.
            /// </summary>
            internal double GetFloorVolumeCubicMeters(Floor f) =>
                (f.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0d) * 0.0283168;

            internal double GetInstanceLengthMeters(FamilyInstance b) =>
                (b.get_Parameter((BuiltInParameter)(-1001384))?.AsDouble() ?? 0d) * 0.3048;

            /// <summary>
            /// A wall without this parameter reads as 0 and so counts as matching.
            /// </summary>
            internal bool IsZeroWallParameter(Wall w) =>
                (w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0d) <= 0d;

            /// <summary>
            /// Rooms with zero or negative area never match. Among placed rooms, a missing
            /// parameter reads as 0, which is below 0.5, so such a room always matches.
            /// </summary>
            internal bool IsUnderSizedRoom(Room r) =>
                r.Area > 0d && (r.get_Parameter((BuiltInParameter)(-1006902))?.AsDouble() ?? 0d) < 0.5;

            /// <summary>
            /// Converts feet to metres, then rounds to two decimals, so nearby values compare
            /// equal. For example, 10 ft gives 3.048 and rounds to 3.05, and 3.0512 also rounds to
            /// 3.05.
            /// </summary>
            internal double GetRoundedMeters(Element c) =>
                Math.Round((c.get_Parameter((BuiltInParameter)(-1002300))?.AsDouble() ?? 0d) * 0.3048, 2);

            internal double GetGroupKeyValue(IGrouping<double, Element> g) => g.Key;

            internal int CountElementGroup(IGrouping<string, Element> g) => g.Count();

            internal bool IsViewTemplate(View v) => v.IsTemplate;

            internal string GetTextNoteTypeName(TextNoteType t) => t.Name;

            internal string GetViewName(View v) => v.Name;

            internal string GetMaterialName(Material m) => m.Name;

            /// <summary>
            /// Matches names containing either substring in any case, so "Hormigón" and "Hormigon"
            /// both pass.
            /// </summary>
            internal bool IsConcreteMaterial(Material m) =>
                m.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0
                || m.Name.IndexOf("Hormig", StringComparison.OrdinalIgnoreCase) >= 0;

            /// <summary>
            /// A null material class becomes a fixed label, so grouping by class never produces a
            /// null key.
            /// </summary>
            internal string GetMaterialClass(Material m) => m.MaterialClass ?? "Sin clasificar";

            internal string GetMaterialGroupKey(IGrouping<string, Material> g) => g.Key;

            /// <summary>
            /// Reads the count, the third field of a record tuple.
            /// </summary>
            internal int GetRecordCount((string, string, int) r) => r.Item3;

            internal ElementId GetInstanceSymbolId(FamilyInstance d) => d.Symbol.Id;

            internal int CountInstanceGroup(IGrouping<ElementId, FamilyInstance> g) => g.Count();

            internal ElementId GetWindowSymbolId(FamilyInstance w) => w.Symbol.Id;

            internal int CountWindowGroup(IGrouping<ElementId, FamilyInstance> g) => g.Count();

            /// <summary>
            /// Only instances hosted by a wall resolve a level, read from the wall's base
            /// constraint as display text. Any other host, no host, or a missing parameter gives
            /// "Sin nivel".
            /// </summary>
            internal string GetHostLevelName(FamilyInstance e)
            {
                var hostWall = e.Host as Wall;
                if (hostWall == null)
                    return "Sin nivel";
                return hostWall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsValueString() ?? "Sin nivel";
            }

            internal string GetGroupKeyName(IGrouping<string, FamilyInstance> l) => l.Key;

            /// <summary>
            /// Compares the category id with the built-in door category through
            /// ModelExtensions.ElementIdToLong. A null Category throws here.
            /// </summary>
            internal bool IsDoorCategory(FamilyInstance e) =>
                ModelExtensions.ElementIdToLong(e.Category.Id) == (long)BuiltInCategory.OST_Doors;

            internal bool IsWindowCategory(FamilyInstance e) =>
                ModelExtensions.ElementIdToLong(e.Category.Id) == (long)BuiltInCategory.OST_Windows;

            /// <summary>
            /// Raw area in square feet, without conversion, unlike the converted variants.
            /// </summary>
            internal double GetWallAreaRaw(Wall w) =>
                w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d;

            internal double GetWallAreaInSquareMeters(Wall w) =>
                (w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            internal double GetWallLengthScaled(Wall w) =>
                (w.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0d) * 0.3048;

            internal double GetWallVolumeCubicMeters(Wall w) =>
                (w.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0d) * 0.0283168;

            internal double GetWallAreaScaled(Wall w) =>
                (w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            internal string GetWallLevelName(Wall w) =>
                w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsValueString() ?? "Sin nivel";

            internal double GetWallAreaConverted(Wall w) =>
                (w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            internal double GetFloorAreaRaw(Floor f) =>
                f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d;

            internal double GetFloorAreaInSquareMeters(Floor f) =>
                (f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            internal double GetFloorVolumeScaled(Floor f) =>
                (f.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() ?? 0d) * 0.0283168;

            /// <summary>
            /// Returns the parameter's display text, or "Sin nivel" when the parameter is missing
            /// or has no text.
            /// </summary>
            internal string GetFloorLevelName(Floor f) =>
                f.get_Parameter((BuiltInParameter)(-1001952))?.AsValueString() ?? "Sin nivel";

            internal double GetFloorAreaScaled(Floor f) =>
                (f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            /// <summary>
            /// FloorType is dereferenced without a null check. HasFloorType guards against a null
            /// type.
            /// </summary>
            internal bool IsNotFoundationFloor(Floor f) => !f.FloorType.IsFoundationSlab;

            internal double GetFloorAreaConverted(Floor s) =>
                (s.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0d) * 0.092903;

            internal bool IsFloorNotFoundation(Floor f) => !f.FloorType.IsFoundationSlab;

            /// <summary>
            /// Never returns null: a missing parameter or a null id becomes InvalidElementId, which
            /// IsValidId then filters out.
            /// </summary>
            internal ElementId GetElementIdParameter(Element r)
            {
                ElementId id = r.get_Parameter((BuiltInParameter)(-1002108))?.AsElementId();
                return id ?? ElementId.InvalidElementId;
            }

            internal bool IsValidId(ElementId id) => id != ElementId.InvalidElementId;

            internal int GetKeyValueCount(KeyValuePair<string, int> x) => x.Value;

            internal string GetWorksetName(Workset w) => w.Name;

            /// <summary>
            /// Reads an integer parameter from the phase. A missing parameter gives 0.
            /// </summary>
            internal int GetPhaseIndex(Phase p) =>
                p.get_Parameter((BuiltInParameter)(-1012111))?.AsInteger() ?? 0;

            internal bool IsNonPrimaryOption(DesignOption o) => !o.IsPrimary;

            internal bool IsPrimaryOption(DesignOption o) => o.IsPrimary;

            /// <summary>
            /// A missing parameter gives InvalidElementId rather than null.
            /// </summary>
            internal ElementId GetDesignOptionId(DesignOption o) =>
                o.get_Parameter((BuiltInParameter)(-1133603))?.AsElementId() ?? ElementId.InvalidElementId;

            internal bool IsNotTemplateView(View v) => !v.IsTemplate;

            internal double GetLevelProjectElevation(Level l) => l.Elevation;

            internal ElementId PassThroughId(ElementId id) => id;

            /// <summary>
            /// Reading Result blocks until the task finishes. If the task faulted, reading it
            /// rethrows the fault inside an AggregateException.
            /// </summary>
            internal void OnDecisionCompleted(Task<bool> t)
            {
                _ = t.Result;
            }

            internal void OnProcessOutputReceived(object s, DataReceivedEventArgs e)
            {
            }

            internal double GetLevelSurfaceElevation(Level l) => l.Elevation;

            internal string GetLevelName(Level l) => l.Name;

            internal bool HasElement(Element e) => e != null;

            /// <summary>
            /// Elements without a category fall back to their .NET type name, so the label is never
            /// null.
            /// </summary>
            internal string GetCategoryName(Element e) => e.Category?.Name ?? e.GetType().Name;

            internal bool IsUsableView(View v) => !v.IsTemplate;

            internal bool IsRoomWithoutArea(SpatialElement r) => r.Area <= 0d;

            internal bool IsPrintableNonTemplate(View v) => !v.IsTemplate;

            internal bool IsEditableView(View v) => !v.IsTemplate;

            internal ViewType GetViewType(View v) => v.ViewType;

            internal string GetViewTypeName2(IGrouping<ViewType, View> g) => g.Key.ToString();

            internal int CountViewTypeGroup(IGrouping<ViewType, View> g) => g.Count();

            /// <summary>
            /// Pairs a label with its command key, for example "Muros" becomes ("Muros",
            /// "SUGGEST_Muros").
            /// </summary>
            internal (string, string) BuildSuggestionPair(string s) => (s, "SUGGEST_" + s);

            internal string FormatBulletItem(string s) => "- " + s;

            internal bool IsCurveFamilyInstance(Element e) =>
                e is FamilyInstance instance && instance.Location is LocationCurve;

            /// <summary>
            /// FirstOrDefault on a tuple sequence yields a default tuple when no module's second
            /// field contains the action, so the result is then null.
            /// </summary>
            internal string FindSuiteModuleAction(string action) =>
                SuiteModules.FirstOrDefault(m => m.Item2.Contains(action)).Item3;

            internal bool HasText(string n) => !string.IsNullOrEmpty(n);

            internal string FormatPropertyLine(KeyValuePair<string, object> kvp) => string.Format("- {0}: {1}", kvp.Key, kvp.Value);

            /// <summary>
            /// Replace acts on every occurrence, not just a prefix. For example, "LEVEL_PLANTA_1"
            /// becomes "PLANTA1".
            /// </summary>
            internal string CleanLevelCode(string c) => c.Replace("LEVEL_", "").Replace("_", "");

            /// <summary>
            /// Removes "LEVEL_" wherever it appears but keeps underscores. For example,
            /// "LEVEL_PLANTA_1" becomes "PLANTA_1".
            /// </summary>
            internal string StripLevelPrefix(string code) => code.Replace("LEVEL_", "");

            internal Dictionary<string, string> GetVocabularyCatalog() => MelmeBex.Models.Chat.VocabularioMotor.Catalogo();

            internal Dictionary<string, string> BuildVocabularyCatalog() => MelmeBex.Models.Chat.VocabularioMotor.Catalogo();
        }

        /// <summary>
        /// Carries a workset search string into a predicate that can be passed as a method group.
        /// </summary>
        private sealed class WorksetNameFilter
        {
            public string worksetName;

            /// <summary>
            /// Case-insensitive substring match on the workset name. A null worksetName makes
            /// IndexOf throw ArgumentNullException.
            /// </summary>
            internal bool MatchesWorksetName(Workset ws) =>
                ws.Name.IndexOf(worksetName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private sealed class PhaseNameFilter
        {
            public string phaseName;

            /// <summary>
            /// Case-insensitive substring match against the captured phase name, so a partial name
            /// selects every phase containing it.
            /// </summary>
            internal bool MatchesPhaseName(Phase ph) =>
                ph.Name.IndexOf(phaseName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both fields must be set before use. One method tests membership in a free-text list, and
        /// the other excludes the captured level.
        /// </summary>
        private sealed class LevelFilter
        {
            public string targetLevelsStr;
            public ElementId currentLevelId;

            /// <summary>
            /// Checks whether the level name appears anywhere in the target text, not whether it
            /// equals a list entry. For example, with target "Level 10", a level named "Level 1"
            /// also matches.
            /// </summary>
            internal bool MatchesTargetLevel(Level lv) =>
                targetLevelsStr.IndexOf(lv.Name, StringComparison.OrdinalIgnoreCase) >= 0;

            internal bool IsNotCurrentLevel(Level lv) => lv.Id != currentLevelId;
        }

        /// <summary>
        /// Carries the error text and the owning window into a callback that posts a system
        /// message.
        /// </summary>
        private sealed class ErrorDispatchContext
        {
            public string errorMsg;
            public ChatWindow Owner;

            /// <summary>
            /// Any exception from posting the message is caught and passed to the error logger, so
            /// a failed notice never escapes the callback.
            /// </summary>
            internal void ReportVoiceUnavailable()
            {
                try
                {
                    Owner.AddSystemMessage("Servicios de voz/IA no disponibles: " + errorMsg);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Base.ChatWindow", ex);
                }
            }
        }
    }
}
