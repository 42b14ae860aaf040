// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A wall (strip) foundation.</summary>
    public class WallFoundation : Element
    {
        public ElementId WallId { get; set; } = ElementId.InvalidElementId;
    }
}
