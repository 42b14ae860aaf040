// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Moves, rotates and copies elements; the stand-in shifts point and curve locations.</summary>
    public static class ElementTransformUtils
    {
        private static void Apply(Element element, Transform t)
        {
            if (element?.Location is LocationPoint lp) lp.Point = t.OfPoint(lp.Point);
            else if (element?.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(t);
        }

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Apply(document.GetElement(elementToMove), Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var e = document.GetElement(elementToRotate);
            Apply(e, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            if (e?.Location is LocationPoint lp) lp.Rotation += angle;
        }

        /// <summary>Stand-in: copying is the host's work; no copy is made.</summary>
        public static System.Collections.Generic.ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            new System.Collections.Generic.List<ElementId>();
    }
}
