/*
 * Designs the bottom form of a concrete beam and its shoring. Disenar first adds the concrete
 * weight ρ·g·h, the formwork weight and the construction live load, raising the total to the
 * design minimum if it falls short. It spreads that load across the beam width, finds the
 * bottom-form spacing as a continuous beam, and finds the spacing the shore can carry against
 * crushing or Euler buckling. It adopts the smaller spacing and checks the header as a cantilever
 * on each side of the shore. CondicionesCargaFondo and SistemaFondo carry the inputs,
 * ResultadoDisenoFondo collects every intermediate value, and ConstruirMemoria writes them out in
 * that order.
 */
using System;
using System.Globalization;
using System.Text;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Condiciones de la carga vertical sobre el fondo: el concreto (ρ·g·h) más el peso del
    /// encofrado, la sobrecarga de obra y el mínimo de diseño del total.
    /// </summary>
    public sealed class CondicionesCargaFondo
    {
        /// <summary>
        /// Densidad del concreto fresco ρ [kg/m³]: p[kPa] = ρ[kg/m³]·g[m/s²]·h[m]/1000.
        /// </summary>
        public double DensidadKgM3 { get; set; } = 2400.0;

        /// <summary>Peso propio del encofrado, presión [kPa].</summary>
        public double PesoEncofradoKPa { get; set; } = 0.5;

        /// <summary>Sobrecarga por personal y equipo de colado [kPa].</summary>
        public double SobrecargaObraKPa { get; set; } = 2.4;

        /// <summary>Mínimo ACI de la carga total de diseño [kPa].</summary>
        public double MinimoTotalKPa { get; set; } = 4.8;

        /// <summary>Valida que los parámetros de la carga tengan rango físico.</summary>
        public void Validar()
        {
            // Density must be strictly positive, while the added loads and the minimum may be
            // zero. A zero minimum means the computed total always governs.
            if (DensidadKgM3 <= 0) throw new ArgumentOutOfRangeException(nameof(DensidadKgM3));
            if (PesoEncofradoKPa < 0) throw new ArgumentOutOfRangeException(nameof(PesoEncofradoKPa));
            if (SobrecargaObraKPa < 0) throw new ArgumentOutOfRangeException(nameof(SobrecargaObraKPa));
            if (MinimoTotalKPa < 0) throw new ArgumentOutOfRangeException(nameof(MinimoTotalKPa));
        }
    }

    /// <summary>
    /// Sistema de fondo de viga: dimensiones de la viga, fondo, cabezal, pie derecho y sus
    /// materiales.
    /// </summary>
    public sealed class SistemaFondo
    {
        /// <summary>Ancho de la viga [m].</summary>
        public double AnchoVigaM { get; set; } = 0.30;

        /// <summary>Peralte de la viga [m].</summary>
        public double PeraltVigaM { get; set; } = 0.60;

        /// <summary>Fondo del molde (sección 0.30 m × 19 mm).</summary>
        public SeccionRectangular Fondo { get; set; } = new SeccionRectangular(0.3, 0.019);

        /// <summary>Material del fondo.</summary>
        public MaderaEstructural MaterialFondo { get; set; } = MaderaEstructural.GrupoC;

        /// <summary>Cabezal bajo el fondo: 2"×4".</summary>
        public SeccionRectangular Cabezal { get; set; } = SeccionRectangular.DesdePulgadas(2.0, 4.0);

        /// <summary>Material del cabezal.</summary>
        public MaderaEstructural MaterialCabezal { get; set; } = MaderaEstructural.GrupoC;

        /// <summary>Pie derecho: 3"×3".</summary>
		public SeccionRectangular Puntal { get; set; } = SeccionRectangular.DesdePulgadas(3.0, 3.0);

        /// <summary>Material del puntal.</summary>
        public MaderaEstructural MaterialPuntal { get; set; } = MaderaEstructural.GrupoC;

        /// <summary>Altura libre del pie derecho [m].</summary>
        public double AlturaPuntalM { get; set; } = 2.5;

        /// <summary>
        /// Voladizo del cabezal a cada lado del pie derecho [m]. Por defecto 0.1 m.
        /// </summary>
        public double VoladizoCabezalM { get; set; } = 0.1;

        /// <summary>Relación de deflexión del fondo (L/360).</summary>
        public double RelacionDeflexion { get; set; } = 360.0; 

        /// <summary>Factor de seguridad a pandeo de Euler del pie derecho.</summary>
        public double FactorSeguridadPandeo { get; set; } = 3.0;

        /// <summary>Coeficiente de longitud efectiva K del pie derecho (pasador–pasador).</summary>
        public double CoefLongitudEfectiva { get; set; } = 1.0;
    }

    /// <summary>
    /// Resultado del diseño del fondo de viga: carga, madera que gobierna y separación adoptada
    /// (la menor que permiten el fondo y el pie derecho), con la verificación del cabezal.
    /// </summary>
    public sealed class ResultadoDisenoFondo
    {
        /// <summary>Carga vertical total de diseño [kPa] (ya envuelta por el mínimo).</summary>
        public double CargaKPa { get; set; }

        /// <summary>Parte del concreto (ρ·g·h) [kPa].</summary>
        public double CargaConcretoKPa { get; set; }

        /// <summary>Peso propio del encofrado [kPa].</summary>
        public double CargaEncofradoKPa { get; set; }

        /// <summary>Sobrecarga de personal y equipo [kPa].</summary>
        public double SobrecargaKPa { get; set; }

        /// <summary>True cuando el mínimo de diseño envolvió al total calculado.</summary>
        public bool GobiernaMinimoACI { get; set; }

        /// <summary>Separación adoptada entre cabezales [m] (la menor de fondo y pie derecho).</summary>
        public double SepCabezalesM { get; set; }

        /// <summary>Separación máxima del fondo como viga continua [m].</summary>
        public double SepPorFondoM { get; set; }

        /// <summary>Criterio de la madera que gobierna la separación del fondo.</summary>
        public CriterioGobierna GobiernaFondo { get; set; }

        /// <summary>Separación máxima por la resistencia del pie derecho (aplastamiento o pandeo) [m].</summary>
        public double SepPorPuntalM { get; set; }

        /// <summary>True cuando el pie derecho, y no el fondo, fija la separación adoptada.</summary>
        public bool GobiernaPuntal { get; set; }

        /// <summary>Carga por pie derecho con la separación adoptada [N].</summary>
        public double CargaPuntalN { get; set; }

        /// <summary>Capacidad admisible del pie derecho [N] (aplastamiento o pandeo de Euler).</summary>
        public double CargaAdmisiblePuntalN { get; set; }

        /// <summary>True cuando el pandeo, y no el aplastamiento, gobierna el pie derecho.</summary>
        public bool PuntalGobiernaPandeo { get; set; }

        /// <summary>Utilización del pie derecho con la separación adoptada (≤ 1 cumple).</summary>
        public double UtilizacionPuntal { get; set; }

        /// <summary>Utilización del cabezal (≤ 1 cumple).</summary>
        public double UtilizacionCabezal { get; set; }

        /// <summary>True cuando el cabezal cumple a flexión (utilización ≤ 1).</summary>
        public bool CabezalCumple => UtilizacionCabezal <= 1.0;

        /// <summary>Memoria del diseño paso a paso (carga → fondo → pie derecho → cabezal).</summary>
        public string Memoria { get; set; } = "";
    }

    /// <summary>
    /// Diseño del fondo de viga: la carga vertical (concreto + encofrado + sobrecarga, con el
    /// mínimo de diseño) se reparte en el fondo como viga continua sobre los cabezales; el pie
    /// derecho se verifica a aplastamiento y pandeo, y el cabezal a flexión en voladizo.
    /// </summary>
    public static class DisenoEncofradoFondo
    {
        /// <summary>
        /// Standard gravity in m/s². It converts kg/m³ times metres into pressure, and in the
        /// report it converts kPa to tf/m².
        /// </summary>
        private const double G = 9.80665;

        /// <summary>
        /// Diseña el fondo de viga: carga vertical, separación máxima del fondo como viga
        /// continua, separación adoptada = la menor que permiten el fondo y el pie derecho
        /// (aplastamiento / pandeo de Euler), y utilización a flexión del cabezal.
        /// </summary>
        public static ResultadoDisenoFondo Disenar(SistemaFondo sis, CondicionesCargaFondo cond)
        {
            if (sis == null) throw new ArgumentNullException(nameof(sis));
            if (cond == null) throw new ArgumentNullException(nameof(cond));
            // Load parameters are validated before any use, so a negative weight or density stops
            // the design instead of producing a negative load.
            cond.Validar();
            // Beam width multiplies into wLin, which later divides the shore capacity. Shore
            // height is squared in the Euler denominator. Both must therefore be positive.
            if (sis.AnchoVigaM <= 0) throw new ArgumentOutOfRangeException(nameof(sis.AnchoVigaM));
            if (sis.AlturaPuntalM <= 0) throw new ArgumentOutOfRangeException(nameof(sis.AlturaPuntalM));

            // 1) Carga vertical
            double qConcreto = cond.DensidadKgM3 * G * sis.PeraltVigaM / 1000.0;   // ρ·g·h [kPa]
            // Example with the defaults: 2400·9.80665·0.60/1000 = 14.12 kPa of concrete, plus 0.5
            // and 2.4, gives 17.02 kPa. That exceeds 4.8, so the minimum does not govern. Over a
            // 0.30 m width this becomes 17 020 Pa·0.30 = 5106 N/m.
            double qSuma     = qConcreto + cond.PesoEncofradoKPa + cond.SobrecargaObraKPa;
            // The comparison is strict, so when the sum equals the minimum, minimoManda stays
            // false. The adopted value is the same either way.
            bool minimoManda = qSuma < cond.MinimoTotalKPa;
            double qKPa      = minimoManda ? cond.MinimoTotalKPa : qSuma;              // [kPa]
            double qPa       = qKPa * 1000.0;                                          // N/m²

            // 2) Carga lineal sobre el fondo en todo el ancho de la viga.
            double wLin = qPa * sis.AnchoVigaM;                                         // N/m

            // 3) Fondo como viga continua.
            ResultadoTramo fondo = VigaContinua.SeparacionMaxima(
                wLin, sis.Fondo, sis.MaterialFondo, sis.RelacionDeflexion);

            // 4) Pie derecho: capacidad por aplastamiento y pandeo de Euler → separación
            //    máxima por esa vía.
            double nAdm = sis.MaterialPuntal.CompresionPa * sis.Puntal.AreaM2;          // N
            // Effective length is K times the free height. With the defaults this is 1.0·2.5 = 2.5
            // m.
            double efM  = sis.CoefLongitudEfectiva * sis.AlturaPuntalM;                 // m
            // Euler critical load is π²·E·I/(K·L)². It uses the smaller moment of inertia, so the
            // shore is checked about its weaker axis.
            double pcrEuler = System.Math.PI * System.Math.PI * sis.MaterialPuntal.ElasticidadPa
                              * sis.Puntal.InerciaMinM4 / (efM * efM);                  // N
            // The safety factor is held at no less than 1. A factor below 1 can never raise
            // capacity above the raw Euler load, and a zero or negative factor cannot cause a
            // division by zero.
            double nPandeo = pcrEuler / System.Math.Max(1.0, sis.FactorSeguridadPandeo);
            // Strict comparison: when the buckling and crushing capacities are equal, crushing is
            // reported as governing.
            bool mandaPandeo = nPandeo < nAdm;
            double admEfectiva = System.Math.Min(nAdm, nPandeo);
            // Each shore carries the line load over one spacing, so capacity divided by wLin gives
            // the largest spacing it allows. For example, 20 000 N / 5106 N/m = 3.92 m.
            double sepPuntal = admEfectiva / wLin;                                      // m

            // 5) Adoptada = la menor.
            bool gobiernaPuntal = sepPuntal < fondo.SeparacionMaxM;
            // The adopted spacing is the smaller of the two limits. On a tie, gobiernaPuntal is
            // false, so the bottom form is reported as governing.
            double sep = System.Math.Min(fondo.SeparacionMaxM, sepPuntal);
            // The shore's tributary load is the line load times the adopted spacing.
            double cargaPuntalN = wLin * sep;                                           // N
            // When the shore sets the spacing, this ratio comes out exactly 1. Otherwise it is
            // below 1. A zero capacity gives infinity rather than dividing 0 by 0, so the report
            // shows NO CUMPLE.
            double utilPuntal = admEfectiva > 0 ? cargaPuntalN / admEfectiva : double.PositiveInfinity;

            // 6) Cabezal en voladizo a cada lado del pie derecho: L = AnchoVigaM/2 + Voladizo.
            double longCabezal = sis.AnchoVigaM / 2.0 + sis.VoladizoCabezalM;           // m
            // The header takes q times the spacing per metre and acts as a cantilever of length L,
            // so M = q·s·L²/2. With the defaults, L = 0.15 + 0.1 = 0.25 m. At s = 0.5 m: 17
            // 020·0.5·0.0625/2 = 266 N·m.
            double MmaxCab = qPa * sep * longCabezal * longCabezal / 2.0;
            // Allowable bending moment is the material's bending strength times the section
            // modulus.
            double MAdmCab = sis.MaterialCabezal.FlexionPa * sis.Cabezal.ModuloSeccionM3;
            // A zero allowable moment gives infinite utilization, so CabezalCumple is false and
            // the report shows NO CUMPLE.
            double utilCabezal = MAdmCab > 0 ? MmaxCab / MAdmCab : double.PositiveInfinity;

            // 7) Memoria
            string memoria = ConstruirMemoria(sis, cond, qKPa, qConcreto,
                                              minimoManda, fondo, sep,
                                              sepPuntal, gobiernaPuntal, cargaPuntalN, admEfectiva,
                                              mandaPandeo, utilPuntal,
                                              utilCabezal);

            // Both candidate spacings are returned alongside the adopted one, so a caller can see
            // how far the non-governing limit lies from the governing one.
            return new ResultadoDisenoFondo
            {
                CargaKPa                = qKPa,
                CargaConcretoKPa        = qConcreto,
                CargaEncofradoKPa       = cond.PesoEncofradoKPa,
                SobrecargaKPa           = cond.SobrecargaObraKPa,
                GobiernaMinimoACI       = minimoManda,
                SepCabezalesM           = sep,
                SepPorFondoM = fondo.SeparacionMaxM,
                GobiernaFondo           = fondo.Gobierna,
                SepPorPuntalM           = sepPuntal,
                GobiernaPuntal          = gobiernaPuntal,
                CargaPuntalN            = cargaPuntalN,
                CargaAdmisiblePuntalN   = admEfectiva,
                PuntalGobiernaPandeo    = mandaPandeo,
                UtilizacionPuntal       = utilPuntal,
                UtilizacionCabezal      = utilCabezal,
                Memoria                 = memoria,
            };
        }

        // ----------------------------- helpers -----------------------------

        private static string ConstruirMemoria(SistemaFondo sis, CondicionesCargaFondo cond,
                                               double q, double qConcreto, bool minimoManda,
                                               ResultadoTramo fondo, double sep,
                                               double sepPorPuntal, bool gobiernaPuntal,
                                               double cargaPuntal, double nAdm, bool mandaPandeo,
                                               double utilPuntal,
                                               double utilCabezal)
        {
            // Invariant culture keeps the decimal point in every figure, independent of the
            // machine's locale.
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("MEMORIA DE CÁLCULO — FONDO DE VIGA (ACI 347R / ACI SP-4)");
            sb.AppendLine("================================================================");
            sb.AppendLine();
            sb.AppendLine("1. CARGAS VERTICALES SOBRE EL FONDO");
            // The 9.81 in this line is fixed text for display. qConcreto itself was computed with
            // G.
            sb.AppendLine("   Concreto  ρ·g·h = " + cond.DensidadKgM3.ToString("0", inv)
                + "·9.81·" + sis.PeraltVigaM.ToString("0.###", inv)
                + " = " + qConcreto.ToString("0.00", inv) + " kPa");
            sb.AppendLine("   Encofrado (peso propio)       = " + cond.PesoEncofradoKPa.ToString("0.00", inv) + " kPa");
            sb.AppendLine("   Sobrecarga de obra            = " + cond.SobrecargaObraKPa.ToString("0.00", inv) + " kPa");
            // Dividing by G turns kPa into tf/m². For example, 17.02 kPa / 9.80665 = 1.74 tf/m².
            sb.AppendLine("   → q = " + q.ToString("0.00", inv) + " kPa ("
                + (q / G).ToString("0.00", inv) + " tf/m²)"
                + (minimoManda ? "  [gobierna el mínimo ACI de " + cond.MinimoTotalKPa.ToString("0.0", inv) + " kPa]" : ""));
            sb.AppendLine();
            sb.AppendLine("2. SEPARACIÓN DE CABEZALES (fondo como viga continua)");

            sb.AppendLine("   → s ≤ " + (fondo.SeparacionMaxM * 1000).ToString("0", inv)
                + " mm  [gobierna: " + Es(fondo.Gobierna) + "]");
            sb.AppendLine();

            sb.AppendLine("3. PIE DERECHO (aplastamiento y pandeo de Euler)");
            sb.AppendLine("   Longitud libre = " + sis.AlturaPuntalM.ToString("0.##", inv)
                + " m, K = " + sis.CoefLongitudEfectiva.ToString("0.##", inv)
                + ", FS pandeo = " + sis.FactorSeguridadPandeo.ToString("0.#", inv));
            // The nAdm passed in here is the effective capacity, the lesser of crushing and
            // buckling, shown in kN.
            sb.AppendLine("   Capacidad admisible = " + (nAdm / 1000.0).ToString("0.0", inv)
                + " kN  [gobierna: " + (mandaPandeo ? "PANDEO" : "aplastamiento") + "]");
            // This is the spacing allowed by the shore alone, before the minimum with the bottom
            // form is taken.
            sb.AppendLine("   → permite s ≤ " + (sepPorPuntal * 1000).ToString("0", inv) + " mm");
            sb.AppendLine();

            sb.AppendLine("4. SEPARACIÓN ADOPTADA");
            sb.AppendLine("   s = " + (sep * 1000).ToString("0", inv) + " mm  [la fija: "
                + (gobiernaPuntal ? "el pie derecho" : "el fondo") + "]");
            // Utilization is shown as a rounded percentage. The pass threshold of ≤ 1.0 matches
            // the one used for the header and for CabezalCumple.
            sb.AppendLine("   Carga por pie derecho = " + (cargaPuntal / 1000.0).ToString("0.0", inv)
                + " kN, utilización = " + (utilPuntal * 100.0).ToString("0", inv)
                + " %  [" + (utilPuntal <= 1.0 ? "CUMPLE" : "NO CUMPLE") + "]");
            sb.AppendLine();

            sb.AppendLine("5. VERIFICACIÓN DEL CABEZAL (voladizo a cada lado del pie derecho)");
            // Header utilization uses the same ≤ 1.0 threshold as
            // ResultadoDisenoFondo.CabezalCumple, so the report and the result flag agree.
            sb.AppendLine("   Utilización a flexión = " + (utilCabezal * 100.0).ToString("0", inv)
                + " %  [" + (utilCabezal <= 1.0 ? "CUMPLE" : "NO CUMPLE") + "]");

            return sb.ToString();
        }

        /// <summary>
        /// Criteria not listed here print their enum name.
        /// </summary>
        private static string Es(CriterioGobierna c)
            => c switch
            {
                CriterioGobierna.Flexion   => "flexión",
                CriterioGobierna.Corte     => "corte",
                CriterioGobierna.Deflexion => "deflexión",
                _                          => c.ToString(),
            };
    }
}
