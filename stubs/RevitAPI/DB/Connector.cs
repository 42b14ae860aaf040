// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>An end of an MEP element; ConnectTo records the link on both ends.</summary>
    public class Connector
    {
        public Element Owner { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public Domain Domain { get; set; } = Domain.DomainPiping;
        public Autodesk.Revit.DB.Plumbing.PipeSystemType PipeSystemType { get; set; }
        public MEPSystem MEPSystem { get; set; }
        public double Radius { get; set; }
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public Transform CoordinateSystem { get; set; } = Transform.Identity;
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected => AllRefs.Size > 0;
        public bool IsConnectedTo(Connector other) => AllRefs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == null || AllRefs.Contains(other)) return;
            AllRefs.Insert(other);
            other.AllRefs.Insert(this);
        }
    }
}
