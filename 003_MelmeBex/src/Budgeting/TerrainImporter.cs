/*
 * Imports ground points as a Revit topography surface inside one transaction, in a fixed order:
 * zone migration, conversion from metres to internal feet, a distance check, deletion of earlier
 * surfaces it replaces, material lookup, triangulation, creation and marking. Every point goes
 * through the closure built by CrearTransformacion. On the first import with real coordinates,
 * that method also writes the project position, the site location and the stored zone, so later
 * imports share that origin. Selection and zoom run only after commit, and their failures are
 * logged without undoing the surface.
 */
using Annotations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Excavation;
using Addin.BrickPlacement;
using Finishes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using TerrainMesher = Finishes.TerrainMesher;

namespace Budgeting
{
    /// <summary>
    /// Crea una superficie topográfica en un modelo Revit a partir de los puntos del terreno y
    /// devuelve su identificador de Revit.
    /// <para>
    /// Convención de coordenadas «modelo interno»:
    ///   · los puntos llegan en metros; Revit los recibe en pies (xyz_m · 3,280839895013123);
    ///   · si el proyecto ya tiene huso UTM propio y difiere del de los puntos, los puntos y los
    ///     contornos se migran a ese huso antes de crear nada en el modelo;
    ///   · con coordenadas reales, el primer envío fija la posición del proyecto (y su ubicación y huso
    ///     si se conocen); los siguientes importan sobre ese mismo origen;
    ///   · sin coordenadas reales, los puntos se refieren a un origen local.
    /// </para>
    /// </summary>
    public static class TerrainImporter
    {
        /// Nombre del tipo que identifica una superficie de terreno.
        public const string NombreTipo = "EAR BIM - Terreno natural";

        /// Material de la malla creada por Evvilin cuando el proyecto no tiene uno de terreno reutilizable.
        public const string NombreMaterial = "EVVILIN Terreno natural";

        /// Pies por metro. El modelo interno trabaja en metros; Revit almacena pies.
        private const double Pies = 3.280839895013123;

        /// Distancia horizontal máxima, en metros, admitida entre el origen interno y cualquier vértice.
        private const double LimiteOrigenM = 30000d;

        /// Fracción mínima de solape para reemplazar un elemento existente: por debajo de este valor se
        /// supone que pertenece a otra zona y no se borra.
        private const double Solape = 0.2;

        /// Topografía en su sitio con rechazos duros de precisión y coherencia.
        public static ImportResult Import(UIApplication uiApp, Document doc, ImportRequest pen)
        {
            InterpolatedSurface ter = pen.Terreno;
            // With fewer than three points no facet can exist, so the request is rejected before
            // any transaction is opened and the model is untouched.
            if (ter.Puntos.Count < 3) throw new InvalidOperationException(StringTable.GetString2412());
            ImportResult res = new ImportResult();
            // The preprocessor collects failure messages during the transaction. They are read
            // after a failed commit to build the exception text.
            var errHandler = new FailurePreprocessor();

            /* Todo el trabajo va en una única transacción; cualquier excepción la
               revierte y limpia los fallos acumulados antes de reemitir. */
            using (var t = new Transaction(doc, StringTable.GetString2413()))
            {
                var opt = t.GetFailureHandlingOptions();
                opt.SetFailuresPreprocessor(errHandler);
                // Clearing after rollback discards the accumulated failures, so a rolled-back
                // import leaves no pending warnings behind.
                opt.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(opt);
                t.Start();
                Element ts;
                try
                {
                    /* --- 1. Huso: si el proyecto ya tiene uno distinto, los puntos se llevan a él. */
                    var detHuso = pen.Huso;
                    List<Vertex3D> br = ter.Puntos;
                    List<List<(double x, double y)>> cB = ter.Contornos;
                    // Migration applies only to device-sourced points with a known zone and real
                    // coordinates. Local coordinates have no zone to convert.
                    if (pen.Origen == SurfaceSource.Dispositivo && detHuso.HasValue && pen.CoordenadasReales)
                    {
                        var deProyecto = ProjectStorage.GetProjectStage(doc);
                        // If the project has no stored zone yet, nothing is migrated here. The
                        // point zone is stored later, when the first import fixes the project
                        // position.
                        if (deProyecto.HasValue && !deProyecto.Value.Equals(detHuso.Value))
                        {
                            var georef = detHuso;
                            // Reassigning br to a new list is what later makes the ReferenceEquals
                            // test fail. Migrated points therefore never reuse the received
                            // triangulation, whose indices still match, and are triangulated
                            // again.
                            br = br.Select(p => CambiarHuso(p, georef.Value, deProyecto.Value)).ToList();
                            // Contour vertices are migrated with Z set to 0 and only their X and Y
                            // are kept.
                            cB = cB.Select(c => c.Select(v => { var q = CambiarHuso(new Vertex3D(v.x, v.y, 0), georef.Value, deProyecto.Value); return (q.X, q.Y); }).ToList()).ToList();
                            detHuso = deProyecto;
                        }
                    }
                    // From here on detHuso is the project zone if migration happened, so the
                    // stored zone matches the coordinates actually written.
                    res.Huso = detHuso?.ToString() ?? StringTable.DecodedString195();
                    var aInterno = CrearTransformacion(doc, pen, br, detHuso, res);

                    /* Desde aquí los puntos ya están en el modelo interno, en pies. */
                    var points = br.Select(m => aInterno(m.X, m.Y, m.Z)).ToList();

                    // Points are already in feet, so the largest horizontal radius is divided by
                    // Pies to get metres. A vertex at (98425.2, 0) ft is 30000 m away and is still
                    // accepted. The message receives the distance in kilometres.
                    double maxDistOrigen = points.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y)) / Pies;
                    if (maxDistOrigen > LimiteOrigenM)
                        throw new InvalidOperationException(string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            StringTable.GetString2414(),
                            maxDistOrigen / 1000d));

                    /* --- 2. Reemplazos: borrar lo previo del proyecto. */
                    var (minX, minY, maxX, maxY) = Limites(points);
                    // The box is in internal feet, the same frame as the existing elements'
                    // bounding boxes, so the overlap test compares like with like.
                    var borrados = BuscarReemplazos(doc, pen, (minX, minY, maxX, maxY));
                    foreach (Element tsOld in borrados)
                    {
                        // Every candidate is checked before anything is deleted. One surface with
                        // an excavation record aborts the whole import and deletes nothing.
                        if (ExcavationStorage.ReadRecord(tsOld) != null)
                            throw new InvalidOperationException(string.Format(
                                System.Globalization.CultureInfo.CurrentCulture,
                                StringTable.GetString2415(),
                                ModelExtensions.ElementIdToLong(tsOld.Id)));
                    }

                    if (borrados.Count > 0)
                        doc.Delete(borrados.Select(e => e.Id).ToList());
                    res.Reemplazados = borrados.Count;

                    /* --- 3. El material de terreno: el existente o uno nuevo. */
                    var mat = ObtenerMaterial(uiApp, doc);

                    /* --- 4. Geometría: triangulación recibida si los puntos no se migraron, o recalculada. */
                    var indexes = ReferenceEquals(br, ter.Puntos) && ter.Triangulos != null
                        ? ter.Triangulos
                        : TerrainMesher.TriangulateInside(br, cB);
                    // Facetar keeps only the vertices the triangles reference, so the vertex count
                    // reported below can be smaller than the number of input points.
                    var (verts, facets) = Facetar(points, indexes);
                    // Zero facets happens when the index list is empty or has fewer than three
                    // entries.
                    if (facets.Count == 0) throw new InvalidOperationException(StringTable.GetString2416());

                    ts = TopographySurface.Create(doc, verts, facets);
                    var pMat = ts.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                    // When the parameter is missing or read-only, the surface keeps its default
                    // material without error.
                    if (pMat != null && !pMat.IsReadOnly) pMat.Set(mat.Id);

                    res.Puntos = verts.Count;

                    /* --- 5. Marca de identidad. */
                    ts.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(StringTable.GetString2417() + pen.Fuente);
                    // The request and the zone text are stored on the new element along with the
                    // comment mark.
                    ProjectStorage.SetTerrainInfo(ts, pen, res.Huso);

                    /* --- Fin: comprometer la transacción. */
                    var resTx = t.Commit();
                    // Commit can return a status other than Committed when the preprocessor rolls
                    // back. The distinct collected messages are then joined into the exception, or
                    // a generic text is used if none were collected.
                    if (resTx != TransactionStatus.Committed)
                        throw new InvalidOperationException(errHandler.Errores.Count > 0 ? string.Join(Environment.NewLine, errHandler.Errores.Distinct()) : StringTable.GetString2418());
                }
                catch
                {
                    // After Commit the transaction has ended, so a failed commit is only rethrown
                    // and not rolled back a second time.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    throw;
                }

                // ts is always assigned here, because every path that leaves the try without
                // assigning it throws.
                res.ElementId = ModelExtensions.ElementIdToLong(ts.Id);

                /* --- 6. Seleccionar y enfocar la malla en la vista activa. Tolerante a fallos:
                 * la superficie ya está creada. */
                try
                {
                    var uidoc = uiApp.ActiveUIDocument;
                    // The comparison with true also covers the case where no document is active.
                    // Selection is only touched when the active document is the one that was
                    // modified.
                    if (uidoc?.Document.Equals(doc) == true)
                    {
                        uidoc.Selection.SetElementIds(new List<ElementId> { ts.Id });
                        uidoc.ShowElements(ts.Id);
                    }
                }
                catch (Exception ex)
                {
                    // The surface is already committed, so a selection or zoom failure is only
                    // logged and the result is still returned.
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString2396(), StringTable.GetString2419(), ex);
                }

                return res;
            }
        }

        /// Huso UTM guardado en el proyecto.
        public static UtmZone? GetProjectHusoZone(Document doc) => ProjectStorage.GetProjectStage(doc);

        /// Paso de coordenadas de un huso UTM a otro, pasando por longitud y latitud.
        private static Vertex3D CambiarHuso(Vertex3D m, UtmZone origen, UtmZone destino)
        {
            (double lon, double lat) = UtmProjection.FromUtm(m.X, m.Y, origen);
            (double x, double y) = UtmProjection.ToUtm(lon, lat, destino);
            // Only X and Y are reprojected. Elevation passes through unchanged.
            return new Vertex3D(x, y, m.Z);
        }

        /// Paso de coordenadas en metros al modelo interno en pies: respecto a un origen local si no hay
        /// coordenadas reales; si no, a través de la posición del proyecto, que se fija aquí si aún no lo está.
        private static Func<double, double, double, XYZ> CrearTransformacion(Document doc, ImportRequest pen, IReadOnlyList<Vertex3D> points, UtmZone? detHuso, ImportResult res)
        {
            // The extents give the bounding-box centre and the lowest Z. These act as the default
            // local origin, or as the project position on a first real-coordinate import.
            double xMin = points.Min(m => m.X), xMax = points.Max(m => m.X);
            double yMin = points.Min(m => m.Y), yMax = points.Max(m => m.Y);
            double zMin = points.Min(m => m.Z);

            double cen_x = (xMin + xMax) / 2, cen_y = (yMin + yMax) / 2;
            if (!pen.CoordenadasReales)
            {
                Vertex3D origenLocal;
                if (pen.OrigenLocal.HasValue)
                    origenLocal = pen.OrigenLocal.Value;
                else
                    origenLocal = new Vertex3D(cen_x, cen_y, zMin);

                res.OrigenLocal = origenLocal;

                // Local example: X from 100 to 200, Y from 50 to 150 and minimum Z 10 give origin
                // (150, 100, 10). Point (200, 150, 12) then maps to (50, 50, 2) m, which is about
                // (164.04, 164.04, 6.56) ft.
                return (x, y, z) => new XYZ((x - origenLocal.X) * Pies, (y - origenLocal.Y) * Pies, (z - origenLocal.Z) * Pies);
            }

            ProjectLocation pl = doc.ActiveProjectLocation;
            ProjectPosition posIni = pl.GetProjectPosition(XYZ.Zero);
            // The flag is true when the position at the internal origin is already non-zero,
            // meaning the frame is already set. Only an all-zero position is overwritten below.
            bool nuevoMarco = Math.Abs(posIni.EastWest) > 1e-6 || Math.Abs(posIni.NorthSouth) > 1e-6
                || Math.Abs(posIni.Elevation) > 1e-6 || Math.Abs(posIni.Angle) > 1e-9;

            if (!nuevoMarco)
            {
                // The origin is the rounded centre with the floor of the lowest Z and no rotation,
                // so the shared offsets are whole metres.
                double oEast = Math.Round(cen_x), oNorth = Math.Round(cen_y), oZ = Math.Floor(zMin);
                pl.SetProjectPosition(XYZ.Zero, new ProjectPosition(oEast * Pies, oNorth * Pies, oZ * Pies, 0));

                if (pen.Lat.HasValue && pen.Lng.HasValue)
                {
                    var s = doc.SiteLocation;
                    // SiteLocation takes radians, hence the degree conversion.
                    s.Latitude = pen.Lat.Value * Math.PI / 180;
                    s.Longitude = pen.Lng.Value * Math.PI / 180;
                    s.PlaceName = string.Format(CultureInfo.InvariantCulture, StringTable.GetString2420(), pen.Lat.Value, pen.Lng.Value);
                }

                if (detHuso.HasValue)
                    ProjectStorage.SetProjectStage(doc, detHuso.Value);

                res.Georreferenciado = true;
                // The position is read again so the inverse transform below uses the values just
                // written.
                posIni = pl.GetProjectPosition(XYZ.Zero);
            }

            // The shared coordinates of the internal unit X and Y vectors give the matrix [[a, b],
            // [c, d]] from internal feet to shared east and north. The closure applies its
            // inverse. With angle 0, a and d are 1 and b and c are 0.
            ProjectPosition p2 = pl.GetProjectPosition(XYZ.BasisX), p3 = pl.GetProjectPosition(XYZ.BasisY);
            double a = p2.EastWest - posIni.EastWest, b = p3.EastWest - posIni.EastWest;
            double c = p2.NorthSouth - posIni.NorthSouth, d = p3.NorthSouth - posIni.NorthSouth;
            double det = a * d - b * c;
            // A near-zero determinant leaves the matrix without an inverse, so the import stops
            // instead of dividing by almost zero.
            if (Math.Abs(det) < 1e-9) throw new InvalidOperationException(StringTable.GetString2421());

            res.Compartidas = true;
            // The reported origin is converted back to metres.
            res.EsteOrigen = posIni.EastWest / Pies;
            res.NorteOrigen = posIni.NorthSouth / Pies;
            res.CotaOrigen = posIni.Elevation / Pies;
            double oe = posIni.EastWest, on = posIni.NorthSouth, oz = posIni.Elevation;
            return (cx, cy, cz) =>
            {
                double dx = cx * Pies - oe, dy = cy * Pies - on;
                // Example with angle 0 and origin east 500000 m: x = 500010 gives dx = 10 m · Pies
                // = 32.81 ft, which becomes internal X 32.81. Elevation is a plain offset and is
                // never rotated.
                return new XYZ((d * dx - b * dy) / det, (a * dy - c * dx) / det, cz * Pies - oz);
            };
        }

        /// <summary>
        /// The tuple order is minX, minY, maxX, maxY. The list is never empty here because at least
        /// three points were required.
        /// </summary>
        private static (double, double, double, double) Limites(IReadOnlyList<XYZ> q) => (q.Min(x => x.X), q.Min(x => x.Y), q.Max(x => x.X), q.Max(x => x.Y));

        /// Superficies a reemplazar: la indicada en la petición, o las del mismo origen cuya huella XY
        /// se solapa con la nueva al menos en la fracción Solape del área menor.
        private static List<Element> BuscarReemplazos(Document doc, ImportRequest pen, (double minX, double minY, double maxX, double maxY) caja)
        {
            var borrados = new List<Element>();
            // The 1e-9 floor keeps the area positive when every point shares one X or Y, so the
            // Solape threshold stays defined.
            double areaNueva = Math.Max(1e-9, (caja.maxX - caja.minX) * (caja.maxY - caja.minY));

            foreach (var eAnt in ProjectStorage.GetTerrainElements(doc))
            {
                // An explicitly requested element is always replaced, whatever its source kind or
                // overlap.
                if (ModelExtensions.ElementIdToLong(eAnt.Id) == pen.Reemplazar) { borrados.Add(eAnt); continue; }

                var origen = ProjectStorage.GetTerrainKind(eAnt);
                if (origen != pen.Origen) continue;

                var bb = eAnt.get_BoundingBox(null);
                if (bb == null) continue;

                double iw = Math.Min(caja.maxX, bb.Max.X) - Math.Max(caja.minX, bb.Min.X);
                double ih = Math.Min(caja.maxY, bb.Max.Y) - Math.Max(caja.minY, bb.Min.Y);
                // Boxes that only touch along an edge give zero width or height and do not count
                // as overlapping.
                if (iw <= 0 || ih <= 0) continue;

                double areaAnt = Math.Max(1e-9, (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y));
                // Example: new box 100×100 ft, old box 50×50 ft and intersection 20×30 = 600. The
                // threshold is 0.2 · 2500 = 500, so the old surface is replaced.
                if (iw * ih >= Solape * Math.Min(areaNueva, areaAnt)) borrados.Add(eAnt);
            }

            return borrados;
        }

        private static Material ObtenerMaterial(UIApplication uiApp, Document doc)
        {
            var mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .FirstOrDefault(m => m.Name == StringTable.GetString2422());
            // The first material with the matching name is reused, so repeated imports do not
            // create duplicates.
            if (mat != null) return mat;

            mat = (Material)doc.GetElement(Material.Create(doc, StringTable.GetString2422()));
            // A new material gets the RGB colour 121, 98, 72 and the appearance values from the
            // string table.
            BrickFamilyBuilder.ApplyColorAndAppearance(uiApp.Application, doc, mat,
                121, 98, 72,
                StringTable.GetString2423(),
                new[]
                {
                    StringTable.GetString2424(),
                    StringTable.GetString2425(),
                    StringTable.GetString2426()
                },
                0d);
            return mat;
        }

        /// Vértices usados (compartidos por todas las facetas) y triángulos para Revit.
        private static (List<XYZ> Verts, List<PolymeshFacet> Facets) Facetar(IReadOnlyList<XYZ> points, IReadOnlyList<int> indexes)
        {
            var nuevo = new Dictionary<int, int>();
            var usados = new List<XYZ>();
            int Verts(int i)
            {
                // Points are renumbered in order of first use. Indexes [5,2,7, 2,7,9] give
                // vertices 5,2,7,9 as 0,1,2,3 and facets (0,1,2) and (1,2,3).
                if (!nuevo.TryGetValue(i, out int o)) { o = usados.Count; nuevo[i] = o; usados.Add(points[i]); }
                return o;
            }
            var facets = new List<PolymeshFacet>(indexes.Count / 3);
            // The i + 2 bound drops a trailing incomplete triple instead of reading past the end
            // of the list.
            for (int i = 0; i + 2 < indexes.Count; i += 3)
                facets.Add(new PolymeshFacet(Verts(indexes[i]), Verts(indexes[i + 1]), Verts(indexes[i + 2])));
            return (usados, facets);
        }
    }
}
