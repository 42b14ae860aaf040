// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation) => document.Add(new Level { Elevation = elevation });
        public Reference GetPlaneReference() => new Reference(this);
    }
}
