// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A family parameter whose Id comes from a static counter shared by all instances (-1001,
    /// -1002 and so on), not from the document as in Revit.
    /// </summary>
    public class FamilyParameter
    {
        public FamilyParameter(string name, ForgeTypeId specTypeId, bool isInstance) { Definition = new Definition { Name = name }; SpecTypeId = specTypeId; IsInstance = isInstance; }
        public Definition Definition { get; }
        public ForgeTypeId SpecTypeId { get; }
        public bool IsInstance { get; }
        public bool IsReadOnly { get; set; }
        public StorageType StorageType { get; set; } = StorageType.String;
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public string Formula { get; set; }
        public bool IsDeterminedByFormula => !string.IsNullOrEmpty(Formula);
        public bool IsShared => GUID != System.Guid.Empty;
        public System.Guid GUID { get; set; }
        public ElementId Id { get; } = new ElementId(-System.Threading.Interlocked.Increment(ref _ultimoId));
        private static long _ultimoId = 1000;
    }
}
