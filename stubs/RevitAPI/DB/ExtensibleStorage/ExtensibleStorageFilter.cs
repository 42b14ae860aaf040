// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Passes elements that carry an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly System.Guid _schemaGuid;
        public ExtensibleStorageFilter(System.Guid schemaGuid) { _schemaGuid = schemaGuid; }
        public override bool PassesFilter(Element element) => element != null && element.HasEntityOf(_schemaGuid);
    }
}
