// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DirectShapeType : ElementType
    {
        public static DirectShapeType Create(Document document, string name, ElementId categoryId) =>
            document.Add(new DirectShapeType { Name = name, Category = new Category { Id = categoryId } });
        public System.Collections.Generic.List<GeometryObject> Shape { get; } = new System.Collections.Generic.List<GeometryObject>();
        public void SetShape(System.Collections.Generic.IList<GeometryObject> shape) { Shape.Clear(); Shape.AddRange(shape); }
    }
}
