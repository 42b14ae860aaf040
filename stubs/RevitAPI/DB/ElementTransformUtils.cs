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
        public static void MoveElements(Document document, System.Collections.Generic.ICollection<ElementId> elementsToMove, XYZ translation) { foreach (var id in elementsToMove) MoveElement(document, id, translation); }
        public static void RotateElements(Document document, System.Collections.Generic.ICollection<ElementId> elementsToRotate, Line axis, double angle) { foreach (var id in elementsToRotate) RotateElement(document, id, axis, angle); }
        /// <summary>Stand-in: copies are added to the target document (without geometry) and their ids returned.</summary>
        public static System.Collections.Generic.ICollection<ElementId> CopyElements(Document document, System.Collections.Generic.ICollection<ElementId> elementsToCopy, XYZ translation) => CopyElements(document, elementsToCopy, document, Transform.CreateTranslation(translation), null);
        public static System.Collections.Generic.ICollection<ElementId> CopyElements(Document sourceDocument, System.Collections.Generic.ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            var ids = new System.Collections.Generic.List<ElementId>();
            foreach (var id in elementsToCopy) { var e = sourceDocument.GetElement(id); if (e != null) ids.Add(destinationDocument.Add(new Element { Name = e.Name, Category = e.Category, TypeId = e.TypeId }).Id); }
            return ids;
        }
        /// <summary>Stand-in: view-specific copies go into the target view's document, owned by that view.</summary>
        public static System.Collections.Generic.ICollection<ElementId> CopyElements(View sourceView, System.Collections.Generic.ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            var ids = new System.Collections.Generic.List<ElementId>();
            foreach (var id in elementsToCopy) { var e = sourceView.Document.GetElement(id); if (e != null) ids.Add(destinationView.Document.Add(new Element { Name = e.Name, Category = e.Category, TypeId = e.TypeId, OwnerViewId = destinationView.Id }).Id); }
            return ids;
        }
        /// <summary>Stand-in: mirroring is the host's work; no copy is made.</summary>
        public static System.Collections.Generic.ICollection<ElementId> MirrorElements(Document document, System.Collections.Generic.ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies) => new System.Collections.Generic.List<ElementId>();
    }
}
