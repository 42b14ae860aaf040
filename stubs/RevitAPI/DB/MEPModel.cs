// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The MEP side of a family instance: its connectors.</summary>
    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; } = new ConnectorManager();
    }
}
