// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class PlanarFace : Face
    {
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ XVector { get; set; } = XYZ.BasisX;
        public XYZ YVector { get; set; } = XYZ.BasisY;
        public override XYZ Evaluate(UV params0) => Origin + XVector * params0.U + YVector * params0.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        /// <summary>The nearest point of the face's plane, with its (u, v) and distance.</summary>
        public override IntersectionResult Project(XYZ point)
        {
        var d = point - Origin;
        var uv = new UV(d.DotProduct(XVector), d.DotProduct(YVector));
        return new IntersectionResult { UVPoint = uv, XYZPoint = Evaluate(uv), Distance = System.Math.Abs(d.DotProduct(FaceNormal)) };
        }
    }
}
