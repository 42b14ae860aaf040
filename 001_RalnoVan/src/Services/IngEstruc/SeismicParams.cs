/*
 * Holds a building's seismic inputs and turns them into code factors through read-only properties
 * that are computed on each access from the current settings. Zone drives Z, Use drives U and the
 * live-load fraction, and System drives R0 and CT. Soil, together with Zone, drives S and the
 * spectrum periods, and the irregularity factors Ia and Ip scale R0 into R. Nothing is cached, so
 * changing an input changes every dependent factor at once.
 */
using System;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Parámetros sísmicos del edificio para el cálculo de fuerzas laterales.
    /// </summary>
    public sealed class SeismicParams
    {
        /// <summary>Zona sísmica: 1 (baja) a 4 (alta).</summary>
        public int Zone { get; set; } = 4;

        /// <summary>Tipo de suelo.</summary>
        public SoilType Soil { get; set; } = SoilType.S1;

        /// <summary>Uso del edificio.</summary>
        public BuildingUse Use { get; set; } = BuildingUse.Comun;

        /// <summary>Sistema estructural de resistencia sísmica.</summary>
        public StructuralSystem System { get; set; } = StructuralSystem.Porticos;

        /// <summary>Factor de irregularidad en altura — factor multiplicativo &lt;= 1.</summary>
        public double Ia { get; set; } = 1.0;

        /// <summary>Factor de irregularidad en planta — factor multiplicativo &lt;= 1.</summary>
        public double Ip { get; set; } = 1.0;

        /// <summary>Altura total de la estructura en m (para método aproximado).</summary>
        public double Hn { get; set; }

        public double Z
        {
            get
            {
                // Any zone other than 1 to 3, including out-of-range values, yields the zone 4
                // factor.
                switch (Zone)
                {
                    case 1: return 0.10;
                    case 2: return 0.25;
                    case 3: return 0.35;
                    default: return 0.45;
                }
            }
        }

        public double U
        {
            get
            {
                // Comun and any other use get 1.0.
                switch (Use)
                {
                    case BuildingUse.Importante: return 1.3;
                    case BuildingUse.Esencial: return 1.5;
                    default: return 1.0;
                }
            }
        }

        public double R0
        {
            get
            {
                // Porticos and any system not listed get 8.0.
                switch (System)
                {
                    case StructuralSystem.Dual: return 7.0;
                    case StructuralSystem.Muros: return 6.0;
                    default: return 8.0;
                }
            }
        }

        /// <summary>
        /// Coeficiente de reducción sísmica aplicable: R = R0 · Ia · Ip.
        /// Las irregularidades solo REDUCEN R (penalizan): cada factor se acota a
        /// [0, 1]. Si el valor es 0, negativo o NaN se toma 1 (sin penalización),
        /// así una entrada inválida no dispara un R desorbitado.
        /// </summary>
        public double R
        {
            get
            {
                // Example: R0 = 8, Ia = 0.75 and Ip = 0.9 give R = 5.4. Ia = 1.5 is capped to 1
                // and Ia = 0 counts as 1, so neither raises R above R0.
                double ra = ClampIrregularidad(Ia);
                double rp = ClampIrregularidad(Ip);
                return R0 * ra * rp;
            }
        }

        /// <summary>
        /// True cuando no hay irregularidades en planta ni en altura
        /// (Ia = Ip = 1).
        /// </summary>
        public bool EsRegular => Math.Abs(Ia - 1.0) < 1e-9 && Math.Abs(Ip - 1.0) < 1e-9;

        /// <summary>
        /// EsRegular above compares the raw Ia and Ip rather than these clamped values, so Ia = 0
        /// or 1.5 reads as irregular while R treats it as 1.
        /// </summary>
        private static double ClampIrregularidad(double f)
            => double.IsNaN(f) || f <= 0.0 ? 1.0 : Math.Min(f, 1.0);

        /// <summary>Coeficiente CT para el período aproximado.</summary>
        public double CT
        {
            get
            {
                // Dual and walls share 60; frames and any other system use 35.
                switch (System)
                {
                    case StructuralSystem.Dual: return 60.0;
                    case StructuralSystem.Muros: return 60.0;
                    default: return 35.0;     // Pórticos
                }
            }
        }

        /// <summary>Fracción de las cargas vivas para masa sísmica: 25% común, 50% otras.</summary>
        public double FraccionViva => Use == BuildingUse.Comun ? 0.25 : 0.50;

        /// <summary>
        /// Factor de amplificación del suelo S según tipo de suelo y zona.
        /// </summary>
        public double S
        {
            get
            {
                // S0 and S1 ignore the zone. For S2 and S3 the factor grows as the zone number
                // drops, so S3 in zone 2 gives 1.40, and zone 1 or an out-of-range zone takes the
                // largest value.
                switch (Soil)
                {
                    case SoilType.S0: return 0.8;
                    case SoilType.S1: return 1.0;
                    case SoilType.S2:
                        switch (Zone)
                        {
                            case 4: return 1.05;
                            case 3: return 1.15;
                            case 2: return 1.20;
                            default: return 1.60;
                        }
                    // Any soil not matched above, S3 included, uses this table.
                    default: // S3
                        switch (Zone)
                        {
                            case 4: return 1.10;
                            case 3: return 1.20;
                            case 2: return 1.40;
                            default: return 2.00;
                        }
                }
            }
        }

        /// <summary>
        /// Períodos del espectro según tipo de suelo:
        /// Tp (corto) y TL (largo).
        /// </summary>
        public (double Tp, double TL) Periods
        {
            get
            {
                // From S0 to S3, Tp rises and TL falls; S3 and any unmatched soil get (1.0, 1.6).
                switch (Soil)
                {
                    case SoilType.S0: return (0.3, 3.0);
                    case SoilType.S1: return (0.4, 2.5);
                    case SoilType.S2: return (0.6, 2.0);
                    default: return (1.0, 1.6);   // S3
                }
            }
        }
    }
}
