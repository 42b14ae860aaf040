// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creation of forms in a family document: what it makes goes into the document.</summary>
    public class FamilyItemFactory
    {
        private readonly Autodesk.Revit.DB.Document _document;

        public FamilyItemFactory(Autodesk.Revit.DB.Document document) { _document = document; }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            _document.Add(new Extrusion { IsSolid = isSolid, Sketch = new Sketch { Profile = profile, SketchPlane = sketchPlane }, EndOffset = end });
    }
}
