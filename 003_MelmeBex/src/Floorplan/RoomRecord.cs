/*
 * Reads every placed room of a Revit document into RoomRecord objects, with lengths and areas
 * converted from internal feet to meters. ExtractRooms collects the wall-hosted doors and windows
 * once, then BuildRoom turns each room's boundary loops into an outline with islands and per-edge
 * open flags. BuildRoom then attaches the openings that fall on an outline side and the obstacles
 * found around the room. A room that throws is logged and left out, while a room without a usable
 * boundary is kept with an empty outline and a warning. The result is sorted by level name and
 * then by room number.
 */
using System.Collections.Generic;
using System.Linq;
using Annotations;
using MelmeBex.Syneno.Motor;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using Diagnostics2;

namespace Floorplan
{
    /// <summary>Ambiente leido del modelo, con su contorno, huecos y obstaculos.</summary>
    public sealed class RoomRecord
    {
        /// <summary>
        /// Stays InvalidElementId only on a record built outside ExtractRooms; BuildRoom always
        /// sets it from the room.
        /// </summary>
        public Autodesk.Revit.DB.ElementId RoomId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        public string Nombre { get; set; } = string.Empty;
        public string Numero { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public Autodesk.Revit.DB.ElementId NivelId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        /// <summary>
        /// Taken from the room's ROOM_PHASE parameter, and InvalidElementId when that parameter is
        /// absent.
        /// </summary>
        public Autodesk.Revit.DB.ElementId FaseId { get; set; } = Autodesk.Revit.DB.ElementId.InvalidElementId;
        /// <summary>Desfase del borde inferior sobre el nivel, en pies.</summary>
        public double DesfasePies { get; set; }
        /// <summary>
        /// Square meters: BuildRoom converts the room's square-foot area with M twice, so 100 sq ft
        /// becomes about 9.29 m².
        /// </summary>
        public double Area { get; set; }
        /// <summary>
        /// Overwritten by RoomClassifier.ClassifyRoom on the room name inside BuildRoom.
        /// </summary>
        public TipoAmbiente TipoDetectado { get; set; } = TipoAmbiente.SinClasificar;
        /// <summary>
        /// Left as a fresh empty Room2 when no boundary loop had three or more vertices.
        /// </summary>
        public Room2 Planta { get; set; } = new Room2();
        /// <summary>Advertencia si no se pudo extraer contorno valido.</summary>
        public string Aviso { get; set; } = string.Empty;
        /// <summary>
        /// Trim removes the joining space when either part is empty, so Numero "101" with an empty
        /// name gives "101".
        /// </summary>
        public string Etiqueta => (Numero + " " + Nombre).Trim();
    }

    /// <summary>
    /// Extractor de ambientes: lee los rooms del modelo (Number, Name, Level, desfase,
    /// contorno, puertas/ventanas de las paredes) y los obstaculos cercanos. Un room
    /// sin contorno valido no detiene el lote: queda sin contorno y con el aviso anotado.
    /// </summary>
    public static class RoomExtractor
    {
        /// <summary>
        /// Feet-to-meters factor; every Revit length and coordinate read below is in internal feet
        /// and passes through it.
        /// </summary>
        private const double M = 0.3048;

        public static List<RoomRecord> ExtractRooms(Autodesk.Revit.DB.Document doc)
        {
            // Doors and windows are gathered once for the whole document and each room filters
            // this shared list, instead of running a collector per room.
            var familias = CollectHostedOpenings(doc);
            var rooms = new List<RoomRecord>();
            foreach (var r in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                         .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms)
                         .WhereElementIsNotElementType()
                         .OfType<Autodesk.Revit.DB.Architecture.Room>())
            {
                // Rooms with practically no area or no location are skipped without a warning, so
                // they never appear in the result.
                if (r.Area <= 0.001 || r.Location == null) continue;
                // An exception in one room only logs that room's number and message; the remaining
                // rooms are still processed.
                try { rooms.Add(BuildRoom(doc, r, familias)); }
                catch (System.Exception ex)
                {
                    ErrorLogger.LogException("Modeler", "Rooms",
                        "No se pudo extraer el ambiente " + r.Number + ": " + ex.Message, ex);
                }
            }
            // Level names compare case-insensitively in the current culture, and numbers within a
            // level use ComparadorNatural.Instancia.
            return rooms.OrderBy(a => a.Nivel, System.StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(a => a.Numero, ComparadorNatural.Instancia).ToList();
        }

        private static RoomRecord BuildRoom(Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Architecture.Room r, List<Autodesk.Revit.DB.FamilyInstance> familias)
        {
            // The ROOM_NAME parameter is preferred; r.Name is used only when that parameter or its
            // string is null.
            string nombre = r.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_NAME)?.AsString()
                            ?? r.Name ?? string.Empty;
            var nivel = doc.GetElement(r.LevelId) as Autodesk.Revit.DB.Level;
            double desfasePies = r.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0;
            // The absolute base height in feet is the level elevation plus the lower offset, e.g.
            // 9.84 + 0.5 = 10.34 ft. All vertical filtering of openings and obstacles is measured
            // from here.
            double nivelPies = (nivel?.Elevation ?? 0) + desfasePies;

            // Contorno: los segmentos del limite con su condicion (abierto/pared).
            var opts = new Autodesk.Revit.DB.SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = Autodesk.Revit.DB.SpatialElementBoundaryLocation.Finish
            };
            // Finish places the boundary on wall finish faces. A null result becomes an empty
            // list, which ends in the no-outline warning.
            var segmentos = r.GetBoundarySegments(opts) ?? new List<IList<Autodesk.Revit.DB.BoundarySegment>>();

            // Each loop keeps two parallel lists: vertex i and the open flag of the edge that
            // starts at vertex i.
            var lazos = new List<(List<Vector2D> contorno, List<bool> esHueco)>();
            foreach (var lazo in segmentos)
            {
                var poligono = new List<Vector2D>();
                var huecos = new List<bool>();
                foreach (var seg in lazo)
                {
                    var curva = seg.GetCurve();
                    if (curva == null) continue;
                    var elem = doc.GetElement(seg.ElementId);
                    // Un segmento formado por una linea separadora de ambientes no tiene
                    // pared: queda abierto.
                    bool esHueco = elem?.Category != null &&
                                   ModelExtensions.ElementIdToLong(elem.Category.Id) == (long)Autodesk.Revit.DB.BuiltInCategory.OST_RoomSeparationLines;
                    // Segmento lineal = punto inicial; curva = se discretiza.
                    var pts = curva is Autodesk.Revit.DB.Line
                        ? new List<Autodesk.Revit.DB.XYZ> { curva.GetEndPoint(0), curva.GetEndPoint(1) }
                        : curva.Tessellate().ToList();
                    // The last point of each segment is dropped because it repeats the next
                    // segment's start. An arc tessellated into 5 points adds 4 vertices, each with
                    // the segment's flag, so the lists stay aligned. Z is discarded and X, Y
                    // become meters.
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        poligono.Add(new Vector2D(pts[i].X * M, pts[i].Y * M));
                        huecos.Add(esHueco);
                    }
                }
                // Loops with fewer than three vertices cannot form a polygon and are ignored.
                if (poligono.Count >= 3) lazos.Add((poligono, huecos));
            }

            var area = new Room2();
            var aviso = string.Empty;
            if (lazos.Count == 0)
            {
                // Room sin limite reconocible: sin contorno y con aviso, sin detener el lote.
                aviso = Lang.Get("m.sinContorno");
            }
            else
            {
                // El borde exterior del ambiente es el lazo de mayor area; los demas
                // son huecos interiores (columnas, vacios).
                var exterior = lazos.OrderByDescending(l =>
                    System.Math.Abs(Geometry2D.SignedArea(l.contorno))).First();
                // The open flags travel with the exterior points, so openness is preserved per
                // edge.
                area = Room2.FromPoints(exterior.contorno, exterior.esHueco);
                // Compared by reference, so a second loop with identical coordinates still becomes
                // an island.
                foreach (var otro in lazos.Where(p => !ReferenceEquals(p.contorno, exterior.contorno))) area.Islas.Add(otro.contorno);

                // Huecos y obstaculos a la altura del ambiente.
                double alturaEnPies = r.UnboundedHeight;
                // UnboundedHeight is in feet; values of 0.5 m or less leave AlturaLibre untouched.
                double alturaM = alturaEnPies * M;
                if (alturaM > 0.5) area.AlturaLibre = alturaM;
                // Both calls depend on the outline that FromPoints produced, so they must stay
                // after it; rooms without loops never reach them.
                AddOpenings(area, familias, nivelPies);
                AddObstacles(doc, r, area, nivelPies);
            }

            // Area here is the room's own computed area, not the area of the extracted outline.
            var resultado = new RoomRecord
            {
                RoomId = r.Id,
                Nombre = nombre,
                Numero = r.Number ?? string.Empty,
                Nivel = nivel?.Name ?? string.Empty,
                NivelId = r.LevelId,
                FaseId = r.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_PHASE)?.AsElementId()
                         ?? Autodesk.Revit.DB.ElementId.InvalidElementId,
                DesfasePies = desfasePies,
                Area = r.Area * M * M,
                TipoDetectado = RoomClassifier.ClassifyRoom(nombre),
                Planta = area,
                Aviso = aviso
            };
            return resultado;
        }

        /// <summary>
        /// Only instances with a point location and a Wall host are kept, which lets AddOpenings
        /// cast Location to LocationPoint without checking.
        /// </summary>
        private static List<Autodesk.Revit.DB.FamilyInstance> CollectHostedOpenings(Autodesk.Revit.DB.Document doc)
        {
            var filtroVanos = new Autodesk.Revit.DB.LogicalOrFilter(
                new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Doors),
                new Autodesk.Revit.DB.ElementCategoryFilter(Autodesk.Revit.DB.BuiltInCategory.OST_Windows));
            return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance))
                .WherePasses(filtroVanos)
                .Cast<Autodesk.Revit.DB.FamilyInstance>()
                .Where(f => f.Location is Autodesk.Revit.DB.LocationPoint && f.Host is Autodesk.Revit.DB.Wall)
                .ToList();
        }
        /// <summary>
        /// Matches each opening to the nearest outline side and stores it, in meters, in the room's
        /// door or window list.
        /// </summary>
        private static void AddOpenings(Room2 area, List<Autodesk.Revit.DB.FamilyInstance> familias, double nivelPies)
        {
            // The outline's extent grown by 1 m on each side serves as a cheap first rejection
            // before the per-side search.
            double minX = area.Contorno.Min(p => p.X) - 1, maxX = area.Contorno.Max(p => p.X) + 1;
            double minY = area.Contorno.Min(p => p.Y) - 1, maxY = area.Contorno.Max(p => p.Y) + 1;
            foreach (var f in familias)
            {
                var pto = ((Autodesk.Revit.DB.LocationPoint)f.Location).Point;
                // El desfase de la familia se compara con el del nivel: los vanos de
                // pisos de otra altura no entran al ambiente.
                if ((pto.Z - nivelPies) * M < -0.6 || (pto.Z - nivelPies) * M > 2.5) continue;
                var plano = new Vector2D(pto.X * M, pto.Y * M);
                if (plano.X < minX || plano.X > maxX || plano.Y < minY || plano.Y > maxY) continue;
                var muro = f.Host as Autodesk.Revit.DB.Wall;
                // Wall thickness in meters sets how far from a side an opening may sit and still
                // belong to it.
                double espesor = muro != null ? muro.Width * M : 0.25;
                // Lado del contorno mas cercano al vano.
                WallSegment lado = null;
                double mejor = double.MaxValue;
                // The projection along a side must fall within its length plus 0.05 m at either
                // end. The perpendicular distance must be at most half the thickness plus 0.2 m;
                // for a 0.2 m wall that is 0.3 m. The closest side that qualifies wins.
                foreach (var l in area.Lados)
                {
                    var rel = plano - l.Start;
                    double t = rel.Dot(l.Dir);
                    if (t < -0.05 || t > l.Largo + 0.05) continue;
                    double d = System.Math.Abs(rel.Dot(l.Normal));
                    if (d <= espesor * 0.5 + 0.2 && d < mejor) { mejor = d; lado = l; }
                }
                // An opening near the room but not beside any side is dropped.
                if (lado == null) continue;
                // The projection is clamped to the side so the stored center always lies on it.
                double centralizado = Geometry2D.Clamp(
                    (plano - lado.Start).Dot(lado.Dir), 0, lado.Largo);
                bool esPuerta = f.Category != null &&
                                ModelExtensions.ElementIdToLong(f.Category.Id) == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Doors;
                double ancho = GetOpeningWidth(f);
                var vano = new Opening2
                {
                    Centro = lado.PointAt(centralizado),
                    Normal = lado.Normal,
                    Ancho = ancho > 0.2 ? ancho : (esPuerta ? 0.9 : 1.0),
                    Antepecho = esPuerta ? 0 : (GetLengthParameter(f, Autodesk.Revit.DB.BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) ?? 0.9),
                    Alto = GetLengthParameter(f.Symbol, Autodesk.Revit.DB.BuiltInParameter.DOOR_HEIGHT)
                           ?? GetLengthParameter(f.Symbol, Autodesk.Revit.DB.BuiltInParameter.WINDOW_HEIGHT)
                           ?? GetLengthParameter(f.Symbol, Autodesk.Revit.DB.BuiltInParameter.GENERIC_HEIGHT) ?? (esPuerta ? 2.1 : 1.2)
                };
                // Las puertas y las ventanas van a sus propias listas.
                (esPuerta ? area.Puertas : area.Ventanas).Add(vano);
            }
        }

        /// <summary>
        /// Returns the width in meters through three tiers, each accepting only values above 0.2 m.
        /// The tiers are built-in width parameters, then parameters found by name, then the larger
        /// horizontal extent of the bounding box. It returns 0 when nothing is found.
        /// </summary>
        private static double GetOpeningWidth(Autodesk.Revit.DB.FamilyInstance f)
        {
            // Parametros nativos de ancho, en la instancia o en su tipo; la bounding box
            // al final como respaldo.
            foreach (var key in new[] {
                         Autodesk.Revit.DB.BuiltInParameter.GENERIC_WIDTH,
                         Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH,
                         Autodesk.Revit.DB.BuiltInParameter.WINDOW_WIDTH,
                         Autodesk.Revit.DB.BuiltInParameter.CASEWORK_WIDTH })
            {
                // For each key the instance value wins and the type is the fallback, and the first
                // key above 0.2 m ends the search.
                var v = GetLengthParameter(f, key) ?? GetLengthParameter(f.Symbol, key);
                if (v is double ancho && ancho > 0.2) return ancho;
            }
            // Parametros de ancho por nombre, en la instancia o en su tipo.
            foreach (var etiqueta in new[] { "width", "bounds_w", "light_width" })
            {
                var p = f.LookupParameter(etiqueta) ?? f.Symbol?.LookupParameter(etiqueta);
                // Only double-valued parameters are read, because AsDouble on other storage types
                // has no length meaning.
                if (p != null && p.StorageType == Autodesk.Revit.DB.StorageType.Double && p.AsDouble() * M > 0.2)
                    return p.AsDouble() * M;
            }
            var bb = f.get_BoundingBox(null);
            // The larger of the X and Y extents is used because the box is axis-aligned and does
            // not show which way the opening faces.
            return bb == null ? 0 : System.Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) * M;
        }

        /// <summary>
        /// Parametro de tamano de un vano en metros, o null si no esta fijado. Los
        /// dobles nativos de Revit vienen en pies internos.
        /// </summary>
        private static double? GetLengthParameter(Autodesk.Revit.DB.Element elem, Autodesk.Revit.DB.BuiltInParameter key)
        {
            // A null element, such as an instance without a Symbol, gives null, as does an unset
            // or non-double parameter. Callers then fall through to their own ?? defaults.
            var p = elem?.get_Parameter(key);
            if (p == null || !p.HasValue || p.StorageType != Autodesk.Revit.DB.StorageType.Double) return null;
            return p.AsDouble() * M;
        }

        /// <summary>
        /// Adds columns, furniture and similar elements whose footprint crosses the room outline
        /// near floor level.
        /// </summary>
        private static void AddObstacles(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Architecture.Room r,
            Room2 area, double nivelPies)
        {
            // Obstaculos con su huella rectangular real (sus ejes locales llevados al
            // plano). Solo lo que cruza la altura del ambiente.
            var bb = r.get_BoundingBox(null);
            // Without a room bounding box no obstacles are searched at all.
            if (bb == null) return;
            // The prefilter is the room's box grown one foot horizontally, spanning from the room
            // base to 1.8 m above it, and limited to CategoriasObstaculo.
            var filtroAltura = new Autodesk.Revit.DB.LogicalAndFilter(
                new Autodesk.Revit.DB.BoundingBoxIntersectsFilter(
                    new Autodesk.Revit.DB.Outline(
                        new Autodesk.Revit.DB.XYZ(bb.Min.X - 1, bb.Min.Y - 1, nivelPies),
                        new Autodesk.Revit.DB.XYZ(bb.Max.X + 1, bb.Max.Y + 1, nivelPies + 1.8 / M))),
                new Autodesk.Revit.DB.ElementMulticategoryFilter(CategoriasObstaculo.ToList()));
            foreach (var o in new Autodesk.Revit.DB.FilteredElementCollector(doc)
                         .WherePasses(filtroAltura)
                         .WhereElementIsNotElementType())
            {
                // Elements for which FurniturePlacer.IsSynenoElement returns true are never
                // counted as obstacles.
                if (FurniturePlacer.IsSynenoElement(o)) continue;
                var box = o.get_BoundingBox(null);
                // Elements whose bottom starts more than 1.0 m above the base, or whose top stays
                // under 0.05 m, are skipped.
                if (box == null || box.Min.Z > nivelPies + 1.0 / M ||
                    box.Max.Z < nivelPies + 0.05 / M) continue;
                // An element without a category gets 0, which matches none of the categories
                // compared below.
                long catId = o.Category != null ? ModelExtensions.ElementIdToLong(o.Category.Id) : 0;
                bool columna = catId == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Columns
                               || catId == (long)Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns;
                // For point-placed non-columns the insertion height must be between -0.05 m and
                // 1.0 m, or 0.3 m for lighting fixtures. A lamp placed at 2.0 m is skipped, while
                // one on the floor is kept. Columns bypass both height checks.
                if (!columna && o.Location is Autodesk.Revit.DB.LocationPoint lp)
                {
                    // Lo que esta apoyado por encima del piso no obstruye la planta.
                    double basePies = (lp.Point.Z - nivelPies) * M;
                    if (basePies < -0.05 || basePies > (catId == (long)Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures ? 0.3 : 1.0)) continue;
                }
                else if (!columna && (nivelPies - box.Min.Z) * M > 0.3) continue;
                // La familia manda: la bounding box sobreestima la huella de objetos rotados.
                var caja = GetFootprint(o, box);
                // Footprints under 2 cm on either side are treated as negligible.
                if (caja.Ancho < 0.02 || caja.Fondo < 0.02) continue;
                // Solo cuenta lo que se superpone con el contorno del ambiente.
                if (!Geometry2D.OverlapsRect(area.Contorno, caja, 0.01)) continue;
                // Alto is the top's height above the room base in meters, and Mueble is false for
                // columns and stairs.
                area.Obstaculos.Add(new Obstacle
                {
                    Huella = caja,
                    Alto = (box.Max.Z - nivelPies) * M,
                    Nombre = o.Name ?? o.Category?.Name ?? string.Empty,
                    Mueble = !columna && catId != (long)Autodesk.Revit.DB.BuiltInCategory.OST_Stairs
                });
            }
        }

        /// <summary>
        /// Stairs and both column categories are searched like the rest but are stored with Mueble
        /// set to false.
        /// </summary>
        private static readonly Autodesk.Revit.DB.BuiltInCategory[] CategoriasObstaculo =
        {
            Autodesk.Revit.DB.BuiltInCategory.OST_Columns,
            Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns,
            Autodesk.Revit.DB.BuiltInCategory.OST_Furniture,
            Autodesk.Revit.DB.BuiltInCategory.OST_FurnitureSystems,
            Autodesk.Revit.DB.BuiltInCategory.OST_Casework,
            Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures,
            Autodesk.Revit.DB.BuiltInCategory.OST_SpecialityEquipment,
            Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment,
            Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment,
            Autodesk.Revit.DB.BuiltInCategory.OST_Planting,
            Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel,
            Autodesk.Revit.DB.BuiltInCategory.OST_Stairs,
            Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures,
            Autodesk.Revit.DB.BuiltInCategory.OST_Entourage
        };

        /// <summary>
        /// Huella de la familia con sus ejes locales llevados al plano por su propia
        /// transformacion; se acepta solo si su area no excede la de la bounding box.
        /// A falta de ello, la bounding box.
        /// </summary>
        private static OrientedRect GetFootprint(Autodesk.Revit.DB.Element o, Autodesk.Revit.DB.BoundingBoxXYZ box)
        {
            // Only family instances have a symbol and transform to work with; other elements use
            // the bounding box below. The symbol's coarse geometry box gives the size in family
            // axes, and the transform gives the center and the rotation angle of its X axis. The
            // result is accepted when its area is at most 1.05 times the world box area. For
            // example, a 1 by 2 m table at 45° has a world box of about 4.5 m², so its 2 m²
            // footprint is accepted.
            if (o is Autodesk.Revit.DB.FamilyInstance fi)
            {
                try
                {
                    var xform = fi.GetTransform();
                    var geo = fi.Symbol?.get_Geometry(new Autodesk.Revit.DB.Options
                    { DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Coarse });
                    var geoBox = geo?.GetBoundingBox();
                    // A box with no X extent is treated as missing geometry and falls through to
                    // the bounding box.
                    if (geoBox != null && geoBox.Max.X > geoBox.Min.X)
                    {
                        var centro = xform.OfPoint((geoBox.Min + geoBox.Max) * 0.5);
                        double angulo = System.Math.Atan2(xform.BasisX.Y, xform.BasisX.X);
                        var huella = new OrientedRect(new Vector2D(centro.X * M, centro.Y * M),
                            (geoBox.Max.X - geoBox.Min.X) * M, (geoBox.Max.Y - geoBox.Min.Y) * M, angulo);
                        double envolvente = (box.Max.X - box.Min.X) * (box.Max.Y - box.Min.Y) * M * M;
                        if (huella.Ancho * huella.Fondo <= envolvente * 1.05 + 1e-6) return huella;
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure while reading geometry is only logged, and the axis-aligned
                    // fallback is still returned.
                    ErrorLogger.LogException("Modeler", "Huella de familia", ex);
                }
            }
            // The fallback is the world box itself with angle 0.
            return new OrientedRect(new Vector2D((box.Min.X + box.Max.X) / 2 * M, (box.Min.Y + box.Max.Y) / 2 * M),
                (box.Max.X - box.Min.X) * M, (box.Max.Y - box.Min.Y) * M, 0);
        }
    }
}
