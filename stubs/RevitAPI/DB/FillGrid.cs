// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FillGrid
    {
        private System.Collections.Generic.IList<double> _segments = new System.Collections.Generic.List<double>();
        public double Angle { get; set; }
        public double Offset { get; set; }
        public double Shift { get; set; }
        public void SetSegments(System.Collections.Generic.IList<double> segments) => _segments = new System.Collections.Generic.List<double>(segments);
        public System.Collections.Generic.IList<double> GetSegments() => new System.Collections.Generic.List<double>(_segments);
        public UV Origin { get; set; } = UV.Zero;
    }
}
