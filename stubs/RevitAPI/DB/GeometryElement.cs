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
        /// <summary>Stand-in: bounding boxes are measured by the host; none here.</summary>
        public BoundingBoxXYZ GetBoundingBox() => null;
    }
}
