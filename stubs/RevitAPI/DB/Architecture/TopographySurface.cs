// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    public class TopographySurface : Element
    {
        public IList<XYZ> Points { get; } = new List<XYZ>();
        public IList<XYZ> GetPoints() => Points;
        /// <summary>Stand-in: boundary points are the host's to find; none here.</summary>
        public bool IsBoundaryPoint(XYZ point) => false;
        public void ChangePointElevation(XYZ point, double elevation) { int i = Points.IndexOf(point); if (i >= 0) Points[i] = new XYZ(point.X, point.Y, elevation); }
        public void DeletePoints(IList<XYZ> points) { foreach (var p in points) Points.Remove(p); }
        public void AddPoints(IList<XYZ> points) { foreach (var p in points) Points.Add(p); }
        public static TopographySurface Create(Document document, IList<XYZ> points) { var t = document.Add(new TopographySurface()); t.AddPoints(points); return t; }
        public static TopographySurface Create(Document document, IList<XYZ> points, IList<PolymeshFacet> facets) { var t = Create(document, points); t.Facets = facets; return t; }
        public IList<PolymeshFacet> Facets { get; private set; } = new List<PolymeshFacet>();
    }
}
