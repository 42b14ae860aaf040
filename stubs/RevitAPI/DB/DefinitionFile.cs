// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A shared-parameter file, held in memory.</summary>
    public class DefinitionFile
    {
        public string Filename { get; set; } = string.Empty;
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }
}
