/*
 * Holds one country's steel standard and its commercial bar table. It answers weight-per-metre
 * queries through the shared PesosAcero calculation and matches free text to a bar size by its
 * designation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Norma de acero de un país: código, norma, grado por defecto, longitud comercial,
    /// traslape en diámetros y tabla comercial de barras con su designación.
    /// </summary>
    public sealed class NormaAcero : IRebarSchedule
    {
        private readonly List<RebarSize> _sizes;

        public NormaAcero(string codigo, string norma, string grado,
                          double longitudComercialM, double traslapeDiametros,
                          IEnumerable<RebarSize> barras)
        {
            Codigo = codigo;
            Norma = norma;
            GradoPorDefecto = grado;
            LongitudComercialM = longitudComercialM;
            TraslapeDiametros = traslapeDiametros;
            // The bars are copied into a private list at construction, so later changes to the
            // passed sequence do not change which sizes Sizes holds.
            _sizes = barras.ToList();
        }

        public string Codigo { get; }
        public string Norma { get; }
        public string GradoPorDefecto { get; }
        public double LongitudComercialM { get; }
        public double TraslapeDiametros { get; }
        public IReadOnlyList<RebarSize> Sizes => _sizes;

        public double WeightKgPerM(double diameterMm) => PesosAcero.PesoLinealKgM(diameterMm);

        public RebarSize Match(string designationOrName)
        {
            // Blank or null text has no match.
            if (string.IsNullOrWhiteSpace(designationOrName)) return null;
            string s = designationOrName.Trim();
            // Entries with an empty designation are skipped, because IndexOf finds an empty string
            // at 0 in any text and would match everything. Example: "Barra D13" contains both D1
            // and D13, and D13 wins. Designations of equal length keep table order, because the
            // sort is stable.
            return _sizes
                .Where(z => z.Designation.Length > 0 &&
                            s.IndexOf(z.Designation, StringComparison.OrdinalIgnoreCase) >= 0)
                // Gana la designación más larga contenida en el texto: "D13" antes
                // que "D1", "T16" antes que "T1".
                .OrderByDescending(z => z.Designation.Length)
                .FirstOrDefault();
        }
    }
}
