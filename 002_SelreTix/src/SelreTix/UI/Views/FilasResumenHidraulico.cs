/*
 * Row types for the plumbing summary: fixture counts with their assigned load, material
 * coefficients, and per-segment hydraulic results kept as preformatted strings.
 */
using System.Globalization;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    public sealed class FilaTipoAparato
    {
        public int Cantidad { get; set; }

        public FixtureLoad Asignado { get; set; }

        /// <summary>
        /// Shows a dash when no FixtureLoad is assigned. Otherwise it shows Total with at most two
        /// decimals in the current culture: 1.5 appears as "1,5" under a comma-decimal culture, and
        /// 3 appears as "3".
        /// </summary>
        public string UgTexto =>
            Asignado == null ? "—" : Asignado.Total.ToString("0.##", CultureInfo.CurrentCulture);

        public string Tipo { get; set; } = "";
    }

    public sealed class FilaCoeficiente
    {
        public string Material { get; set; } = "";
        public string Coefficient { get; set; } = "";
    }

    /// <summary>
    /// Every field is a string that defaults to empty, so values arrive already formatted and unset
    /// columns show blank.
    /// </summary>
    public sealed class FilaTramoHid
    {
        public string Tramo { get; set; } = "";
        public string Ug { get; set; } = "";
        public string Caudal { get; set; } = "";
        public string Diametro { get; set; } = "";
        public string Velocidad { get; set; } = "";
        public string Perdida { get; set; } = "";
        public string Presion { get; set; } = "";
    }
}
