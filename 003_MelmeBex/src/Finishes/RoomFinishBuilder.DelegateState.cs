/*
 * Holds the captured state and small helpers that RoomFinishBuilder passes as delegates to
 * queries, filters and per-zone modelling steps. OutlineContext is the core. Given an arc-length
 * position along a room outline chain, it finds the point and tangent there. It then picks the
 * level the finish reaches at that point, how far an overhead beam lets a ceiling finish extend,
 * and whether structure backs the whole finish band behind the point. The action classes send each
 * zone or face through the owner's InvokeSafely, and group them under RunInTransaction.
 * BooleanOverlapCheck shares one countdown of solid intersections across all the pairs it tests.
 */
using System.Linq;

namespace Finishes
{
    public partial class RoomFinishBuilder
    {
        private sealed partial class DelegateCache2
        {
            internal Autodesk.Revit.DB.Curve CloneCurve(Autodesk.Revit.DB.Curve curva) => curva.Clone();

            internal bool IsNotLine(Autodesk.Revit.DB.Curve curva) => !(curva is Autodesk.Revit.DB.Line);

            internal Point2D StartPoint2D(Autodesk.Revit.DB.Curve curva) => SolidBuilder.ToPoint2D(curva.GetEndPoint(0));

            internal double CurveLength(Autodesk.Revit.DB.Curve curva) => curva.Length;

            /// <summary>
            /// Returns the X coordinate of the tuple's first XYZ (Item3), not anything from the
            /// element or solid list.
            /// </summary>
            internal double SecondOfIndexed((Autodesk.Revit.DB.Element, System.Collections.Generic.List<Autodesk.Revit.DB.Solid>, Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ) x) => x.Item3.X;

            /// <summary>The one shared instance whose methods the builder passes as delegates.</summary>
            internal static readonly DelegateCache2 Callbacks = new DelegateCache2();

            /// <summary>The offset distance of an edge's solved section.</summary>
            internal double SecondOfIndexed((System.Collections.Generic.List<HeightRange>, double) x) => x.Item2;

            internal string SourceLabelOf(RoomEntry s) => s.Etiqueta;

            internal Layer? BeamSideLayerOf(BeamFinish b) => b.Costado;

            internal double LayerThicknessOf(Layer c) => c.Espesor;

            internal double LayerThicknessAlt(Layer c) => c.Espesor;

            internal double LayerThicknessBoth(Layer c) => c.Espesor;

            internal double BeamSideThicknessOf(BeamFinish b) => b.Costado?.Espesor ?? 0;

            internal double BeamFaceThicknessOf(BeamFinish b) => b.Fondo?.Espesor ?? 0;

            internal Edge2 RunEdgeOf(ContourEdge t) => t.Arista;

            internal bool SpanIsEmpty(HeightRange h) => h.Rangos.Count == 0;

            internal double Identity(double x) => x;

            internal bool IsPositive(double d) => d > 0;

            internal bool IsPositiveAlt(double d) => d > 0;

            internal string FormatFeet(double d) => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

            internal bool IsCurvedEdge(Edge2 arista) => !arista.Recta;

            internal System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.CurveLoop> LoopsOf(System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop> parte) => parte;
        }

        /// <summary>
        /// Per-outline state for finishes that follow a room boundary chain; curvas and largos go
        /// to LocateAlongChain together, so they must stay aligned.
        /// </summary>
        private sealed class OutlineContext
        {
            public System.Collections.Generic.List<Autodesk.Revit.DB.Curve> curvas;
            public System.Collections.Generic.List<double> largos;
            public FinishProfile perfil;
            public System.Collections.Generic.List<LevelInfo> niveles;
            public double fondo;
            public double retiro;
            public System.Collections.Generic.List<ElementBounds> estructura;
            /// <summary>
            /// Only the first entry is read here, by MatchesFirstReading, which therefore needs at
            /// least one entry.
            /// </summary>
            public (int nivel, double escala)[] lecturas;
            public System.Collections.Generic.List<double> convexos;
            /// <summary>
            /// Used by IsNearConvex as the length of the closed chain, so positions near 0 and near
            /// total count as close.
            /// </summary>
            public double total;

            /// <summary>
            /// Checks at arc length posicion whether structure backs a finish of level index nivel with height
            /// scale escala. The normal is the tangent rotated a quarter turn about Z, as in
            /// FindLevelAndScale.
            /// </summary>
            internal bool IsClearAt(double posicion, int nivel, double escala)
            {
                var t = LocateOnChain(curvas, largos, posicion);
                var cu = t.Item1;
                var pa = t.Item2;
                var d = cu.ComputeDerivatives(pa, true);
                // A zero-length tangent gives no usable normal, so the position is treated as not
                // clear.
                if (d.BasisX.GetLength() < 1e-9) return false;
                return HasBeamClearance(d.Origin,
                    Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(d.BasisX.Normalize()), nivel, escala);
            }

            /// <summary>
            /// Finds the level index and height scale a finish should use at arc length posicion, or (-1,
            /// 1) when the position is rejected. Skirtings always keep level 0 and scale 1. Other
            /// finishes may be switched to a beam's level and shortened to the depth the beam
            /// leaves, and either case must still pass HasBeamClearance.
            /// </summary>
            internal (int nivel, double escala) FindLevelAndScale(double posicion)
            {
                var t = LocateOnChain(curvas, largos, posicion);
                var cu = t.Item1;
                var pa = t.Item2;
                var d = cu.ComputeDerivatives(pa, true);
                var f = d.BasisX;
                if (f.GetLength() < 1e-9) return (-1, 1);
                f = f.Normalize();
                // Z cross tangent turns the tangent a quarter turn counterclockwise in plan,
                // giving the side normal used for both the beam probe and the clearance test.
                var n = Autodesk.Revit.DB.XYZ.BasisZ.CrossProduct(f);
                var p = d.Origin;
                int nivel = 0;
                double escala = 1;
                if (!perfil.EsZocalo)
                {
                    var dir = new Point2D(f.X, f.Y);
                    // Probe point one millimetre off the outline along n, so the containment test
                    // looks just inside the neighbouring region rather than on its edge.
                    Point2D q = SolidBuilder.ToPoint2D(p + n * MillimetreInFeet);
                    PieceVolume viga = null;
                    // Level 0 is the default. A later level replaces the current choice only when
                    // its Z is lower, and its beam must run within the 0.9 dot threshold of the
                    // outline direction and contain the probe point.
                    for (int i = 1; i < niveles.Count; i++)
                        foreach (var (r, v) in niveles[i].Vigas)
                        {
                            if (System.Math.Abs(GeometryUtils.Dot(v, dir)) < 0.9) continue;
                            if (!GeometryUtils.IsInsideRegions(q, r.PoligonosEnvolvente)) continue;
                            if (niveles[i].Z < niveles[nivel].Z) { nivel = i; viga = r; }
                        }
                    // The beam's polygons are sampled along n for 1.5 times fondo; only an inside
                    // interval starting at the outline point counts as room left beside the beam.
                    if (viga != null && fondo > 1e-9)
                    {
                        double hacia = 1.5 * fondo;
                        var iv = GeometryUtils.SegmentInsideIntervals(SolidBuilder.ToPoint2D(p), SolidBuilder.ToPoint2D(p + n * hacia),
                            viga.PoligonosEnvolvente);
                        // Example: fondo 0.5 gives hacia 0.75. The interval (0, 0.4) gives izq 0.3
                        // and escala 0.6, while (0, 1) gives izq 0.75, capped to escala 1.
                        double izq = iv.Count > 0 && iv[0].Item1 < 1e-6 ? iv[0].Item2 * hacia : 0;
                        escala = System.Math.Min(1, izq / fondo);
                        // Scales below EscalaMinima reject the position outright instead of
                        // producing a very shallow finish.
                        if (escala < EscalaMinima) return (-1, 1);
                    }
                }
                return HasBeamClearance(p, n, nivel, escala) ? (nivel, escala) : (-1, 1);
            }

            /// <summary>
            /// Decides whether merged structure solids cover the finish's vertical band at a point
            /// set back from p against n. Skirtings extend up from the level Z, and other finishes
            /// hang down from it. The band is trimmed by a centimetre at each end, and a band that
            /// collapses is reduced to its midpoint.
            /// </summary>
            internal bool HasBeamClearance(Autodesk.Revit.DB.XYZ p, Autodesk.Revit.DB.XYZ n, int niv, double escala)
            {
                double piso = niveles[niv].Z;
                double alto = perfil.Alto * escala;
                double inf = perfil.EsZocalo ? piso + CentimetreInFeet : piso - alto + CentimetreInFeet;
                double sup = perfil.EsZocalo ? piso + alto - CentimetreInFeet : piso - CentimetreInFeet;
                // Example: a skirting with alto smaller than two centimetres leaves sup at or
                // below inf, so only the single height piso plus alto/2 is tested.
                if (sup <= inf)
                { double m = perfil.EsZocalo ? piso + alto / 2 : piso - alto / 2; inf = m; sup = m; }
                (double x, double y) origen = (p.X, p.Y);
                (double x, double y) eje = (n.X, n.Y);
                (double x, double y) proa = (origen.x - eje.x * (retiro + 0.09842519685039369),
                    origen.y - eje.y * (retiro + 0.09842519685039369));
                // Every interval is tagged 0; the tag only satisfies MergeIntervals' tuple shape.
                var tramos = new System.Collections.Generic.List<(double a, double b, int m)>();
                foreach (var b in estructura)
                {
                    // Bounding-box prefilter with zero margin, so only elements whose box covers
                    // the probe point are sampled by GetVerticalIntervals.
                    if (!b.IsNearBox(proa.x, proa.y, 0)) continue;
                    foreach (var (a0, a1) in SolidBuilder.GetVerticalIntervals(b.Solidos, proa.x, proa.y,
                             inf - 0.32808398950131235, sup + 0.32808398950131235))
                        tramos.Add((a0, a1, 0));
                }
                // True only if one merged interval spans the whole band within a millimetre at
                // each end; separate pieces that leave a gap larger than the merge tolerance do
                // not count.
                foreach (var (a0, a1, m) in GeometryUtils.MergeRangesByPriority(tramos, MillimetreInFeet))
                    if (a0 <= inf + MillimetreInFeet && a1 >= sup - MillimetreInFeet) return true;
                return false;
            }

            /// <summary>
            /// A reading with a negative index never matches, so rejected positions (-1) are never
            /// grouped with the first reading.
            /// </summary>
            internal bool MatchesFirstReading((int nivel, double escala) x) => x.nivel >= 0 && x.nivel == lecturas[0].nivel;

            /// <summary>
            /// Bisects ten times between dentro and fuera, keeping the half where FindLevelAndScale still
            /// returns level nivel at the low end. Callers pass dentro on the nivel side and fuera off it; the
            /// result is the midpoint of the final bracket, within (fuera - dentro)/1024 of the change.
            /// </summary>
            internal double BisectHeight(double dentro, double fuera, int nivel)
            {
                for (int i = 0; i < 10; i++)
                {
                    double m = 0.5 * (dentro + fuera);
                    if (FindLevelAndScale(m).nivel == nivel) dentro = m; else fuera = m;
                }
                return 0.5 * (dentro + fuera);
            }

            /// <summary>
            /// True when any convex position lies in [g0, g1] widened by a centimetre at both ends.
            /// </summary>
            internal bool IsInConvexRange(double g0, double g1) => convexos.Any(x => x >= g0 - CentimetreInFeet && x <= g1 + CentimetreInFeet);
            /// <summary>
            /// The second test treats the chain as closed: a convex point near the start and s0
            /// near total are within the margin across the seam.
            /// </summary>
            internal bool IsNearConvex(double s0) => convexos.Any(x =>
                System.Math.Abs(x - s0) <= retiro + 0.13123359580052493 || System.Math.Abs(x - s0) >= total - retiro - 0.13123359580052493);
        }

        /// <summary>
        /// Holds the first and last spans of a run; only Item1 of primero and Item2 of ultimo are
        /// read.
        /// </summary>
        private sealed class EndpointCheck
        {
            public (double, double, int, double) primero;
            public (double, double, int, double) ultimo;

            /// <summary>
            /// True within a centimetre of the run's start or end, inclusive.
            /// </summary>
            internal bool IsAtEnds(double posicion) => posicion <= primero.Item1 + CentimetreInFeet || posicion >= ultimo.Item2 - CentimetreInFeet;
        }

        private sealed class LevelShift
        {
            public double Elevation;

            /// <summary>
            /// Moves the curve vertically so its start point lands exactly on Elevation. Curves
            /// that are not level keep their slope, with the start used as the reference.
            /// </summary>
            internal Autodesk.Revit.DB.Curve ShiftCurveToLevel(Autodesk.Revit.DB.Curve curva) =>
                curva.CreateTransformed(Autodesk.Revit.DB.Transform.CreateTranslation(new Autodesk.Revit.DB.XYZ(0, 0, Elevation - curva.GetEndPoint(0).Z)));

            internal bool IsBelowTop(PieceVolume pieza) => pieza.ZEnvolvente < Elevation - MillimetreInFeet;
        }

        /// <summary>
        /// Matches a DirectShapeType by name, ignoring case, and by exact category id. Types with
        /// no category are never matched.
        /// </summary>
        private sealed class ShapeTypeFilter
        {
            public string nombre;
            public Autodesk.Revit.DB.ElementId categoria;

            internal bool MatchesShapeType(Autodesk.Revit.DB.DirectShapeType tipo) =>
                string.Equals(tipo.Name, nombre, System.StringComparison.OrdinalIgnoreCase)
                && tipo.Category != null && tipo.Category.Id == categoria;
        }

        /// <summary>
        /// Reports whether any pair of solids from the two sets meaningfully intersects.
        /// presupuesto counts down on every pair tried and persists across calls, so once it
        /// reaches zero all further checks return false without computing.
        /// </summary>
        private sealed class BooleanOverlapCheck
        {
            public int presupuesto;
            public RoomFinishBuilder Owner;

            internal bool HasSolidOverlap(System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.Solid> a, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.Solid> b)
            {
                foreach (var d in a)
                {
                    foreach (var f in b)
                    {
                        if (presupuesto-- <= 0) return false;
                        var g = SolidBuilder.ApplyBoolean(d, f, Autodesk.Revit.DB.BooleanOperationsType.Intersect);
                        // Null or near-zero-volume intersections are touching contacts rather than
                        // overlaps and are skipped.
                        if (g == null || g.Volume < 3.5e-05) continue;
                        var h = g.GetBoundingBox();
                        var i = h.Max - h.Min;
                        // Intersections whose bounding box is thinner than the threshold in any
                        // axis are treated as slivers and skipped even if their volume passes.
                        if (System.Math.Min(i.X, System.Math.Min(i.Y, i.Z)) < 0.006561679790026247) continue;
                        return true;
                    }
                }
                return false;
            }

            internal Autodesk.Revit.DB.Element ResolveElement(Autodesk.Revit.DB.ElementId id) => Owner._doc.GetElement(id);

            internal bool IsZoned(Autodesk.Revit.DB.Element elemento) => elemento != null && Owner._ambienteDe.ContainsKey(elemento.Id);

            /// <summary>
            /// Indexes _ambienteDe directly, so it is called only for elements that passed IsZoned.
            /// </summary>
            internal SlabProfile GetZone(Autodesk.Revit.DB.Element elemento) => Owner._ambienteDe[elemento.Id];
        }

        private sealed class BandContext
        {
            public Autodesk.Revit.DB.Transform mover;

            internal Autodesk.Revit.DB.Curve ApplyMove(Autodesk.Revit.DB.Curve curva) => curva.CreateTransformed(mover);
        }

        /// <summary>Cotas y clases de piezas de un perfil (zócalo o moldura) dibujado a una cota.</summary>
        private sealed class BandContext2
        {
            public double floorElevation;
            public double lowerElevation;
            public double upperElevation;
            public PieceClass[] clases;

            /// <summary>A beam counts when it has an envelope and that envelope lies above the profile's floor.</summary>
            internal bool HasEnvelope(PieceVolume viga) => viga.PoligonosEnvolvente.Count > 0 && viga.ZEnvolvente > floorElevation;

            /// <summary>Inclusive test: an element of one of the classes whose height span meets the profile's band.</summary>
            internal bool IsInSurfaceRange(ElementBounds elemento) =>
                System.Array.IndexOf(clases, elemento.Clase) >= 0 && elemento.Max.Z >= lowerElevation && elemento.Min.Z <= upperElevation;
        }

        /// <summary>Una viga y la prueba de si su envolvente está a la cota de un grupo.</summary>
        private sealed class BeamRef
        {
            public PieceVolume envelope;

            internal bool IsAtLevel(LevelInfo nivel) => System.Math.Abs(nivel.Z - envelope.ZEnvolvente) < CentimetreInFeet;
        }

        private sealed class OpeningContext
        {
            public Autodesk.Revit.DB.Transform mover;

            internal Autodesk.Revit.DB.XYZ MovePoint(Autodesk.Revit.DB.XYZ punto) => mover.OfPoint(punto);
        }

        private sealed class LoopFrame
        {
            public Autodesk.Revit.DB.XYZ Origin;
            public Autodesk.Revit.DB.XYZ Direction;

            /// <summary>
            /// Both distance methods return the same dot product along Direction from Origin. It is
            /// a true distance only when Direction is a unit vector.
            /// </summary>
            internal double SignedDistance(Autodesk.Revit.DB.XYZ punto) => (punto - Origin).DotProduct(Direction);

            internal double ProjectedDistance(Autodesk.Revit.DB.XYZ punto) => (punto - Origin).DotProduct(Direction);
        }

        private sealed class CurveLoopMover
        {
            public Autodesk.Revit.DB.Transform mover;

            internal Autodesk.Revit.DB.CurveLoop TransformLoop(Autodesk.Revit.DB.CurveLoop lazo) => Autodesk.Revit.DB.CurveLoop.CreateViaTransform(lazo, mover);
        }

        private sealed class LoopArea
        {
            public Autodesk.Revit.DB.XYZ Normal;

            /// <summary>
            /// Takes the absolute value so the loop's winding relative to Normal does not flip the
            /// sign of the area.
            /// </summary>
            internal double ComputeArea(Autodesk.Revit.DB.CurveLoop lazo) => System.Math.Abs(ComputeLoopArea(lazo, Normal));
        }

        private sealed class BuildContext
        {
            public RoomFinishBuilder Owner;
            public BuildSettings pila;

            /// <summary>
            /// Binds the owner and the shared BuildSettings so each modelling method can be passed
            /// as an Action over a zone and face. ApplyDefault calls ApplyCeilings, ApplyGroup
            /// calls ApplyWalls, ApplyDetail calls ApplyFloors and ApplyPlanar calls ApplyWallBase.
            /// </summary>
            internal string ReferenceText(PlanarFaceInfo cara) => Owner.CreateReferenceKey(cara.Referencia);

            internal void ApplyDefault(SlabProfile zona, PlanarFaceInfo cara) => Owner.ApplyCeilings(zona, cara, pila);

            internal void ApplyGroup(SlabProfile zona, PlanarFaceInfo cara) => Owner.ApplyWalls(zona, cara, pila);

            internal void ApplyDetail(SlabProfile zona, PlanarFaceInfo cara) => Owner.ApplyFloors(zona, cara, pila);

            internal void ApplyPlanar(SlabProfile zona, PlanarFaceInfo cara) => Owner.ApplyWallBase(zona, cara, pila);

            internal bool ElementExists(Autodesk.Revit.DB.ElementId id) => Owner._doc.GetElement(id) != null;
        }

        private sealed class TransactionState
        {
            public System.Collections.Generic.HashSet<string> claves;
            public PieceCollector catalogo;
            public System.Collections.Generic.List<(PlanarFaceInfo, SlabProfile)> trabajo;
            public BuildContext Modeler;

            /// <summary>
            /// Purges the finishes under claves with a fresh empty ordinal set and no element list
            /// as the other two arguments.
            /// </summary>
            internal void ClearKeys() =>
                Modeler.Owner.DeleteFinishes(claves, new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal), null);

            internal (PlanarFaceInfo, SlabProfile) PairWithZone(PlanarFaceInfo cara) => (cara, Modeler.Owner.CreateCandidate(cara, catalogo));

            /// <summary>
            /// Runs one orientation's work items in a single transaction named transaccion. Each item is sent
            /// to InvokeSafely separately under label etiqueta, and orientations with no items open no
            /// transaction.
            /// </summary>
            internal void AddGroupAction(string transaccion, FaceOrientation orientacion, string etiqueta, System.Action<SlabProfile, PlanarFaceInfo> modelar)
            {
                var grupo = new OrientationGroup
                {
                    Parent = this,
                    orientacion = orientacion,
                    etiqueta = etiqueta,
                    modelar = modelar
                };
                grupo.deEsta = trabajo.Where(grupo.MatchesOrientation).ToList();
                if (grupo.deEsta.Count == 0) return;
                Modeler.Owner.RunInTransaction(transaccion, grupo.RunActions);
            }
        }

        private sealed class OrientationGroup
        {
            public FaceOrientation orientacion;
            public System.Collections.Generic.List<(PlanarFaceInfo, SlabProfile)> deEsta;
            public string etiqueta;
            public System.Action<SlabProfile, PlanarFaceInfo> modelar;
            public TransactionState Parent;

            internal bool MatchesOrientation((PlanarFaceInfo, SlabProfile) x) => x.Item1.Orientacion == orientacion;

            /// <summary>
            /// The GroupItemAction object captures this item's face and zone, so each InvokeSafely
            /// call models its own pair.
            /// </summary>
            internal void RunActions()
            {
                foreach (var item in deEsta)
                {
                    var accion = new GroupItemAction
                    {
                        Group = this,
                        Reference = item.Item1,
                        Zone = item.Item2
                    };
                    Parent.Modeler.Owner.InvokeSafely(accion.Zone, etiqueta, accion.Invoke3);
                }
            }
        }

        private sealed class GroupItemAction
        {
            public SlabProfile Zone;
            public PlanarFaceInfo Reference;
            public OrientationGroup Group;

            internal void Invoke3() => Group.modelar(Zone, Reference);
        }

        private sealed class ApplyState
        {
            public RoomFinishBuilder Analyzer;
            public System.Collections.Generic.List<RoomEntry> seleccion;
            public BuildSettings pila;

            internal void ApplySelection() => Analyzer.BuildRoomGroups(seleccion);

            internal bool ElementExists(Autodesk.Revit.DB.ElementId id) => Analyzer._doc.GetElement(id) != null;
        }

        private sealed class AnalysisActions
        {
            public System.Collections.Generic.List<SlabProfile> analisis;
            public ApplyState SelectionHolder;

            /// <summary>
            /// Each Run method walks every analysed zone and hands each one to InvokeSafely
            /// separately with its own localized label, instead of looping inside one call.
            /// </summary>
            internal void RunPairActions()
            {
                foreach (var zona in analisis)
                {
                    var paso = new PairActionStep { Parent = this, Zone = zona };
                    SelectionHolder.Analyzer.InvokeSafely(paso.Zone, App.Resources.StringTable.GetString666(), paso.ApplyPair);
                }
            }

            internal void RunFilterActions()
            {
                foreach (var zona in analisis)
                {
                    var paso = new FilterActionStep { Parent = this, Zone = zona };
                    SelectionHolder.Analyzer.InvokeSafely(paso.Zone, App.Resources.StringTable.GetString9180(), paso.ApplyFilter);
                }
            }

            internal void RunMarkActions()
            {
                foreach (var zona in analisis)
                {
                    var paso = new MarkActionStep { Parent = this, Zone = zona };
                    SelectionHolder.Analyzer.InvokeSafely(paso.Zone, App.Resources.StringTable.GetCachedString3876(), paso.MarkZone);
                }
            }

            internal void RunColorActions()
            {
                foreach (var zona in analisis)
                {
                    var paso = new ColorActionStep { Parent = this, Zone = zona };
                    SelectionHolder.Analyzer.InvokeSafely(paso.Zone, App.Resources.StringTable.GetCachedString3612(), paso.ColorZone);
                }
            }

            internal void RunTagActions()
            {
                foreach (var zona in analisis)
                {
                    var paso = new TagActionStep { Parent = this, Zone = zona };
                    SelectionHolder.Analyzer.InvokeSafely(paso.Zone, App.Resources.StringTable.LookupString6347(), paso.TagZone);
                }
            }
        }

        private sealed class PairActionStep
        {
            public SlabProfile Zone;
            public AnalysisActions Parent;

            /// <summary>
            /// Creates roof slabs and then the ceiling layer for the same zone and shared settings,
            /// in that order.
            /// </summary>
            internal void ApplyPair()
            {
                Parent.SelectionHolder.Analyzer.CreateRoofSlabs(Zone, Parent.SelectionHolder.pila);
                Parent.SelectionHolder.Analyzer.CreateCeilingLayer(Zone, Parent.SelectionHolder.pila);
            }
        }

        private sealed class FilterActionStep
        {
            public SlabProfile Zone;
            public AnalysisActions Parent;

            internal void ApplyFilter() => Parent.SelectionHolder.Analyzer.CreateBeamWalls(Zone, Parent.SelectionHolder.pila);
        }

        private sealed class MarkActionStep
        {
            public SlabProfile Zone;
            public AnalysisActions Parent;

            internal void MarkZone() => Parent.SelectionHolder.Analyzer.CreateWallLayers(Zone, Parent.SelectionHolder.pila);
        }

        private sealed class ColorActionStep
        {
            public SlabProfile Zone;
            public AnalysisActions Parent;

            internal void ColorZone() => Parent.SelectionHolder.Analyzer.ApplyFloors(Zone, Parent.SelectionHolder.pila);
        }

        private sealed class TagActionStep
        {
            public SlabProfile Zone;
            public AnalysisActions Parent;

            internal void TagZone() => Parent.SelectionHolder.Analyzer.ApplyProfiles(Zone, Parent.SelectionHolder.pila);
        }

        private sealed class ParameterSets
        {
            public RoomFinishBuilder Owner;
            public System.Collections.Generic.HashSet<string> claves;
            public System.Collections.Generic.HashSet<string> legado;
            public FinishParameters parameters;
        }

        private sealed class FaceParameterUpdate
        {
            public bool porCaras;
            public ParameterSets Sets;

            /// <summary>
            /// With porCaras set, the elements overlapping the chosen faces are passed to
            /// DeleteFinishes; otherwise null is passed as that argument.
            /// </summary>
            internal void ApplyParameters() =>
                Sets.Owner.DeleteFinishes(Sets.claves, Sets.legado,
                    porCaras ? Sets.Owner.FindOverlappingElements(Sets.parameters.Caras) : null);
        }

        private sealed class RoomEntryState
        {
            public Autodesk.Revit.DB.Architecture.Room Room;
            public RoomFinishBuilder Analyzer;

            internal SlabSpec ComputeOutcome() => Analyzer.CreateRoomBoundary(Room);
        }

        private sealed class LinkedRoomResult
        {
            public Autodesk.Revit.DB.RevitLinkInstance vinculo;
            public Autodesk.Revit.DB.Architecture.Room Room;
            public RoomFinishBuilder Analyzer;

            internal SlabSpec ComputeLinked() => Analyzer.CreateLinkedRoomBoundary(vinculo, Room);
        }

        private sealed class BaseLevelFilter
        {
            public double zBase;

            /// <summary>
            /// Accepts levels up to one centimetre above zBase, so a level at the base height still
            /// passes despite rounding.
            /// </summary>
            internal bool IsAtOrBelowBase(Autodesk.Revit.DB.Level nivel) => nivel.Elevation <= zBase + CentimetreInFeet;

            /// <summary>
            /// Absolute gap from zBase, used to rank levels by nearness regardless of side.
            /// </summary>
            internal double ElevationDelta(Autodesk.Revit.DB.Level nivel) => System.Math.Abs(nivel.Elevation - zBase);
        }

        private sealed class FinishKindState
        {
            public FinishKind Role;

            internal bool MatchesRole(Layer capa) => capa.Rol == Role;

            internal bool IsRole(Layer capa) => capa.Rol == Role;
        }

        private sealed class LevelBelowFilter
        {
            public double Elevation;

            /// <summary>
            /// Accepts levels up to one millimetre above Elevation.
            /// </summary>
            internal bool IsAtOrBelowLevel(Autodesk.Revit.DB.Level nivel) => nivel.Elevation <= Elevation + MillimetreInFeet;
        }

        private sealed class RoofSlabContext
        {
            public double ZoneStart;
            public double ZoneBase;
            public double alto;

            /// <summary>
            /// Keeps pieces whose ZFondo lies below ZoneStart by more than the fixed tolerance;
            /// pieces at or within it are excluded.
            /// </summary>
            internal bool IsBelowZoneStart(PieceVolume pieza) => pieza.ZFondo < ZoneStart - 0.016404199475065617;

            /// <summary>
            /// Walls and columns whose vertical extent overlaps the open band from ZoneBase to
            /// ZoneBase + alto. Elements only touching either edge do not count.
            /// </summary>
            internal bool MatchesWallOverlap(ElementBounds elemento) =>
                (elemento.Clase == PieceClass.Muro || elemento.Clase == PieceClass.Columna)
                && elemento.Min.Z < ZoneBase + alto && elemento.Max.Z > ZoneBase;
        }

        private sealed class RoleBelowFilter
        {
            public FinishKind Role;

            /// <summary>
            /// Null layers are rejected; otherwise only roles strictly before Role in the enum
            /// order pass.
            /// </summary>
            internal bool IsBelowRole(Layer capa) => capa != null && capa.Rol < Role;
        }

        private sealed class RoleAtMostFilter
        {
            public FinishKind Role;

            /// <summary>
            /// Inclusive of Role itself. There is no null check, so callers pass non-null layers.
            /// </summary>
            internal bool IsAtMostRole(Layer capa) => capa.Rol <= Role;
        }

        private sealed class CeilingContext
        {
            public double CeilingElevation;

            /// <summary>
            /// Keeps pieces whose ZEnvolvente lies more than a millimetre below the ceiling
            /// elevation.
            /// </summary>
            internal bool IsBelowCeiling(PieceVolume pieza) => pieza.ZEnvolvente < CeilingElevation - MillimetreInFeet;
        }

        private sealed class BeamIndexFilter
        {
            public int ExcludedIndex;

            /// <summary>
            /// Uses the index overload of Where to drop the single piece at ExcludedIndex.
            /// </summary>
            internal bool IsNotExcluded(PieceVolume pieza, int indice) => indice != ExcludedIndex;
        }

        private sealed class RangeFilter
        {
            public double RangeStart;
            public double RangeEnd;

            /// <summary>
            /// Inclusive at both ends.
            /// </summary>
            internal bool IsInRange(double valor) => valor >= RangeStart && valor <= RangeEnd;
        }

        private sealed class FaceContext
        {
            public PlanarFaceInfo Reference;
        }

        private sealed class FaceOffsetCalc
        {
            public Autodesk.Revit.DB.XYZ centro;
            public double frente;
            public FaceContext Holder;

            /// <summary>
            /// Shrinks the point toward centro to 80% of its distance, e.g. a corner 1.0 from the
            /// centre moves to 0.8.
            /// </summary>
            internal Autodesk.Revit.DB.XYZ ScaleAroundCenter(Autodesk.Revit.DB.XYZ punto) => centro + (punto - centro) * 0.8;

            /// <summary>
            /// Pushes the point along the reference face's normal by frente; a negative frente
            /// moves it the other way.
            /// </summary>
            internal Autodesk.Revit.DB.XYZ OffsetFromFace(Autodesk.Revit.DB.XYZ punto) => punto + Holder.Reference.Normal * frente;
        }

        private sealed class FaceContext2
        {
            public RoomFinishBuilder Analyzer;
            public SlabProfile Zone;
            public double techo;

            internal (System.Collections.Generic.List<HeightRange>, double) SolveSection(Edge2 arista) => Analyzer.AnalyzeEdge(Zone, arista, techo);
        }

        private sealed class ParamScaler
        {
            public double Start;
            public double End;

            /// <summary>
            /// Maps a normalized pair onto [Start, End]; Start 2, End 6 and (0.25, 0.5) give (3,
            /// 4).
            /// </summary>
            internal (double, double) ScaleRange((double, double) t) =>
                (Start + t.Item1 * (End - Start), Start + t.Item2 * (End - Start));
        }

        private sealed class BoxFilter
        {
            public Autodesk.Revit.DB.XYZ minimo;
            public Autodesk.Revit.DB.XYZ maximo;
            public Edge2 Section;

            /// <summary>
            /// Slab-class elements are always excluded, even if their box intersects.
            /// </summary>
            internal bool IsInBox(ElementBounds elemento) => elemento.Clase != PieceClass.Losa && elemento.IntersectsBox(minimo, maximo);

            /// <summary>
            /// Clamps a distance to the section's length, e.g. with L 5: -1 becomes 0, 7 becomes 5.
            /// </summary>
            internal double ClampToSection(double distancia) => System.Math.Max(0, System.Math.Min(Section.L, distancia));
        }

        private sealed class ZSpanFilter
        {
            public double Elevation;

            /// <summary>
            /// Inclusive test: an element whose bottom or top sits exactly at Elevation counts.
            /// </summary>
            internal bool SpansElevation(ElementBounds elemento) => elemento.Min.Z <= Elevation && elemento.Max.Z >= Elevation;
        }

        private sealed class FootprintFilter
        {
            public Point2D Point;

            /// <summary>
            /// Zero margin, so the element's plan box must contain the point itself.
            /// </summary>
            internal bool IsOverPoint(ElementBounds elemento) => elemento.IsNearBox(Point.X, Point.Y, 0);
        }

        private sealed class MidPoint
        {
            public Point2D punto;
        }

        private sealed class PointZFilter
        {
            public double Elevation;
            public MidPoint PointHolder;

            /// <summary>
            /// Unlike FootprintFilter, allows a fixed plan margin around the midpoint, and it also
            /// requires the element to span Elevation inclusively.
            /// </summary>
            internal bool IsAtPointLevel(ElementBounds elemento) =>
                elemento.IsNearBox(PointHolder.punto.X, PointHolder.punto.Y, 0.09842519685039369)
                && elemento.Min.Z <= Elevation && elemento.Max.Z >= Elevation;
        }
    }
}
