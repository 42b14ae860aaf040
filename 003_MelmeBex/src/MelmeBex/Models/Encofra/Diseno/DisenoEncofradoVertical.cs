/*
 * Sizes vertical formwork in one top-down pass. Disenar turns the pour conditions into a design
 * pressure. It then calls VigaContinua.SeparacionMaxima three times, and each spacing found
 * becomes the tributary width that loads the next piece, from sheathing to studs to wales. The
 * wale result sets the tie spacing, which is shortened when the tie force would exceed
 * CapacidadTiranteN. SistemaVertical holds the editable sections, materials and limits read by
 * this pass. Every computed spacing, governing criterion and tie check is copied into a new
 * ResultadoDisenoVertical, together with a text report built by ConstruirMemoria.
 */
using System;
using System.Text;
using System.Globalization;

namespace MelmeBex.Models.Encofra.Diseno
{
    /// <summary>
    /// Sistema constructivo del encofrado vertical y materiales de cada pieza.
    /// Predefinidos coherentes con el uso de una obra; todos editables.
    /// </summary>
    public sealed class SistemaVertical
    {
        // ── Geometría constructiva ───────────────────────────────
        /// <summary>Forro: tablero, triplay o metalon.</summary>
        public SeccionRectangular Forro { get; set; } = new SeccionRectangular(1.0, 0.018);
        /// <summary>
        /// The default is the shared static TriplayFenolico instance, so setting properties on it
        /// changes every system that still points at it.
        /// </summary>
        public MaderaEstructural MaterialForro { get; set; } = MaderaEstructural.TriplayFenolico;

        /// <summary>Barrote: listón de madera que sostiene el forro a flexión.</summary>
        public SeccionRectangular Barrote { get; set; } = SeccionRectangular.DesdePulgadas(2, 3);
        /// <summary>
        /// Also the shared GrupoC instance; edit a copy, not this object, to change one system
        /// only.
        /// </summary>
        public MaderaEstructural MaterialBarrote { get; set; } = MaderaEstructural.GrupoC;

        /// <summary>Solera: viga horizontal recta que sostiene los barrotes y recibe los tirantes.</summary>
        public SeccionRectangular Solera { get; set; } = SeccionRectangular.DesdePulgadas(2, 4);
        /// <summary>
        /// Only MaterialSolera.Doble halves the load each wale takes in Disenar; any other value
        /// treats the wale as single.
        /// </summary>
        public MaterialSolera MaterialSoleraDoble { get; set; } = MaterialSolera.Doble;
        public MaderaEstructural MaterialSoleraMadera { get; set; } = MaderaEstructural.GrupoC;

        /// <summary>Capacidad admisible de trabajo del tirante, en N.</summary>
        public double CapacidadTiranteN { get; set; } = 35_000.0;   // ≈ 3.57 tf

        /// <summary>Denominador de la condición l/(relación): 360 típico en formaletería.</summary>
        public double RelacionDeflexion { get; set; } = 360.0;
    }

    /// <summary>Resultado del dimensionado de encofrado vertical.</summary>
    public sealed class ResultadoDisenoVertical
    {
        /// <summary>
        /// Stays null until Disenar fills it with the result of PresionConcreto.Calcular.
        /// </summary>
        public ResultadoPresion Presion { get; set; } = null;
        /// <summary>Separación máxima (m) entre barrotes a lo largo de la solera.</summary>
        public double SepBarrotesM { get; set; }
        /// <summary>
        /// Criterion reported by the sheathing calculation that fixed SepBarrotesM.
        /// </summary>
        public CriterioGobierna GobiernaForro { get; set; }

        /// <summary>Separación máxima (m) entre soleras a lo largo de la altura.</summary>
        public double SepSolerasM { get; set; }
        /// <summary>
        /// Criterion reported by the stud calculation that fixed SepSolerasM.
        /// </summary>
        public CriterioGobierna GobiernaBarrote { get; set; }

        /// <summary>Separación máxima (m) entre tirantes a lo largo de la solera.</summary>
        public double SepTirantesM { get; set; }
        /// <summary>
        /// Describes the wale spacing before any tie-capacity cut, so SepTirantesM can be smaller
        /// than what this criterion alone allows.
        /// </summary>
        public CriterioGobierna GobiernaSolera { get; set; }

        /// <summary>Fuerza de diseño por tirante (N): p · s_solera · s_tirante.</summary>
        public double FuerzaTiranteN { get; set; }

        /// <summary>Utilización del tirante: fuerza / capacidad admisible.</summary>
        public double UtilizacionTirante { get; set; }

        /// <summary>
        /// Recomputed on every read; a utilization of exactly 1.0, as left by the tie-spacing cut,
        /// still passes.
        /// </summary>
        public bool TiranteCumple => UtilizacionTirante <= 1.0;
        /// <summary>
        /// Empty until Disenar stores the report from ConstruirMemoria.
        /// </summary>
        public string Memoria { get; set; } = "";
    }

    /// <summary>
    /// Dimensionado del encofrado vertical por cascada continua:
    /// forro → barrote → solera → tirante.
    ///
    /// Cada pieza es una viga continua cuya carga proviene de la pieza superior;
    /// su separación máxima se obtiene de la flexión, el corte y la deflexión.
    /// Se recorre de arriba hacia abajo porque cada resultado es la carga del
    /// nivel inferior.
    ///
    /// Carga entrante por nivel:
    ///   p (kN/m²)          = presión de diseño del concreto fresco (ACI 347R-14)
    ///   p_barrote (kN/m)   = p · s_barrote
    ///   p_tirante (kN)     = p · s_solera · s_tirante
    /// </summary>
    public static class DisenoEncofradoVertical
    {
        /// <summary>Diseña el sistema vertical para las condiciones de vaciado dadas.</summary>
        public static ResultadoDisenoVertical Disenar(SistemaVertical sis, CondicionesVaciado cond)
        {
            // A null input throws before any pressure is computed.
            if (sis == null) throw new ArgumentNullException(nameof(sis));
            if (cond == null) throw new ArgumentNullException(nameof(cond));

            // 1) Presión de diseño del concreto fresco (ACI 347R-14)
            ResultadoPresion presion = PresionConcreto.Calcular(cond);
            // kPa times 1000 gives N/m², the unit the spacing calls work in; for example 40 kPa
            // becomes 40000 N/m².
            double wN = presion.PresionKPa * 1000.0;                 // N/m² — carga uniforme sobre el forro

            // 2) Forro → separación de barrotes, sobre una franja de 1 m.
            double cargaForroNm = wN * 1.0;
            // On a 1 m strip the line load in N/m equals the pressure numerically, and the spacing
            // returned here becomes the stud spacing.
            ResultadoTramo forro = VigaContinua.SeparacionMaxima(cargaForroNm, sis.Forro, sis.MaterialForro, sis.RelacionDeflexion);
            double sepBarrotes = forro.SeparacionMaxM;

            // 3) Barrote → separación de soleras. El barrote carga el ancho tributario
            //    igual a la separación de barrotes.
            double cargaBarroteNm = wN * sepBarrotes;
            // Example: 40000 N/m² with studs 0.30 m apart loads each stud with 12000 N/m.
            ResultadoTramo barrote = VigaContinua.SeparacionMaxima(cargaBarroteNm, sis.Barrote, sis.MaterialBarrote, sis.RelacionDeflexion);
            double sepSoleras = barrote.SeparacionMaxM;

            // 4) Solera → separación de tirantes. Con solera doble, la carga sobre
            //    cada solera es la mitad.
            double factorDobleSolera = sis.MaterialSoleraDoble == MaterialSolera.Doble ? 2.0 : 1.0;
            // Example: 40000 N/m² with wales 0.60 m apart gives 24000 N/m, and for a double wale
            // each member takes 12000 N/m.
            double cargaSoleraNm = wN * sepSoleras / factorDobleSolera;
            ResultadoTramo solera = VigaContinua.SeparacionMaxima(cargaSoleraNm, sis.Solera, sis.MaterialSoleraMadera, sis.RelacionDeflexion);
            double sepTirantes = solera.SeparacionMaxM;

            // Si el tirante excede su capacidad, se reduce la separación de tirantes.
            double fuerzaTirante = wN * sepSoleras * sepTirantes;
            // The force uses the full area p · s_solera · s_tirante, without the double-wale
            // factor applied to the wale load.
            double utilizacion = fuerzaTirante / sis.CapacidadTiranteN;
            // Worked case: 40000 N/m², wales 0.60 m and ties 1.80 m give 43200 N and utilization
            // 1.234. The spacing is cut to 35000 / (40000 · 0.60) ≈ 1.458 m, bringing the force to
            // 35000 N and utilization to 1.0. The sepSoleras > 0 test keeps that division off
            // zero.
            if (utilizacion > 1.0 && sepSoleras > 0)
            {
                sepTirantes = sis.CapacidadTiranteN / (wN * sepSoleras);
                fuerzaTirante = wN * sepSoleras * sepTirantes;
                utilizacion = fuerzaTirante / sis.CapacidadTiranteN;
            }

            // The report gets the final, possibly reduced, tie spacing and the recomputed force,
            // so it agrees with the returned result.
            string memoria = ConstruirMemoria(sis, cond, presion,
                                              forro, barrote, solera,
                                              sepBarrotes, sepSoleras, sepTirantes,
                                              fuerzaTirante, utilizacion);

            return new ResultadoDisenoVertical
            {
                Presion = presion,
                SepBarrotesM = sepBarrotes, GobiernaForro = forro.Gobierna,
                SepSolerasM = sepSoleras, GobiernaBarrote = barrote.Gobierna,
                SepTirantesM = sepTirantes, GobiernaSolera = solera.Gobierna,
                FuerzaTiranteN = fuerzaTirante, UtilizacionTirante = utilizacion,
                Memoria = memoria
            };
        }

        /// <summary>
        /// Only formats values already computed into five numbered sections, calling Es to name
        /// each spacing's governing criterion.
        /// </summary>
        private static string ConstruirMemoria(SistemaVertical sis, CondicionesVaciado cond,
                                               ResultadoPresion p,
                                               ResultadoTramo forro, ResultadoTramo barrote, ResultadoTramo solera,
                                               double sepBarrotes, double sepSoleras, double sepTirantes,
                                               double fuerzaTirante, double utilizacion)
        {
            // Invariant culture keeps a point as decimal separator whatever the machine's regional
            // settings.
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder b = new StringBuilder();
            b.AppendLine("MEMORIA DE CÁLCULO — ENCOFRADO VERTICAL (ACI 347R / ACI SP-4)");
            b.AppendLine("================================================================");
            b.AppendLine();
            b.AppendLine("1. PRESIÓN LATERAL DEL CONCRETO FRESCO (ACI 347R-14)");
            b.AppendLine($"   Vaciado: R = {cond.VelocidadVaciadoMH.ToString("0.##", inv)} m/h, T = {cond.TemperaturaC.ToString("0.#", inv)} °C, h = {cond.AlturaVaciadoM.ToString("0.##", inv)} m, ρ = {cond.DensidadKgM3.ToString("0", inv)} kg/m³");
            b.AppendLine($"   Cw = {p.Cw.ToString("0.###", inv)}, Cc = {p.Cc.ToString("0.###", inv)}");
            b.AppendLine("   " + p.FormulaAplicada);
            // The pressure criterion is printed as given, not through Es.
            b.AppendLine($"   → p = {p.PresionKPa.ToString("0.0", inv)} kPa ({p.PresionTfM2.ToString("0.00", inv)} tf/m²)  [gobierna: {p.Gobierna}]");
            b.AppendLine();
            b.AppendLine($"2. SEPARACIÓN DE BARROTES (forro como viga continua)");
            // Spacings are converted from m to mm and rounded to whole millimetres, so 0.2957 m
            // prints as 296.
            b.AppendLine($"   → s ≤ {(sepBarrotes * 1000.0).ToString("0", inv)} mm  [gobierna: {Es(forro.Gobierna)}]");
            b.AppendLine();
            b.AppendLine($"3. SEPARACIÓN DE SOLERAS (barrote como viga continua)");
            b.AppendLine($"   → s ≤ {(sepSoleras * 1000.0).ToString("0", inv)} mm  [gobierna: {Es(barrote.Gobierna)}]");
            b.AppendLine();
            b.AppendLine($"4. SEPARACIÓN DE TIRANTES (solera como viga continua)");
            b.AppendLine($"   → s ≤ {(sepTirantes * 1000.0).ToString("0", inv)} mm  [gobierna: {Es(solera.Gobierna)}]");
            b.AppendLine();
            b.AppendLine($"5. VERIFICACIÓN DEL TIRANTE");
            b.AppendLine($"   Fuerza por tirante = p · s_solera · s_tirante = {(fuerzaTirante / 1000.0).ToString("0.0", inv)} kN");
            b.AppendLine($"   Capacidad admisible = {(sis.CapacidadTiranteN / 1000.0).ToString("0.0", inv)} kN");
            // The percent is rounded to a whole number, so a utilization of 1.004 prints as 100 %
            // yet NO CUMPLE, because the verdict tests the unrounded value.
            b.AppendLine($"   Utilización = {(utilizacion * 100.0).ToString("0", inv)} %  [{(utilizacion <= 1.0 ? "CUMPLE" : "NO CUMPLE")}]");
            return b.ToString();
        }

        /// <summary>
        /// Maps the three known criteria to lower-case Spanish labels; any other value falls back
        /// to its enum name.
        /// </summary>
        private static string Es(CriterioGobierna c)
        {
            switch (c)
            {
                case CriterioGobierna.Flexion:   return "flexión";
                case CriterioGobierna.Corte:     return "corte";
                case CriterioGobierna.Deflexion: return "deflexión";
                default: return c.ToString();
            }
        }
    }
}
