/*
 * One straight segment of a bar position, in millimetres, with the bar's radius, the position's
 * number (unique over one tie run), the bar's element id, the closing geometry of a closed
 * transverse bar, and where the segment sits in that bar's curve list.
 */
namespace RalnoVan.Services
{
    public sealed class Seg
    {
        public Seg(PuntoMm a, PuntoMm b, double radio, int numero, long elemento, GeometriaCierre geometria, Relacion relacion)
        {
            A = a; B = b; Radio = radio; Numero = numero; Elemento = elemento; Geometria = geometria; Relacion = relacion;
        }

        public PuntoMm A { get; }
        public PuntoMm B { get; }
        public double Radio { get; }
        public int Numero { get; }
        public long Elemento { get; }
        public GeometriaCierre Geometria { get; }
        public Relacion Relacion { get; }
        public PuntoMm Direccion => (B - A).Unitario;
        public double Largo => A.Distancia(B);
    }
}
