// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The parameters of an element (stand-in: a plain list).</summary>
    public class ParameterSet : List<Parameter>
    {
    }
}
