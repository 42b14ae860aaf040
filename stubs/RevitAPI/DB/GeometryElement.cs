// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: geometry is the host's work, so an element's geometry holds what a caller put there (none by default).</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects = new List<GeometryObject>();
        public GeometryElement() { }
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects.AddRange(objects); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>The box around the solids it holds (null when it holds none with a box).</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            BoundingBoxXYZ box = null;
            foreach (var o in _objects)
            {
                var b = (o as Solid)?.GetBoundingBox();
                if (b == null || b.Min == null || b.Max == null) continue;
                if (box == null) { box = new BoundingBoxXYZ { Min = b.Min, Max = b.Max }; continue; }
                box.Min = new XYZ(System.Math.Min(box.Min.X, b.Min.X), System.Math.Min(box.Min.Y, b.Min.Y), System.Math.Min(box.Min.Z, b.Min.Z));
                box.Max = new XYZ(System.Math.Max(box.Max.X, b.Max.X), System.Math.Max(box.Max.Y, b.Max.Y), System.Math.Max(box.Max.Z, b.Max.Z));
            }
            return box;
        }
    }
}
