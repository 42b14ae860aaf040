// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>A model: holds its elements in memory (stand-in: callers and tests add them with Add).</summary>
    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1000;

        public Application Application { get; set; } = new Application();
        public string Title { get; set; } = "Stand-in";
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsLinked { get; set; }
        public bool IsValidObject => true;
        public bool IsModifiable { get; set; }
        public Settings Settings { get; } = new Settings();
        public ProjectInfo ProjectInformation { get; set; } = new ProjectInfo();

        /// <summary>Elements in the order they were added.</summary>
        internal IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Stand-in: puts an element into the model and gives it a fresh id.</summary>
        private readonly Dictionary<(long, Face), ElementId> _painted = new Dictionary<(long, Face), ElementId>();
        public void Paint(ElementId elementId, Face face, ElementId materialId) => _painted[(elementId.Value, face)] = materialId;
        public bool IsPainted(ElementId elementId, Face face) => _painted.ContainsKey((elementId.Value, face));
        public ElementId GetPaintedMaterial(ElementId elementId, Face face) => _painted.TryGetValue((elementId.Value, face), out var m) ? m : ElementId.InvalidElementId;
        public void RemovePaint(ElementId elementId, Face face) => _painted.Remove((elementId.Value, face));
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            return element;
        }

        public Element GetElement(string uniqueId)
        {
            foreach (var e in _elements.Values) if (e.UniqueId == uniqueId) return e;
            return null;
        }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public ICollection<ElementId> Delete(ElementId id)
        {
            var deleted = new List<ElementId>();
            if (id != null && _elements.Remove(id.Value)) deleted.Add(id);
            return deleted;
        }
        /// <summary>Stand-in: reading a family file is the host's work; nothing is loaded.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family) => LoadFamily(filename, out family);
        /// <summary>Stand-in: family editing is the host's; the family document is an empty one owned by the family.</summary>
        public Document EditFamily(Family loadedFamily) => new Document { IsFamilyDocument = true, OwnerFamily = loadedFamily ?? new Family() };
        public Family OwnerFamily { get; set; }
        public void SaveAs(string filepath, SaveAsOptions options) { PathName = filepath; }
        public bool Close(bool saveModified) => true;
        /// <summary>Stand-in: loading a family document into a project is the host's work; nothing is loaded.</summary>
        public Family LoadFamily(Document targetDocument) => null;
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            return false;
        }
        public View ActiveView { get; set; }
        public bool IsModified { get; set; }
        public bool IsWorkshared { get; set; }
        private readonly WorksetTable _worksets = new WorksetTable();
        public WorksetTable GetWorksetTable() => _worksets;
        private Units _units = new Units();
        public Units GetUnits() => _units;
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point)
        {
            foreach (var e in _elements.Values) if (e is Autodesk.Revit.DB.Architecture.Room r && r.IsPointInRoom(point)) return r;
            return null;
        }
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point, Phase phase) => GetRoomAtPoint(point);
        /// <summary>Stand-in: regeneration is the host's work.</summary>
        public void Regenerate() { }
        /// <summary>Stand-in: saving the file is the host's work; nothing is written.</summary>
        public void Save() { }
        /// <summary>Stand-in: painting faces is the host's work; nothing is painted.</summary>
        /// <summary>Stand-in: PDF export is the host's work; nothing is written.</summary>
        public bool Export(string folder, System.Collections.Generic.IList<ElementId> viewIds, PDFExportOptions options) => false;
        /// <summary>Stand-in: image export is the host's work; nothing is written.</summary>
        public void ExportImage(ImageExportOptions options) { }
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) => ElementId.InvalidElementId;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) { var deleted = new List<ElementId>(); foreach (var id in elementIds) deleted.AddRange(Delete(id)); return deleted; }
        /// <summary>Stand-in: warnings are the host's; callers and tests add them.</summary>
        public IList<FailureMessage> Warnings { get; } = new List<FailureMessage>();
        public IList<FailureMessage> GetWarnings() => Warnings;
        public PlanTopology get_PlanTopology(Level level, Phase phase) => new PlanTopology();
        public PlanTopology get_PlanTopology(Level level) => new PlanTopology();
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) => ElementId.InvalidElementId;
        /// <summary>Stand-in: writing CAD files is the host's work; nothing is written and the export reports false.</summary>
        public bool Export(string folder, string name, System.Collections.Generic.ICollection<ElementId> views, DWGExportOptions options) => false;
        public bool Export(string folder, string name, System.Collections.Generic.ICollection<ElementId> views, DXFExportOptions options) => false;
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();
        public SiteLocation SiteLocation { get; } = new SiteLocation();
        public PhaseArray Phases { get; } = new PhaseArray();
        /// <summary>Stand-in: no exporter here, so no file is written.</summary>
        public void Export(string folder, string name, NavisworksExportOptions options) { }
        public bool Export(string folder, string name, IFCExportOptions options) => false;
        public bool Export(string folder, string name, ViewSet views, FBXExportOptions options) => false;
        public FamilyManager FamilyManager { get; } = new FamilyManager();
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate => new Autodesk.Revit.Creation.FamilyItemFactory(this);
        public void SetUnits(Units units) => _units = units;
        /// <summary>The stand-in holds no workshared models: no central path.</summary>
        public ModelPath GetWorksharingCentralModelPath() => null;
    }
}
