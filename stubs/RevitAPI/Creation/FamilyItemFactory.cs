// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creation of forms in a family document: what it makes goes into the document.</summary>
    public class FamilyItemFactory
    {
        /// <summary>
        /// Adds each form to the held document; unlike Revit, NewBlend, NewRevolution and NewSweep
        /// keep only IsSolid, dropping profiles, paths and angles.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _document;

        public FamilyItemFactory(Autodesk.Revit.DB.Document document) { _document = document; }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            _document.Add(new Extrusion { IsSolid = isSolid, Sketch = new Sketch { Profile = profile, SketchPlane = sketchPlane }, EndOffset = end });
        /// <summary>
        /// Unlike Revit, the references are ignored, so no alignment between them is made.
        /// </summary>
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2) => _document.Add(new Dimension { OwnerViewId = view?.Id ?? ElementId.InvalidElementId });
        public Blend NewBlend(bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane) => _document.Add(new Blend { IsSolid = isSolid });
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => _document.Add(new DetailCurve { GeometryCurve = geometryCurve, OwnerViewId = view?.Id ?? ElementId.InvalidElementId });
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => _document.Add(new Dimension { OwnerViewId = view?.Id ?? ElementId.InvalidElementId, Curve = line });
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) => _document.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, Normal = (freeEnd - bubbleEnd).CrossProduct(cutVec).Normalize(), OwnerViewId = pView?.Id ?? ElementId.InvalidElementId });
        public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle) => _document.Add(new Revolution { IsSolid = isSolid });
        public Sweep NewSweep(bool isSolid, CurveArray path, SketchPlane pathPlane, SweepProfile profile, int profileLocationCurveIndex, ProfilePlaneLocation profilePlaneLocation) => _document.Add(new Sweep { IsSolid = isSolid });
    }
}
