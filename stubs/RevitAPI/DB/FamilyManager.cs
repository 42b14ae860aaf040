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
        public FamilyType CurrentType { get; set; }
        public List<FamilyType> Types { get; } = new List<FamilyType>();
        public FamilyType NewType(string typeName) { var t = new FamilyType(typeName); Types.Add(t); CurrentType = t; return t; }
        public FamilyParameter get_Parameter(BuiltInParameter parameterId) => Parameters.Find(p => p.BuiltInParameter == parameterId);
        public FamilyParameter get_Parameter(string name) => Parameters.Find(p => p.Definition.Name == name);
        public void Set(FamilyParameter familyParameter, string value) => CurrentType.Values[familyParameter.Definition.Name] = value;
        public void Set(FamilyParameter familyParameter, double value) => CurrentType.Values[familyParameter.Definition.Name] = value;
        public void Set(FamilyParameter familyParameter, int value) => CurrentType.Values[familyParameter.Definition.Name] = value;
        public void Set(FamilyParameter familyParameter, ElementId value) => CurrentType.Values[familyParameter.Definition.Name] = value;
    }
}
