// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A linked model; the stand-in holds the linked document and its placement.</summary>
    public class RevitLinkInstance : Element
    {
        public Document LinkDocument { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => Transform;
        public Transform GetTransform() => Transform;
    }
}
