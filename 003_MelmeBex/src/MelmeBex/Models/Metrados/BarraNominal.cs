/*
 * Matches a rebar diameter in millimetres to the closest bar of a chosen schedule, then derives a
 * label and a weight per metre from that match. Buscar is the only lookup: Etiqueta and
 * PesoPorMetro both call it. When it returns null, the label falls back to the diameter printed in
 * millimetres and the weight falls back to PesosAcero.PesoLinealKgM.
 */
using System;
using System.Globalization;
using MelmeBex.Models.Metrados.Regional;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Busca la barra nominal de una varilla dentro de la tabla normativa elegida.
    /// </summary>
    /// <remarks>
    /// Compara el diámetro con el de cada barra de la tabla y con sus diámetros alternos, se queda
    /// con la más cercana y solo la acepta dentro de <see cref="ToleranciaMm"/>. Las barras que no
    /// pertenecen a la tabla elegida se calculan con π·d²·ρ/4.
    /// </remarks>
    public static class BarraNominal
    {
        /// <summary>Tolerancia en milímetros al buscar una barra en la norma.</summary>
        public const double ToleranciaMm = 0.3;

        /// <summary>
        /// Returns null for a non-positive diameter, for a null schedule, and when the closest bar
        /// is more than ToleranciaMm away. A bar's distance is the smallest of the gaps to its main
        /// diameter and to each alias. Because the comparison is strict, ties keep the earlier bar.
        /// Example: 12.5 mm against bars of 12 and 12.7 mm gives gaps 0.5 and 0.2, so 12.7 wins and
        /// is accepted since 0.2 ≤ 0.3.
        /// </summary>
        public static RebarSize Buscar(double diametroMm, IRebarSchedule norma)
        {
            if (diametroMm <= 0 || norma == null) return null;
            RebarSize mejor = null;
            var mejorDif = double.MaxValue;
            foreach (var tam in norma.Sizes)
            {
                var dif = Math.Abs(tam.DiameterMm - diametroMm);
                foreach (var alias in tam.AliasMm)
                    dif = Math.Min(dif, Math.Abs(alias - diametroMm));
                if (dif < mejorDif) { mejorDif = dif; mejor = tam; }
            }
            return mejorDif <= ToleranciaMm ? mejor : null;
        }

        /// <summary>
        /// Etiqueta de la barra según la norma elegida; si el diámetro no entra en ella, el
        /// diámetro en milímetros.
        /// </summary>
        public static string Etiqueta(double diametroMm, IRebarSchedule norma)
        {
            var tam = Buscar(diametroMm, norma);
            if (tam != null) return tam.Designation;
            // Uses one optional decimal with a point, so 9.525 prints as "9.5mm". Zero or a
            // negative diameter gives an empty label.
            return diametroMm > 0 ? diametroMm.ToString("0.#", CultureInfo.InvariantCulture) + "mm" : "";
        }

        /// <summary>
        /// Peso lineal en kg/m de la barra: el de la norma que casó con el diámetro, y, si no casó,
        /// el calculado con π·d²·ρ/4. <paramref name="deNorma"/> indica de cuál se trata.
        /// </summary>
        public static double PesoPorMetro(double diametroMm, IRebarSchedule norma, out bool deNorma)
        {
            var tam = Buscar(diametroMm, norma);
            // A matched bar whose nominal weight is zero or negative counts as unmatched, so the
            // computed weight is returned and deNorma is false.
            deNorma = tam != null && tam.NominalKgPerM > 0;
            return deNorma ? tam.NominalKgPerM : PesosAcero.PesoLinealKgM(diametroMm);
        }
    }
}
