// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ReferenceIntersector
    {
        /// <summary>Ray casts are the host's work: the stand-in finds nothing along any ray.</summary>
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d) { Filter = filter; TargetType = targetType; View = view3d; }
        public ElementFilter Filter { get; }
        public FindReferenceTarget TargetType { get; }
        public View3D View { get; }
        public bool FindReferencesInRevitLinks { get; set; }
        public System.Collections.Generic.IList<ReferenceWithContext> Find(XYZ origin, XYZ direction) => new System.Collections.Generic.List<ReferenceWithContext>();
    }
}
