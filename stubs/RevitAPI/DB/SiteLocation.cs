// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The project's place on the earth; latitude and longitude in radians.</summary>
    public class SiteLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string PlaceName { get; set; } = string.Empty;
    }
}
