/*
 * Turns solid finish bands into profile-based lining walls and supplies the geometry helpers that
 * support this. Obstacles for one face come from CollectObstacles, and ResolveWallBand trims the
 * band against them. CreateWallsFromBand then makes a wall from each matching planar face of the
 * trimmed band, with CreateOpeningsInWall cutting its inner loops. All methods share the report
 * object: walls, errors and warnings gather there, and BuildRoomGroups reads the created element
 * ids from it. BuildRoomGroups therefore only sees walls that exist before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Finishes
{
    /// <summary>
    /// Constructor de acabados de ambiente: crea muros de revestimiento a partir de las bandas sólidas de cada cara,
    /// las recorta con la obra vecina y con los acabados ya existentes, y abre huecos en ellos.
    /// </summary>
    public partial class RoomFinishBuilder
    {
        /// <summary>
        /// Only some faces of the band become walls. The face normal must point within about 2.6°
        /// of the reverse of the room face normal (dot product at most -0.999), and its plane must
        /// lie desfase along that normal from the face origin, within 0.0001. Each matching face
        /// becomes one wall. A failure on one face is reported and the loop moves on to the next
        /// face.
        /// </summary>
        private void CreateWallsFromBand(Solid banda, PlanarFaceInfo cara, double desfase, Layer capa, SlabProfile ambiente, string superficie, bool zocalo)
        {
            // A null band or one with almost no volume produces no walls.
            if (banda == null || banda.Volume < 1e-07) return;
            XYZ normal = cara.Normal;
            XYZ origen = cara.Origen;
            // The profile is shifted half the layer thickness along the normal, so the band face
            // becomes the wall's mid-plane. For example, a thickness of 0.05 shifts it by 0.025.
            Transform mover = Transform.CreateTranslation(normal * (capa.Espesor / 2d));
            foreach (Face face in banda.Faces)
            {
                PlanarFace planar = face as PlanarFace;
                if (planar == null || planar.FaceNormal.DotProduct(normal) > -0.999) continue;
                if (Math.Abs((planar.Origin - origen).DotProduct(normal) - desfase) > 0.0001) continue;
                List<CurveLoop> loops = OrientLoopsOuterFirst(planar.GetEdgesAsCurveLoops(), normal);
                // Loops are ordered with the outer loop first. Faces whose outer loop is smaller
                // than 0.02 square feet are skipped as slivers.
                if (loops.Count == 0 || Math.Abs(ComputeLoopArea(loops[0], normal)) < 0.02) continue;
                try
                {
                    List<Curve> perfil = loops[0].Select(c => c.CreateTransformed(mover)).ToList();
                    Wall muro = Wall.Create(_doc, perfil, capa.Tipo, ambiente.Entrada.Nivel.Id, false, normal);
                    if (muro == null) continue;
                    // The base offset is set from the lowest tessellated point of the outer loop.
                    // For example, zMin 10.5 on a level at elevation 10 gives an offset of 0.5. It
                    // is written only when it differs by more than 1e-06.
                    double zMin = TessellateLoop(loops[0]).Min(p => p.Z);
                    Parameter baseOffset = muro.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                    if (baseOffset != null && !baseOffset.IsReadOnly && Math.Abs(baseOffset.AsDouble() - (zMin - ambiente.Entrada.Nivel.Elevation)) > 1e-06)
                        baseOffset.Set(zMin - ambiente.Entrada.Nivel.Elevation);
                    // Each wall end has its own try block, so a failure to disallow joins at end 0
                    // still lets end 1 be processed. Both failures are only logged.
                    try
                    {
                        WallUtils.DisallowWallJoinAtEnd(muro, 0);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogDebug(StringTable.LookupString6365() + ex.Message, StringTable.LookupString6366());
                    }
                    try
                    {
                        WallUtils.DisallowWallJoinAtEnd(muro, 1);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogDebug(StringTable.LookupString6367() + ex.Message, StringTable.LookupString6366());
                    }
                    Parameter delimita = muro.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                    // Room bounding is switched off so the lining does not change the room it
                    // finishes.
                    if (delimita != null && !delimita.IsReadOnly) delimita.Set(0);
                    // Every loop after the outer one becomes a rectangular opening. This runs only
                    // after the wall exists.
                    foreach (CurveLoop hueco in loops.Skip(1)) CreateOpeningsInWall(muro, hueco, mover, normal);
                    RegisterFinish(muro, ambiente, superficie, zocalo);
                }
                catch (Exception ex)
                {
                    report.Errors.Add(string.Concat(StringTable.DecodedString221(), ambiente.Entrada.Etiqueta, StringTable.LookupString6368(), capa.Nombre.ToLowerInvariant(), StringTable.DecodedString398(), ex.Message, StringTable.LookupString6361()));
                    FileLogger.LogWarning(string.Concat(StringTable.LookupString6369(), capa.Nombre, StringTable.LookupString6370(), ambiente.Entrada.Etiqueta, StringTable.DecodedString368(), ex.Message), StringTable.LookupString6366());
                }
            }
        }

        /// <summary>
        /// Each hole becomes a rectangular opening that spans the hole's full extent. Its width is
        /// measured along the horizontal wall direction (normal × Z), starting from the hole's
        /// first point, and its height runs from the lowest to the highest Z. Any failure is logged
        /// at debug level, so the wall is kept without that opening.
        /// </summary>
        private void CreateOpeningsInWall(Wall muro, CurveLoop hueco, Transform mover, XYZ normal)
        {
            try
            {
                XYZ direccion = normal.CrossProduct(XYZ.BasisZ).Normalize();
                // Hole points get the same half-thickness shift as the wall profile, so they lie
                // in the wall's plane.
                List<XYZ> puntos = TessellateLoop(hueco).Select(p => mover.OfPoint(p)).ToList();
                XYZ origen = puntos[0];
                double desde = puntos.Min(p => (p - origen).DotProduct(direccion));
                double hasta = puntos.Max(p => (p - origen).DotProduct(direccion));
                double zMin = puntos.Min(p => p.Z);
                double zMax = puntos.Max(p => p.Z);
                // Holes narrower or shorter than CentimetreInFeet are ignored. For example, a hole
                // 0.02 ft wide is skipped.
                if (hasta - desde < CentimetreInFeet || zMax - zMin < CentimetreInFeet) return;
                // The corners are built from the first point projected to Z = 0, plus offsets
                // along the direction and the absolute Z bounds.
                XYZ basePlanta = new XYZ(origen.X, origen.Y, 0d);
                _doc.Create.NewOpening(muro, basePlanta + direccion * desde + XYZ.BasisZ * zMin, basePlanta + direccion * hasta + XYZ.BasisZ * zMax);
            }
            catch (Exception ex)
            {
                FileLogger.LogDebug(string.Format(StringTable.LookupString6371(), muro.Id, ex.Message), StringTable.LookupString6372());
            }
        }

        /// <summary>
        /// Obstacles are gathered in two passes into a struct passed by reference. The first pass
        /// adds solids of nearby elements. The second adds finish elements whose bounding boxes
        /// meet the bounds the collector holds after the first pass. Floors and ceilings get true
        /// for the second flag.
        /// </summary>
        private List<Obstacle> CollectObstacles(SlabProfile ambiente, PlanarFaceInfo cara, XYZ min, XYZ max)
        {
            ObstacleCollector colector;
            colector.min = min;
            colector.max = max;
            colector.lista = new List<Obstacle>();
            foreach (ElementBounds cercana in ambiente.Cercanas)
            {
                // The face's own element is skipped only when it has no transform. A transformed
                // nearby entry is kept even if its Id matches.
                if (cercana.Transformada == null && cercana.Elemento.Id == cara.Elemento.Id) continue;
                foreach (Solid solido in cercana.Solidos) AddSolidCandidate(solido, false, false, cercana.Clase, ref colector);
            }
            BoundingBoxIntersectsFilter filtro = new BoundingBoxIntersectsFilter(new Outline(colector.min, colector.max));
            foreach (Element elemento in new FilteredElementCollector(_doc).WhereElementIsNotElementType().WherePasses(filtro))
            {
                // The face's own element and anything other than walls, floors, ceilings or direct
                // shapes are excluded.
                if (!(elemento is Wall || elemento is Floor || elemento is Ceiling || elemento is DirectShape) || elemento.Id == cara.Elemento.Id) continue;
                if (!FinishHelpers.IsFinishElement(elemento)) continue;
                foreach (Solid solido in SolidBuilder.GetElementSolids(elemento, null))
                    AddSolidCandidate(solido, true, elemento is Floor || elemento is Ceiling, PieceClass.Muro, ref colector);
            }
            return colector.lista;
        }

        /// <summary>
        /// The band is trimmed first by structure (obstacles that are not finishes), giving bruta,
        /// and then by existing finishes, giving neta. If finishes remove more than half of bruta,
        /// the face counts as already covered. For example, bruta 2.0 and neta 0.8 triggers this
        /// because 0.8 &lt; 1.0. The trimmed solid is returned either way.
        /// </summary>
        private Solid ResolveWallBand(Solid banda, List<Obstacle> obstaculos, SlabProfile ambiente)
        {
            Solid bruta = ClipSolidByObstacles(banda, obstaculos.Where(o => !o.Acabado).ToList());
            Solid neta = ClipSolidByObstacles(bruta, obstaculos.Where(o => o.Acabado).ToList());
            // Because of short-circuit evaluation, the room key is added to _caraCubierta only
            // when the volume test passes. Add returns false for a repeat, so each room is warned
            // about once.
            bool cubierta = bruta != null && bruta.Volume > 1e-09 && (neta?.Volume ?? 0d) < 0.5 * bruta.Volume && _caraCubierta.Add(ambiente.Entrada.Clave);
            if (cubierta)
            {
                string aviso = StringTable.DecodedString221() + ambiente.Entrada.Etiqueta + StringTable.LookupString6359();
                if (!report.Avisos.Contains(aviso)) report.Avisos.Add(aviso);
            }
            return neta;
        }

        /// <summary>
        /// Each referenced face is extruded along its normal to a fixed depth. A finish element in
        /// that volume's box is collected when at least half of its total solid volume lies inside
        /// the extrusion. For example, a total of 1.0 with 0.6 in common qualifies. The HashSet
        /// keeps ids unique across references.
        /// </summary>
        private List<ElementId> FindOverlappingElements(IEnumerable<Reference> referencias)
        {
            HashSet<ElementId> ids = new HashSet<ElementId>();
            foreach (Reference referencia in referencias)
            {
                PlanarFaceInfo cara = PlanarFaceInfo.Create(_doc, referencia);
                if (cara == null) continue;
                Solid volumen = ExtrudeCurveLoops(cara.GetFaceEdgeLoops(), cara.Normal, 0d, 0.4921259842519685);
                if (volumen == null) continue;
                var (min, max) = GetSolidBounds(volumen);
                BoundingBoxIntersectsFilter filtro = new BoundingBoxIntersectsFilter(new Outline(min, max));
                foreach (Element elemento in new FilteredElementCollector(_doc).WhereElementIsNotElementType().WherePasses(filtro))
                {
                    // Ids already collected are skipped before their costly boolean intersections
                    // are repeated.
                    if (ids.Contains(elemento.Id) || !(elemento is Wall) && !(elemento is Floor) && !(elemento is Ceiling) && !(elemento is DirectShape)) continue;
                    if (!FinishHelpers.IsFinishElement(elemento)) continue;
                    double total = 0d;
                    double comun = 0d;
                    foreach (Solid solido in SolidBuilder.GetElementSolids(elemento, null))
                    {
                        total += solido.Volume;
                        Solid interseccion = SolidBuilder.ApplyBoolean(solido, volumen, BooleanOperationsType.Intersect);
                        if (interseccion != null) comun += interseccion.Volume;
                    }
                    if (total > 1e-09 && comun >= 0.5 * total) ids.Add(elemento.Id);
                }
            }
            return ids.ToList();
        }

        /// <summary>
        /// Obstacles are subtracted one after another. The bounds come from the input solid and are
        /// not recomputed, which still works because the result never grows past them. Boxes that
        /// only touch, or do not overlap, are skipped. The method returns null as soon as the
        /// volume drops below 1e-09. An empty list returns the solid unchanged.
        /// </summary>
        private static Solid ClipSolidByObstacles(Solid solido, List<Obstacle> obstaculos)
        {
            if (solido == null || solido.Volume < 1e-09) return null;
            var (min, max) = GetSolidBounds(solido);
            foreach (Obstacle obstaculo in obstaculos)
            {
                if (obstaculo.Max.X <= min.X || obstaculo.Min.X >= max.X || obstaculo.Max.Y <= min.Y || obstaculo.Min.Y >= max.Y || obstaculo.Max.Z <= min.Z || obstaculo.Min.Z >= max.Z) continue;
                solido = SolidBuilder.ApplyBoolean(solido, obstaculo.S, BooleanOperationsType.Difference);
                if (solido == null || solido.Volume < 1e-09) return null;
            }
            return solido;
        }

        /// <summary>
        /// The loops are moved inicio along direction and then extruded altura along it. The method
        /// returns null for no loops, a height under 1e-06, or a geometry failure.
        /// </summary>
        private static Solid ExtrudeCurveLoops(List<CurveLoop> loops, XYZ direccion, double inicio, double altura)
        {
            if (loops.Count == 0 || altura < 1e-06) return null;
            try
            {
                Transform mover = Transform.CreateTranslation(direccion * inicio);
                return GeometryCreationUtilities.CreateExtrusionGeometry(loops.Select(l => CurveLoop.CreateViaTransform(l, mover)).ToList(), direccion, altura);
            }
            catch (Exception ex)
            {
                FileLogger.LogDebug(StringTable.LookupString6373() + ex.Message, StringTable.LookupString6374());
                return null;
            }
        }

        /// <summary>
        /// Open loops are dropped. The loop with the largest absolute area is treated as the outer
        /// one, set to positive (counterclockwise seen from the normal) and placed first. All other
        /// loops are set negative. Flipping is done on a copy, so the input loops are not changed.
        /// For example, areas of -12 and +2 end up as +12 first, then -2.
        /// </summary>
        private static List<CurveLoop> OrientLoopsOuterFirst(IEnumerable<CurveLoop> loops, XYZ normal)
        {
            List<CurveLoop> validos = loops.Where(l => !l.IsOpen()).ToList();
            if (validos.Count == 0) return validos;
            List<double> areas = validos.Select(l => Math.Abs(ComputeLoopArea(l, normal))).ToList();
            // On equal areas, IndexOf picks the first loop.
            int exterior = areas.IndexOf(areas.Max());
            List<CurveLoop> ordenados = new List<CurveLoop>();
            for (int i = 0; i < validos.Count; i++)
            {
                CurveLoop loop = validos[i];
                if (ComputeLoopArea(loop, normal) > 0d != (i == exterior))
                {
                    loop = CurveLoop.CreateViaCopy(loop);
                    loop.Flip();
                }
                if (i == exterior) ordenados.Insert(0, loop);
                else ordenados.Add(loop);
            }
            return ordenados;
        }

        /// <summary>
        /// Gives a signed area from a fan of triangles over the tessellated points, projected on
        /// the normal. For a unit square (0,0), (1,0), (1,1), (0,1) with normal Z, the cross
        /// products sum to 2 and the result is 1. Fewer than three points gives 0. Arcs contribute
        /// their tessellated chords.
        /// </summary>
        private static double ComputeLoopArea(CurveLoop loop, XYZ normal)
        {
            List<XYZ> puntos = TessellateLoop(loop);
            if (puntos.Count < 3) return 0d;
            XYZ primero = puntos[0];
            XYZ suma = XYZ.Zero;
            for (int i = 1; i < puntos.Count - 1; i++) suma += (puntos[i] - primero).CrossProduct(puntos[i + 1] - primero);
            return 0.5 * suma.DotProduct(normal);
        }

        /// <summary>
        /// Lines add only their endpoints, while other curves are tessellated. The last point of
        /// each curve is dropped because the next curve starts there. Consecutive points within
        /// 1e-06 are merged, so a four-line rectangle yields four points.
        /// </summary>
        private static List<XYZ> TessellateLoop(CurveLoop loop)
        {
            List<XYZ> puntos = new List<XYZ>();
            foreach (Curve curva in loop)
            {
                List<XYZ> tramo;
                if (!(curva is Line))
                {
                    tramo = curva.Tessellate().ToList();
                }
                else
                {
                    tramo = new List<XYZ>();
                    tramo.Add(curva.GetEndPoint(0));
                    tramo.Add(curva.GetEndPoint(1));
                }
                for (int i = 0; i < tramo.Count - 1; i++)
                    if (puntos.Count == 0 || puntos[puntos.Count - 1].DistanceTo(tramo[i]) > 1e-06) puntos.Add(tramo[i]);
            }
            return puntos;
        }

        /// <summary>
        /// Returns the axis-aligned bounds of all tessellated points. At least one loop must yield
        /// points, otherwise Min has no values.
        /// </summary>
        private static (XYZ, XYZ) GetLoopsBounds(IEnumerable<CurveLoop> loops)
        {
            List<XYZ> puntos = loops.SelectMany<CurveLoop, XYZ>(TessellateLoop).ToList();
            return (new XYZ(puntos.Min(p => p.X), puntos.Min(p => p.Y), puntos.Min(p => p.Z)),
                    new XYZ(puntos.Max(p => p.X), puntos.Max(p => p.Y), puntos.Max(p => p.Z)));
        }

        /// <summary>
        /// A solid's bounding box is expressed in its own transform. All eight corners are mapped
        /// through it, and their min and max form a world-aligned box that encloses a rotated box.
        /// A null transform is treated as identity.
        /// </summary>
        private static (XYZ, XYZ) GetSolidBounds(Solid solido)
        {
            BoundingBoxXYZ caja = solido.GetBoundingBox();
            Transform transformada = caja.Transform ?? Transform.Identity;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            foreach (double x in new double[] { caja.Min.X, caja.Max.X })
            {
                foreach (double y in new double[] { caja.Min.Y, caja.Max.Y })
                {
                    foreach (double z in new double[] { caja.Min.Z, caja.Max.Z })
                    {
                        XYZ esquina = transformada.OfPoint(new XYZ(x, y, z));
                        minX = Math.Min(minX, esquina.X);
                        minY = Math.Min(minY, esquina.Y);
                        minZ = Math.Min(minZ, esquina.Z);
                        maxX = Math.Max(maxX, esquina.X);
                        maxY = Math.Max(maxY, esquina.Y);
                        maxZ = Math.Max(maxZ, esquina.Z);
                    }
                }
            }
            return (new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
        }

        /// <summary>
        /// Builds a counterclockwise rectangle at Z = 0 from the X and Y of min and max. Their Z
        /// values are ignored.
        /// </summary>
        private static CurveLoop CreateRectangleLoop(XYZ min, XYZ max)
        {
            XYZ p1 = new XYZ(min.X, min.Y, 0d);
            XYZ p2 = new XYZ(max.X, min.Y, 0d);
            XYZ p3 = new XYZ(max.X, max.Y, 0d);
            XYZ p4 = new XYZ(min.X, max.Y, 0d);
            return CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p4),
                Line.CreateBound(p4, p1)
            });
        }

        /// <summary>
        /// Merges all profiles into one group that uses the first profile's level and the distinct
        /// union of nearby elements. Every created element is remapped to this group, replacing its
        /// per-room entry, and clashes are checked once against the whole group. An empty list
        /// changes nothing.
        /// </summary>
        private void BuildRoomGroups(List<SlabProfile> perfiles)
        {
            if (perfiles.Count == 0) return;
            SlabProfile conjunto = new SlabProfile
            {
                Entrada = new SlabSpec { Etiqueta = StringTable.LookupString6375(), Nivel = perfiles[0].Entrada.Nivel },
                Cercanas = perfiles.SelectMany(p => p.Cercanas).Distinct().ToList()
            };
            foreach (ElementId id in report.CreatedElementIds) _ambienteDe[id] = conjunto;
            CheckClashes(new List<SlabProfile> { conjunto });
        }

        /// <summary>
        /// Keys of rooms already warned about as covered, compared ordinally.
        /// </summary>
        private readonly HashSet<string> _caraCubierta = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Collects created element ids, errors and warnings across all calls on this builder.
        /// </summary>
        private FinishCheckResult report = new FinishCheckResult();
        private readonly Dictionary<ElementId, string> _superficie = new Dictionary<ElementId, string>();
        private readonly Dictionary<ElementId, SlabProfile> _ambienteDe = new Dictionary<ElementId, SlabProfile>();
        private readonly HashSet<ElementId> _zocalos = new HashSet<ElementId>();
        private readonly Dictionary<SlabProfile, FaceData> _caras = new Dictionary<SlabProfile, FaceData>();

        public RoomFinishBuilder(Document doc, UIDocument uiDoc = null)
        {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
            // The working tolerance is the larger of the application's short curve tolerance and
            // MillimetreInFeet.
            _tolerancia = Math.Max(doc.Application.ShortCurveTolerance, MillimetreInFeet);
        }

        public List<FloorType> GetFloorTypes() =>
            new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>().OrderBy(t => t.Name).ToList();

        /// <summary>
        /// Only basic wall types are listed, sorted by name.
        /// </summary>
        public List<WallType> GetWallTypes() =>
            new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>().Where(t => t.Kind == WallKind.Basic).OrderBy(t => t.Name).ToList();

        public List<CeilingType> GetCeilingTypes() =>
            new FilteredElementCollector(_doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().OrderBy(t => t.Name).ToList();
    }
}
