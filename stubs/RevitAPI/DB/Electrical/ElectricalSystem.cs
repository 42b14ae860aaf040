// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalSystem : MEPSystem
    {
        public string PanelName { get; set; } = string.Empty;
        public string CircuitNumber { get; set; } = string.Empty;
        public string LoadName { get; set; } = string.Empty;
        public double Voltage { get; set; }
        public int PolesNumber { get; set; } = 1;
        public double ApparentCurrent { get; set; }
        public double ApparentLoad { get; set; }
        public double Length { get; set; }
        public FamilyInstance BaseEquipment { get; set; }
        public ElementSet Elements { get; } = new ElementSet();
    }
}
