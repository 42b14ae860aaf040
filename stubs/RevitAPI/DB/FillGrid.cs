// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FillGrid
    {
        public double Angle { get; set; }
        public UV Origin { get; set; } = UV.Zero;
        public double Offset { get; set; }
        public double Shift { get; set; }
        private System.Collections.Generic.IList<double> _segments = new System.Collections.Generic.List<double>();
        public System.Collections.Generic.IList<double> GetSegments() => _segments;
        public void SetSegments(System.Collections.Generic.IList<double> segments) => _segments = new System.Collections.Generic.List<double>(segments);
    }
}
