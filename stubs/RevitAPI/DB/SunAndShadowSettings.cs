// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SunAndShadowSettings : Element
    {
        public SunAndShadowType SunAndShadowType { get; set; }
        public bool SharesSettings { get; set; }
        public bool RelativeToView { get; set; }
        public double Azimuth { get; set; }
        public double Altitude { get; set; }
    }
}
