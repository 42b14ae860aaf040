// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Revision : Element
    {
        public int SequenceNumber { get; set; }
        public string RevisionDate { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Issued { get; set; }
    }
}
