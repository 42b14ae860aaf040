// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public ExternalDefinitionCreationOptions(string name, ParameterType parameterType) { Name = name; }
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = string.Empty;
        public System.Guid GUID { get; set; }
    }
}
