/*
 * Finds floor drain positions for wet rooms, reads the floor under each room, and corrects the
 * height of placed drains. Room names are matched against a word list after stripping accents and
 * dots. FindFixturePosition scans a grid over a room footprint and rejects points too near walls
 * or obstacle boxes. DrainLocator picks the floor whose triangulated faces lie under a room
 * footprint and returns its top elevation and sample points. AdjustElevations then moves placed
 * instances to their candidates' heights, pairing them by list position. Footprints use meters,
 * Revit geometry uses internal feet, and ToMeters and ToFeet convert between them.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SelreTix.Localization;
using DrainVent;
using Electrical.Catalog;

namespace App.Layout
{
    public static partial class FixtureLayout
    {
        private const string MODULO = "SelreTix";

        private const double EPS = 1E-09;

        public const double HOLGURA_MURO_M = 0.15;

        /// <summary>
        /// Besides its use as a default-like constant, this value also sets how far beyond the wall
        /// clearance a point may sit and still count as a wall-side spot in FindFixturePosition.
        /// </summary>
        public const double HOLGURA_APARATO_M = 0.3;

        public const double PASO_REJILLA_M = 0.1;

        public const double DIAMETRO_MM = 50.0;

        public const double UNIDADES_DESCARGA = 2.0;

        public const string FUENTE_PERU = "RNE IS.010 Anexo 6";

        /// <summary>
        /// Entries are compared only after NormalizeWord, so their accents, dots and case do not
        /// affect matching.
        /// </summary>
        public static readonly string[] PalabrasHumedas = new string[23]
        {
            StringTable.CachedString774(), StringTable.CachedString775(), StringTable.CachedString776(), StringTable.CachedString777(), StringTable.CachedString778(), StringTable.CachedString779(), StringTable.CachedString780(), StringTable.CachedString781(), StringTable.CachedString782(), StringTable.CachedString783(),
            StringTable.CachedString784(), StringTable.CachedString785(), StringTable.CachedString786(), StringTable.CachedString787(), StringTable.CachedString788(), StringTable.CachedString789(), StringTable.CachedString790(), StringTable.CachedString791(), StringTable.CachedString792(), StringTable.CachedString793(),
            StringTable.CachedString794(), StringTable.CachedString795(), StringTable.CachedString796()
        };

        /// <summary>
        /// Returns true only when the whole name equals one of the words after normalization, so a
        /// room named "Baño" matches "bano" but a longer name containing the word does not.
        /// Surrounding spaces are not trimmed, so "baño " fails. Null, empty or blank names return
        /// false.
        /// </summary>
        public static bool IsWetName(string? nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre))
            {
                return false;
            }
            string normalizedInput = NormalizeWord(nombre!);
            return PalabrasHumedas.Any((string p) => string.Equals(normalizedInput, NormalizeWord(p), StringComparison.Ordinal));
        }

        /// <summary>
        /// Decomposes to FormD so accented letters split into a base letter plus a non-spacing
        /// mark, drops those marks and every dot, then lowercases invariantly. For example, "S.H."
        /// becomes "sh" and "Baño" becomes "bano".
        /// </summary>
        private static string NormalizeWord(string texto)
        {
            string s = texto.Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c != '.' && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(char.ToLowerInvariant(c));
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the smallest straight-line distance from the point to any obstacle's
        /// axis-aligned box. A point inside a box gets 0. With no obstacles it returns
        /// double.MaxValue, which makes every point tie in FindFixturePosition.
        /// </summary>
        public static double DistanceToObstacles(Point2D punto, IReadOnlyList<Electrical.Catalog.Zone>? obstaculos)
        {
            if (obstaculos == null || obstaculos.Count == 0)
            {
                return double.MaxValue;
            }
            double minima = double.MaxValue;
            foreach (Electrical.Catalog.Zone item in obstaculos)
            {
                BoundingBox caja = item.Caja;
                // Gap along X: positive left of the box, positive right of it, and 0 when the
                // point lies within the box's X range. The same rule is applied to Y on the next
                // line.
                double dx = Math.Max(caja.MinX - punto.X, Math.Max(0.0, punto.X - caja.MaxX));
                double dy = Math.Max(caja.MinY - punto.Y, Math.Max(0.0, punto.Y - caja.MaxY));
                double distancia = Math.Sqrt(dx * dx + dy * dy);
                if (distancia < minima)
                {
                    minima = distancia;
                }
            }
            return minima;
        }

        /// <summary>
        /// Picks the point with the lowest Z among those whose XY projection lies inside the
        /// footprint. On equal Z the earlier point wins, because the comparison is strict. Returns
        /// null when the footprint or list is missing or empty, or when no point falls inside.
        /// </summary>
        public static Point3? LowestPointWithin(Footprint? contorno, IReadOnlyList<Point3>? puntos)
        {
            if (contorno != null && puntos != null && puntos.Count != 0)
            {
                Point3? result = null;
                foreach (Point3 item in puntos)
                {
                    if (contorno.ContainsPoint(new Point2D(item.X, item.Y)) && (!result.HasValue || item.Z < result.Value.Z))
                    {
                        result = item;
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Difference between the highest and lowest Z. Fewer than two points give 0.
        /// </summary>
        public static double ElevationSpan(IReadOnlyList<Point3>? puntos)
        {
            if (puntos == null || puntos.Count < 2)
            {
                return 0.0;
            }
            double minZ = puntos.Min((Point3 p) => p.Z);
            return puntos.Max((Point3 p) => p.Z) - minZ;
        }

        /// <summary>
        /// Walks a grid from the footprint's min corner, with X as the outer loop and Y as the
        /// inner one. A point must be inside the footprint, at least HolguraMuroM from the edge,
        /// and at least HolguraAparatoM from obstacles. The score is the obstacle distance. Among
        /// points no farther from the edge than HolguraMuroM + HOLGURA_APARATO_M, the best scorer
        /// is returned as EsquinaLibre. Otherwise the best scorer overall is returned as
        /// CentroLibre, and null if no point qualifies. Ties keep the first point in scan order.
        /// </summary>
        public static (Point2D, PlacementOrigin resultado, double score)? FindFixturePosition(Footprint? contorno, IReadOnlyList<Electrical.Catalog.Zone>? obstaculos, ClearanceSettings criterio)
        {
            if (contorno == null)
            {
                return null;
            }
            // The step is floored at 0.02 m so a zero or negative setting cannot stall the loops.
            // A setting of 0.1 gives 0.1 m steps.
            double paso = Math.Max(0.02, criterio.PasoRejillaM);
            // Upper edge of the wall-side band. With HolguraMuroM = 0.15 the band runs from 0.15 m
            // to 0.45 m from the edge.
            double limiteBanda = criterio.HolguraMuroM + HOLGURA_APARATO_M;
            Point2D mejorEsquina = default(Point2D);
            double scoreEsquina = double.MinValue;
            bool hayEsquina = false;
            Point2D mejorCentro = default(Point2D);
            double scoreCentro = double.MinValue;
            bool hayCentro = false;
            // EPS lets the last row and column at MaxX/MaxY be visited despite rounding in the
            // repeated additions.
            for (double x = contorno.MinX; x <= contorno.MaxX + EPS; x += paso)
            {
                for (double y = contorno.MinY; y <= contorno.MaxY + EPS; y += paso)
                {
                    Point2D point = new Point2D(x, y);
                    if (!contorno.ContainsPoint(point))
                    {
                        continue;
                    }
                    double distanciaBorde = contorno.DistanceToEdge(point);
                    if (!(distanciaBorde < criterio.HolguraMuroM))
                    {
                        double distanciaObstaculos = DistanceToObstacles(point, obstaculos);
                        if (!(distanciaObstaculos < criterio.HolguraAparatoM))
                        {
                            if (distanciaObstaculos > scoreCentro)
                            {
                                scoreCentro = distanciaObstaculos;
                                mejorCentro = point;
                                hayCentro = true;
                            }
                            // Only points inside the wall-side band compete for the preferred
                            // EsquinaLibre result.
                            if (!(distanciaBorde > limiteBanda) && distanciaObstaculos > scoreEsquina)
                            {
                                scoreEsquina = distanciaObstaculos;
                                mejorEsquina = point;
                                hayEsquina = true;
                            }
                        }
                    }
                }
            }
            if (hayEsquina)
            {
                return (mejorEsquina, PlacementOrigin.EsquinaLibre, scoreEsquina);
            }
            if (hayCentro)
            {
                return (mejorCentro, PlacementOrigin.CentroLibre, scoreCentro);
            }
            return null;
        }

        /// <summary>Desnivel del piso desde el que se considera que tiene pendiente (5 mm).</summary>
        private const double DESNIVEL_MINIMO_M = 0.005;

        /// <summary>
        /// Sumidero de un ambiente: en el punto más bajo del piso si el piso tiene pendiente; si es
        /// plano, en la esquina libre (o el centro libre) más lejos de los aparatos. Sin contorno no
        /// se coloca; en el punto bajo, caer junto a un aparato queda como aviso.
        /// </summary>
        private static PlacementCandidate BuildPlan(FloorArea ambiente, ClearanceSettings? criterio)
        {
            criterio ??= new ClearanceSettings();
            var plan = new PlacementCandidate { Ambiente = ambiente, CotaM = ambiente.CotaPisoM };
            if (ambiente.Contorno == null)
            {
                plan.Motivo = PlacementReason.SinContorno;
                return plan;
            }
            plan.DesnivelM = ElevationSpan(ambiente.VerticesPiso);
            Point3? bajo = plan.DesnivelM >= DESNIVEL_MINIMO_M ? LowestPointWithin(ambiente.Contorno, ambiente.VerticesPiso) : null;
            if (bajo.HasValue)
            {
                plan.Punto = new Point2D(bajo.Value.X, bajo.Value.Y);
                plan.CotaM = bajo.Value.Z;
                plan.Origen = PlacementOrigin.PuntoBajo;
            }
            else
            {
                var libre = FindFixturePosition(ambiente.Contorno, ambiente.Obstaculos, criterio);
                if (!libre.HasValue) return plan;
                plan.Punto = libre.Value.Item1;
                plan.Origen = libre.Value.resultado;
            }
            plan.HolguraMuroM = ambiente.Contorno.DistanceToEdge(plan.Punto);
            plan.DistanciaAparatoM = DistanceToObstacles(plan.Punto, ambiente.Obstaculos);
            if (plan.DistanciaAparatoM < criterio.HolguraAparatoM) plan.Motivo = PlacementReason.ChocaConAparato;
            return plan;
        }

        /// <summary>
        /// Builds one plan per area flagged Marcado, in input order. A null sequence yields an
        /// empty set, and a null criterio is passed on to BuildPlan unchanged.
        /// </summary>
        public static PlacementSet BuildPlans(IEnumerable<FloorArea>? ambientes, ClearanceSettings? criterio)
        {
            PlacementSet placementSet = new PlacementSet();
            foreach (FloorArea item in (ambientes ?? Enumerable.Empty<FloorArea>()).Where((FloorArea a) => a.Marcado))
            {
                placementSet.Planes.Add(BuildPlan(item, criterio));
            }
            return placementSet;
        }
    }

    public sealed class FamilyTypeInfo
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public string Familia { get; set; } = StringTable.GetString56();

        public string Tipo { get; set; } = StringTable.GetString56();

        public PlacementMode Modo { get; set; } = PlacementMode.PorNivel;

        public string ModoRevit { get; set; } = StringTable.GetString56();

        public bool PareceSumidero { get; set; }

        /// <summary>
        /// False only for NoSoportado, which ModeFor returns for placement types outside its three
        /// mapped cases.
        /// </summary>
        public bool Soportada => Modo != PlacementMode.NoSoportado;

        public override string ToString()
        {
            return Familia + StringTable.GetString279() + Tipo;
        }
    }

    public sealed class FloorInfo
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public double CotaSuperiorPies { get; set; }
    }

    public static partial class DrainLocator
    {
        private const string MODULO = "SelreTix";

        /// <summary>
        /// Half-height, in meters, of the vertical window around the room elevation inside which
        /// floors are considered.
        /// </summary>
        private const double BUSQUEDA_PISO_M = 0.6;

        private const double MARGEN_APARATO_M = 0.05;

        private static readonly string[] PalabrasSumidero = new string[8]
        {
            StringTable.CachedString816(), StringTable.CachedString817(), StringTable.CachedString818(), StringTable.CachedString819(), StringTable.CachedString820(), StringTable.CachedString821(), StringTable.CachedString822(), StringTable.CachedString823()
        };

        private static readonly BuiltInCategory[] CategoriasFamilia = new BuiltInCategory[2]
        {
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_PipeAccessory
        };

        private static readonly BuiltInCategory[] CategoriasObstaculo = new BuiltInCategory[6]
        {
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Columns
        };

        /// <summary>
        /// Lowercases the name invariantly and checks for any list entry as an ordinal substring,
        /// so unlike IsWetName a longer name still matches.
        /// </summary>
        public static bool IsSinkName(string? nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre))
            {
                return false;
            }
            string loweredInput = nombre!.ToLowerInvariant();
            return PalabrasSumidero.Any((string p) => loweredInput.Contains(p));
        }

        /// <summary>
        /// Los ambientes del modelo como áreas de piso: contorno en planta, vértices del piso que
        /// tienen debajo (con el piso elegido en pisos), aparatos y muebles como obstáculos, y
        /// marcados los que tienen nombre de ambiente húmedo.
        /// </summary>
        public static List<FloorArea> ReadAreas(Document documento, Dictionary<long, Room> ambientes, Dictionary<long, FloorInfo> pisos)
        {
            var areas = new List<FloorArea>();
            foreach (Room ambiente in new FilteredElementCollector(documento).OfClass(typeof(Room)).Cast<Room>())
            {
                Footprint? contorno = ContornoDe(ambiente);
                double cota = ambiente.Level?.Elevation ?? 0;
                var area = new FloorArea
                {
                    Id = ambiente.Id.Value,
                    Nombre = ambiente.Name,
                    Numero = ambiente.Number,
                    Nivel = ambiente.Level?.Name ?? StringTable.GetString56(),
                    Marcado = FixtureLayout.IsWetName(ambiente.Name),
                    Contorno = contorno,
                    CotaPisoM = ToMeters(cota)
                };
                if (contorno != null)
                {
                    var puntos = new List<Point3>();
                    FloorInfo? piso = FindFloorUnderRoom(documento, ambiente, contorno, cota, puntos);
                    if (piso != null) { pisos[area.Id] = piso; area.VerticesPiso = puntos; area.CotaPisoM = ToMeters(piso.CotaSuperiorPies); }
                    area.Obstaculos = ObstaculosEn(documento, contorno);
                }
                ambientes[area.Id] = ambiente;
                areas.Add(area);
            }
            return areas;
        }

        /// <summary>Tipos de familia que pueden ser sumidero: los que lo parecen por el nombre van primero.</summary>
        public static List<FamilyTypeInfo> ListTypes(Document documento) =>
            new FilteredElementCollector(documento).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(t => t.Category != null && CategoriasFamilia.Contains((BuiltInCategory)t.Category.Id.IntegerValue))
                .Select(t => new FamilyTypeInfo
                {
                    Id = t.Id,
                    Familia = t.FamilyName,
                    Tipo = t.Name,
                    Modo = ModeFor(t.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid),
                    ModoRevit = (t.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid).ToString(),
                    PareceSumidero = IsSinkName(t.FamilyName) || IsSinkName(t.Name)
                })
                .OrderByDescending(t => t.PareceSumidero).ThenBy(t => t.Familia).ThenBy(t => t.Tipo)
                .ToList();

        /// <summary>
        /// Coloca un sumidero del tipo en cada plan que tiene punto, a la cota del piso en ese punto,
        /// y devuelve lo colocado.
        /// </summary>
        public static global::Electrical.Catalog.PlacementReport Place(Document documento, FamilyTypeInfo tipo, IEnumerable<PlacementCandidate> planes)
        {
            var reporte = new global::Electrical.Catalog.PlacementReport();
            var colocados = new List<PlacementCandidate>();
            if (!(documento.GetElement(tipo.Id) is FamilySymbol simbolo)) { reporte.Error = tipo.ToString(); return reporte; }
            if (!simbolo.IsActive) simbolo.Activate();
            foreach (PlacementCandidate plan in planes.Where(p => p.Coloca))
            {
                try
                {
                    Level? nivel = new FilteredElementCollector(documento).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(l => l.Name == plan.Ambiente.Nivel);
                    FamilyInstance instancia = documento.Create.NewFamilyInstance(new XYZ(ToFeet(plan.Punto.X), ToFeet(plan.Punto.Y), ToFeet(plan.CotaM)),
                        simbolo, nivel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    reporte.Nuevas.Add(instancia.Id);
                    colocados.Add(plan);
                    reporte.Colocadas++;
                }
                catch (Exception ex)
                {
                    reporte.Fallidas++;
                    reporte.Error = ex.Message;
                }
            }
            AdjustElevations(reporte, documento, colocados);
            return reporte;
        }

        private static Footprint? ContornoDe(Room ambiente)
        {
            IList<IList<BoundarySegment>> lazos = ambiente.GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (lazos == null || lazos.Count == 0) return null;
            List<Point2D> Puntos(IList<BoundarySegment> lazo) =>
                lazo.Select(s => s.GetCurve().GetEndPoint(0)).Select(p => new Point2D(ToMeters(p.X), ToMeters(p.Y))).ToList();
            return Footprint.Create(Puntos(lazos[0]), lazos.Skip(1).Select(Puntos).ToList());
        }

        private static List<global::Electrical.Catalog.Zone> ObstaculosEn(Document documento, Footprint contorno)
        {
            var zonas = new List<global::Electrical.Catalog.Zone>();
            foreach (Element e in new FilteredElementCollector(documento).WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(CategoriasObstaculo)))
            {
                BoundingBoxXYZ? caja = e.get_BoundingBox(null);
                if (caja == null) continue;
                var zona = new global::Electrical.Catalog.Zone
                {
                    Nombre = e.Name,
                    Caja = new BoundingBox { MinX = ToMeters(caja.Min.X) - MARGEN_APARATO_M, MinY = ToMeters(caja.Min.Y) - MARGEN_APARATO_M, MaxX = ToMeters(caja.Max.X) + MARGEN_APARATO_M, MaxY = ToMeters(caja.Max.Y) + MARGEN_APARATO_M }
                };
                if (contorno.ContainsPoint(zona.Caja.Centro)) zonas.Add(zona);
            }
            return zonas;
        }

        private static PlacementMode ModeFor(FamilyPlacementType tipo)
        {
            return tipo switch
            {
                FamilyPlacementType.OneLevelBased => PlacementMode.PorNivel,
                FamilyPlacementType.WorkPlaneBased => PlacementMode.PorCara,
                FamilyPlacementType.OneLevelBasedHosted => PlacementMode.PorAnfitrion,
                _ => PlacementMode.NoSoportado,
            };
        }

        /// <summary>
        /// Candidate floors must overlap the room's bounding box in plan and lie within ±0.6 m of
        /// cota, which is compared in internal feet. Each candidate's solid faces are triangulated,
        /// and vertices inside the footprint or within 0.02 m of its edge are kept in meters. The
        /// candidate with the largest total face area wins, with the earlier floor winning ties.
        /// Its points replace the contents of puntos. If no floor wins, null is returned and puntos
        /// is left untouched.
        /// </summary>
        private static FloorInfo? FindFloorUnderRoom(Document documento, Room ambiente, Footprint contorno, double cota, List<Point3> puntos)
        {
            BoundingBoxXYZ cajaAmbiente = ambiente.get_BoundingBox(null);
            if (cajaAmbiente == null)
            {
                return null;
            }
            double margenPies = ToFeet(BUSQUEDA_PISO_M);
            Options options = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            FloorInfo? floorInfo = null;
            double mejorArea = 0.0;
            foreach (Floor piso in new FilteredElementCollector(documento).OfClass(typeof(Floor)).WhereElementIsNotElementType().Cast<Floor>())
            {
                BoundingBoxXYZ cajaPiso = piso.get_BoundingBox(null);
                if (cajaPiso != null && !(cajaPiso.Max.X < cajaAmbiente.Min.X) && !(cajaPiso.Min.X > cajaAmbiente.Max.X) && !(cajaPiso.Max.Y < cajaAmbiente.Min.Y) && !(cajaPiso.Min.Y > cajaAmbiente.Max.Y) && !(cajaPiso.Max.Z < cota - margenPies) && !(cajaPiso.Min.Z > cota + margenPies))
                {
                    List<Point3> puntosPiso = new List<Point3>();
                    double cotaMaximaPies = double.MinValue;
                    double areaTotal = 0.0;
                    foreach (Face cara in EnumerateFaces(piso, options))
                    {
                        Mesh mesh = cara.Triangulate();
                        if (mesh == null)
                        {
                            continue;
                        }
                        foreach (XYZ vertice in mesh.Vertices)
                        {
                            Point2D puntoPlano = new Point2D(ToMeters(vertice.X), ToMeters(vertice.Y));
                            // Accepting vertices up to 0.02 m outside the edge keeps floor points
                            // that sit exactly on the room boundary.
                            if (contorno.ContainsPoint(puntoPlano) || !(contorno.DistanceToEdge(puntoPlano) > 0.02))
                            {
                                puntosPiso.Add(new Point3(puntoPlano.X, puntoPlano.Y, ToMeters(vertice.Z)));
                                if (vertice.Z > cotaMaximaPies)
                                {
                                    // The maximum is kept in feet, unlike the stored points, and
                                    // becomes CotaSuperiorPies.
                                    cotaMaximaPies = vertice.Z;
                                }
                            }
                        }
                        // A face whose triangulation is null is skipped before this line, so its
                        // area is not counted. The sum covers every face of the solid, not only
                        // the top one.
                        areaTotal += cara.Area;
                    }
                    // Floors contributing no vertices under the footprint never win, whatever
                    // their area.
                    if (puntosPiso.Count == 0 || (floorInfo != null && areaTotal <= mejorArea))
                    {
                        continue;
                    }

                    mejorArea = areaTotal;
                    floorInfo = new FloorInfo();
                    floorInfo.Id = piso.Id;
                    floorInfo.CotaSuperiorPies = cotaMaximaPies;
                    puntos.Clear();
                    puntos.AddRange(puntosPiso);
                }
            }
            return floorInfo;
        }

        /// <summary>
        /// Yields faces only from Solid objects directly in the element's geometry. Any other
        /// geometry object is skipped.
        /// </summary>
        private static IEnumerable<Face> EnumerateFaces(Element piso, Options opciones)
        {
            GeometryElement geometryElement = piso.get_Geometry(opciones);
            if (geometryElement == null)
            {
                yield break;
            }
            foreach (GeometryObject item in geometryElement)
            {
                if (item is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        yield return face;
                    }
                }
            }
        }

        /// <summary>Sube o baja la instancia; false si Revit no deja moverla.</summary>
        private static bool MoveVertically(FamilyInstance instancia, double deltaPies)
        {
            try
            {
                ElementTransformUtils.MoveElement(instancia.Document, instancia.Id, new XYZ(0, 0, deltaPies));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pairs each new instance in reporte.Nuevas with the candidate at the same index and stops
        /// at the shorter list, so both lists must share order. It returns how many instances were
        /// actually moved.
        /// </summary>
        private static int AdjustElevations(global::Electrical.Catalog.PlacementReport reporte, Document documento, List<PlacementCandidate> candidatos)
        {
            int movidas = 0;
            for (int i = 0; i < reporte.Nuevas.Count && i < candidatos.Count; i++)
            {
                FamilyInstance? instance = documento.GetElement(reporte.Nuevas[i]) as FamilyInstance;
                LocationPoint? location = instance?.Location as LocationPoint;
                if (instance == null || location == null || location.Point == null)
                {
                    continue;
                }

                double cotaPies = ToFeet(candidatos[i].CotaM);
                double deltaPies = cotaPies - location.Point.Z;
                // Differences under 1 mm are ignored. An instance is counted only when
                // MoveVertically reports success.
                if (!(Math.Abs(deltaPies) < ToFeet(0.001)) && MoveVertically(instance, deltaPies))
                {
                    movidas++;
                }
            }
            return movidas;
        }

        /// <summary>
        /// Revit stores lengths in internal feet, so this turns them into meters.
        /// </summary>
        private static double ToMeters(double valor)
        {
            return UnitUtils.ConvertFromInternalUnits(valor, UnitTypeId.Meters);
        }

        /// <summary>
        /// Turns meters into Revit internal feet, for example 0.6 m into about 1.97 ft.
        /// </summary>
        private static double ToFeet(double valor)
        {
            return UnitUtils.ConvertToInternalUnits(valor, UnitTypeId.Meters);
        }
    }

    public sealed class LevelInfo
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public string Nombre { get; set; } = StringTable.GetString56();

        public override string ToString()
        {
            return Nombre;
        }
    }

    public sealed class FixtureRecord
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public string Nombre { get; set; } = StringTable.GetString56();

        public string Sistema { get; set; } = StringTable.GetString56();

        public string Caudal { get; set; } = StringTable.GetString56();

        public FixtureState Estado { get; set; }

        /// <summary>
        /// Any state other than SeEtiqueta or YaTiene falls through to the third text.
        /// </summary>
        public string EstadoTexto => Estado switch
        {
            FixtureState.SeEtiqueta => Lang.Get(StringTable.CachedString824()),
            FixtureState.YaTiene => Lang.Get(StringTable.CachedString825()),
            _ => Lang.Get(StringTable.CachedString826()),
        };
    }

    public sealed class PlacementReport
    {
        public int Colocadas { get; set; }

        public int Saltadas { get; set; }

        public int Fallidas { get; set; }

        public List<string> Errores { get; } = new List<string>();
    }

    public static class ViewFilter
    {
        private const string MODULO = "SelreTix";

        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[1] { BuiltInCategory.OST_DuctTerminal };

        /// <summary>
        /// Accepts non-template plan, ceiling, area and engineering plans, and also elevations,
        /// sections, details and 3D views. Every other view type, templates and null return false.
        /// </summary>
        public static bool IsPlanView(View? vista)
        {
            if (vista != null && !vista.IsTemplate)
            {
                return vista.ViewType switch
                {
                    ViewType.FloorPlan => true,
                    ViewType.CeilingPlan => true,
                    ViewType.Elevation => true,
                    ViewType.ThreeD => true,
                    ViewType.EngineeringPlan => true,
                    ViewType.AreaPlan => true,
                    ViewType.Section => true,
                    ViewType.Detail => true,
                    _ => false,
                };
            }
            return false;
        }
    }
}
