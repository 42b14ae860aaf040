/*
 * Region-specific waste fractions for the same ten categories as the FactoresDesperdicio
 * constants, plus For, which reads a factor by string key.
 */
namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Waste factors per category.</summary>
    public interface IWasteFactors
    {
        double Concreto { get; }

        double Acero { get; }

        double Encofrado { get; }

        double Ladrillo { get; }

        double Mortero { get; }

        double Tarrajeo { get; }

        double Pintura { get; }

        double Ceramico { get; }

        double Porcelanato { get; }

        double MaderaPiso { get; }

        double For(string key);
    }
}
