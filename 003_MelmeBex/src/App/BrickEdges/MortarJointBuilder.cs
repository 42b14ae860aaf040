/*
 * Builds the mortar joints of one straight wall as solids in a single DirectShape and returns
 * their count, length, mean width, depth and volume. BuildWallJoints either hands off to
 * BuildAnchoredJoints when the settings carry a saved bond, or gathers the boxes of nearby bricks
 * in a wall frame (S along the wall, T across it, Z up) and derives the joints from them. Each
 * joint is extruded from its profile, and every obstacle whose box overlaps it is subtracted:
 * columns, framing, floors, foundations, openings and embedded walls. CommitShape then reuses,
 * creates or deletes the shape and writes its parameters. Geometry is in Revit's internal feet,
 * while the boxes, patterns and results are in metres, converted through M2F and F2M.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.SmartBrick;
using Diagnostics2;

namespace App.BrickEdges
{
    /// <summary>
    /// Solidos de junta de mortero posicionados sobre el muro real.
    /// </summary>
    public static class MortarJointBuilder
    {

        public const string NombreMaterial  = "CJ_Mortero cemento-arena";
        public const string DatoMortero     = "MorteroJuntas";
        public const string Elemento        = "MORTERO";
        /// <summary>
        /// Metres to feet (1 m = 3.2808 ft); F2M is the inverse (1 ft = 0.3048 m).
        /// </summary>
        private const double M2F = 3.280839895013123;
        private const double F2M = 0.3048;

        /// <summary>
        /// Scans every family instance in the document and keeps the ids of those whose type id
        /// equals typeId, with no spatial filter.
        /// </summary>
        public static HashSet<ElementId> CollectInstanceIdsOfType(Document doc, ElementId typeId)
        {
            return new HashSet<ElementId>(
                from instancia in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                where instancia.GetTypeId().Equals(typeId)
                select instancia.Id);
        }

        /// <summary>
        /// Con Aparejo != null usa la geometria guardada (anclada).
        /// </summary>
        public static JointResult? BuildWallJoints(Document doc, Wall wall, ICollection<ElementId> tipos, AjusteJunta ajuste, ElementId? anterior)
        {
            // Only walls located by a straight line are handled; a curved or unlocated wall
            // returns null before anything is committed, so any earlier shape is left as it was.
            if (!(wall.Location is LocationCurve locationCurve && locationCurve.Curve is Line line)) return null;
            if (ajuste.Aparejo != null)
            {
                return BuildAnchoredJoints(doc, wall, line, tipos, ajuste, anterior);
            }
            // The wall frame starts at the line's start point flattened to Z = 0. dir is the
            // horizontal direction of travel, and bisector is dir turned 90° to the left, so
            // positive T lies to the left of the wall.
            XYZ inicio = line.GetEndPoint(0);
            XYZ punto = new XYZ(inicio.X, inicio.Y, 0.0);
            XYZ dir = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
            if (dir.GetLength() < 1e-09) return null;
            dir = dir.Normalize();
            XYZ bisector = new XYZ(-dir.Y, dir.X, 0.0);
            BoundingBoxXYZ mbr = wall.get_BoundingBox(null);
            if (mbr == null) return null;
            Level level = doc.GetElement(wall.LevelId) as Level;
            // Base elevation in metres is (level elevation + base offset) in feet times F2M; a
            // missing level or parameter counts as zero.
            double baseZ = ((level != null ? level.Elevation : 0.0)
                            + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0)) * F2M;
            double topeZ = mbr.Max.Z * F2M;
            // Half-width of the search band in metres: half the wall thickness plus the joint
            // depth plus 3 cm. For example, a 0.14 m wall with a 0.01 m depth gives 0.07 + 0.01 +
            // 0.03 = 0.11 m.
            double medio = wall.Width * F2M / 2.0 + ajuste.ProfundidadUsada + 0.03;
            double largo = line.Length * F2M;
            // Keeps only bricks whose centre lies within 5 cm of the wall's length and height
            // range and within the band across it, and whose own thickness is under twice the
            // band. This drops bricks that belong to crossing or neighbouring walls.
            List<CajaMuro> cajas = new List<CajaMuro>(CollectNearbyBoxes(doc, mbr, tipos, punto, dir, bisector).Where<CajaMuro>(cajaMuro =>
            {
                double centroS = (cajaMuro.MinS + cajaMuro.MaxS) / 2.0;
                double centroT = (cajaMuro.MinT + cajaMuro.MaxT) / 2.0;
                double centroZ = (cajaMuro.MinZ + cajaMuro.MaxZ) / 2.0;
                return centroS > -0.05 && centroS < largo + 0.05 && centroZ > baseZ - 0.05 && centroZ < topeZ + 0.05 && Math.Abs(centroT) < medio && cajaMuro.MaxT - cajaMuro.MinT < 2.0 * medio;
            }));

            // Discards degenerate joints thinner than 1 mm along the wall, 2 mm across it or 1 mm
            // in height before any solid is built.
            List<JuntaMortero> juntas = new List<JuntaMortero>(MorteroJuntas.Calcular(cajas, new double?(baseZ), ajuste.JuntaMaxM).Where<JuntaMortero>(juntaMortero => juntaMortero.Caja.MaxS - juntaMortero.Caja.MinS >= 0.001 && juntaMortero.Caja.MaxT - juntaMortero.Caja.MinT >= 0.002 && juntaMortero.Caja.MaxZ - juntaMortero.Caja.MinZ >= 0.001));
            JointResult mortero = new JointResult
            {
                LargoM = MorteroJuntas.LargoVisto(juntas),
                AnchoM = MorteroJuntas.AnchoMedio(juntas),
                ProfundidadM = ((juntas.Count != 0) ? juntas.Max<JuntaMortero>((JuntaMortero hjm) => PerfilesJunta.Profundidad(hjm, ajuste.Perfil, ajuste.ProfundidadUsada)) : 0.0)
            };
            List<GeometryObject> solidos = new List<GeometryObject>();
            if (juntas.Count > 0)
            {
                SolidOptions solidOptions = new SolidOptions(GetOrCreateMortarMaterial(doc), ElementId.InvalidElementId);
                // CollectJointObstacles calls Min and Max on the joint list, which would throw on
                // an empty list; the Count check above keeps it from being reached with none.
                List<ValueTuple<Solid, BoundingBoxXYZ>> obstaculos = CollectJointObstacles(doc, juntas, punto, dir, bisector);
                // Opening cutters reach 5 cm past the search band so they pass through the whole
                // joint depth.
                obstaculos.AddRange(CollectOpeningCutters(doc, wall, line, medio + 0.05));
                foreach (JuntaMortero jm in juntas)
                {
                    try
                    {
                        Solid solid = CreateJointSolid(jm, ajuste, punto, dir, bisector, solidOptions);
                        if (solid == null)
                        {
                            continue;
                        }
                        // Subtraction runs after extrusion. A joint that is fully consumed, or
                        // that ends below 1e-9 cubic feet, is left out and not counted.
                        solid = SubtractObstacles(solid, obstaculos);
                        if (solid == null || solid.Volume < 1e-09)
                        {
                            continue;
                        }
                        solidos.Add(solid);
                        // Solid volume is in cubic feet; F2M cubed converts it, so 1 ft³ adds
                        // about 0.0283 m³.
                        mortero.VolumenM3 += solid.Volume * F2M * F2M * F2M;
                        mortero.Juntas++;
                    }
                    catch (Exception ex)
                    {
                        // A failure in one joint is logged and skipped, so the remaining joints
                        // are still built.
                        ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString623(), ex);
                    }
                }
            }
            // Called even when no solid was made, so a previous shape given by anterior is deleted
            // rather than left stale.
            return CommitShape(doc, solidos, mortero, anterior, ajuste, tipos);
        }

        /// <summary>
        /// Solidos de junta siguiendo el aparejo guardado del muro.
        /// </summary>
        private static JointResult? BuildAnchoredJoints(Document doc, Wall wall, Line line, ICollection<ElementId> tipos, AjusteJunta ajuste, ElementId? anterior)
        {
            // The saved bond stores its anchor, direction and panel in metres. Positions are
            // scaled to feet by M2F, and distances handed to the pattern are scaled back by F2M.
            AparejoGuardado aparejoGuardado = ajuste.Aparejo;
            XYZ dir = new XYZ(aparejoGuardado.Direccion.X, aparejoGuardado.Direccion.Y, 0.0);
            BoundingBoxXYZ mbr = wall.get_BoundingBox(null);
            // A zero horizontal direction or a wall without a bounding box returns null and
            // commits nothing.
            if (dir.GetLength() < 1e-09 || mbr == null) return null;
            dir = dir.Normalize();
            // nor is dir turned 90° to the left and is the extrusion direction of every joint in
            // this method.
            XYZ nor = new XYZ(-dir.Y, dir.X, 0.0);
            XYZ ancla = new XYZ(aparejoGuardado.Ancla.X, aparejoGuardado.Ancla.Y, aparejoGuardado.Ancla.Z) * M2F;
            AnchorFrame marco = new AnchorFrame { ancla = ancla, dir = dir };
            double panoAncho;
            double panoAlto;
            XYZ? panoOrigen = null;
            double medio;
            // With saved panel sizes, the extrusion thickness in feet is the saved thickness minus
            // the joint depth on both faces, floored at 2 mm. For example, 0.14 − 2·0.01 = 0.12 m
            // gives about 0.394 ft.
            if (aparejoGuardado.PanoAncho > 0.0 && aparejoGuardado.PanoAlto > 0.0)
            {
                panoOrigen = new XYZ(aparejoGuardado.PanoOrigen.X, aparejoGuardado.PanoOrigen.Y, aparejoGuardado.PanoOrigen.Z) * M2F;
                panoAncho = aparejoGuardado.PanoAncho;
                panoAlto = aparejoGuardado.PanoAlto;
                medio = Math.Max(0.002, aparejoGuardado.Espesor - 2.0 * ajuste.ProfundidadUsada) * M2F;
            }
            else
            {
                // Without a saved panel, the wall line is projected onto the anchor direction. Its
                // span gives the panel width in metres, and the smaller projection marks where the
                // panel starts.
                double proyInicio = ProjectOnAnchor(line.GetEndPoint(0), ref marco);
                double proyFin = ProjectOnAnchor(line.GetEndPoint(1), ref marco);
                double proyMin = Math.Min(proyInicio, proyFin);
                panoAncho = Math.Abs(proyFin - proyInicio);
                Level level = doc.GetElement(wall.LevelId) as Level;
                double baseZ = ((level != null ? level.Elevation : 0.0)
                            + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0)) * F2M;
                panoAlto = mbr.Max.Z * F2M - baseZ;
                // Offset across the wall, in feet, from the anchor to the midpoint of the wall
                // line; it moves the panel origin onto the wall centre.
                double desfaseCentro = (line.Evaluate(0.5, true) - ancla).DotProduct(nor);
                // Panel origin: anchor shifted to the wall's base elevation, then along dir to the
                // start of the span, then across onto the wall centre.
                panoOrigen = new XYZ(ancla.X, ancla.Y, baseZ * M2F) + dir * (proyMin * M2F) + nor * desfaseCentro;
                medio = Math.Max(0.002, wall.Width * F2M - 2.0 * ajuste.ProfundidadUsada) * M2F;
            }
            // Panels under 5 cm in either direction return null without touching any previous
            // shape.
            if (panoAncho < 0.05 || panoAlto < 0.05) return null;
            // The anchor's position relative to the panel origin, along dir and in Z in metres, is
            // passed to the pattern so the bond stays registered to the anchor whatever the
            // panel's extent.
            XYZ anclaRel = ancla - panoOrigen;
            AparejoPano patron = PatronesLadrillo.Colocar(aparejoGuardado.Patron, aparejoGuardado.Largo, aparejoGuardado.Alto, aparejoGuardado.JuntaH, aparejoGuardado.JuntaV, panoAncho, panoAlto, anclaRel.DotProduct(dir) * F2M, anclaRel.Z * F2M);
            JointResult mortero = new JointResult
            {
                ProfundidadM = ajuste.ProfundidadUsada
            };
            // Two opposite horizontal corners of the panel footprint, spanning its length and
            // ±medio across. The obstacle search outline takes their min and max, runs from panel
            // base to top, and grows by the margin on every side.
            XYZ[] esquinas = new XYZ[2]
            {
                panoOrigen - nor * medio, panoOrigen + dir * (panoAncho * M2F) + nor * medio
            };
            XYZ offset = new XYZ(0.32808398950131235, 0.32808398950131235, 0.32808398950131235);
            List<ValueTuple<Solid, BoundingBoxXYZ>> obstaculos = CollectObstacles(doc, new Outline(new XYZ(esquinas.Min((XYZ xyz2) => xyz2.X), esquinas.Min((XYZ xyz2) => xyz2.Y), panoOrigen.Z) - offset, new XYZ(esquinas.Max((XYZ xyz2) => xyz2.X), esquinas.Max((XYZ xyz2) => xyz2.Y), panoOrigen.Z + panoAlto * M2F) + offset));
            // medio is a full thickness in feet, so half of it in metres plus 5 cm gives the
            // cutter half-depth. Plain openings are cut only when the pattern is not Celosia;
            // doors, windows and embedded walls are always cut.
            obstaculos.AddRange(CollectOpeningCutters(doc, wall, line, medio / 2.0 * F2M + 0.05, !(aparejoGuardado.Patron == PatronColocacion.Celosia)));
            SolidOptions solidOptions = new SolidOptions(GetOrCreateMortarMaterial(doc), ElementId.InvalidElementId);
            List<GeometryObject> solidos = new List<GeometryObject>();
            double areaTotal = 0.0;
            double anchoPorArea = 0.0;
            foreach (JuntaPatron junta in patron.Juntas)
            {
                try
                {
                    List<XYZ> puntos = new List<XYZ>();
                    foreach (ValueTuple<double, double> punto in junta.Contorno)
                    {
                        // Pattern contour points (metres along dir and up) become world points on
                        // the face shifted back by half the thickness, so extruding medio along
                        // nor centres the joint on the panel.
                        XYZ puntoMundo = panoOrigen + dir * (punto.Item1 * M2F) + XYZ.BasisZ * (punto.Item2 * M2F) - nor * (medio / 2.0);
                        // Consecutive points closer than the tolerance are merged. A closing point
                        // that repeats the first is removed below, so Line.CreateBound never gets
                        // a zero-length segment.
                        if (puntos.Count == 0 || puntoMundo.DistanceTo(puntos[puntos.Count - 1]) > 0.0016404199475065614)
                        {
                            puntos.Add(puntoMundo);
                        }
                    }
                    if (puntos.Count > 1 && puntos[0].DistanceTo(puntos[puntos.Count - 1]) <= 0.0016404199475065614)
                    {
                        puntos.RemoveAt(puntos.Count - 1);
                    }
                    // Contours that collapse below three points cannot form a loop and are
                    // skipped.
                    if (puntos.Count < 3)
                    {
                        continue;
                    }
                    CurveLoop curveLoop = new CurveLoop();
                    for (int i = 0; i < puntos.Count; i++)
                    {
                        curveLoop.Append(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));
                    }
                    // The loop is oriented counterclockwise about nor, the direction it is
                    // extruded in.
                    if (!curveLoop.IsCounterclockwise(nor))
                    {
                        curveLoop.Flip();
                    }
                    Solid solid = SubtractObstacles(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>
                    {
                        curveLoop
                    }, nor, medio, solidOptions), obstaculos);
                    if (solid == null || solid.Volume < 1e-09)
                    {
                        continue;
                    }
                    solidos.Add(solid);
                    mortero.VolumenM3 += solid.Volume * F2M * F2M * F2M;
                    mortero.Juntas++;
                    // Length is each surviving joint's area divided by its width, with the width
                    // floored at 0.0001 to avoid division by zero. For example, 0.01 m² at 0.01 m
                    // wide adds 1 m.
                    mortero.LargoM += junta.Area / Math.Max(0.0001, junta.Ancho);
                    // areaTotal sums joint areas and anchoPorArea sums width times area. Their ratio becomes
                    // the area-weighted mean width set after the loop, or 0 when nothing was
                    // added.
                    areaTotal += junta.Area;
                    anchoPorArea += junta.Ancho * junta.Area;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString624(), ex);
                }
            }
            mortero.AnchoM = ((areaTotal > 0.0) ? (anchoPorArea / areaTotal) : 0.0);
            return CommitShape(doc, solidos, mortero, anterior, ajuste, tipos);
        }

        /// <summary>
        /// Reuses the DirectShape named by anterior when it still exists. With no geometry it
        /// deletes that shape and returns the result with ShapeId unset. Otherwise it creates a
        /// Generic Model DirectShape when needed and tags it with the application and data ids that
        /// CollectNearbyBoxes filters on.
        /// </summary>
        private static JointResult CommitShape(Document doc, List<GeometryObject> geometria, JointResult mortero, ElementId? anterior, AjusteJunta ajuste, ICollection<ElementId> tipos)
        {
            DirectShape existente = ((anterior != null && anterior != ElementId.InvalidElementId) ? (doc.GetElement(anterior) as DirectShape) : null);
            if (geometria.Count == 0)
            {
                if (existente != null)
                {
                    doc.Delete(existente.Id);
                }
                return mortero;
            }
            DirectShape forma = existente ?? DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            forma.ApplicationId = StringTable.GetString588();
            forma.ApplicationDataId = StringTable.GetString625();
            // When the whole set fails validation, each solid is tested alone. The list named
            // validos holds the solids that pass; the others are dropped, and their volume and
            // count are removed from the totals.
            if (!forma.IsValidShape(geometria))
            {
                List<GeometryObject> validos = geometria.Where((GeometryObject g) => forma.IsValidShape(new List<GeometryObject> {
                    g
                })).ToList();

                mortero.VolumenM3 -= geometria.Except(validos).OfType<Solid>().Sum((Solid s) => s.Volume) * F2M * F2M * F2M;
                mortero.Juntas -= geometria.Count - validos.Count;
                geometria = validos;
            }
            // SetShape replaces any geometry a reused shape had before.
            forma.SetShape(geometria);
            WriteShapeParameters(doc, forma, ajuste, mortero, tipos);
            mortero.ShapeId = forma.Id;
            return mortero;
        }
        /// <summary>
        /// profundidadM is a depth in metres. Depths of 0.5 mm or more are formatted in millimetres (0.01
        /// becomes 10); smaller depths use the fixed prefix with only the profile name.
        /// </summary>
        public static string BuildJointName(AjusteJunta ajuste, double profundidadM)
        {
            string perfil = PerfilesJunta.Nombre(ajuste.Perfil).ToLowerInvariant();
            if (!(profundidadM * 1000.0 < 0.5))
            {
                return string.Format(StringTable.GetString626(), perfil, profundidadM * 1000.0);
            }
            return StringTable.GetString627() + perfil;
        }

        private static void WriteShapeParameters(Document doc, DirectShape forma, AjusteJunta ajuste, JointResult mortero, ICollection<ElementId> tipos)
        {
            string nombreJunta = BuildJointName(ajuste, mortero.ProfundidadM);
            // Family name of the first listed type that resolves to a family, with a fixed prefix
            // stripped; empty when none resolves.
            string familia = tipos.Select((ElementId id) => (doc.GetElement(id) as FamilySymbol)?.Family?.Name)
                            .FirstOrDefault((string p) => !string.IsNullOrEmpty(p)) ?? string.Empty;
            if (familia.StartsWith(StringTable.GetString598(), StringComparison.OrdinalIgnoreCase))
            {
                familia = familia.Substring(StringTable.GetString598().Length).Trim();
            }
            try
            {
                // A naming failure is logged and does not stop the parameters from being written.
                forma.SetName(StringTable.GetString628() + nombreJunta);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString629(), ex);
            }
            SetBuiltInText(forma, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, string.Format(StringTable.GetString630(), new object[4]
            {
                familia,
                nombreJunta.ToLowerInvariant(),
                mortero.Juntas,
                mortero.VolumenM3
            }));
            SetText(forma, StringTable.GetString631(), StringTable.GetString632());

            SetText(forma, StringTable.GetString633(), nombreJunta);
            SetText(forma, StringTable.GetString634(), StringTable.GetString635());
            SetText(forma, StringTable.GetString636(), familia);
            // Lengths are stored in metres in the result and converted to feet by M2F, and volume
            // by M2F cubed, because Revit parameters hold internal units.
            SetNumber(forma, StringTable.GetString637(), mortero.LargoM * M2F);
            SetNumber(forma, StringTable.GetString638(), mortero.AnchoM * M2F);
            SetNumber(forma, StringTable.GetString639(), mortero.ProfundidadM * M2F);
            SetNumber(forma, StringTable.GetString640(), mortero.VolumenM3 * M2F * M2F * M2F);
        }

        /// <summary>
        /// SetText, SetNumber and SetBuiltInText share one rule: a missing or read-only parameter
        /// is skipped silently, and a failed Set is logged without being rethrown.
        /// </summary>
        private static void SetText(Element elemento, string nombre, string valor)
        {
            try
            {
                Parameter parameter = elemento.LookupParameter(nombre);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(valor);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString641(), ex);
            }
        }

        private static void SetNumber(Element elemento, string nombre, double valor)
        {
            try
            {
                Parameter parameter = elemento.LookupParameter(nombre);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(valor);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString641(), ex);
            }
        }

        private static void SetBuiltInText(Element elemento, BuiltInParameter parametroId, string valor)
        {
            try
            {
                Parameter parameter = elemento.get_Parameter(parametroId);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(valor);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString641(), ex);
            }
        }

        /// <summary>
        /// Lazy iterator. Nothing is collected until the caller enumerates, and every box it yields
        /// is in the wall frame of origen, dir and nor.
        /// </summary>
        private static IEnumerable<CajaMuro> CollectNearbyBoxes(Document doc, BoundingBoxXYZ bb, ICollection<ElementId> tipos, XYZ origen, XYZ dir, XYZ nor)
        {
            XYZ margen = new XYZ(0.32808398950131235, 0.32808398950131235, 0.32808398950131235);
            // The wall's box grows by the same margin as the obstacle searches so bricks touching
            // its faces are still found.
            BoundingBoxIntersectsFilter filtro = new BoundingBoxIntersectsFilter(new Outline(bb.Min - margen, bb.Max + margen));
            HashSet<ElementId> tiposSet = new HashSet<ElementId>(tipos);
            foreach (FamilyInstance instancia in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WherePasses(filtro).Cast<FamilyInstance>())
            {
                // An instance passes when its type is in the given set or its family name starts
                // with the fixed prefix.
                if (!tiposSet.Contains(instancia.Symbol.Id))
                {
                    string nombre = instancia.Symbol.Family?.Name ?? StringTable.DecodedString195();
                    if (!nombre.StartsWith(StringTable.GetString598(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                CajaMuro? caja = TryGetInstanceBox(instancia, origen, dir, nor);
                if (caja.HasValue)
                {
                    yield return caja.Value;
                }
            }
            foreach (DirectShape forma in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).WherePasses(filtro).Cast<DirectShape>())
            {
                // DirectShapes count only when they carry this application id and the brick data
                // id; the mortar shapes written by CommitShape use a different data id.
                if (forma.ApplicationId != StringTable.GetString588() || forma.ApplicationDataId != StringTable.CachedText7987())
                {
                    continue;
                }
                CajaMuro? caja = TryGetElementBox(forma, origen, dir, nor);
                if (caja.HasValue)
                {
                    yield return caja.Value;
                }
            }
        }

        /// <summary>
        /// Maps the section's (u, p) segments into world space and extrudes them over the joint's
        /// own extent in its box.
        /// </summary>
        private static Solid? CreateJointSolid(JuntaMortero junta, AjusteJunta ajuste, XYZ origen, XYZ dir, XYZ normal, SolidOptions opciones)
        {
            ProfileFrame marco;
            marco.origen = origen;
            marco.dir = dir;
            marco.normal = normal;
            // Joints under 3 mm wide always get the Enrasada profile, whatever profile the
            // settings choose.
            PerfilJunta perfilJunta = ((junta.Ancho < 0.003) ? PerfilJunta.Enrasada : ajuste.Perfil);
            List<PerfilesJunta.Tramo> tramos = PerfilesJunta.Seccion(junta, perfilJunta, ajuste.ProfundidadUsada);
            marco.asiento = junta.Tipo == TipoJunta.Asiento;
            marco.boxBounds = junta.Caja;
            CurveLoop curveLoop = new CurveLoop();
            foreach (PerfilesJunta.Tramo tramo in tramos)
            {
                XYZ startPoint = MapProfilePoint(tramo.StartU, tramo.StartP, ref marco);
                XYZ endPoint = MapProfilePoint(tramo.EndU, tramo.EndP, ref marco);
                // Segments shorter than 1e-6 ft after mapping are dropped so the loop holds no
                // zero-length curves.
                if (startPoint.DistanceTo(endPoint) < 1e-06)
                {
                    continue;
                }
                if (!tramo.EsArco)
                {
                    curveLoop.Append(Line.CreateBound(startPoint, endPoint));
                    continue;
                }
                XYZ midPoint = MapProfilePoint(tramo.UMedio.Value, tramo.PMedio.Value, ref marco);
                curveLoop.Append(Arc.Create(startPoint, endPoint, midPoint));
            }
            // Bed joints (Asiento) lie in the vertical plane across the wall and extrude along dir
            // over their S length. All other joints lie in the horizontal plane and extrude up
            // over their Z height.
            XYZ direccion = (marco.asiento ? marco.dir : XYZ.BasisZ);
            double largo = (marco.asiento ? (marco.boxBounds.MaxS - marco.boxBounds.MinS) : (marco.boxBounds.MaxZ - marco.boxBounds.MinZ)) * M2F;
            if (!curveLoop.IsCounterclockwise(direccion))
            {
                curveLoop.Flip();
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curveLoop }, direccion, largo, opciones);
        }

        /// <summary>
        /// Takes the union of all joint boxes, maps its four S/T corners to world points, and adds
        /// the margin on every side to get one search outline. The joint list must not be empty.
        /// </summary>
        private static List<ValueTuple<Solid, BoundingBoxXYZ>> CollectJointObstacles(Document doc, List<JuntaMortero> juntas, XYZ origen, XYZ dir, XYZ nor)
        {
            double minS = juntas.Min((JuntaMortero hjm) => hjm.Caja.MinS);
            double maxS = juntas.Max((JuntaMortero hjm) => hjm.Caja.MaxS);
            double minT = juntas.Min((JuntaMortero hjm) => hjm.Caja.MinT);
            double maxT = juntas.Max((JuntaMortero hjm) => hjm.Caja.MaxT);
            double minZ = juntas.Min((JuntaMortero hjm) => hjm.Caja.MinZ);
            double maxZ = juntas.Max((JuntaMortero hjm) => hjm.Caja.MaxZ);
            List<XYZ> esquinas = (from par in new (double, double)[4]
            {
                (minS, minT),
                (maxS, minT),
                (maxS, maxT),
                (minS, maxT)
            }
            select origen + dir * (par.Item1 * M2F) + nor * (par.Item2 * M2F)).ToList();
            double margen = 0.32808398950131235;
            return CollectObstacles(doc, new Outline(new XYZ(esquinas.Min((XYZ xyz) => xyz.X) - margen, esquinas.Min((XYZ xyz) => xyz.Y) - margen, minZ * M2F - margen), new XYZ(esquinas.Max((XYZ xyz) => xyz.X) + margen, esquinas.Max((XYZ xyz) => xyz.Y) + margen, maxZ * M2F + margen)));
        }

        private static List<ValueTuple<Solid, BoundingBoxXYZ>> CollectObstacles(Document doc, Outline zona)
        {
            List<ValueTuple<Solid, BoundingBoxXYZ>> obstaculos = new List<ValueTuple<Solid, BoundingBoxXYZ>>();
            List<BuiltInCategory> categorias = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFoundation
            };
            // Only instances are scanned. Geometry is read at Fine detail, and each solid is
            // stored with its world box so SubtractObstacles can skip it cheaply.
            foreach (Element element in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(categorias)).WherePasses(new BoundingBoxIntersectsFilter(zona)).WhereElementIsNotElementType())
            {
                GeometryElement geometryElement = element.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine
                });
                if (geometryElement == null)
                {
                    continue;
                }
                foreach (Solid solid in EnumerateSolids(geometryElement))
                {
                    obstaculos.Add(new ValueTuple<Solid, BoundingBoxXYZ>(solid, GetWorldBox(solid)));
                }
            }
            return obstaculos;
        }

        /// <summary>
        /// Builds one box-shaped cutter per qualifying insert of the wall. Each box spans the
        /// insert's along-wall range returned by GetOpeningBounds, ±medioM across the wall line,
        /// and rises from its base to its top height.
        /// </summary>
        private static IEnumerable<ValueTuple<Solid, BoundingBoxXYZ>> CollectOpeningCutters(Document doc, Wall wall, Line linea, double medioM, bool conHuecos = true)
        {
            LineFrame rayo;
            rayo.inicio = linea.GetEndPoint(0);
            rayo.dir = new XYZ(linea.Direction.X, linea.Direction.Y, 0.0).Normalize();
            rayo.normal = new XYZ(-rayo.dir.Y, rayo.dir.X, 0.0);
            double medioPies = medioM * M2F;
            foreach (ElementId elementId in wall.FindInserts(true, false, true, true))
            {
                Element element = doc.GetElement(elementId);
                // Skips elements that are none of: doors or windows, Opening elements when
                // conHuecos is set, or embedded walls.
                if (element == null || !(BrickWallManager.IsDoorOrWindow(element) || (conHuecos && element is Opening) || element is Wall))
                {
                    continue;
                }
                ValueTuple<double, double, double, double>? hallados = BrickWallManager.GetOpeningBounds(doc, element, linea);
                if (hallados == null)
                {
                    continue;
                }
                ValueTuple<double, double, double, double> limites = hallados.Value;
                double desde = limites.Item1;
                double hasta = limites.Item2;
                BaseHeight altura;
                altura.baseZ2 = limites.Item3;
                double topeZ = limites.Item4;
                // The bounds are used directly with the unit direction, so they are feet measured
                // from the line's start. Only medioM is converted.
                XYZ[] esquinas = new XYZ[4]
                {
                    MapLinePoint(desde, 0.0 - medioPies, ref rayo, ref altura),
                    MapLinePoint(hasta, 0.0 - medioPies, ref rayo, ref altura),
                    MapLinePoint(hasta, medioPies, ref rayo, ref altura),
                    MapLinePoint(desde, medioPies, ref rayo, ref altura)
                };
                CurveLoop curveLoop = new CurveLoop();
                for (int i = 0; i < 4; i++)
                {
                    curveLoop.Append(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]));
                }
                Solid solid = null;
                try
                {
                    List<CurveLoop> bucles = new List<CurveLoop>();
                    bucles.Add(curveLoop);
                    // A failed extrusion, such as a top not above the base, is logged and that
                    // insert is skipped.
                    solid = GeometryCreationUtilities.CreateExtrusionGeometry(bucles, XYZ.BasisZ, topeZ - altura.baseZ2);
                }
                catch (Exception arg)
                {
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.CachedText7988(), arg);
                }
                if (solid != null)
                {
                    yield return new ValueTuple<Solid, BoundingBoxXYZ>(solid, GetWorldBox(solid));
                }
            }
        }

        /// <summary>
        /// Maps the solid's box corners through its transform and re-sorts each coordinate so that
        /// Min stays at or below Max.
        /// </summary>
        private static BoundingBoxXYZ GetWorldBox(Solid solid)
        {
            BoundingBoxXYZ boundingBox = solid.GetBoundingBox();
            Transform transform = boundingBox.Transform;
            XYZ minMundo = transform.OfPoint(boundingBox.Min);
            XYZ maxMundo = transform.OfPoint(boundingBox.Max);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(minMundo.X, maxMundo.X), Math.Min(minMundo.Y, maxMundo.Y), Math.Min(minMundo.Z, maxMundo.Z)),
                Max = new XYZ(Math.Max(minMundo.X, maxMundo.X), Math.Max(minMundo.Y, maxMundo.Y), Math.Max(minMundo.Z, maxMundo.Z))
            };
        }

        /// <summary>
        /// Recurses into nested geometry instances, yielding their transformed geometry and
        /// skipping solids with no volume.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geometria)
        {
            foreach (GeometryObject geometryObject in geometria)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null && solid.Volume > 1e-09)
                {
                    yield return solid;
                    continue;
                }
                GeometryInstance geometryInstance = geometryObject as GeometryInstance;
                if (geometryInstance == null)
                {
                    continue;
                }
                foreach (Solid anidado in EnumerateSolids(geometryInstance.GetInstanceGeometry()))
                {
                    yield return anidado;
                }
            }
        }

        /// <summary>Diferencia de solidos con los obstaculos que solapan su caja.</summary>
        private static Solid? SubtractObstacles(Solid original, List<ValueTuple<Solid, BoundingBoxXYZ>> obstaculos)
        {
            // The joint's box is taken once, so later obstacles are tested against the uncut
            // joint's extent.
            BoundingBoxXYZ cajaJunta = GetWorldBox(original);
            Solid solid = original;
            foreach (ValueTuple<Solid, BoundingBoxXYZ> obstaculo in obstaculos)
            {
                Solid solidoObstaculo = obstaculo.Item1;
                BoundingBoxXYZ cajaObstaculo = obstaculo.Item2;
                if (solid == null)
                {
                    break;
                }
                if (cajaObstaculo.Max.X < cajaJunta.Min.X || cajaObstaculo.Min.X > cajaJunta.Max.X || cajaObstaculo.Max.Y < cajaJunta.Min.Y || cajaObstaculo.Min.Y > cajaJunta.Max.Y || cajaObstaculo.Max.Z < cajaJunta.Min.Z || cajaObstaculo.Min.Z > cajaJunta.Max.Z)
                {
                    continue;
                }
                try
                {
                    solid = BooleanOperationsUtils.ExecuteBooleanOperation(solid, solidoObstaculo, BooleanOperationsType.Difference);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString642(), ex);
                }
            }
            return solid;
        }



        /// <summary>Lee propiedades del elemento/documento; sin efectos colaterales relevantes.</summary>
        internal static CajaMuro? TryGetInstanceBox(FamilyInstance instancia, XYZ origen, XYZ dir, XYZ nor)
        {
            FamilySymbol symbol = instancia.Symbol;
            // Uses the type's geometry box at Fine detail, falling back to Coarse when it is
            // missing or flat in X or Z. If both fail, no box is returned.
            BoundingBoxXYZ boundingBoxXYZ = ((symbol != null) ? symbol.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            }) : null)?.GetBoundingBox();
            if (boundingBoxXYZ == null || boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X < 0.0001 || boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z < 0.0001)
            {
                FamilySymbol symbol2 = instancia.Symbol;
                boundingBoxXYZ = ((symbol2 != null) ? symbol2.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Coarse
                }) : null)?.GetBoundingBox();
            }
            if (boundingBoxXYZ == null || boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X < 0.0001 || boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z < 0.0001)
            {
                return null;
            }
            Transform transform = instancia.GetTransform();
            List<XYZ> puntos = new List<XYZ>();
            // All eight corners of the type box are moved by the instance transform, so a rotated
            // brick still gets a box that encloses it in the wall frame.
            foreach (double x in new double[2] { boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.X })
            {
                foreach (double y in new double[2] { boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Y })
                {
                    foreach (double z in new double[2] { boundingBoxXYZ.Min.Z, boundingBoxXYZ.Max.Z })
                    {
                        puntos.Add(transform.OfPoint(new XYZ(x, y, z)));
                    }
                }
            }
            return ProjectBox(puntos, origen, dir, nor);
        }

        private static CajaMuro? TryGetElementBox(Element elemento, XYZ origen, XYZ dir, XYZ nor)
        {
            GeometryElement geometryElement = elemento.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            });
            if (geometryElement == null)
            {
                return null;
            }
            List<XYZ> puntos = new List<XYZ>();
            // Gathers the tessellated edge points of every solid; a shape without solids yields no
            // box.
            foreach (Solid solido in EnumerateSolids(geometryElement))
            {
                foreach (Edge edge in solido.Edges)
                {
                    puntos.AddRange(edge.Tessellate());
                }
            }
            if (puntos.Count == 0)
            {
                return null;
            }
            return ProjectBox(puntos, origen, dir, nor);
        }

        /// <summary>
        /// S and T are the offsets from origen along dir and nor, and Z is the absolute height, all in
        /// metres. For example, a point 1 ft along dir gives S = 0.3048. An empty input would leave
        /// the extremes at MaxValue and MinValue.
        /// </summary>
        private static CajaMuro ProjectBox(IEnumerable<XYZ> puntos, XYZ origen, XYZ dir, XYZ nor)
        {
            double minS = double.MaxValue;
            double maxS = double.MinValue;
            double minT = double.MaxValue;
            double maxT = double.MinValue;
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            foreach (XYZ punto in puntos)
            {
                XYZ rel = punto - origen;
                double s = rel.DotProduct(dir) * F2M;
                double t = rel.DotProduct(nor) * F2M;
                double z = punto.Z * F2M;
                minS = Math.Min(minS, s);
                maxS = Math.Max(maxS, s);
                minT = Math.Min(minT, t);
                maxT = Math.Max(maxT, t);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }
            return new CajaMuro(minS, maxS, minT, maxT, minZ, maxZ);
        }

        internal static ElementId GetOrCreateMortarMaterial(Document doc)
        {
            // Looks the material up by name, ignoring case. Otherwise it creates one with a grey
            // colour and, where possible, an appearance asset copied from the first library asset
            // matching either of two names.
            Material material = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault((Material ide) => string.Equals(ide.Name, StringTable.GetString635(), StringComparison.OrdinalIgnoreCase));
            if (material != null)
            {
                return material.Id;
            }
            ElementId elementId = Material.Create(doc, StringTable.GetString635());
            Material material2 = doc.GetElement(elementId) as Material;
            if (material2 != null)
            {
                material2.Color = new Color(196, 194, 188);
                try
                {
                    foreach (Autodesk.Revit.DB.Visual.Asset asset in doc.Application.GetAssets(Autodesk.Revit.DB.Visual.AssetType.Appearance))
                        if (((Autodesk.Revit.DB.Visual.AssetProperty)asset).Name == StringTable.GetString643() || ((Autodesk.Revit.DB.Visual.AssetProperty)asset).Name == StringTable.GetString644())
                        {
                            material2.AppearanceAssetId = AppearanceAssetElement.Create(doc, StringTable.GetString635(), asset).Id;
                            break;
                        }
                }
                catch (Exception arg)
                {
                    // An asset failure is only logged, and the new material is still returned
                    // without that appearance.
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString645(), arg);
                }
            }
            return elementId;
        }

        /// <summary>
        /// Horizontal distance in metres of punto from the anchor along the anchor direction; height is
        /// ignored.
        /// </summary>
        private static double ProjectOnAnchor(XYZ punto, ref AnchorFrame marco) => ((punto.X - marco.ancla.X) * marco.dir.X + (punto.Y - marco.ancla.Y) * marco.dir.Y) * F2M;

        /// <summary>
        /// u is the offset inside the box: up from MinZ for bed joints, along from MinS for the
        /// others. p is the offset across the wall along the normal. Both are in metres.
        /// </summary>
        private static XYZ MapProfilePoint(double u, double p, ref ProfileFrame marco) => marco.asiento
            ? marco.origen + marco.dir * (marco.boxBounds.MinS * M2F) + marco.normal * (p * M2F) + XYZ.BasisZ * ((marco.boxBounds.MinZ + u) * M2F)
            : marco.origen + marco.dir * ((marco.boxBounds.MinS + u) * M2F) + marco.normal * (p * M2F) + XYZ.BasisZ * (marco.boxBounds.MinZ * M2F);

        /// <summary>
        /// All arguments here are already in feet.
        /// </summary>
        private static XYZ MapLinePoint(double s, double t, ref LineFrame rayo, ref BaseHeight altura) => new XYZ(rayo.inicio.X, rayo.inicio.Y, altura.baseZ2) + rayo.dir * s + rayo.normal * t;

        /// <summary>
        /// Metric totals for one wall. ShapeId stays unset when no shape was committed.
        /// </summary>
        public sealed class JointResult
        {
            public ElementId? ShapeId { get; set; }

            public double VolumenM3 { get; set; }

            public double LargoM { get; set; }

            public double AnchoM { get; set; }

            public double ProfundidadM { get; set; }

            public int Juntas { get; set; }
        }

        

        private struct ProfileFrame
        {
            public bool asiento;
            public XYZ origen;
            public XYZ dir;
            public CajaMuro boxBounds;

            public XYZ normal;
        }

        private struct LineFrame
        {
            public XYZ inicio;

            public XYZ dir;

            public XYZ normal;
        }

        private struct BaseHeight
        {
            public double baseZ2;
        }
        
        private struct AnchorFrame
        {
            public XYZ ancla;

            public XYZ dir;
        }
    }
}
