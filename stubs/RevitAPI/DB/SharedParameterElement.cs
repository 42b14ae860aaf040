// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : Element
    {
        public Definition Definition { get; set; }
        public Definition GetDefinition() => Definition;
    }
}
