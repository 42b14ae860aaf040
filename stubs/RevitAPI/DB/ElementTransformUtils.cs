// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        /// <summary>Moves an element by a vector: its location point or curve is translated.</summary>
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Element e = document.GetElement(elementId);
            if (e?.Location is LocationPoint lp) lp.Point = lp.Point + translation;
            else if (e?.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(translation));
        }
    }
}
