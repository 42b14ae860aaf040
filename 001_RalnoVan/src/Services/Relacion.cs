/*
 * Where a segment of a closed transverse bar sits in its curve list: in the first half (Unida),
 * the second half (Andada) or the middle curve (Pivote). Reparto turns the tie's wrap the other
 * way on the second half, so the wire winds the same way round the whole loop.
 */
namespace RalnoVan.Services
{
    public enum Relacion
    {
        Unida,
        Pivote,
        Andada
    }
}
