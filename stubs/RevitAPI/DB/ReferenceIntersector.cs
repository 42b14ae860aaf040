// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ReferenceIntersector
    {
        public ReferenceIntersector(View3D view3d) { View = view3d; }
        public View3D View { get; }
        public bool FindReferencesInRevitLinks { get; set; }
        /// <summary>Stand-in: ray casting is the host's work; nothing is hit.</summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => null;
        /// <summary>Ray casts are the host's work: the stand-in finds nothing along any ray.</summary>
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d) { Filter = filter; TargetType = targetType; View = view3d; }
        public ElementFilter Filter { get; }
        public FindReferenceTarget TargetType { get; }
        public System.Collections.Generic.IList<ReferenceWithContext> Find(XYZ origin, XYZ direction) => new System.Collections.Generic.List<ReferenceWithContext>();
    }
}
