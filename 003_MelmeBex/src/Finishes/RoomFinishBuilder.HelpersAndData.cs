/*
 * Helpers and data holders for the finish build. AddSolidCandidate keeps only obstacle solids
 * whose box reaches a search region. ResolveLayer turns a wall, floor or ceiling type into a layer
 * with a usable thickness. Plan helpers intersect offset contour edges, project points onto arcs
 * and map wall-plane coordinates to 3D. BuildSettings totals layer thicknesses, counting ceiling
 * and beam layers only when their flags are set. FailureHandler runs during a commit: it deletes
 * warnings and failing elements accepted by its predicate, and waits for the user when any failure
 * is left.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace Finishes;

public partial class RoomFinishBuilder
{
    private static void AddSolidCandidate(Solid solid, bool acabado, bool horizontal, PieceClass clase, ref ObstacleCollector e)
    {
        var bounds = GetSolidBounds(solid);
        var min = bounds.Item1;
        var max = bounds.Item2;
        // The solid is rejected when its box lies wholly outside the collector's min/max region on
        // any axis. The comparisons are strict, so a box that only touches the region's face is
        // still added.
        if (max.X < e.min.X || min.X > e.max.X || max.Y < e.min.Y || min.Y > e.max.Y ||
            max.Z < e.min.Z || min.Z > e.max.Z) return;
        e.lista.Add(new Obstacle { S = solid, Min = min, Max = max, Acabado = acabado, Horizontal = horizontal, Clase = clase });
    }

    /// <summary>Espesor y nombre del tipo de una capa; sin espesor útil la capa se omite y se anota el error.</summary>
    private Layer? ResolveLayer(bool usar, ElementId typeId, string nombre, FinishKind rol)
    {
        // A disabled layer or a missing type returns null silently; only a resolved type that is
        // too thin adds an error to the report.
        if (!usar || typeId == null || typeId == ElementId.InvalidElementId) return null;
        var tipo = _doc.GetElement(typeId);
        var esp = 0d;
        try
        {
            // Wall types give Width directly, and floor and ceiling types give their compound
            // structure width. A missing structure or any other element type yields 0, which then
            // fails the thickness check. An exception is logged and also leaves esp at 0.
            esp = tipo switch
            {
                WallType wt => wt.Width,
                FloorType ft => ft.GetCompoundStructure()?.GetWidth() ?? 0,
                CeilingType ct => ct.GetCompoundStructure()?.GetWidth() ?? 0,
                _ => 0
            };
        }
        catch (Exception ex) { FileLogger.LogDebug(StringTable.LookupString6441() + nombre + ". " + ex.Message, StringTable.LookupString6442()); }

        // 0.1 / 304.8 is a tenth of a millimetre in feet (304.8 mm per foot), so thinner types are
        // treated as having no thickness. A null element from GetElement takes the same path.
        if (tipo == null || esp < 0.1 / 304.8)
        {
            report.Errors.Add(nombre + " ('" + (tipo?.Name ?? "—") + "') sin espesor útil. Acabado omitido.");
            return null;
        }
        return new Layer { Tipo = typeId, Espesor = esp, Nombre = nombre, Rol = rol };
    }

    private static void AddLayer(List<Layer> list, Layer? layer) { if (layer != null) list.Add(layer); }

    private bool IsSurface(ElementId id) => _superficie.ContainsKey(id);

    /// <summary>Intersección de dos aristas desplazadas del contorno en planta.</summary>
    private static Point2D IntersectEdges(int i, int j, ref EdgeOffsetContext c)
    {
        // Each edge's point is moved along its normal by that edge's own delta, giving a point on
        // each offset line.
        var pa = c.aristas[i].P + c.aristas[i].N * c.deltas[i];
        var pb = c.aristas[j].P + c.aristas[j].N * c.deltas[j];
        // A near-zero cross product of the two directions means the edges are parallel, so the
        // offset point of edge j is returned instead of an intersection.
        var den = GeometryUtils.Cross(c.aristas[i].D, c.aristas[j].D);
        if (Math.Abs(den) < 1e-9) return pb;
        // um is the distance along edge i's direction to where the offset lines meet. For example,
        // edge i from (0,0) along (1,0) and edge j from (5,0) along (0,1), both with zero delta:
        // den = 1, um = Cross((5,0),(0,1)) = 5, giving (5,0).
        var um = GeometryUtils.Cross(pb - pa, c.aristas[j].D) / den;
        return pa + c.aristas[i].D * um;
    }

    private static XYZ ProjectOntoCircle(XYZ point, ref ArcInfo arc)
    {
        var v = point - arc.centro;
        // The offset is flattened to the XY plane before normalising, so the point's height does
        // not tilt the direction. The result is placed at the level elevation of the arc's
        // boundary entry.
        v = new XYZ(v.X, v.Y, 0).Normalize();
        return new XYZ(arc.centro.X + v.X * arc.radio, arc.centro.Y + v.Y * arc.radio,
            arc.boundary.Entrada.Nivel.Elevation);
    }

    /// <summary>Punto 3D: la distancia del plano a lo largo de la pared y su cota respecto del ambiente.</summary>
    private static XYZ PointOnPlane(double u, double v, ref PlanMapping c) =>
        c.origen + c.hacia * (u * c.escala) + XYZ.BasisZ * (v * c.escala);

    /// <summary>
    /// True only when the boxes overlap with positive depth on all three axes. Boxes that merely
    /// share a face return false, which differs from the inclusive test in AddSolidCandidate.
    /// </summary>
    internal static bool IsInsideBox(XYZ min, XYZ max, XYZ boxMin, XYZ boxMax) =>
        max.X > boxMin.X && min.X < boxMax.X && max.Y > boxMin.Y && min.Y < boxMax.Y && max.Z > boxMin.Z && min.Z < boxMax.Z;

    /// <summary>Sólido de un elemento cercano con su caja y su clasificación.</summary>
    private sealed class Obstacle
    {
        public Solid S = null!;
        public XYZ Min = XYZ.Zero;
        public XYZ Max = XYZ.Zero;
        public bool Acabado;
        public bool Horizontal;
        public PieceClass Clase;
    }

    /// <summary>Rol, espesor y nombre legible de un tipo.</summary>
    private sealed class Layer
    {
        public ElementId Tipo = ElementId.InvalidElementId;
        public double Espesor;
        public string Nombre = string.Empty;
        public FinishKind Rol;
    }

    /// <summary>Capa de acabado de una viga: costado y fondo.</summary>
    private sealed class BeamFinish
    {
        public Layer? Costado;
        public Layer? Fondo;
    }

    /// <summary>Capas, perfiles y opciones de los acabados a construir.</summary>
    private sealed class BuildSettings
    {
        public List<Layer> Muro = new();
        public List<Layer> Techo = new();
        public List<Layer> Piso = new();
        public List<BeamFinish> Viga = new();

        public Layer? Zocalo;
        public double ZocaloAltura;
        public Layer? Cielo;
        public double CieloDescuelgue;
        public FinishProfile? ZocaloPerfil;
        public FinishProfile? Moldura;

        public bool AplicarTecho;
        public bool AplicarVigas;

        /// <summary>
        /// Ceiling and beam totals drop to zero when their apply flag is off, while wall and floor
        /// totals always sum every layer.
        /// </summary>
        public double EspesorTecho => AplicarTecho ? Techo.Sum(x => x.Espesor) : 0;
        public double EspesorMuro => Muro.Sum(x => x.Espesor);
        public double EspesorPiso => Piso.Sum(x => x.Espesor);
        public double CostadoViga => AplicarVigas ? Viga.Sum(x => x.Costado?.Espesor ?? 0) : 0;
        public double FondoViga => AplicarVigas ? Viga.Sum(x => x.Fondo?.Espesor ?? 0) : 0;
        /// <summary>
        /// Only the first wall layer with role Tarrajeo counts; with none the result is 0.
        /// </summary>
        public double TarrajeoMuro => Muro.FirstOrDefault(x => x.Rol == FinishKind.Tarrajeo)?.Espesor ?? 0;
    }

    /// <summary>Perfil de barrido (zócalo o moldura) con su sección y material.</summary>
    private sealed class FinishProfile
    {
        public List<ArcSegment> Seccion = new();
        public ElementId Material = ElementId.InvalidElementId;
        public string Nombre = string.Empty;
        public string Diseno = string.Empty;
        public double Alto;
        public bool EsZocalo;
        public double Espesor;
        /// <summary>
        /// The depth is the largest X reached by any section arc's start, end or midpoint. A
        /// missing midpoint counts as 0 and an empty section gives 0.
        /// </summary>
        public double Fondo => Seccion.Count == 0 ? 0 : Seccion.Max(a => Math.Max(a.StartX, Math.Max(a.EndX, a.MidX ?? 0)));
    }

    /// <summary>Una arista del contorno en planta.</summary>
    private sealed class Edge2
    {
        public Curve Curva = null!;
        public bool Recta;
        public Point2D P;
        public Point2D D;
        public Point2D N;
        public double L;
    }

    /// <summary>Un tramo de una arista con sus rangos de altura.</summary>
    private sealed class HeightRange
    {
        public double U0;
        public double U1;
        public List<ValueTuple<double, double, int>> Rangos = new();
    }

    /// <summary>Una pared llevada a su arista del contorno, con sus tramos.</summary>
    private sealed class ContourEdge
    {
        public Edge2 Arista = null!;
        public double Corrimiento;
        public double LargoOriginal;
        public double Delta;
        public List<HeightRange> Tramos = new();
    }

    /// <summary>Aristas por contorno, partes y polígonos de una cara.</summary>
    private sealed class FaceData
    {
        public List<List<ContourEdge>> PorContorno = new();
        public List<List<CurveLoop>> Partes = new();
        public List<IReadOnlyList<Point2D>> Poligonos = new();
    }

    /// <summary>Un ambiente de origen con su clave, etiqueta y nivel.</summary>
    private sealed class RoomEntry
    {
        public string Clave = string.Empty;
        public string Etiqueta = string.Empty;
        public string Nivel = string.Empty;
        public bool EsHost;
        /// <summary>
        /// The default delegate returns null, so callers can always invoke Entrada and only need to
        /// check its result.
        /// </summary>
        public Func<SlabSpec?> Entrada = () => null;
    }

    /// <summary>Vigas proyectadas a una cota.</summary>
    private sealed class LevelInfo
    {
        public double Z;
        public List<ValueTuple<PieceVolume, Point2D>> Vigas = new();
    }

    /// <summary>Cadena de curvas con su escala, su nivel y si está cerrada.</summary>
    private sealed class CurveChain
    {
        public List<Curve> Cadena = new();
        public double Escala = 1;
        public int Nivel;
        public bool Cerrado;
    }

    /// <summary>Caja de búsqueda y lista de obstáculos que AddSolidCandidate llena.</summary>
    private struct ObstacleCollector
    {
        public XYZ min;
        public XYZ max;
        public List<Obstacle> lista;
    }

    /// <summary>Aristas y desplazamientos que IntersectEdges lee.</summary>
    private struct EdgeOffsetContext
    {
        public List<Edge2> aristas;
        public double[] deltas;
    }

    /// <summary>Círculo del arco desplazado y el ambiente de cuyo nivel toma la cota.</summary>
    private struct ArcInfo
    {
        public SlabProfile boundary;
        public XYZ centro;
        public double radio;
    }

    /// <summary>Marco de la sección de un barrido: origen, dirección horizontal y escala.</summary>
    private struct PlanMapping
    {
        public XYZ origen;
        public XYZ hacia;
        public double escala;
    }

    /// <summary>
    /// Descarta los fallos resolubles por construcción (solapes con el acabado que cubrimos).
    /// Si queda alguno ajeno, deja el aviso: no ocultamos lo que no controlamos.
    /// </summary>
    private sealed class FailureHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Failing element ids accepted by this predicate are deleted to resolve an error.
        /// </summary>
        private readonly Func<ElementId, bool> _esPropio;
        public List<string> Descartados { get; } = new();
        public List<string> SinResolver { get; } = new();

        public FailureHandler(Func<ElementId, bool> esPropio)
        {
            _esPropio = esPropio;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // pendiente takes precedence over borro. Any unresolved failure returns
            // WaitForUserInput; otherwise any deletion returns ProceedWithCommit, and only
            // warnings or no messages return Continue.
            var pendiente = false;
            var borro = false;
            // The messages are copied to a list first, because warnings and elements are deleted
            // through the accessor inside the loop.
            foreach (var f in accessor.GetFailureMessages().ToList())
            {
                try
                {
                    // Warnings are removed whatever elements they involve; only errors reach the
                    // ownership check.
                    if (f.GetSeverity() == FailureSeverity.Warning) { accessor.DeleteWarning(f); continue; }

                    var desc = f.GetDescriptionText();
                    var proyectos = f.GetFailingElementIds().Where(_esPropio).ToList();
                    if (proyectos.Count > 0)
                    {
                        // Only the accepted elements are deleted; other elements named by the same
                        // failure stay untouched.
                        accessor.DeleteElements(proyectos);
                        borro = true;
                        Descartados.Add(desc);
                        FileLogger.LogWarning(string.Format("Se descartó (resuelto al no construir el acabado sobre el paramento estructural): {0} × {1}", desc, proyectos.Count), StringTable.GetString9175());
                        continue;
                    }
                    // El fallo no es nuestro (p. ej. el paramento original ya traslapa la estructura).
                    SinResolver.Add(desc);
                    FileLogger.LogWarning(StringTable.GetString9176() + desc + StringTable.GetString9177(), StringTable.GetString9175());
                    pendiente = true;
                }
                catch (Exception ex)
                {
                    // A failure that throws while being examined is recorded by its exception
                    // message and counted as unresolved, so the user still sees it.
                    SinResolver.Add(ex.Message);
                    ErrorLogger.LogException(StringTable.DecodedString259(), StringTable.GetString9178(), ex);
                    pendiente = true;
                }
            }
            // Un fallo que no pudimos resolver debe llegar al usuario.
            return pendiente ? FailureProcessingResult.WaitForUserInput : borro ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }
}
