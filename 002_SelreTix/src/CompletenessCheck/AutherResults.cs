/*
 * Holds row objects for two result tables: drainage-unit entries per type and per system, and pipe
 * sizing results. Each row exposes culture-formatted text properties for display. Values are
 * stored as numbers and formatted through localized format strings from Lang, and most
 * non-positive values show as the empty text. DuctSystemEntry shares one static system index
 * across all rows, so changing SistemaActivo switches which of the four per-system values every
 * row shows and edits.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using SelreTix.Localization;
using Electrical.Catalog;

namespace CompletenessCheck
{
    public sealed class DuctSystemEntry
    {
        public ElementId TipoId { get; set; } = ElementId.InvalidElementId;

        public string Nombre { get; set; } = Lang.Get("misc.empty");

        public int Cuantos { get; set; }

        public double Unidades { get; set; }

        /// <summary>
        /// One drainage-unit value per system, fixed at four slots and addressed through Indice.
        /// </summary>
        public double[] DuPorSistema { get; } = new double[4];

        /// <summary>
        /// Static and shared by every entry, so set it before reading or writing DuTexto on any
        /// row.
        /// </summary>
        public static int SistemaActivo { get; set; }

        public string CuantosTexto => Cuantos.ToString(CultureInfo.CurrentCulture);

        public string DuTexto
        {
            get
            {
                double value = DuPorSistema[Indice];
                // Zero or negative values show as the empty text, so entering 0 stores 0 but then
                // displays blank.
                return value <= 0
                    ? Lang.Get("misc.empty")
                    : value.ToString(Lang.Get("udesague.format"), CultureInfo.CurrentCulture);
            }
            set
            {
                // Input that does not parse in the current culture, or that is negative, is
                // ignored and the previous value stays.
                if (double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out double number) && number >= 0)
                    DuPorSistema[Indice] = number;
            }
        }

        /// <summary>
        /// Out-of-range indexes fall back to slot 0. With SistemaActivo = 5, DuTexto reads and
        /// writes DuPorSistema[0].
        /// </summary>
        private static int Indice => SistemaActivo >= 0 && SistemaActivo <= 3 ? SistemaActivo : 0;

        public string UnidadesTexto
        {
            // Unlike DuTexto, zero units are formatted as a number rather than shown empty.
            get => Unidades.ToString(Lang.Get("und.format"), CultureInfo.CurrentCulture);
            set
            {
                if (double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out double number) && number >= 0)
                    Unidades = number;
            }
        }
    }

    public sealed class SizingResult
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Get-only list, so callers fill it in place and cannot replace it.
        /// </summary>
        public List<ElementId> Tramos { get; } = new List<ElementId>();

        public string Sistema { get; set; } = Lang.Get("misc.empty");

        public string NivelInferior { get; set; } = Lang.Get("misc.empty");

        public double DiametroMm { get; set; }

        public double AlturaM { get; set; }

        public int Aparatos { get; set; }

        public double Unidades { get; set; }

        public double DiametroNecesarioMm { get; set; }

        public double CaudalLs { get; set; }

        public SizingMethod Metodo { get; set; }

        public Verdict Veredicto { get; set; }

        /// <summary>
        /// Flow shows empty for the Pdu method or when no positive flow is set, so Pdu with 2.5 l/s
        /// still shows empty.
        /// </summary>
        public string CaudalTexto => Metodo == SizingMethod.Pdu || CaudalLs <= 0
            ? Lang.Get("misc.empty")
            : CaudalLs.ToString(Lang.Get("auther.lps.format"), CultureInfo.CurrentCulture);

        public string DiametroTexto
            => DiametroMm.ToString(Lang.Get("mm.format"), CultureInfo.CurrentCulture) + Lang.Get("mm.unit");

        /// <summary>
        /// DiametroTexto always prints the number with its unit, while the required diameter shows
        /// empty until it is positive.
        /// </summary>
        public string NecesarioTexto => DiametroNecesarioMm <= 0
            ? Lang.Get("misc.empty")
            : DiametroNecesarioMm.ToString(Lang.Get("mm.format"), CultureInfo.CurrentCulture) + Lang.Get("mm.unit");

        public string AlturaTexto => AlturaM.ToString(Lang.Get("m.format"), CultureInfo.CurrentCulture);

        public string UnidadesTexto => Unidades.ToString(Lang.Get("und.format"), CultureInfo.CurrentCulture);

        public string AparatosTexto => Aparatos.ToString(CultureInfo.CurrentCulture);

        public string VeredictoTexto
        {
            get
            {
                switch (Veredicto)
                {
                    case Verdict.Suficiente:
                        return Lang.Get("auther.verdict.suficiente");
                    case Verdict.Justo:
                        return Lang.Get("auther.verdict.justo");
                    case Verdict.Insuficiente:
                        return Lang.Get("auther.verdict.insuficiente");
                    // Any Verdict value besides the three named ones gets the auther.verdict.sin
                    // text.
                    default:
                        return Lang.Get("auther.verdict.sin");
                }
            }
        }
    }
}
