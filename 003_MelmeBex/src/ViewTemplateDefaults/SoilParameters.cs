/*
 * Holds the soil-dependent inputs of an earthwork run: slope ratios for platform cut and fill and
 * for trench walls, the depth a trench may stay vertical, trench clearance, blinding and gravel
 * thickness, platform widening, and the bulking and compaction fractions. CreateForSoil sets the
 * slopes, vertical depth and bulking by soil and leaves the other values at their field defaults.
 * The earthwork calculator reads these values when it sets up platforms and trenches, and the
 * result reads Compactacion and Esponjamiento when it reports the balance.
 */
namespace ViewTemplateDefaults
{
    // Propiedades del suelo y parámetros de corte/relleno.
    public sealed class SoilParameters
    {
        /// <summary>
        /// The field defaults equal the SueloCohesivo case of CreateForSoil, so a plain new
        /// instance behaves like cohesive soil. Setters do not validate; the calculator clamps only
        /// Sobreancho, AmpliacionPlataforma and TaludZanja at zero.
        /// </summary>
        private SoilType suelo = SoilType.SueloCohesivo;
        private double taludCorte = 1.0;
        private double taludRelleno = 1.5;
        private double taludZanja = 0.5;
        private double profundidadVertical = 1.5;
        private double sobreancho = 0.3;
        private double solado = 0.1;
        private double baseGranular = 0.1;
        private double ampliacionPlataforma = 0.0;
        private double esponjamiento = 0.25;
        private double compactacion = 0.15;

        public SoilType Suelo
        {
            get
            {
                return this.suelo;
            }

            set
            {
                this.suelo = value;
            }
        }

        /// <summary>
        /// Copied into every grading platform as its cut slope, as TaludRelleno is copied as its
        /// fill slope.
        /// </summary>
        public double TaludCorte
        {
            get
            {
                return this.taludCorte;
            }

            set
            {
                this.taludCorte = value;
            }
        }

        public double TaludRelleno
        {
            get
            {
                return this.taludRelleno;
            }

            set
            {
                this.taludRelleno = value;
            }
        }

        /// <summary>
        /// Used for trench walls only when the trench is deeper than ProfundidadVertical; shallower
        /// trenches get a zero slope.
        /// </summary>
        public double TaludZanja
        {
            get
            {
                return this.taludZanja;
            }

            set
            {
                this.taludZanja = value;
            }
        }

        // Desnivel (m) hasta el cual la zanja se excava con paramento vertical. Por encima de él,
        // taludea con TaludZanja.
        public double ProfundidadVertical
        {
            get
            {
                return this.profundidadVertical;
            }

            set
            {
                this.profundidadVertical = value;
            }
        }

        // Sobreancho (holgura) genérico a cada lado de la huella del edificio (m). Solo ensancha las
        // zanjas; no afecta a la huella del análisis de nivelado.
        public double Sobreancho
        {
            get
            {
                return this.sobreancho;
            }

            set
            {
                this.sobreancho = value;
            }
        }

        /// <summary>
        /// Subtracted from a site's CotaFondo to give the trench floor, except for sites whose name
        /// passes EarthworkCalculator.HasKeyword. With CotaFondo 100.0 the default gives a floor at
        /// 99.9.
        /// </summary>
        public double Solado
        {
            get
            {
                return this.solado;
            }

            set
            {
                this.solado = value;
            }
        }

        /// <summary>
        /// Thickness multiplied by the graded platform area to give the gravel base volume.
        /// </summary>
        public double BaseGranular
        {
            get
            {
                return this.baseGranular;
            }

            set
            {
                this.baseGranular = value;
            }
        }

        /// <summary>
        /// Becomes each grading platform's Holgura, clamped at zero; it does not affect trenches.
        /// </summary>
        public double AmpliacionPlataforma
        {
            get
            {
                return this.ampliacionPlataforma;
            }

            set
            {
                this.ampliacionPlataforma = value;
            }
        }

        /// <summary>
        /// Fraction added to a surplus when it is hauled: 0.25 turns 100 m3 into 125 m3.
        /// </summary>
        public double Esponjamiento
        {
            get
            {
                return this.esponjamiento;
            }

            set
            {
                this.esponjamiento = value;
            }
        }

        /// <summary>
        /// Fraction added to fill to give the material it needs: 0.15 turns 100 m3 of fill into 115
        /// m3.
        /// </summary>
        public double Compactacion
        {
            get
            {
                return this.compactacion;
            }

            set
            {
                this.compactacion = value;
            }
        }

        // Valores orientativos (simples) en función del tipo de suelo.
        public static SoilParameters CreateForSoil(SoilType soilType)
        {
            SoilParameters result;
            result = new SoilParameters();
            result.Suelo = soilType;
            // A value outside these cases keeps every cohesive default while Suelo still records
            // the given type.
            switch (soilType)
            {
                case SoilType.Roca:
                    result.TaludCorte = 0.25;
                    result.TaludRelleno = 1.5;
                    // A zero trench slope keeps rock trenches vertical at any depth.
                    result.TaludZanja = 0.0;
                    result.ProfundidadVertical = 6.0; // en roca casi todo es cortable verticalmente
                    result.Esponjamiento = 0.50;
                    break;
                case SoilType.ArcillaDura:
                    result.TaludCorte = 0.5;
                    result.TaludRelleno = 1.5;
                    result.TaludZanja = 0.25;
                    result.ProfundidadVertical = 2.0;
                    result.Esponjamiento = 0.30;
                    break;
                case SoilType.SueloCohesivo:
                    result.TaludCorte = 1.0;
                    result.TaludRelleno = 1.5;
                    result.TaludZanja = 0.5;
                    result.ProfundidadVertical = 1.5;
                    result.Esponjamiento = 0.25;
                    break;
                case SoilType.GravaArenosa:
                    result.TaludCorte = 1.0;
                    result.TaludRelleno = 1.5;
                    result.TaludZanja = 0.75;
                    result.ProfundidadVertical = 1.2;
                    result.Esponjamiento = 0.15;
                    break;
                case SoilType.ArenaSuelta:
                    result.TaludCorte = 1.5;
                    result.TaludRelleno = 2.0;
                    result.TaludZanja = 1.5;
                    result.ProfundidadVertical = 0.6;
                    result.Esponjamiento = 0.12;
                    break;
            }

            return result;
        }
    }
}
