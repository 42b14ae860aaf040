/*
 * Holds an element from the host model or from a linked model, with the link instance's total
 * transform and id when it is linked. Instances come from FromHost or FromLinkedReference. Callers
 * then use TransformPoint and TransformBBox to get host coordinates, and ClaveAnfitrion as a key.
 * For host elements, both transform methods return their input unchanged.
 */
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Encofra
{
    public class LinkedElementContext
    {
        
        public Element Element { get; }

        
        private readonly Transform _linkTransform;

        
        public Transform LinkTransform => _linkTransform;

        
        /// <summary>
        /// Being linked depends only on a non-null transform; an id given without a transform still
        /// counts as host.
        /// </summary>
        public bool IsLinked => _linkTransform != null;

        
        private readonly ElementId _linkInstanceId;

        
        public ElementId LinkInstanceId => _linkInstanceId;

        
        public string ClaveAnfitrion
        {
            get
            {
                // Host keys are the plain id in invariant culture, e.g. "1234". Linked keys add
                // the link instance id, e.g. instance 77 and element 1234 give "L77_1234", so
                // equal ids in host and link do not collide. A null instance id gives "L0_1234".
                if (!IsLinked) return ModelExtensions.ElementIdToLong(Element.Id).ToString(System.Globalization.CultureInfo.InvariantCulture);
                return $"L{(LinkInstanceId != null ? ModelExtensions.ElementIdToLong(LinkInstanceId) : 0L)}_{ModelExtensions.ElementIdToLong(Element.Id)}";
            }
        }

        
        public LinkedElementContext(Element element, Transform linkTransform = null, ElementId linkInstanceId = null)
        {
            Element = element;
            _linkTransform = linkTransform;
            _linkInstanceId = linkInstanceId;
        }

        
        
        public XYZ TransformPoint(XYZ pt) => IsLinked ? _linkTransform.OfPoint(pt) : pt;

        
        
        public BoundingBoxXYZ TransformBBox(BoundingBoxXYZ bb)
        {
            if (!IsLinked) return bb;

            // All eight corners are transformed because a rotated link can carry any corner to an
            // extreme. E.g. a 90-degree rotation about Z maps the box (0,0)-(2,1) to (-1,0)-(0,2),
            // which transforming only Min and Max would get wrong.
            XYZ min = bb.Min, max = bb.Max;
            XYZ[] corners = new[]
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z),
            };
            var totalized = corners.Select(c => _linkTransform.OfPoint(c)).ToList();

            var result = new BoundingBoxXYZ();
            result.Min = new XYZ(totalized.Min(p => p.X), totalized.Min(p => p.Y), totalized.Min(p => p.Z));
            result.Max = new XYZ(totalized.Max(p => p.X), totalized.Max(p => p.Y), totalized.Max(p => p.Z));
            return result;
        }

        
        public static LinkedElementContext FromHost(Element element) => new LinkedElementContext(element);

        
        public static LinkedElementContext FromLinkedReference(Reference reference, Document hostDoc)
        {
            try
            {
                // Null comes back when the reference is not a link instance, the link document is
                // not loaded, the linked element is missing, or a call throws, so callers must
                // check for null.
                var linkInstance = hostDoc.GetElement(reference.ElementId) as RevitLinkInstance;
                if (linkInstance == null) return null;
                var linkDoc = linkInstance.GetLinkDocument();
                if (linkDoc == null) return null;
                var linkedElement = linkDoc.GetElement(reference.LinkedElementId);
                if (linkedElement == null) return null;
                return new LinkedElementContext(linkedElement, linkInstance.GetTotalTransform(), linkInstance.Id);
            }
            catch { return null; }
        }
    }
}
