/*
 * Lists every view template preset as a number, named by a group prefix, a view kind and a style
 * variant, for example ARQ_FloorPlan_Schematic. Each member has an explicit value from 0 to 140
 * with no gaps or repeats. Because the values are written out, moving an entry in the source
 * leaves its number unchanged. Any value that is stored or cast to int depends on these numbers,
 * not on the order of declaration.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum TemplatePreset
    {
        /// <summary>
        /// The ARQ_ block runs from 0 to 32 and goes in this order: floor plans 0–5, elevations
        /// 6–11, sections 12–15, details 16–18, area plans 19–21, ceilings 22–24, 3D 25–29 and
        /// walkthroughs 30–32.
        /// </summary>
        ARQ_FloorPlan_Schematic = 0,
        ARQ_FloorPlan_SchematicColor = 1,
        ARQ_FloorPlan_Realistic = 2,
        ARQ_FloorPlan_Construction = 3,
        ARQ_FloorPlan_Furniture = 4,
        ARQ_FloorPlan_Finishes = 5,
        ARQ_Elevation_Exterior_Schematic = 6,
        ARQ_Elevation_Exterior_Materials = 7,
        ARQ_Elevation_Exterior_Realistic = 8,
        ARQ_Elevation_Interior_Technical = 9,
        ARQ_Elevation_Interior_Furniture = 10,
        ARQ_Elevation_Interior_Finishes = 11,
        ARQ_Section_Schematic = 12,
        ARQ_Section_Architectural = 13,
        ARQ_Section_Construction = 14,
        ARQ_Section_Detailed = 15,
        ARQ_Detail_Constructive = 16,
        ARQ_Detail_Assembly = 17,
        ARQ_Detail_Finish = 18,
        ARQ_Area_Usable = 19,
        ARQ_Area_Gross = 20,
        ARQ_Area_Rental = 21,
        ARQ_Ceiling_Reflected = 22,
        ARQ_Ceiling_Lighting = 23,
        ARQ_Ceiling_HVAC = 24,
        ARQ_3D_Isometric = 25,
        ARQ_3D_Perspective = 26,
        ARQ_3D_Interior = 27,
        ARQ_3D_Exterior = 28,
        ARQ_3D_SectionBox = 29,
        ARQ_Walkthrough_Exterior = 30,
        ARQ_Walkthrough_Interior = 31,
        ARQ_Walkthrough_Marketing = 32,
        /// <summary>
        /// The EST_ presets take 33 to 52, and this block has no ceiling or area variants.
        /// </summary>
        EST_FloorPlan_Foundation = 33,
        EST_FloorPlan_Framing = 34,
        EST_FloorPlan_Reinforcement = 35,
        EST_FloorPlan_Anchor = 36,
        EST_Elevation_Frame = 37,
        EST_Elevation_Brace = 38,
        EST_Elevation_Reinforcement = 39,
        EST_Section_General = 40,
        EST_Section_Foundation = 41,
        EST_Section_Beam = 42,
        EST_Section_Column = 43,
        EST_Detail_Connection = 44,
        EST_Detail_Reinforcement = 45,
        EST_Detail_Foundation = 46,
        EST_Detail_Anchor = 47,
        EST_3D_Full = 48,
        EST_3D_Framing = 49,
        EST_3D_Foundation = 50,
        EST_3D_Reinforcement = 51,
        EST_Walkthrough_Structure = 52,
        /// <summary>
        /// The MEC_ presets take 53 to 70, plus one more floor plan, MEC_FloorPlan_Piping, at 136.
        /// </summary>
        MEC_FloorPlan_Supply = 53,
        MEC_FloorPlan_Return = 54,
        MEC_FloorPlan_Exhaust = 55,
        MEC_FloorPlan_Equipment = 56,
        MEC_Elevation_Equipment = 57,
        MEC_Elevation_Duct = 58,
        MEC_Section_General = 59,
        MEC_Section_Riser = 60,
        MEC_Section_Mechanical_Room = 61,
        MEC_Detail_Connection = 62,
        MEC_Detail_Equipment = 63,
        MEC_Detail_Diffuser = 64,
        MEC_Ceiling_Diffusers = 65,
        MEC_Ceiling_Distribution = 66,
        MEC_3D_Full = 67,
        MEC_3D_Ducts = 68,
        MEC_3D_Equipment = 69,
        MEC_Walkthrough_MechanicalRoom = 70,
        /// <summary>
        /// The ELE_ presets take 71 to 88, and ELE_FloorPlan_Grounding sits apart at 140.
        /// </summary>
        ELE_FloorPlan_Lighting = 71,
        ELE_FloorPlan_Power = 72,
        ELE_FloorPlan_LowVoltage = 73,
        ELE_FloorPlan_FireAlarm = 74,
        ELE_Elevation_Panel = 75,
        ELE_Elevation_TrayRouting = 76,
        ELE_Section_General = 77,
        ELE_Section_Riser = 78,
        ELE_Section_ElectricalRoom = 79,
        ELE_Detail_Panel = 80,
        ELE_Detail_Connection = 81,
        ELE_Detail_Fixture = 82,
        ELE_Ceiling_Lighting = 83,
        ELE_Ceiling_Emergency = 84,
        ELE_3D_Full = 85,
        ELE_3D_Lighting = 86,
        ELE_3D_CableTrays = 87,
        ELE_Walkthrough_ElectricalRoom = 88,
        /// <summary>
        /// The SAN_ presets take 89 to 104. SAN_Ceiling_Fixtures, SAN_3D_HotWater,
        /// SAN_FloorPlan_Gas and SAN_FloorPlan_FireProtection are at 132 to 135.
        /// </summary>
        SAN_FloorPlan_ColdWater = 89,
        SAN_FloorPlan_HotWater = 90,
        SAN_FloorPlan_Drainage = 91,
        SAN_FloorPlan_Fixtures = 92,
        SAN_Elevation_Riser = 93,
        SAN_Elevation_Equipment = 94,
        SAN_Section_General = 95,
        SAN_Section_Riser = 96,
        SAN_Section_PumpRoom = 97,
        SAN_Detail_Connection = 98,
        SAN_Detail_Fixture = 99,
        SAN_Detail_Pump = 100,
        SAN_3D_Full = 101,
        SAN_3D_ColdWater = 102,
        SAN_3D_Drainage = 103,
        SAN_Walkthrough_PumpRoom = 104,
        /// <summary>
        /// The COORD_ presets take 105 to 116 and have no detail variants; COORD_Elevation_Full is
        /// at 137.
        /// </summary>
        COORD_FloorPlan_AllTrades = 105,
        COORD_FloorPlan_Ceiling = 106,
        COORD_FloorPlan_Underground = 107,
        COORD_Section_Corridor = 108,
        COORD_Section_Shaft = 109,
        COORD_Section_MechanicalRoom = 110,
        COORD_3D_Clash = 111,
        COORD_3D_AllTrades = 112,
        COORD_3D_MEP = 113,
        COORD_3D_Underground = 114,
        COORD_Walkthrough_Ceiling = 115,
        COORD_Walkthrough_MEP = 116,
        /// <summary>
        /// The PRES_ presets take 117 to 131, plus PRES_Elevation_Silhouette at 138 and
        /// PRES_FloorPlan_BlackWhite at 139.
        /// </summary>
        PRES_FloorPlan_Marketing = 117,
        PRES_FloorPlan_Diagram = 118,
        PRES_FloorPlan_Colored = 119,
        PRES_Elevation_Artistic = 120,
        PRES_Elevation_Realistic = 121,
        PRES_Section_Conceptual = 122,
        PRES_Section_Artistic = 123,
        PRES_Section_Cutaway = 124,
        PRES_3D_Render = 125,
        PRES_3D_Diagram = 126,
        PRES_3D_Exploded = 127,
        PRES_3D_NightView = 128,
        PRES_Walkthrough_Cinematic = 129,
        PRES_Walkthrough_VR = 130,
        PRES_Walkthrough_Marketing = 131,
        /// <summary>
        /// From here on, each member belongs to a group declared above but continues the numbering
        /// after 131. A prefix's values are therefore not one contiguous range, and a range check
        /// such as value &lt;= 104 for SAN_ would miss 132 to 135.
        /// </summary>
        SAN_Ceiling_Fixtures = 132,
        SAN_3D_HotWater = 133,
        SAN_FloorPlan_Gas = 134,
        SAN_FloorPlan_FireProtection = 135,
        MEC_FloorPlan_Piping = 136,
        COORD_Elevation_Full = 137,
        PRES_Elevation_Silhouette = 138,
        PRES_FloorPlan_BlackWhite = 139,
        /// <summary>
        /// This is the highest value, so a preset added after it takes 141 and no existing member
        /// is renumbered.
        /// </summary>
        ELE_FloorPlan_Grounding = 140
    }
}
