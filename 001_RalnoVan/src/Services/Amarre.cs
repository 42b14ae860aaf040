/*
 * One wire tie to place: its origin (the contact between the two bars) and local axes in
 * millimetres (X along the first bar, Z from the first bar toward the second), both bars' radii,
 * the gap between them, whether it ties a lap or hooks at a stirrup's closing corner (with that
 * hook's half-width and depth), and the two bars' element ids and position numbers.
 */
namespace RalnoVan.Services
{
    public sealed class Amarre
    {
        public PuntoMm Origen { get; set; }
        public PuntoMm EjeX { get; set; }
        public PuntoMm EjeY { get; set; }
        public PuntoMm EjeZ { get; set; }
        public double Ra { get; set; }
        public double Rb { get; set; }
        public double Holgura { get; set; }
        public bool Traslape { get; set; }
        public bool Gancho { get; set; }
        public double Ancho { get; set; }
        public double Profundidad { get; set; }
        public long ElementoA { get; set; }
        public long ElementoB { get; set; }
        public int NumeroA { get; set; }
        public int NumeroB { get; set; }
    }
}
