/*
 * Computes duct friction with a power-law formula, picks sizes from a standard catalog, and models
 * one reviewed duct segment with its measured values, design limits and verdict, all turned into
 * culture-aware display text. PipeSizing holds static helpers with no shared state, so they can be
 * called in any order. SegmentSizing only stores values and derives text and flags from them.
 * Flow, velocity, friction and required size of zero or less show a placeholder instead of a
 * number, and flow is multiplied by 1000 before formatting, so 0.25 m³/s is shown as 250. Round
 * ducts show their diameter, while every other shape shows width and height. A design limit of
 * zero or less turns its flag off, so VelocidadPasada stays false for any velocity when
 * VelocidadMaxMs is 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    /// <summary>
    /// Motor de dimensionamiento de ductos por fricción.
    /// </summary>
    /// <remarks>
    /// Ecuación de Hazen-Williams para conductos circulares:
    /// f = 0.022243 · V^1.852 / D^4.973 (f en Pa/m, V en m/s, D en m).
    /// </remarks>
    public static class PipeSizing
    {
        private const string MODULO = "SelreTix";

        /// <summary>Ecuación de Hazen-Williams. v en m/s, d en m. Resultado en Pa/m.</summary>
        private static double FriccionWilliams(double velocidadMs, double diametroM)
        {
            // Zero or negative input returns 0. Without this check, dividing by Math.Pow(0, 4.973)
            // would give infinity, and a negative base raised to a fractional power would give
            // NaN.
            if (velocidadMs <= 0 || diametroM <= 0) return 0;
            // Friction rises steeply as the diameter shrinks. At 5 m/s and 1 m the result is
            // 0.022243 × 19.70 ≈ 0.44 Pa/m. Halving the diameter to 0.5 m multiplies that by
            // 2^4.973 ≈ 31.4, giving about 13.8 Pa/m.
            return 0.022243 * Math.Pow(velocidadMs, 1.852) / Math.Pow(diametroM, 4.973);
        }

        /// <summary>Menor tamaño estándar cuya capacidad cubra el caudal.</summary>
        private static double TamanoCatalogo(double caudalNecesario, IList<double> catalogo)
        {
            // With no catalog, the required value is only rounded up, so 12.3 becomes 13.
            if (catalogo == null || catalogo.Count == 0) return Math.Ceiling(caudalNecesario);
            // Sorting ascending makes the first match the smallest size that fits, whatever the
            // input order. With {250, 100, 200} and 150 required, the sizes are checked as 100,
            // 200, 250, and 200 is returned. Duplicate sizes do no harm.
            foreach (double tamano in catalogo.OrderBy(t => t))
            {
                // The comparison uses >=, so a size exactly equal to the requirement is accepted.
                if (tamano >= caudalNecesario) return tamano;
            }
            // El caudal pide más que el catálogo entero: se propone el mayor disponible.
            return catalogo.Max();
        }

        /// <summary>Pies cúbicos por segundo (unidad interna del caudal) en metros cúbicos por segundo.</summary>
        private const double M3S_POR_PIE3S = 0.028316846592;

        /// <summary>
        /// Un diagnóstico por ducto: caudal, sección (redonda o rectangular con su diámetro
        /// equivalente), velocidad y fricción, frente a la velocidad máxima y la fricción objetivo;
        /// el diámetro necesario es el estándar que cumple las dos con ese caudal.
        /// </summary>
        public static List<SegmentSizing> Evaluate(Document doc, IEnumerable<Element> ductos, double friccionObjetivoPaM, double velocidadMaxMs, IList<double> serieMm)
        {
            var resultado = new List<SegmentSizing>();
            foreach (MEPCurve ducto in (ductos ?? Enumerable.Empty<Element>()).OfType<MEPCurve>())
            {
                var t = new SegmentSizing
                {
                    Id = ducto.Id,
                    Nombre = ducto.Name,
                    Sistema = ducto.MEPSystem?.Name ?? string.Empty,
                    Nivel = (doc?.GetElement(ducto.LevelId) as Level)?.Name ?? string.Empty,
                    CaudalM3s = (ducto.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0) * M3S_POR_PIE3S,
                    VelocidadMaxMs = velocidadMaxMs,
                    FriccionObjetivoPaM = friccionObjetivoPaM
                };
                double equivalenteM;
                if (ducto.Diameter > 0)
                {
                    t.Forma = DuctShape.Redondo;
                    equivalenteM = ducto.Diameter * 0.3048;
                    t.DiametroMm = equivalenteM * 1000;
                    t.AreaM2 = Math.PI * equivalenteM * equivalenteM / 4;
                }
                else
                {
                    t.Forma = DuctShape.Rectangular;
                    double a = ducto.Width * 0.3048, b = ducto.Height * 0.3048;
                    t.AnchoMm = a * 1000;
                    t.AltoMm = b * 1000;
                    t.AreaM2 = a * b;
                    equivalenteM = a + b > 0 ? 1.3 * Math.Pow(a * b, 0.625) / Math.Pow(a + b, 0.25) : 0;
                }
                t.EquivalenteMm = equivalenteM * 1000;
                if (t.CaudalM3s <= 0 || t.AreaM2 <= 0)
                {
                    t.Veredicto = DuctVerdict.SinCaudal;
                    resultado.Add(t);
                    continue;
                }
                t.VelocidadMs = t.CaudalM3s / t.AreaM2;
                t.FriccionPaM = FriccionWilliams(t.VelocidadMs, equivalenteM);
                double porFriccion = friccionObjetivoPaM > 0
                    ? Math.Pow(0.022243 * Math.Pow(4 * t.CaudalM3s / Math.PI, 1.852) / friccionObjetivoPaM, 1 / 8.677) : 0;
                double porVelocidad = velocidadMaxMs > 0 ? Math.Sqrt(4 * t.CaudalM3s / (Math.PI * velocidadMaxMs)) : 0;
                t.DiametroNecesarioMm = TamanoCatalogo(Math.Max(porFriccion, porVelocidad) * 1000, serieMm);
                bool rapida = velocidadMaxMs > 0 && t.VelocidadMs > velocidadMaxMs;
                bool friccion = friccionObjetivoPaM > 0 && t.FriccionPaM > friccionObjetivoPaM;
                t.Veredicto = rapida && friccion ? DuctVerdict.Ambos : rapida ? DuctVerdict.VelocidadAlta : friccion ? DuctVerdict.Subdimensionado : DuctVerdict.Correcto;
                resultado.Add(t);
            }
            return resultado;
        }

        /// <summary>Categorías de conductos que el motor revisa.</summary>
        public static readonly BuiltInCategory[] Categorias =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves
        };
    }

    /// <summary>
    /// Segmento de conducto revisado y su diagnóstico de dimensionamiento.
    /// </summary>
    public sealed class SegmentSizing
    {
        /// <summary>ElementId del conducto en Revit.</summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        /// <summary>Nombre del segmento.</summary>
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Sistema mecánico al que pertenece.</summary>
        public string Sistema { get; set; } = string.Empty;
        /// <summary>Nivel donde se ubica el segmento.</summary>
        public string Nivel { get; set; } = string.Empty;
        /// <summary>Forma geométrica del conducto.</summary>
        public DuctShape Forma { get; set; }
        /// <summary>Caudal del segmento en m³/s.</summary>
        public double CaudalM3s { get; set; }
        /// <summary>Ancho en milímetros (conductos rectangulares).</summary>
        public double AnchoMm { get; set; }
        /// <summary>Alto en milímetros (conductos rectangulares).</summary>
        public double AltoMm { get; set; }
        /// <summary>Diámetro en milímetros (conductos redondos).</summary>
        public double DiametroMm { get; set; }
        /// <summary>Área seccional en m².</summary>
        public double AreaM2 { get; set; }
        /// <summary>Diámetro equivalente en milímetros.</summary>
        public double EquivalenteMm { get; set; }
        /// <summary>Velocidad del aire en el segmento, en m/s.</summary>
        public double VelocidadMs { get; set; }
        /// <summary>Fricción unitaria real del segmento, en Pa/m.</summary>
        public double FriccionPaM { get; set; }
        /// <summary>Tamaño mínimo equivalente calculado, en milímetros.</summary>
        public double DiametroNecesarioMm { get; set; }
        /// <summary>Velocidad máxima de diseño del parámetro, en m/s.</summary>
        public double VelocidadMaxMs { get; set; }
        /// <summary>Fricción máxima de diseño del parámetro, en Pa/m.</summary>
        public double FriccionObjetivoPaM { get; set; }
        /// <summary>Diagnóstico del segmento.</summary>
        public DuctVerdict Veredicto { get; set; }

        /// <summary>Texto de la forma.</summary>
        public string FormaTexto => Forma == DuctShape.Redondo
            ? Lang.Get(StringTable.CachedString425())
            : Lang.Get(StringTable.CachedString424());

        /// <summary>Caudal (m³/s × 1000) con su unidad.</summary>
        public string CaudalTexto => CaudalM3s <= 0 ? StringTable.GetString268()
            : (CaudalM3s * 1000).ToString(StringTable.GetString285(), CultureInfo.CurrentCulture) + StringTable.CachedString426();

        /// <summary>Tamaño en milímetros.</summary>
        public string TamanoTexto => Forma == DuctShape.Redondo
            ? DiametroMm.ToString(StringTable.GetString269(), CultureInfo.CurrentCulture) + StringTable.GetString270()
            : AnchoMm.ToString(StringTable.GetString269(), CultureInfo.CurrentCulture) + StringTable.CachedString427()
              + AltoMm.ToString(StringTable.GetString269(), CultureInfo.CurrentCulture) + StringTable.GetString270();

        /// <summary>Velocidad del aire en m/s.</summary>
        public string VelocidadTexto => VelocidadMs <= 0 ? StringTable.GetString268()
            : VelocidadMs.ToString(StringTable.GetString271(), CultureInfo.CurrentCulture) + StringTable.CachedString428();

        /// <summary>Fricción real del segmento en Pa/m.</summary>
        public string FriccionTexto => FriccionPaM <= 0 ? StringTable.GetString268()
            : FriccionPaM.ToString(StringTable.GetString267(), CultureInfo.CurrentCulture);

        /// <summary>Tamaño mínimo equivalente calculado.</summary>
        public string NecesarioTexto => DiametroNecesarioMm <= 0 ? StringTable.GetString268()
            : DiametroNecesarioMm.ToString(StringTable.GetString269(), CultureInfo.CurrentCulture) + StringTable.GetString270();

        /// <summary>Indica si la velocidad excede el límite de diseño.</summary>
        public bool VelocidadPasada => VelocidadMaxMs > 0 && VelocidadMs > VelocidadMaxMs;

        /// <summary>Indica si la fricción excede la fricción unitaria del parámetro.</summary>
        public bool FriccionPasada => FriccionObjetivoPaM > 0 && FriccionPaM > FriccionObjetivoPaM;

        /// <summary>Diagnóstico con su actuación sugerida.</summary>
        public string VeredictoTexto
        {
            get
            {
                // The text depends only on the stored Veredicto. It is not recomputed from
                // VelocidadPasada or FriccionPasada, so it shows whatever verdict was last
                // assigned.
                switch (Veredicto)
                {
                    case DuctVerdict.Correcto:       return Lang.Get(StringTable.CachedString429());
                    case DuctVerdict.VelocidadAlta:  return Lang.Get(StringTable.CachedString430());
                    case DuctVerdict.Subdimensionado:return Lang.Get(StringTable.CachedString431());
                    case DuctVerdict.Ambos:          return Lang.Get(StringTable.CachedString432());
                    // Any value outside the four named cases falls to this generic text.
                    default:                         return Lang.Get(StringTable.CachedString433());
                }
            }
        }
    }
}
