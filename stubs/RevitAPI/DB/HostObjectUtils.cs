// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: face references come from the host's geometry; none are reported.</summary>
    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => new List<Reference>();
        public static IList<Reference> GetTopFaces(HostObject hostObject) => new List<Reference>();
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => new List<Reference>();
    }
}
