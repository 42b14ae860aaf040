/*
 * A model level as the document service lists it: id, name, elevation in metres and its position
 * in elevation order.
 */
namespace MelmeBex.Models.Metrados
{
    public class NivelDto
    {
        public long ElementId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public double Elevacion { get; set; }
        public int Orden { get; set; }
    }
}
