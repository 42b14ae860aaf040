// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ElementTransformUtils
    {
        /// <summary>Stand-in: moves the points of elements placed at a point; other geometry is the host's.</summary>
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) { if (document.GetElement(elementToMove)?.Location is LocationPoint lp) lp.Point = lp.Point + translation; }
        public static void MoveElements(Document document, System.Collections.Generic.ICollection<ElementId> elementsToMove, XYZ translation) { foreach (var id in elementsToMove) MoveElement(document, id, translation); }
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) { }
        public static void RotateElements(Document document, System.Collections.Generic.ICollection<ElementId> elementsToRotate, Line axis, double angle) { }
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
    }
}
