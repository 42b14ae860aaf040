// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewCropRegionShapeManager
    {
        /// <summary>Stand-in: the host holds the crop shape; none here.</summary>
        public System.Collections.Generic.IList<CurveLoop> GetCropShape() => new System.Collections.Generic.List<CurveLoop>();
        public bool ShapeSet => false;
        public void RemoveCropRegionShape() { }
        public void SetCropShape(CurveLoop boundary) { }
    }
}
