// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(System.Guid id) { Id = id; }
        public System.Guid Id { get; }
        public System.Guid GetGUID() => Id;
    }
}
