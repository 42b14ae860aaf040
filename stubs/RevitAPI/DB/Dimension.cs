// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        public Curve Curve { get; set; }
        public string ValueString { get; set; }
        public XYZ TextPosition { get; set; } = XYZ.Zero;
        public DimensionSegmentArray Segments { get; } = new DimensionSegmentArray();
        public int NumberOfSegments => Segments.Size;
        /// <summary>
        /// Keeps any value set here; Revit gives null for multi-segment dimensions.
        /// </summary>
        public double? Value { get; set; }
        public View View { get; set; }
        public ReferenceArray References { get; } = new ReferenceArray();
        public FamilyParameter FamilyLabel { get; set; }
        public XYZ Origin { get; set; }
        public bool IsLocked { get; set; }
        public bool AreSegmentsEqual { get; set; }
    }
}
