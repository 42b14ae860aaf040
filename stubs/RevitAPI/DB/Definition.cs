// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Definition
    {
        public string Name { get; set; } = string.Empty;
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId(string.Empty);
        public ForgeTypeId GetDataType() => DataType;
    }
}
