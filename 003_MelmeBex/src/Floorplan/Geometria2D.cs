/*
 * Models a room's floor geometry and the furniture it needs. Room2.FromPoints turns an outline
 * into the Contorno vertex list and a matching Lados list of WallSegment. It first merges
 * near-duplicate and collinear vertices, then reverses the order if the signed area comes out
 * negative, and each side keeps its open-or-wall flag through both steps. Area and
 * EnumerateOpeningsNearWall read the outline, islands and windows the caller has added to the
 * room's lists. Requirement and EnvironmentSpec hold per-room furniture requirements.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Syneno.Motor;

namespace Floorplan
{
    /// <summary>
    /// Abertura (puerta o ventana) en un muro
    /// </summary>
    public sealed class Opening2
    {
        /// <summary>Punto medio horizontal</summary>
        public Vector2D Centro { get; set; }
        /// <summary>Vector normal</summary>
        public Vector2D Normal { get; set; }
        /// <summary>Ancho horizontal</summary>
        public double Ancho { get; set; }
        /// <summary>Antepecho sobre nivel de suelo</summary>
        public double Antepecho { get; set; }
        /// <summary>Altura desde NPT</summary>
        public double Alto { get; set; }
        /// <summary>Eje paralelo al muro de instalación</summary>
        public Vector2D Eje => Normal.Izquierda;
    }
    /// <summary>
    /// Obstáculo dentro del ambiente
    /// </summary>
    public sealed class Obstacle
    {
        /// <summary>Silueta horizontal</summary>
        public OrientedRect Huella { get; set; }
        /// <summary>Alto desde suelo</summary>
        public double Alto { get; set; }
        /// <summary>Etiqueta</summary>
        public string Nombre { get; set; } = StringTable.DecodedString195();
        /// <summary>Indica si es un mueble</summary>
        public bool Mueble { get; set; }
    }
    /// <summary>
    /// Lado recto del contorno
    /// </summary>
    public sealed class WallSegment
    {
        /// <summary>
        /// A side runs from Start to End. Sides built by Room2.FromPoints chain, so each End is the
        /// next side's Start and the last side closes back to the first.
        /// </summary>
        public Vector2D Start { get; set; }
        public Vector2D End { get; set; }
        /// <summary>Indica si el lado es muro y no abierto</summary>
        public bool EsMuro { get; set; } = true;
        /// <summary>Longitud</summary>
        public double Largo => Vector2D.Distance(Start, End);
        /// <summary>Dirección unitaria del trazado</summary>
        public Vector2D Dir => (End - Start).Normalized();
        /// <summary>Normal del lado</summary>
        public Vector2D Normal => Dir.Izquierda;
        /// <summary>Punto a la distancia dada desde el inicio</summary>
        public Vector2D PointAt(double p) => Start + Dir * p;
    }
    /// <summary>
    /// Geometría de un ambiente: contorno, islas, aberturas y obstáculos
    /// </summary>
    public sealed class Room2
    {
        /// <summary>
        /// When the room comes from FromPoints, Contorno[i] is the Start of Lados[i]. Both lists
        /// are get-only but still mutable, and editing one does not update the other.
        /// </summary>
        public List<Vector2D> Contorno { get; } = new List<Vector2D>();
        public List<WallSegment> Lados { get; } = new List<WallSegment>();
        /// <summary>
        /// Each island is a separate vertex list. Area takes the absolute value of its signed area,
        /// so the winding of an island does not matter.
        /// </summary>
        public List<List<Vector2D>> Islas { get; } = new List<List<Vector2D>>();
        public List<Opening2> Puertas { get; } = new List<Opening2>();
        /// <summary>
        /// Only Ventanas is searched by EnumerateOpeningsNearWall; this class never reads Puertas.
        /// </summary>
        public List<Opening2> Ventanas { get; } = new List<Opening2>();
        public List<Obstacle> Obstaculos { get; } = new List<Obstacle>();
        /// <summary>Área del contorno menos islas</summary>
        public double Area => Math.Abs(Geometry2D.SignedArea(Contorno)) - Islas.Sum(a => Math.Abs(Geometry2D.SignedArea(a)));
        /// <summary>Altura libre</summary>
        public double AlturaLibre { get; set; } = 2.5;
        /// <summary>Crea el ambiente a partir del contorno exterior</summary>
        public static Room2 FromPoints(IReadOnlyList<Vector2D> a, IReadOnlyList<bool>? abiertos = null)
        {
            // Pairs each vertex with the flag for the side leaving it. A null flags list, or one
            // shorter than the vertex list, leaves the uncovered sides as walls.
            var entrada = new List<(Vector2D Vertice, bool Abierto)>();
            for (var i = 0; i < a.Count; i++) entrada.Add((a[i], abiertos != null && i < abiertos.Count && abiertos[i]));
            entrada = LimpiarColineales(entrada);
            // A negative signed area triggers the reversal below, so every stored room has
            // non-negative signed area.
            if (Geometry2D.SignedArea(entrada.Select(v => v.Vertice).ToList()) < 0)
            {
                var n = entrada.Count;
                var inv = new List<(Vector2D, bool)>();
                for (var i = 0; i < n; i++)
                {
                    // Reversed vertex i is old vertex j, and its outgoing side now leads to old
                    // vertex j-1. That is the old side from j-1 to j, so it takes entry j-1's
                    // flag. With n = 4 and i = 0, j = 3 and the flag comes from entry 2; when j is
                    // 0 the index wraps to n-1.
                    var j = n - 1 - i;
                    inv.Add((entrada[j].Vertice, entrada[(j - 1 + n) % n].Abierto));
                }
                entrada = inv;
            }
            var p = new Room2();
            for (var i = 0; i < entrada.Count; i++)
            {
                p.Contorno.Add(entrada[i].Vertice);
                // Side i ends at the next vertex, and the last side wraps back to vertex 0. An
                // open flag makes EsMuro false.
                p.Lados.Add(new WallSegment
                {
                    Start = entrada[i].Vertice,
                    End = entrada[(i + 1) % entrada.Count].Vertice,
                    EsMuro = !entrada[i].Abierto
                });
            }
            return p;
        }
        private static List<(Vector2D Vertice, bool Abierto)> LimpiarColineales(List<(Vector2D Vertice, bool Abierto)> entrada)
        {
            var limpia = new List<(Vector2D Vertice, bool Abierto)>();
            // A vertex within 0.005 of the last kept one is dropped, but the kept vertex takes the
            // dropped entry's flag. The dropped vertex's outgoing side is the one that now leaves
            // the kept vertex.
            foreach (var v in entrada)
                if (limpia.Count == 0 || Vector2D.Distance(limpia[limpia.Count - 1].Vertice, v.Vertice) > 0.005) limpia.Add(v);
                else limpia[limpia.Count - 1] = (limpia[limpia.Count - 1].Vertice, v.Abierto);
            // A closing vertex that repeats the first one is removed, so the wrap-around side in
            // FromPoints is not zero length.
            if (limpia.Count > 1 && Vector2D.Distance(limpia[0].Vertice, limpia[limpia.Count - 1].Vertice) <= 0.005)
                limpia.RemoveAt(limpia.Count - 1);
            var cambio = true;
            // Collinear removal never takes the outline below three vertices.
            while (cambio && limpia.Count > 3)
            {
                cambio = false;
                for (var i = 0; i < limpia.Count; i++)
                {
                    var ant = limpia[(i - 1 + limpia.Count) % limpia.Count];
                    var act = limpia[i];
                    var sig = limpia[(i + 1) % limpia.Count];
                    var d1 = (act.Vertice - ant.Vertice).Normalized();
                    var d2 = (sig.Vertice - act.Vertice).Normalized();
                    // A vertex is removed when the sides into and out of it have equal flags, a
                    // cross product below 2e-3 and a positive dot product, meaning they continue
                    // in the same direction. A spike that turns back has a negative dot product
                    // and stays. For (0,0),(1,0),(2,0) both directions are (1,0), so (1,0) is
                    // removed and the merged side keeps the shared flag.
                    if (ant.Abierto == act.Abierto && Math.Abs(d1.Cross(d2)) < 2e-3 && d1.Dot(d2) > 0)
                    {
                        limpia.RemoveAt(i);
                        cambio = true;
                        // The scan restarts after each removal because the indices after i have
                        // shifted. The while loop ends after a full pass that removes nothing.
                        break;
                    }
                }
            }
            return limpia;
        }
        /// <summary>
        /// Ventanas que se solapan con un tramo del lado
        /// </summary>
        /// <param name="lado">Lado de referencia</param>
        /// <param name="s0">Posición de inicio del tramo</param>
        /// <param name="s1">Posición de fin del tramo</param>
        /// <param name="distancia">Tolerancia perpendicular</param>
        /// <returns>Ventanas que se solapan con el tramo</returns>
        public IEnumerable<Opening2> EnumerateOpeningsNearWall(WallSegment lado, double s0, double s1, double distancia = 0.35)
        {
            // Results are produced lazily, so Ventanas is read when the caller enumerates, not
            // when the method is called.
            foreach (var v in Ventanas)
            {
                // The centre's distance from the side's line, measured along the side's Normal, is
                // compared with distancia. The window may lie on either side of the line.
                var perp = Math.Abs((v.Centro - lado.Start).Dot(lado.Normal));
                if (perp > distancia) continue;
                // par is the centre's position along the side from Start, the same measure that s0
                // and s1 use. The window spans par ± Ancho/2 and is kept only if that span
                // overlaps [s0, s1] by a positive length. With s0 = 1 and s1 = 3, a 0.8 wide
                // window at par 3.4 starts at 3.0 and is skipped.
                var par = (v.Centro - lado.Start).Dot(lado.Dir);
                if (par + v.Ancho * 0.5 <= s0 || par - v.Ancho * 0.5 >= s1) continue;
                yield return v;
            }
        }
    }
    /// <summary>
    /// Requisito de mobiliario de un ambiente
    /// </summary>
    public sealed record Requirement
    {
        /// <summary>Identificador</summary>
        public string Id { get; set; } = StringTable.DecodedString195();
        /// <summary>Opciones de mueble</summary>
        public IReadOnlyList<FurnitureItem> Opciones { get; set; } = Array.Empty<FurnitureItem>();
        /// <summary>Regla de colocación</summary>
        public Regla Regla { get; set; }
        /// <summary>Id del requisito padre</summary>
        public string? Padre { get; set; }
        /// <summary>Indica si es opcional</summary>
        public bool Opcional { get; set; }
        /// <summary>Cantidad de elementos</summary>
        public int Cantidad { get; set; } = 1;
        /// <summary>Preferencia</summary>
        public Pref Pref { get; set; }
        /// <summary>Peso</summary>
        public double Peso { get; set; } = 1.0;
        /// <summary>Separación</summary>
        public double Separacion { get; set; }
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(nameof(Requirement));
            sb.Append(" { ");
            // PrintMembers, which every record has, returns true when it wrote at least one
            // member. The space before the closing brace appears only then, giving "Requirement {
            // ... }".
            if (PrintMembers(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }
    }
    /// <summary>
    /// Especificación de un ambiente y sus requisitos
    /// </summary>
    public sealed class EnvironmentSpec
    {
        /// <summary>Tipo de ambiente</summary>
        public TipoAmbiente Tipo { get; set; }
        /// <summary>
        /// Requisitos starts empty and callers fill it through the get-only list.
        /// </summary>
        public List<Requirement> Requisitos { get; } = new List<Requirement>();
    }
}
