/*
 * Pairs a model element and fixture name with the diameter the check asks for and the one actually
 * in the model.
 */
namespace DrainVent;
using Autodesk.Revit.DB;

/// <summary>
/// El derivado tal y como está en el modelo y lo que la verificación pide.
/// </summary>
public sealed class SizingRecord
{
    public SizingRecord()
    {
    }

    /// <summary>
    /// Holds InvalidElementId until a real element is assigned.
    /// </summary>
    public ElementId Id { get; set; } = ElementId.InvalidElementId;
    public string Aparato { get; set; } = string.Empty;
    public double PedidoMm { get; set; }
    public double RealMm { get; set; }
}
