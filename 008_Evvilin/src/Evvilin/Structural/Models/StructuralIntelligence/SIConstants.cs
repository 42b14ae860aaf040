/*
 * Shared constants for the structural checks: unit factors, tolerances, steel weights per
 * diameter, and the default name prefixes and required parameters that the QA settings copy.
 * Weight keys are diameters in millimetres matched exactly; for example 12 maps to 0.888 kg/m,
 * which agrees with π/4 × 0.012² × 7850.
 */
using System.Collections.Generic;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Constantes de Structural Intelligence
    /// </summary>
    public static class SIConstants
    {
        public const string AppName = "Structural Intelligence";
        public const string AppVersion = "2.0.0";
        public const string Version = "2.0.0";

        // Conversiones de unidades
        public const double MetrosAPies = 3.28084;
        /// <summary>
        /// The exact inverse of MetrosAPies: 1 / 0.3048 ≈ 3.28084.
        /// </summary>
        public const double PiesAMetros = 0.3048;
        public const double CmAMetros = 0.01;
        public const double CmAPies = 0.0328084;
        public const double MmAMetros = 0.001;

        // Tolerancias estructurales
        public const double ToleranciaConexionM = 0.15;
        /// <summary>
        /// The metre tolerance above expressed in feet: 0.15 × 3.28084 = 0.492126.
        /// </summary>
        public const double ToleranciaConexionFt = 0.49212599999999995;
        public const double LongitudMinimaElementoM = 0.05;
        public const double DiferenciaNivelAdvertenciaM = 0.02;
        public const string TxCorrecion = "SI - Corrección Automática";
        public const string ParametroRebarBarDiameter = "Bar Diameter";

        // Peso por metro (kg/m) según diámetro (mm) - Densidad acero = 7.85 t/m³
        public static readonly Dictionary<double, double> PesoAceroPorDiametro = new()
        {
            { 6, 0.222 }, { 8, 0.395 }, { 10, 0.617 }, { 12, 0.888 },
            { 16, 1.578 }, { 20, 2.466 }, { 25, 3.853 }, { 28, 4.834 },
            { 32, 6.313 }, { 36, 7.990 }, { 40, 9.865 }
        };

        // Prefijos de familias válidas
        public static readonly string[] PrefijosValidosFamilias = new[]
        {
            "STR_", "EST_", "STRUCT_", "Structural", "Concrete", "Steel"
        };

        // Parámetros requeridos para QA
        public static readonly string[] ParametrosRequeridos = new[]
        {
            "Mark", "Comments"
        };
    }
}
