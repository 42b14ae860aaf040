// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Location
    {
        /// <summary>Stand-in: moving is the host's work; nothing moves.</summary>
        public virtual bool Move(XYZ translation) => false;
    }
}
