/*
 * A strip footing as the typical sheet reads it: width and depth in mm, the lateral offset of its
 * centre from the axis of the wall it carries and the height of its centre (ft), concrete strength
 * (kg/cm²) and bottom cover (mm).
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Commands.TypicalGenerator;

public sealed class StripFootingRecord
{
    public ElementId Id { get; set; } = ElementId.InvalidElementId;
    public double AnchoMm { get; set; }
    public double PeraltoMm { get; set; }
    public double LateralFt { get; set; }
    public double ZCentroFt { get; set; }
    public double FcKgCm2 { get; set; }
    public double RecubrimientoMm { get; set; }
}
