// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class PlanTopology
    {
        // Finding closed circuits is host work: the stand-in holds none unless a test adds them.
        public IList<PlanCircuit> Circuits { get; } = new List<PlanCircuit>();
    }
}
