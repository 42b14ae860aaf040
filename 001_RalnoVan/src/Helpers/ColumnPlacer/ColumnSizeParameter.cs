/*
 * Size parameter stored in centimetres, with a conversion to and from feet at 30.48 cm per foot;
 * for example 30 cm gives about 0.984 ft.
 */
namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Parámetro de tamaño editable: nombre, valor en centímetros y si es de
/// solo lectura.
/// </summary>
public sealed class ColumnSizeParameter
{
    public const double CmPerFoot = 30.48;
    /// <summary>Tolerancia de comparación entre tamaños, en centímetros.</summary>
    public const double MatchToleranceCm = 0.05;

    public string Name { get; set; } = "";
    public double ValueCm { get; set; }
    public bool IsReadOnly { get; set; }

    public double ValueFt => ValueCm / CmPerFoot;

    public static double FeetToCm(double feet) => feet * CmPerFoot;

    /// <summary>
    /// Copies all three fields into a new instance, so later edits to the copy leave the original
    /// unchanged.
    /// </summary>
    public ColumnSizeParameter Clone() => new()
    {
        Name = Name,
        ValueCm = ValueCm,
        IsReadOnly = IsReadOnly,
    };
}
