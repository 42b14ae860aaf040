// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilyManager
    {
        public List<FamilyParameter> Parameters { get; } = new List<FamilyParameter>();
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            var p = new FamilyParameter(parameterName, specTypeId, isInstance);
            Parameters.Add(p);
            return p;
        }
        /// <summary>The older API's form: the parameter type maps to its spec.</summary>
        public FamilyParameter AddParameter(string parameterName, BuiltInParameterGroup parameterGroup, ParameterType parameterType, bool isInstance) =>
            AddParameter(parameterName, (ForgeTypeId)null, parameterType == ParameterType.Length ? SpecTypeId.Length : parameterType == ParameterType.Material ? SpecTypeId.Reference.Material : parameterType == ParameterType.YesNo ? SpecTypeId.Boolean.YesNo : null, isInstance);
    }
}
