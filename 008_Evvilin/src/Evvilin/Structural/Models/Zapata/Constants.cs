/*
 * Holds the fixed limits, defaults, unit factors and bar-size choices for footing reinforcement as
 * constants. BAR_DIAMETERS and BAR_DIAMETER_VALUES_MM pair up by index, so "3/8\"" maps to 9.525
 * mm (0.375 × 25.4).
 */
namespace Evvilin.Structural.Models.Zapata;

/// <summary>Constantes del motor de zapatas.</summary>
public static class Constants
{
    // Factores de conversión
    public const double CM_TO_FEET = 0.0328084;
    /// <summary>
    /// Exact by definition; CM_TO_FEET is its rounded reciprocal, 1 / 30.48 ≈ 0.0328084.
    /// </summary>
    public const double FEET_TO_CM = 30.48;
    public const double MM_TO_FEET = 0.00328084;

    // Rangos de cobertura
    public const double MIN_COVER_CM = 5.0;
    public const double MAX_COVER_CM = 10.0;

    // Rangos de espaciamiento de barras
    public const double MIN_SPACING_CM = 5.0;
    public const double MAX_SPACING_CM = 40.0;

    // Valores por defecto
    public const double DEFAULT_COVER_CM = 7.5;
    /// <summary>
    /// Both defaults sit inside the ranges above: 7.5 lies between 5 and 10, and 20 between 5 and
    /// 40.
    /// </summary>
    public const double DEFAULT_SPACING_CM = 20.0;

    // Títulos de mensajes
    public const string ERROR_TITLE = "TELBEVEL SAC - Error";

    // Diámetros de barras disponibles
    public static readonly string[] BAR_DIAMETERS = ["8mm (#3)", "3/8\"", "10mm", "12mm (#4)", "1/2\"", "16mm (#5)", "5/8\"", "20mm (#6)", "3/4\"", "25mm (#8)", "1\""];

    // Valores numéricos de diámetros en mm
    public static readonly double[] BAR_DIAMETER_VALUES_MM = [8, 9.525, 10, 12, 12.7, 16, 15.875, 20, 19.05, 25, 25.4];
}
