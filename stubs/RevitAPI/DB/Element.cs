// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>An element of a document; the stand-in Document gives it its id when added.</summary>
    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = string.Empty;
        public bool IsValidObject => Document != null;
        public Category Category { get; set; }
        public Location Location { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;

        /// <summary>The element's parameters; get_Parameter finds a built-in one by its id (the enum value).</summary>
        public System.Collections.Generic.List<Parameter> Parameters { get; } = new System.Collections.Generic.List<Parameter>();
        public Parameter LookupParameter(string name) => Parameters.Find(p => p.Definition?.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.Find(p => p.Id.Value == (long)parameterId);

        /// <summary>Stand-in: the box and geometry hold what a caller put there; the host would compute them.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public GeometryElement Geometry { get; set; } = new GeometryElement();
        public GeometryElement get_Geometry(Options options) => Geometry;
        /// <summary>Stand-in: the host finds the sub-object; the stand-in answers none.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;
        public string UniqueId { get; set; } = System.Guid.NewGuid().ToString();
        private readonly System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity> _entities = new System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity>();
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;
    }
}
