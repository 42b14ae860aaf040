// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public string ConvertToStableRepresentation(Document document) => ElementId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>Stand-in: reads the element id in front of the first colon.</summary>
        public static Reference ParseFromStableRepresentation(Document document, string representation) { var e = document.GetElement(new ElementId(long.Parse(representation.Split(':')[0], System.Globalization.CultureInfo.InvariantCulture))); return e == null ? null : new Reference(e); }
        public XYZ GlobalPoint { get; set; }
        public ElementReferenceType ElementReferenceType { get; set; } = ElementReferenceType.REFERENCE_TYPE_NONE;
        /// <summary>The reference as seen inside the linked model: its element is the linked one.</summary>
        public Reference CreateReferenceInLink() => new Reference(LinkedElementId) { GlobalPoint = GlobalPoint };
        private Reference(ElementId elementId) { ElementId = elementId; }
    }
}
