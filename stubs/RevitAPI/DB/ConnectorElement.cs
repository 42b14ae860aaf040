// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>A connector placed on a face of a family document.</summary>
    public class ConnectorElement : Element
    {
        public Domain Domain { get; set; }
        public MEPSystemClassification SystemClassification { get; set; }
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Transform CoordinateSystem { get; set; } = Transform.Identity;

        /// <summary>
        /// Each factory drops the system type and the face reference and leaves CoordinateSystem at
        /// identity; Revit places the connector on the given planar face with that system.
        /// </summary>
        private static ConnectorElement Crear(Document document, Domain domain, ConnectorProfileType shape) =>
            document.Add(new ConnectorElement { Domain = domain, Shape = shape });
        public static ConnectorElement CreatePipeConnector(Document document, Plumbing.PipeSystemType pipeSystemType, Reference planarFace) =>
            Crear(document, Domain.DomainPiping, ConnectorProfileType.Round);
        public static ConnectorElement CreateDuctConnector(Document document, Mechanical.DuctSystemType ductSystemType, ConnectorProfileType profileShape, Reference planarFace) =>
            Crear(document, Domain.DomainHvac, profileShape);
        public static ConnectorElement CreateElectricalConnector(Document document, Electrical.ElectricalSystemType electricalSystemType, Reference planarFace) =>
            Crear(document, Domain.DomainElectrical, ConnectorProfileType.Invalid);
        public static ConnectorElement CreateCableTrayConnector(Document document, Reference planarFace) =>
            Crear(document, Domain.DomainCableTrayConduit, ConnectorProfileType.Rectangular);
        public static ConnectorElement CreateConduitConnector(Document document, Reference planarFace) =>
            Crear(document, Domain.DomainCableTrayConduit, ConnectorProfileType.Round);
    }
}
