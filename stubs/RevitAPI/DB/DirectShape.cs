// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DirectShape : Element
    {
        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;
        public System.Collections.Generic.List<GeometryObject> Shape { get; } = new System.Collections.Generic.List<GeometryObject>();
        /// <summary>Puts a new shape element of the category into the document.</summary>
        public static bool IsValidCategoryId(ElementId categoryId, Document document) => categoryId != null && categoryId != ElementId.InvalidElementId;
        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
        document.Add(new DirectShape { Category = new Category { Id = categoryId } });
        public void SetShape(System.Collections.Generic.IList<GeometryObject> shape) { Shape.Clear(); Shape.AddRange(shape); }
        public void SetName(string name) => Name = name;
        /// <summary>Stand-in: shape validation is the host's work; every shape is accepted.</summary>
        public bool IsValidShape(System.Collections.Generic.IList<GeometryObject> shape) => true;
        public void SetTypeId(ElementId typeId) => TypeId = typeId;
        /// <summary>Stand-in: an instance of a shape type placed by the transform; its box is the transform's origin.</summary>
        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform trf) =>
            document.Add(new DirectShape { Category = new Category { Id = categoryId }, TypeId = typeId, BoundingBox = new BoundingBoxXYZ { Min = trf.Origin, Max = trf.Origin } });
    }
}
