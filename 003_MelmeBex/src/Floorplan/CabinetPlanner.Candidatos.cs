/*
 * Candidate placements of one model for one requirement, by its placement rule: along the walls,
 * in a corner, in free floor, or beside, in front of, behind, on top of, under, around or opposite
 * its parent piece; kitchen runs come from LayoutPlanner.
 */
using System; using System.Collections.Generic; using System.Linq; using MelmeBex.Syneno.Motor;
namespace Floorplan
{
public static partial class CabinetPlanner
{
    /// <summary>Grupos candidatos del modelo 'm' para el requisito, según su regla.</summary>
    static IEnumerable<PieceGroup> Candidatos(RoomModel mapa, List<PlacedPiece> piezas, Requirement req, FurnitureItem m, PlacedPiece padre)
    {
        PlacedPiece Pieza(FurnitureItem modelo, Vector2D centro, double angulo, double calidad) => new PlacedPiece
        {
            Requisito = req.Id, Grupo = padre?.Grupo ?? req.Id + Guid.NewGuid().ToString("N"), Modelo = modelo, Padre = padre,
            Calidad = calidad, Caja = new OrientedRect(centro, modelo.Ancho, modelo.Fondo, angulo)
        };
        PieceGroup Grupo(PlacedPiece p) => CandidateFromPiece(p, m.Nombre);
        switch (req.Regla)
        {
            case Regla.LineaCocina:
                foreach (var g in LayoutPlanner.BuildLayouts(mapa, req)) yield return g;
                yield break;
            case Regla.Libre:
                foreach (var g in PosicionesLibres(mapa, piezas, req, m, (c, a, q) => Pieza(m, c, a, q))) yield return g;
                yield break;
            case Regla.Alrededor:
                if (padre == null) yield break;
                foreach (var p in Variantes(padre, m, (c, a, q) => Pieza(m, c, a, q))) yield return Grupo(p);
                yield break;
        }
        if (padre == null || req.Regla == Regla.Opuesto)
        {
            // Wall rules: every position along each wall, the piece's back to the wall and its
            // front to the room. Esquina keeps only the two end positions of each wall.
            foreach (var lado in mapa.Planta.Lados.Where(x => x.EsMuro))
                foreach (var mv in AnchosVariantes(m, lado.Largo))
                {
                    var ts = Posiciones(lado.Largo, mv.Ancho).ToList();
                    if (req.Regla == Regla.Esquina && ts.Count > 1) ts = new List<double> { ts[0], ts[ts.Count - 1] };
                    if (req.Regla == Regla.MuroInverso) ts.Reverse();
                    foreach (var t in ts)
                    {
                        var centro = lado.PointAt(t) + lado.Normal * (mv.Fondo * 0.5 + SeparacionMuro);
                        var caja = new OrientedRect(centro, mv.Ancho, mv.Fondo, OrientedRect.Heading(lado.Normal));
                        double q = Preferencia(mapa, req, mv, caja, lado, t);
                        // Opposite pieces are marked by how squarely they face the parent.
                        if (req.Regla == Regla.Opuesto && padre != null)
                            q = 0.5 * q + 0.5 * (((padre.Caja.Centro - centro).Normalized().Dot(caja.Frente) + 1) * 0.5);
                        yield return Grupo(Pieza(mv, centro, caja.Angulo, CercaniaPadre(piezas, req, caja, q)));
                    }
                }
            yield break;
        }
        // Rules relative to the parent piece.
        var c0 = padre.Caja; double sep = req.Separacion;
        switch (req.Regla)
        {
            case Regla.Encima:
                yield return Grupo(Pieza(m, c0.Centro + c0.EjeY * (c0.Fondo * 0.5 - m.Fondo * 0.5), c0.Angulo, 1));
                break;
            case Regla.Bajo:
                yield return Grupo(Pieza(m, c0.Centro, c0.Angulo, 1));
                break;
            case Regla.Frente:
            case Regla.Atras:
                {
                    int s = req.Regla == Regla.Frente ? 1 : -1;
                    var centro = c0.Centro + c0.Frente * (s * (c0.Fondo * 0.5 + sep + m.Fondo * 0.5));
                    // A seat in front faces its parent; anything else keeps the parent's turn.
                    yield return Grupo(Pieza(m, centro, EsAsiento(m) && s > 0 ? OrientedRect.Heading(-c0.Frente) : c0.Angulo, 1));
                    break;
                }
            case Regla.LateralMesa:
                foreach (int s in new[] { 1, -1 })
                    yield return Grupo(Pieza(m, c0.Centro + c0.EjeX * (s * (c0.Ancho * 0.5 + sep + m.Fondo * 0.5)), OrientedRect.Heading(c0.EjeX * -s), 1));
                break;
            default: // Costados, Junto: beside the parent, backs aligned
                foreach (int s in new[] { 1, -1 })
                    yield return Grupo(Pieza(m, c0.Centro + c0.EjeX * (s * (c0.Ancho * 0.5 + sep + m.Ancho * 0.5)) + c0.EjeY * (c0.Fondo * 0.5 - m.Fondo * 0.5), c0.Angulo, 1));
                break;
        }
    }
}
}
