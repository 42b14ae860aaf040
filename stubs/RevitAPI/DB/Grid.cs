// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Grid : DatumPlane
    {
        public Curve Curve { get; set; }

        public static Grid Create(Document document, Line line) => document.Add(new Grid { Curve = line });
        public Outline GetExtents() => new Outline(new XYZ(-1e6, -1e6, ZMin), new XYZ(1e6, 1e6, ZMax));
        public double ZMin { get; set; } = -1e6;
        public double ZMax { get; set; } = 1e6;
        public void SetVerticalExtents(double bottom, double top) { ZMin = bottom; ZMax = top; }
        public static Grid Create(Document document, Arc arc) => document.Add(new Grid { Curve = arc });
    }
}
