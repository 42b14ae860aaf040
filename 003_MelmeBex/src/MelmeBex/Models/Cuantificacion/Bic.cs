/*
 * Integer ids of Revit built-in categories, grouped by discipline, for quantity takeoff to
 * recognise which category an element belongs to.
 */
namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Each value is negative, as Revit category ids are; compare with a category id's integer
    /// value or cast to BuiltInCategory. An element whose category id is -2000011 is a wall. A
    /// wrong digit would not throw, it would just match no element.
    /// </summary>
    public static class Bic
    {
        /// <summary>
        /// Architectural categories: enclosure, openings, circulation and interiors.
        /// </summary>
        public const int Walls = -2000011;
        public const int Floors = -2000032;
        public const int Ceilings = -2000038;
        public const int Roofs = -2000035;
        public const int Doors = -2000023;
        public const int Windows = -2000014;
        /// <summary>
        /// Curtain panels and mullions are separate categories from the walls that host them.
        /// </summary>
        public const int CurtainWallPanels = -2000170;
        public const int CurtainWallMullions = -2000171;
        public const int Stairs = -2000120;
        public const int StairsRailing = -2000126;
        public const int Ramps = -2000180;
        /// <summary>
        /// Columns holds architectural columns; structural columns have their own id below, so an
        /// element matches only one.
        /// </summary>
        public const int Columns = -2000100;
        public const int Furniture = -2000080;
        public const int FurnitureSystems = -2001100;
        public const int Casework = -2001000;
        public const int SpecialityEquipment = -2001350;
        public const int GenericModel = -2000151;
        public const int Parts = -2000269;
        /// <summary>
        /// Structural framing, foundations, connections and reinforcement.
        /// </summary>
        public const int StructuralColumns = -2001330;
        public const int StructuralFraming = -2001320;
        public const int StructuralFramingSystem = -2001327;
        public const int StructuralTruss = -2001336;
        public const int StructuralFoundation = -2001300;
        public const int StructuralStiffener = -2001354;
        public const int StructConnections = -2009030;
        public const int Rebar = -2009000;
        public const int FabricReinforcement = -2009016;
        public const int FabricAreas = -2009017;
        /// <summary>
        /// Piping and plumbing, including insulation on pipes.
        /// </summary>
        public const int PipeCurves = -2008044;
        public const int FlexPipeCurves = -2008050;
        public const int PipeFitting = -2008049;
        public const int PipeAccessory = -2008055;
        public const int PipeInsulations = -2008122;
        public const int PlumbingFixtures = -2001160;
        public const int PlumbingEquipment = -2008234;
        /// <summary>
        /// Ductwork and mechanical equipment.
        /// </summary>
        public const int DuctCurves = -2008000;
        public const int FlexDuctCurves = -2008020;
        public const int DuctFitting = -2008010;
        public const int DuctAccessory = -2008016;
        public const int DuctTerminal = -2008013;
        public const int DuctInsulations = -2008123;
        public const int MechanicalEquipment = -2001140;
        public const int MechanicalControlDevices = -2008232;
        /// <summary>
        /// Electrical power, lighting, cable routing and low-voltage devices.
        /// </summary>
        public const int ElectricalEquipment = -2001040;
        public const int ElectricalFixtures = -2001060;
        public const int LightingFixtures = -2001120;
        public const int LightingDevices = -2008087;
        public const int CableTray = -2008130;
        public const int CableTrayFitting = -2008126;
        public const int Conduit = -2008132;
        public const int ConduitFitting = -2008128;
        public const int Wire = -2008039;
        public const int DataDevices = -2008083;
        public const int CommunicationDevices = -2008081;
        public const int TelephoneDevices = -2008075;
        public const int SecurityDevices = -2008079;
        public const int NurseCallDevices = -2008077;
        public const int Sprinklers = -2008099;
        public const int FireAlarmDevices = -2008085;
        /// <summary>
        /// Site and landscape.
        /// </summary>
        public const int Planting = -2001360;
        public const int Site = -2001260;
        public const int Roads = -2001220;
        public const int Parking = -2001180;
        /// <summary>
        /// Topography and Toposolid are distinct ids, so code that looks for terrain must check
        /// both.
        /// </summary>
        public const int Topography = -2001340;
        public const int Toposolid = -2001079;
    }
}
