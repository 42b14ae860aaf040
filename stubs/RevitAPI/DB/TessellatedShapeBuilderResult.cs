// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class TessellatedShapeBuilderResult
    {
        public IList<GeometryObject> GeometricalObjects { get; } = new List<GeometryObject>();
        public IList<GeometryObject> GetGeometricalObjects() => GeometricalObjects;
        public TessellatedShapeBuilderOutcome Outcome => GeometricalObjects.Count == 0 ? TessellatedShapeBuilderOutcome.Nothing : TessellatedShapeBuilderOutcome.SolidOrShell;
    }
}
