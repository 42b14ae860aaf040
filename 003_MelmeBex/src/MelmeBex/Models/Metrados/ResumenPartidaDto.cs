/*
 * Holds one line of the per-item summary: item name, S10 code, unit, quantity, element count and
 * remarks. The text fields start empty rather than null.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Una línea del resumen por partida: nombre, código S10, unidad, metrado, cantidad de
    /// elementos y observaciones.
    /// </summary>
    public class ResumenPartidaDto
    {
        public string Partida { get; set; } = string.Empty;
        public string CodigoS10 { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public double Metrado { get; set; }
        public int CantidadElementos { get; set; }
        public string Observaciones { get; set; } = string.Empty;
    }
}
