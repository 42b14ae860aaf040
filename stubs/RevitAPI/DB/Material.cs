// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public Color Color { get; set; }
        public Color SurfaceForegroundPatternColor { get; set; }
        public Color CutForegroundPatternColor { get; set; }
        public string MaterialClass { get; set; } = string.Empty;
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
        public int Transparency { get; set; }
        public bool UseRenderAppearanceForShading { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Revit throws ArgumentException when the name is already used by a material; this stub
        /// adds another material with the same name.
        /// </summary>
        public static ElementId Create(Document document, string name) => document.Add(new Material { Name = name }).Id;
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; set; }
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public ElementId CutBackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutBackgroundPatternColor { get; set; }
    }
}
