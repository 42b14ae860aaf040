// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DocumentVersion
    {
        public System.Guid VersionGUID { get; set; }
        public int NumberOfSaves { get; set; }
    }
}
