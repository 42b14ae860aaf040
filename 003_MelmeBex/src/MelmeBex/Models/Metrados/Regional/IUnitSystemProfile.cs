/*
 * Converts SI quantities (m³, m², m, kg) into the region's units and supplies the label for each
 * of them.
 */
namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Unit system profile: labels and conversions from SI base units.</summary>
    public interface IUnitSystemProfile
    {
        UnitSystem System { get; }

        string VolumeLabel { get; }

        string AreaLabel { get; }

        string LengthLabel { get; }

        string MassLabel { get; }

        double VolumeFromM3(double m3);

        double AreaFromM2(double m2);

        double LengthFromM(double m);

        double MassFromKg(double kg);
    }
}
