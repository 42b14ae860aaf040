// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps parameters, types and associations in lists and maps; the group is ignored, names are
    /// not checked for duplicates as Revit checks them, and Set writes to the current type's values
    /// with no type or formula checks. The older AddParameter gives Length, Material and YesNo
    /// their specs and any other type a null spec.
    /// </summary>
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
        /// <summary>The older API's form: the parameter type maps to its spec.</summary>
        public FamilyParameter AddParameter(string parameterName, BuiltInParameterGroup parameterGroup, ParameterType parameterType, bool isInstance) =>
            AddParameter(parameterName, (ForgeTypeId)null, parameterType == ParameterType.Length ? SpecTypeId.Length : parameterType == ParameterType.Material ? SpecTypeId.Reference.Material : parameterType == ParameterType.YesNo ? SpecTypeId.Boolean.YesNo : null, isInstance);
        private readonly Dictionary<Parameter, FamilyParameter> _asociados = new Dictionary<Parameter, FamilyParameter>();
        public bool CanElementParameterBeAssociated(Parameter elementParameter) => elementParameter != null && !elementParameter.IsReadOnly;
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (familyParameter == null) _asociados.Remove(elementParameter); else _asociados[elementParameter] = familyParameter;
        }
        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) => _asociados.TryGetValue(elementParameter, out var fp) ? fp : null;
        public void DeleteCurrentType() { Types.Remove(CurrentType); CurrentType = Types.Count > 0 ? Types[0] : null; }
        public void RemoveParameter(FamilyParameter familyParameter) => Parameters.Remove(familyParameter);
        public void RenameCurrentType(string typeName) => CurrentType.Name = typeName;
        public void RenameParameter(FamilyParameter familyParameter, string name) => familyParameter.Definition.Name = name;
        public void SetFormula(FamilyParameter familyParameter, string formula) => familyParameter.Formula = formula;
        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance) { var p = AddParameter(familyDefinition.Name, groupTypeId, familyDefinition.GetDataType(), isInstance); p.GUID = familyDefinition.GUID; return p; }
    }
}
