/*
 * One budget line of the model's contract, keyed by the Revit element it measures, as QuantityStore
 * saves and loads it. TienePartida tells whether the element carries a budget code at all.
 */
namespace Annotations
{
    public sealed class PartidaContrato
    {
        public long ElementId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public double Cantidad { get; set; }
        public double PrecioUnitario { get; set; }
        public string Nivel { get; set; } = string.Empty;
        public string Eje { get; set; } = string.Empty;
        public string Modulo { get; set; } = string.Empty;
        public string ActualizadoUtc { get; set; } = string.Empty;

        public bool TienePartida => !string.IsNullOrWhiteSpace(Codigo);
    }
}
