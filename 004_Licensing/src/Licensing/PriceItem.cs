/*
 * Holds one work item read from a row of the price workbook: code, description, unit and a
 * non-negative price.
 */
namespace Licensing
{
    /// <summary>Partida del libro de precios.</summary>
    public sealed class PriceItem
    {
        public string Codigo { get; set; } = string.Empty;

        public string Descripcion { get; set; } = string.Empty;

        public string Unidad { get; set; } = string.Empty;

        public decimal Precio { get; set; }
    }
}
