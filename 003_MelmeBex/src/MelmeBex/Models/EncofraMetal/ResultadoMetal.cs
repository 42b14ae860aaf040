/*
 * What one metal formwork run reports back: hosts passed in and hosts that received pieces,
 * previous pieces replaced, pieces written with their contact area and weight, and the summary text.
 */
namespace MelmeBex.Models.EncofraMetal
{
    public sealed class ResultadoMetal
    {
        public bool Exito { get; set; }
        public int Total { get; set; }
        public int Procesados { get; set; }
        public int Reemplazadas { get; set; }
        public int Piezas { get; set; }
        public double AreaM2 { get; set; }
        public double PesoKg { get; set; }
        public string Mensaje { get; set; } = string.Empty;
    }
}
