/*
 * Regional sales-tax rule: its name, a default rate given as a percentage, and an only-on-profit
 * flag.
 */
namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Sales-tax standard of a region.</summary>
    public interface ITaxStandard
    {
        string Name { get; }

        double DefaultRatePct { get; }

        bool SoloSobreUtilidad { get; }
    }
}
