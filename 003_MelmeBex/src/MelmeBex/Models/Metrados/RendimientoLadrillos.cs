/*
 * Holds brick yields in units per square metre of wall, keyed first by brick type and then by
 * bond, plus the mortar volume per square metre for each bond.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Rendimientos de ladrillo en unidades por metro cuadrado de muro, por tipo de ladrillo
    /// y aparejo.
    /// </summary>
    public static class RendimientoLadrillos
    {
        /// <summary>
        /// Not every type lists every bond, so a bond lookup such as Canto for Hueco 15 finds no
        /// entry. Keys are exact text, accents included, as in "King Kong Sólido".
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, double>>
            PorTipoYAparejo = new Dictionary<string, Dictionary<string, double>>
        {
            ["King Kong 18H"]               = AparejosClasicos(kk: true),
            ["King Kong Sólido"]            = AparejosClasicos(kk: true),
            ["King Kong Artesanal"]         = new Dictionary<string, double> { { "Soga", 42.0 }, { "Cabeza", 69.0 } },
            ["Pandereta"]                   = new Dictionary<string, double> { { "Soga", 39.0 }, { "Canto", 26.0 } },
            ["Hueco 15"]                    = new Dictionary<string, double> { { "Soga", 17.0 } },
            ["Bloque Concreto"]             = new Dictionary<string, double> { { "Soga", 12.5 }, { "Cabeza", 12.5 } }
        };

        /// <summary>
        /// Each call builds a new dictionary, so the two King Kong entries hold separate instances
        /// and changing one leaves the other untouched.
        /// </summary>
        private static Dictionary<string, double> AparejosClasicos(bool kk)
            => new Dictionary<string, double>
            {
                { "Soga", 39.0 },
                { "Cabeza", 65.0 },
                { "Canto", 26.0 }
            };

        /// <summary>
        /// Consumo de mortero por m² en metros cúbicos para cada aparejo.
        /// </summary>
        public static readonly Dictionary<string, double> MorteroPorM2
            = new Dictionary<string, double>
            {
                { "Soga",   0.023 },
                { "Cabeza", 0.032 },
                { "Canto",  0.018 }
            };
    }
}
