/*
 * Bar, stirrup and cover settings for a RecPin, with cover given in millimetres.
 */
namespace RalnoVan.Models
{
    /// <summary>Configuración de armado de un RecPin.</summary>
    public class RecPinRebarConfig
    {
        public string BarDiameter     { get; set; } = "";
        public string StirrupSpacing  { get; set; } = "4@0.05, 3@0.10, 2@0.15, R@0.20";
        public bool   StirrupBothSides { get; set; } = true;
        public double CoverMm         { get; set; } = 50;
    }
}
