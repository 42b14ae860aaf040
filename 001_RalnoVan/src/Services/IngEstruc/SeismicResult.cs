/*
 * Carries the output of a seismic analysis: the spectrum values and coefficients used, a copy of
 * the input factors for traceability, and the weights and lateral forces for each storey. It holds
 * plain settable values and computes nothing itself. Keeping fields such as R and R0·Ia·Ip
 * consistent depends on whoever fills it.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Resultado del cálculo sísmico:
    /// cortante basal y distribución vertical de fuerzas laterales por nivel.
    /// </summary>
    public sealed class SeismicResult
    {
        // ── Espectro y coeficientes ──
        public double T { get; set; }                 // Periodo fundamental en segundos
        public double C { get; set; }                 // Factor de amplificación sísmica
        public double K { get; set; }                 // Exponente de distribución
        public double P { get; set; }                 // Peso sísmico efectivo
        public double V { get; set; }                 // Cortante basal
        public double ZUCS_R { get; set; }            // Coeficiente Z·U·C·S/R

        // ── Reducción sísmica ──
        public double R0 { get; set; }                // Coeficiente básico de reducción
        public double R { get; set; }                 // Reducción sísmica final (R = R0·Ia·Ip)

        // ── Parámetros elásticos ──
        public double Z { get; set; }                 // Factor de zona
        public double U { get; set; }                 // Coeficiente de importancia
        public double S { get; set; }                 // Amplificación de suelo
        public double Tp { get; set; }
        public double TL { get; set; }

        // Irregularidades aplicadas (1 = regular)
        public double Ia { get; set; } = 1.0;
        /// <summary>
        /// The default of 1 marks a result with no irregularity applied, matching the SeismicParams
        /// defaults.
        /// </summary>
        public double Ip { get; set; } = 1.0;

        // ── Auditoría y trazabilidad ──
        public double CT { get; set; }                // Coeficiente de periodo (35 ó 60)
        /// <summary>
        /// Height in metres, while StoryInfo.Zmm elevations are in millimetres.
        /// </summary>
        public double HnM { get; set; }               // Altura usada para el método aproximado (m)
        public double FraccionViva { get; set; }      // Fracción de viva en masa sísmica (25%/50%)

        // ── Niveles ──
        public List<StoryInfo> Stories { get; } = new List<StoryInfo>();

        // ── Mensajes ──
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Starts empty rather than null. Stories and Warnings are read-only references to lists
        /// created once, so callers add to them rather than replace them.
        /// </summary>
        public string Summary { get; set; } = "";
    }

    /// <summary>
    /// One storey of the vertical force distribution, with its centre of mass and effective seismic
    /// weight per node.
    /// </summary>
    public sealed class StoryInfo
    {
        public int Index { get; set; }        // 0‑based (0 = nivel más bajo)
        public double Zmm { get; set; }       // Elevación del nivel en mm
        public double HeightM { get; set; }   // Altura hasta el nivel superior (m)
        public double WeightKN { get; set; }  // Peso efectivo (masa sísmica con viva reducida)
        public double ForceKN { get; set; }   // Fuerza lateral Fi
        /// <summary>
        /// −1 means there is no centre-of-mass node, in which case CmX and CmY stay 0.
        /// </summary>
        public int CmNodeId { get; set; } = -1; // Nodo del centro de masa del nivel (-1 si no aplica)
        public double CmX { get; set; }       // Coordenada X del CM del nivel en m (0 si no aplica)
        public double CmY { get; set; }       // Coordenada Y del CM del nivel en m (0 si no aplica)
        // Peso sísmico efectivo por nodo.
        public Dictionary<int, double> PesoPorNodo { get; } = new Dictionary<int, double>();
    }
}
