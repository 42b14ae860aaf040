// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType
    {
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
    }
}
