// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The document's settings; only the category list is used.</summary>
    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }
}
