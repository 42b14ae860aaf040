/*
 * The helper types of the joist layout (supports, neighbour slabs, bars already modelled, surface
 * breaks, counts) and the small filters and lookups the other pieces of BrickLayout call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        /// <summary>Cosine of the largest angle between two top faces still taken as coplanar (about 2.5°).</summary>
        private const double COSENO_COPLANAR = 0.999;

        /// <summary>Commercial bar diameters in metres with their trade names.</summary>
        public static readonly IReadOnlyList<(double Diametro, string Nombre)> BarrasComerciales = new List<(double, string)>
        {
            (0.006, "6mm"), (0.008, "8mm"), (0.009525, "3/8\""), (0.012, "12mm"), (0.0127, "1/2\""),
            (0.015875, "5/8\""), (0.01905, "3/4\""), (0.0254, "1\"")
        };

        /// <summary>A beam, wall or column near the slab, with its plan axis (Z = 0) or outline.</summary>
        private sealed class SupportPoint
        {
            public XYZ StartPoint { get; set; }
            public XYZ EndPoint { get; set; }
            public double MedioAncho { get; set; }
            public double FondoZ { get; set; }
            public double TopeZ { get; set; }
            /// <summary>Neither a line nor a horizontal arc: known only through its solids.</summary>
            public bool Libre { get; set; }
            public List<Solid> Solidos { get; set; } = new List<Solid>();
            public BoundingBoxXYZ Caja { get; set; }
            public XYZ Centro { get; set; }
            public XYZ Medio { get; set; }
            public double Radio { get; set; }
            public IReadOnlyList<(double X, double Y)> Planta { get; set; }
        }

        /// <summary>A neighbouring floor: plan loops, top plane and vertical thickness.</summary>
        private sealed class NeighborBar
        {
            public ElementId Id { get; set; }
            public double Tope { get; set; }
            public double Espesor { get; set; }
            public XYZ Origen { get; set; }
            public XYZ Normal { get; set; }
            public List<List<XYZ>> Contornos { get; } = new List<List<XYZ>>();
            public List<IReadOnlyList<(double X, double Y)>> Lazos { get; } = new List<IReadOnlyList<(double X, double Y)>>();

            /// <summary>Top of the neighbour at (x, y) on its top plane, else its top elevation.</summary>
            public double GetHeightAt(double x, double y) => PlaneElevationAt(Origen, Normal, x, y) ?? Tope;
        }

        /// <summary>A positive bar already modelled near the slab, flattened to plan.</summary>
        private sealed class PositiveBar
        {
            public ElementId Id { get; set; }
            public ElementId Anfitrion { get; set; }
            public XYZ StartPoint { get; set; }
            public XYZ EndPoint { get; set; }
            public bool Paralela { get; set; }
            /// <summary>Lateral offset in feet; Start and End along the joist in metres.</summary>
            public double Lateral { get; set; }
            public double Start { get; set; }
            public double End { get; set; }
        }

        /// <summary>Where the joist at lateral Chord meets an inclined neighbour (Tangent, metres along).</summary>
        private sealed class BreakPoint
        {
            public double Chord { get; set; }
            public double Tangent { get; set; }
            public int Sentido { get; set; }
            public NeighborBar Vecina { get; set; }
        }

        /// <summary>Counts of one joist reinforcement pass.</summary>
        private sealed class PlacementCounts
        {
            public int TiposCreados;
            public int Piezas;
            public int Positivos;
            public int Bastones;
            public int Balancines;
            public int Volados;
            public int Temperatura;
            public int Continuos;
            public int DelVecino;

            public int Total => Piezas;
        }

        private sealed class EdgeCheck
        {
            public double borde;
            public bool IsOnBorder(ApoyoEnVigueta p) => SupportCoversLevel(p, borde);
            public bool IsOnBorderAlt(ApoyoEnVigueta p) => SupportCoversLevel(p, borde);
            public bool IsOnBorderAlt2(ApoyoEnVigueta p) => SupportCoversLevel(p, borde);
        }

        private sealed class SupportRangeContext
        {
            public bool todos;
            public BrickLayout owner;
            public double startOffset, endOffset, start, end, largo;

            public bool OverlapsRange(ApoyoEnVigueta p) => p.Fin >= start && p.Ini <= end;

            /// <summary>Supports running along the joist count only when all are asked for.</summary>
            public bool PassesSupportFilter(ApoyoEnVigueta p) => todos || !owner._rasantes.Contains(p);
        }

        private sealed class JoistContext
        {
            public ViguetaEnLosa joist;
            public bool StartsNearJoistStart(ApoyoEnVigueta p) => SupportCoversLevel(p, joist.Ini);
            public bool EndsNearJoistEnd(ApoyoEnVigueta p) => SupportCoversLevel(p, joist.Fin);
        }

        private sealed class CrossingContext
        {
            public BrickLayout layout;
            public double constant;
            public XYZ punto;

            /// <summary>Plan point of the joist line at a position in metres.</summary>
            public XYZ ProjectPoint(double metros) => layout.PointAlongJoist(metros * METERS_TO_FEET, constant);

            public bool IsPointInside(NeighborBar v) => layout.IsInsideNeighbor(v, punto);

            /// <summary>The neighbour's top meets this slab's top at the probe: it simply continues the slab.</summary>
            public bool IsPointOutside(NeighborBar v) =>
                Math.Abs(v.GetHeightAt(punto.X, punto.Y) - layout.SlabTopAt(punto.X, punto.Y)) <= APOYO_BAJO_LADRILLO;
        }

        private struct NeighborContext
        {
            public BrickLayout owner;
            public double Weight;
            public NeighborBar vecina;
        }

        /// <summary>This slab's top along the joist at lateral context.Weight, position in metres.</summary>
        private double GetSurfaceHeight(double metros, ref NeighborContext context)
        {
            XYZ p = PointAlongJoist(metros * METERS_TO_FEET, context.Weight);
            return SlabTopAt(p.X, p.Y);
        }

        private double GetNeighborSurfaceHeight(double metros, ref NeighborContext context)
        {
            XYZ p = PointAlongJoist(metros * METERS_TO_FEET, context.Weight);
            return context.vecina.GetHeightAt(p.X, p.Y);
        }

        private struct FaceEntry
        {
            public PlanarFace mayor;
        }

        /// <summary>Largest horizontal planar face in the geometry, nested instances included.</summary>
        private static void FindLargestPlanarFace(GeometryElement geometria, ref FaceEntry entry)
        {
            if (geometria == null) return;
            foreach (GeometryObject obj in geometria)
            {
                if (obj is Solid solido && solido.Faces.Size > 0)
                {
                    foreach (Face cara in solido.Faces)
                        if (cara is PlanarFace plana && Math.Abs(plana.FaceNormal.Z) > 0.9
                            && (entry.mayor == null || plana.Area > entry.mayor.Area))
                            entry.mayor = plana;
                }
                else if (obj is GeometryInstance instancia)
                    FindLargestPlanarFace(instancia.GetInstanceGeometry(), ref entry);
            }
        }

        private struct SupportFinder
        {
            public BrickLayout owner;
            /// <summary>Lateral offset of the joist, in feet.</summary>
            public double Cost;
            public double toque;
        }

        /// <summary>Point of the joist line at a position in feet, just under the slab top.</summary>
        private XYZ ProjectToSlabTop(double largo, ref SupportFinder buscador)
        {
            XYZ p = PointAlongJoist(largo, buscador.Cost);
            return new XYZ(p.X, p.Y, SlabTopAt(p.X, p.Y) - buscador.toque);
        }

        private sealed class OverlapMeasure
        {
            public PositiveBar point;

            /// <summary>Metres of the bar's range inside a contour slice given in feet.</summary>
            public double MeasureOverlap((double A, double B) tramo) =>
                Math.Max(0, Math.Min(point.End, tramo.B * FEET_TO_METERS) - Math.Max(point.Start, tramo.A * FEET_TO_METERS));
        }

        private sealed class LateralFilter
        {
            public double constant;
            public double holgura;
            public bool IsWithinClearance(PositiveBar p) => LateralDistance(p) <= holgura;
            public double LateralDistance(PositiveBar p) => Math.Abs(p.Lateral - constant);
        }

        private sealed class PointInRangeFilter
        {
            public double value;
            public bool ContainsValue((double A, double B) tramo) => tramo.A - 1e-6 <= value && value <= tramo.B + 1e-6;
        }

        private sealed class ProximityFilter
        {
            public BrickLayout owner;
            public XYZ punto;
            public double cota;
            public bool IsNearPoint(NeighborBar v) => owner.IsInsideNeighbor(v, punto);
            public double ElevationDifference(NeighborBar v) => Math.Abs(v.GetHeightAt(punto.X, punto.Y) - cota);
        }

        private sealed class NeighborLateralFilter
        {
            public NeighborBar vecina;
            public double constant;
            public double holgura;
            public bool IsParallelOnNeighbor(PositiveBar p) => p.Paralela && p.Anfitrion == vecina.Id;
            public bool IsWithinNeighborClearance(PositiveBar p) => Math.Abs(p.Lateral - constant) <= holgura;
        }

        private sealed class NeighborParallelFilter
        {
            public NeighborBar vecina;
            public BrickLayout layout;

            /// <summary>
            /// A parallel bar of a third slab lying over the neighbour: the neighbour's positive
            /// already comes from elsewhere.
            /// </summary>
            public bool IsFarParallel(PositiveBar p)
            {
                if (!p.Paralela || p.Anfitrion == vecina.Id || p.Anfitrion == layout._slab.Id) return false;
                XYZ medio = (p.StartPoint + p.EndPoint) * 0.5;
                return layout.IsInsideNeighbor(vecina, medio);
            }
        }

        private sealed class NeighborEdgeFilter
        {
            public NeighborBar vecina;
            public BrickLayout owner;
            public bool IsOnNeighbor(PositiveBar p) => p.Anfitrion == vecina.Id;

            /// <summary>The support reaches up to the neighbour's underside.</summary>
            public bool IsEdgeAboveNeighbor(SupportPoint s) => s.TopeZ >= vecina.Tope - vecina.Espesor - APOYO_BAJO_LADRILLO;
        }

        private sealed class BoundingBoxFilter
        {
            public double minX, maxX, minY, maxY, margin;
            public bool IsInsideBox(SupportPoint s)
            {
                double x = (s.StartPoint.X + s.EndPoint.X) / 2, y = (s.StartPoint.Y + s.EndPoint.Y) / 2;
                return x >= minX - margin && x <= maxX + margin && y >= minY - margin && y <= maxY + margin;
            }
        }

        private sealed class CoplanarFaceFilter
        {
            public PlanarFace cara;
            public XYZ normal;
            public bool IsCoplanarWith(PlanarFace f)
            {
                XYZ n = f.FaceNormal.Normalize();
                if (n.Z < 0) n = n.Negate();
                return n.DotProduct(normal) >= NORMAL_PLANA && Math.Abs((f.Origin - cara.Origin).DotProduct(normal)) < HOLGURA_BORDE;
            }
        }

        private sealed class MarginContext
        {
            public double margen;
            /// <summary>Long enough along the joist for a whole spacer clear of both ends.</summary>
            public bool HasMinimumSize(PiezaAligerante p) => p.S1 - p.S0 > 2 * margen;
        }

        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();

            public ApoyoEnVigueta CopySupport(ApoyoEnVigueta p) =>
                new ApoyoEnVigueta { Ini = p.Ini, Fin = p.Fin, Profundidad = p.Profundidad, Seno = p.Seno };

            public double GetLineLengthAlt2(Line l) => l.Length;

            /// <summary>A straight support with a width: no outline, no arc, not free.</summary>
            public bool IsRectangular(SupportPoint s) => !s.Libre && s.Planta == null && s.Centro == null && s.MedioAncho > 0;

            public ((double, double), (double, double)) GetEndpointsTuple(SupportPoint s) =>
                ((s.StartPoint.X, s.StartPoint.Y), (s.EndPoint.X, s.EndPoint.Y));
        }

        /// <summary>Supports known only through their solids, clipped against them.</summary>
        private static bool NeedsClipping(SupportPoint apoyo) => apoyo.Libre;

        /// <summary>The straight support's middle lies under the slab and its top reaches the slab.</summary>
        private bool IsCenterAboveSlab(SupportPoint s)
        {
            XYZ medio = (s.StartPoint + s.EndPoint) * 0.5;
            return s.TopeZ >= _slabBottomElevation - APOYO_BAJO_LADRILLO && IsInsideContour(medio.X, medio.Y);
        }

        private bool ElementExists(ElementId id) => id != null && _doc.GetElement(id) != null;

        /// <summary>A material named after the brick type's material.</summary>
        private bool IsBrickMaterial(Material m) =>
            m != null && !string.IsNullOrWhiteSpace(_tipo?.Material)
            && m.Name.IndexOf(_tipo.Material, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>A level within the slab's thickness.</summary>
        private bool IsLevelAtBottom(Level l) =>
            l.Elevation >= _slabBottomElevation - TOLERANCE && l.Elevation <= _slabTopElevation + TOLERANCE;

        private bool IsLevelBelowTop(Level l) => l.Elevation <= _slabTopElevation + TOLERANCE;

        private bool FitsMinimumSize((double S0, double S1, double T0, double T1) o) =>
            o.S1 - o.S0 >= _minLargo - 1e-9 && o.T1 - o.T0 >= _minAncho - 1e-9;

        private bool IsOutsideBounds(XYZ p) => !IsInsideContour(p.X, p.Y);

        /// <summary>Clears the reference planes of the nominal and measured variants' placers.</summary>
        private void ReleaseColocadores()
        {
            _nominal?.Colocador?.ClearReferencePlanes();
            foreach (BrickVariant v in _variantes.Values) v.Colocador?.ClearReferencePlanes();
        }

        /// <summary>First of the names that is a writable length parameter of the element.</summary>
        private static string GetParameterText(Element elemento, string[] nombres)
        {
            if (elemento == null) return null;
            foreach (string nombre in nombres)
            {
                Parameter p = elemento.LookupParameter(nombre);
                if (p != null && p.StorageType == StorageType.Double && !p.IsReadOnly) return nombre;
            }
            return null;
        }

        /// <summary>Solids of an element, nested instances included, skipping empty ones.</summary>
        private static IEnumerable<Solid> EnumerateSolids(Element elemento)
        {
            GeometryElement geometria = elemento?.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            return geometria == null ? Enumerable.Empty<Solid>() : EnumerateSolids(geometria);
        }

        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometria)
        {
            foreach (GeometryObject obj in geometria)
            {
                if (obj is Solid solido && solido.Volume > 1e-9) yield return solido;
                else if (obj is GeometryInstance instancia)
                    foreach (Solid anidado in EnumerateSolids(instancia.GetInstanceGeometry())) yield return anidado;
            }
        }

        /// <summary>
        /// Height, in feet, of the surface whose plan loops are given, at lateral and position
        /// along the joist (feet): this slab's top for its own loops, else the neighbour's.
        /// </summary>
        private double Z(IReadOnlyList<IReadOnlyList<(double X, double Y)>> contornos, double lateral, double largo)
        {
            XYZ p = PointAlongJoist(largo, lateral);
            NeighborBar vecina = ReferenceEquals(contornos, _contornos) ? null : _vecinas.FirstOrDefault(v => ReferenceEquals(v.Lazos, contornos));
            return vecina != null ? vecina.GetHeightAt(p.X, p.Y) : SlabTopAt(p.X, p.Y);
        }

        /// <summary>
        /// Places a piece with the family type the user chose. Hosted families go on the slab at
        /// the piece centre; others through the nominal placer, or, when the sizes are type
        /// parameters, through a measured copy of the type per piece size (kept in _variantes).
        /// Sizes are written on the instance when they are instance parameters. A piece the family
        /// cannot be sized to (no size parameter) keeps the family's own size and is counted in
        /// familiasExternas.
        /// </summary>
        private ElementId? PlaceBrick(PiezaAligerante r, ref int familiasExternas)
        {
            XYZ normal = _slabNormal.Normalize();
            XYZ eje = ToXyz(_familiaEnX ? _malla.EjeLargo : _malla.EjeAncho);
            double largoFamilia = _familiaEnX ? r.Largo : r.Ancho, anchoFamilia = _familiaEnX ? r.Ancho : r.Largo;
            XYZ centro = ToXyz(_malla.Punto(r.SMedio, r.TMedio)) + normal * (_alturaPieza / 2);
            bool sinMedidas = _parLargo == null && _parAncho == null;
            if (sinMedidas && (Math.Abs(_medidasFamilia.X - largoFamilia) > TOLERANCE || Math.Abs(_medidasFamilia.Y - anchoFamilia) > TOLERANCE))
                familiasExternas++;

            FamilyInstance instancia;
            if (_anfitrion)
            {
                instancia = _doc.Create.NewFamilyInstance(new XYZ(centro.X, centro.Y, SlabTopAt(centro.X, centro.Y)),
                    _simbolo, _slab, _level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            else
            {
                BrickVariant variante = _nominal;
                if (!_medidaEnEjemplar && !sinMedidas)
                {
                    string clave = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.####}x{1:0.####}", largoFamilia, anchoFamilia);
                    if (!_variantes.TryGetValue(clave, out variante))
                    {
                        var copia = (FamilySymbol)_simbolo.Duplicate(_simbolo.Name + " " + clave);
                        if (_parLargo != null) copia.LookupParameter(_parLargo)?.Set(largoFamilia);
                        if (_parAncho != null) copia.LookupParameter(_parAncho)?.Set(anchoFamilia);
                        if (!copia.IsActive) copia.Activate();
                        variante = MeasureFamily(copia, null, null);
                        _variantes[clave] = variante;
                    }
                }
                instancia = variante?.Colocador?.PlaceInstance(centro, eje, normal);
            }
            if (instancia == null) return null;
            if (_medidaEnEjemplar)
            {
                if (_parLargo != null) instancia.LookupParameter(_parLargo)?.Set(largoFamilia);
                if (_parAncho != null) instancia.LookupParameter(_parAncho)?.Set(anchoFamilia);
            }
            _writer.WriteParameters(instancia, r.Largo, r.Ancho, _alturaPieza, r.Largo * r.Ancho * _alturaPieza, null, null, null);
            return instancia.Id;
        }
    }
}
