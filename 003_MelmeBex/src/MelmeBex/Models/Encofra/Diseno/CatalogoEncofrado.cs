/*
 * Holds a catalogue of commercial timber sections, each with its lengths, weight and price per
 * metre, and picks the cheapest section that meets a required size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Encofra.Diseno
{
    public sealed class PerfilComercial
    {
        public string Nombre { get; set; } = "";
        public double AnchoIn { get; set; }
        public double PeraltIn { get; set; }
        public IReadOnlyList<double> LargosComercialesM { get; set; } = Array.Empty<double>();
        public double PesoKgM { get; set; }
        public double PrecioPorM { get; set; }

        /// <summary>
        /// Converts inches to square metres. A 2x4 gives 0.0508 × 0.1016 ≈ 0.00516.
        /// </summary>
        public double SeccionM2 => AnchoIn * 0.0254 * PeraltIn * 0.0254;
    }

    public sealed class CatalogoEncofrado
    {
        /// <summary>
        /// Every default profile shares this one array.
        /// </summary>
        private static readonly double[] LargosMadera = { 2.44, 3.05, 3.66 };

        public int SchemaVersion { get; set; } = 1;

        public IReadOnlyList<PerfilComercial> Perfiles { get; set; } = Array.Empty<PerfilComercial>();

        public static CatalogoEncofrado PorDefecto() => new CatalogoEncofrado
        {
            SchemaVersion = 1,
            Perfiles = new List<PerfilComercial>
            {
                new PerfilComercial { Nombre = "Tornillo 2\"x2\"", AnchoIn = 2, PeraltIn = 2, LargosComercialesM = LargosMadera, PesoKgM = 1, PrecioPorM = 4.50 },
                new PerfilComercial { Nombre = "Tornillo 2\"x3\"", AnchoIn = 2, PeraltIn = 3, LargosComercialesM = LargosMadera, PesoKgM = 1.5, PrecioPorM = 6.50 },
                new PerfilComercial { Nombre = "Tornillo 2\"x4\"", AnchoIn = 2, PeraltIn = 4, LargosComercialesM = LargosMadera, PesoKgM = 2, PrecioPorM = 8.50 },
                new PerfilComercial { Nombre = "Tornillo 3\"x4\"", AnchoIn = 3, PeraltIn = 4, LargosComercialesM = LargosMadera, PesoKgM = 3, PrecioPorM = 12.00 },
                new PerfilComercial { Nombre = "Tornillo 4\"x4\"", AnchoIn = 4, PeraltIn = 4, LargosComercialesM = LargosMadera, PesoKgM = 4, PrecioPorM = 16.00 },
            },
        };

        /// <summary>
        /// Keeps the profiles that are at least as wide and as deep as required, within 1e-6. It
        /// then takes the lowest price per metre and, on a tie, the smaller section. Width and
        /// depth are never swapped. A 2x3.5 request returns the 2x4 from the default catalogue, and
        /// a request larger than every profile returns null.
        /// </summary>
        public PerfilComercial? PerfilParaSeccion(double anchoInReq, double peraltInReq)
        {
            return Perfiles
                .Where(p => p.AnchoIn + 1e-6 >= anchoInReq && p.PeraltIn + 1e-6 >= peraltInReq)
                .OrderBy(p => p.PrecioPorM)
                .ThenBy(p => p.SeccionM2)
                .FirstOrDefault();
        }
    }
}
