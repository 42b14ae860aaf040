// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>An end of an MEP element; Connect records the link on both ends.</summary>
    public class Connector
    {
        public Element Owner { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected => AllRefs.Size > 0;

        public void ConnectTo(Connector other)
        {
            if (other == null || AllRefs.Contains(other)) return;
            AllRefs.Insert(other);
            other.AllRefs.Insert(this);
        }
    }
}
