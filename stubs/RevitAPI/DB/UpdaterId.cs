// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, System.Guid guid) { AddInId = addInId; Guid = guid; }
        public AddInId AddInId { get; }
        public System.Guid Guid { get; }
        public System.Guid GetGUID() => Guid;
        public override bool Equals(object obj) => obj is UpdaterId o && o.Guid == Guid && o.AddInId?.Id == AddInId?.Id;
        public override int GetHashCode() => Guid.GetHashCode();
    }
}
