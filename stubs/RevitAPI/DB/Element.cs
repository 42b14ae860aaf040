// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>An element of a document; the stand-in Document gives it its id when added.</summary>
    public class Element
    {
        public static ChangeType GetChangeTypeElementAddition() => new ChangeType("Addition");
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType("Deletion");
        public static ChangeType GetChangeTypeGeometry() => new ChangeType("Geometry");
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = string.Empty;
        public bool IsValidObject => Document != null;
        public Category Category { get; set; }
        public Location Location { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Elements this one owns (those whose owner view is it), as far as the filter lets through.</summary>
        public System.Collections.Generic.IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            var ids = new System.Collections.Generic.List<ElementId>();
            if (Document == null) return ids;
            foreach (var e in Document.Elements) if (e.OwnerViewId == Id && (filter == null || filter.PassesFilter(e))) ids.Add(e.Id);
            return ids;
        }
        public DesignOption DesignOption { get; set; }
        /// <summary>Material volumes (internal cubic feet) and areas of the element, by material (stand-in: set by callers and tests).</summary>
        public System.Collections.Generic.Dictionary<ElementId, double> MaterialVolumes { get; } = new System.Collections.Generic.Dictionary<ElementId, double>();
        public System.Collections.Generic.Dictionary<ElementId, double> MaterialAreas { get; } = new System.Collections.Generic.Dictionary<ElementId, double>();
        public System.Collections.Generic.ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            returnPaintMaterials ? new System.Collections.Generic.List<ElementId>() : new System.Collections.Generic.List<ElementId>(MaterialVolumes.Keys);
        public double GetMaterialVolume(ElementId materialId) => materialId != null && MaterialVolumes.TryGetValue(materialId, out var v) ? v : 0;
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => materialId != null && MaterialAreas.TryGetValue(materialId, out var a) ? a : 0;
        public ElementId GetTypeId() => TypeId;

        /// <summary>The element's parameters; get_Parameter finds a built-in one by its id (the enum value).</summary>
        public ParameterSet Parameters { get; internal set; } = new ParameterSet();
        public Parameter LookupParameter(string name) => Parameters.Find(p => p.Definition?.Name == name);
        public System.Collections.Generic.IList<Parameter> GetParameters(string name) => Parameters.FindAll(p => p.Definition?.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => Parameters.Find(p => p.Id.Value == (long)parameterId);

        /// <summary>Stand-in: the box and geometry hold what a caller put there; the host would compute them.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public GeometryElement Geometry { get; set; } = new GeometryElement();
        public GeometryElement get_Geometry(Options options) => Geometry;
        public string UniqueId => Id.Value.ToString();
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool CanBeHidden(View view) => true;
        public ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return typeId; }
        /// <summary>Stand-in: the host lists the types this element may take; none here.</summary>
        public System.Collections.Generic.ICollection<ElementId> GetValidTypes() => new System.Collections.Generic.List<ElementId>();
        public bool IsHidden(View view) => view != null && view.HiddenElementIds.Contains(Id);
        /// <summary>Stand-in: the host finds the sub-object; the stand-in answers none.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;
        private readonly System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity> _entities = new System.Collections.Generic.Dictionary<System.Guid, ExtensibleStorage.Entity>();
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;
        public bool DeleteEntity(ExtensibleStorage.Schema schema) => _entities.Remove(schema.GUID);
        /// <summary>Stand-in: which elements generated a face is the host's geometry record; none here.</summary>
        public System.Collections.Generic.ICollection<ElementId> GetGeneratingElementIds(GeometryObject geometryObject) => new System.Collections.Generic.List<ElementId>();
        /// <summary>The schemas of the entities this element carries (for ExtensibleStorageFilter).</summary>
        internal bool HasEntityOf(System.Guid schemaGuid) => _entities.ContainsKey(schemaGuid);
        public Parameter get_Parameter(Definition definition) => definition == null ? null : LookupParameter(definition.Name);
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = new WorksetId(0);
        public Parameter get_Parameter(System.Guid guid) => Parameters.Find(p => p.GUID == guid);
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        public bool HasPhases() => CreatedPhaseId != ElementId.InvalidElementId;

        /// <summary>The element's status in a phase, from the order of the document's phases.</summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            int Indice(ElementId id)
            {
                if (Document == null || id == ElementId.InvalidElementId) return -1;
                for (int i = 0; i < Document.Phases.Size; i++)
                    if (Document.Phases[i].Id == id) return i;
                return -1;
            }
            int fase = Indice(phaseId), creada = Indice(CreatedPhaseId), demolida = Indice(DemolishedPhaseId);
            if (fase < 0 || creada < 0) return ElementOnPhaseStatus.None;
            if (fase < creada) return ElementOnPhaseStatus.Future;
            if (demolida >= 0 && fase > demolida) return ElementOnPhaseStatus.Past;
            if (demolida == fase) return ElementOnPhaseStatus.Demolished;
            return fase == creada ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }
    }
}
