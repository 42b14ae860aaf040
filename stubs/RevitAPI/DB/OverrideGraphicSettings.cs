// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        /// <summary>Stand-in: a copy of every setting of the other.</summary>
        public OverrideGraphicSettings(OverrideGraphicSettings other) { if (other != null) foreach (var p in typeof(OverrideGraphicSettings).GetProperties()) if (p.CanWrite) p.SetValue(this, p.GetValue(other)); }
        public bool IsSurfaceBackgroundPatternVisible { get; private set; } = true;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
        public bool IsCutBackgroundPatternVisible { get; private set; } = true;
        public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) { IsCutBackgroundPatternVisible = visible; return this; }
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public bool Halftone { get; private set; }
    
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public Color CutBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) { CutBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId id) { CutBackgroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public int CutLineWeight { get; private set; } = -1;
        /// <summary>
        /// Stores any line weight as given, while Revit accepts only pen numbers 1 to 16 or the
        /// invalid pen number and throws otherwise.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = lineWeight; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { CutLineWeight = lineWeight; return this; }
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public int Transparency { get; private set; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) { SurfaceBackgroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
        /// <summary>
        /// Stores any value, while Revit throws unless the transparency is between 0 and 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { CutLinePatternId = id; return this; }
        public OverrideGraphicSettings SetDetailLevel(ViewDetailLevel detailLevel) { DetailLevel = detailLevel; return this; }
    }
}
