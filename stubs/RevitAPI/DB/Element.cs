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
    }
}
