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
        /// equals b, with no spatial filter.
        /// </summary>
        public static HashSet<ElementId> CollectInstanceIdsOfType(Document a, ElementId b)
        {
            return new HashSet<ElementId>(
                from c in new FilteredElementCollector(a).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                where c.GetTypeId().Equals(b)
                select c.Id);
        }

        /// <summary>
        /// Con Aparejo != null usa la geometria guardada (anclada).
        /// </summary>
        public static JointResult? BuildWallJoints(Document a, Wall b, ICollection<ElementId> c, AjusteJunta d, ElementId? anterior)
        {
            AjusteJunta e = d;
            // Only walls located by a straight line are handled; a curved or unlocated wall
            // returns null before anything is committed, so any earlier shape is left as it was.
            if (!(b.Location is LocationCurve locationCurve && locationCurve.Curve is Line line)) return null;
            if (e.Aparejo != null)
            {
                return BuildAnchoredJoints(a, b, line, c, d, anterior);
            }
            // The wall frame starts at the line's start point flattened to Z = 0. dir is the
            // horizontal direction of travel, and bisector is dir turned 90° to the left, so
            // positive T lies to the left of the wall.
            XYZ vec = line.GetEndPoint(0);
            XYZ punto = new XYZ(vec.X, vec.Y, 0.0);
            XYZ xyz = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
            if (xyz.GetLength() < 1e-09) return null;
            xyz = xyz.Normalize();
            XYZ bisector = new XYZ(-xyz.Y, xyz.X, 0.0);
            BoundingBoxXYZ mbr = b.get_BoundingBox(null);
            if (mbr == null) return null;
            Level level = a.GetElement(b.LevelId) as Level;
            // Base elevation in metres is (level elevation + base offset) in feet times F2M; a
            // missing level or parameter counts as zero.
            double baseZ = ((level != null ? level.Elevation : 0.0)
                            + (b.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0)) * F2M;
            double topeZ = mbr.Max.Z * F2M;
            // Half-width of the search band in metres: half the wall thickness plus the joint
            // depth plus 3 cm. For example, a 0.14 m wall with a 0.01 m depth gives 0.07 + 0.01 +
            // 0.03 = 0.11 m.
            double medio = b.Width * F2M / 2.0 + e.ProfundidadUsada + 0.03;
            double largo = line.Length * F2M;
            // Keeps only bricks whose centre lies within 5 cm of the wall's length and height
            // range and within the band across it, and whose own thickness is under twice the
            // band. This drops bricks that belong to crossing or neighbouring walls.
            List<CajaMuro> list = new List<CajaMuro>((IEnumerable<CajaMuro>)CollectNearbyBoxes(a, mbr, c, punto, xyz, bisector).Where<CajaMuro>((Func<CajaMuro, bool>)(cajaMuro =>
            {
                double num = (cajaMuro.MinS + cajaMuro.MaxS) / 2.0;
                double num2 = (cajaMuro.MinT + cajaMuro.MaxT) / 2.0;
                double num3 = (cajaMuro.MinZ + cajaMuro.MaxZ) / 2.0;
                return num > -0.05 && num < largo + 0.05 && num3 > baseZ - 0.05 && num3 < topeZ + 0.05 && Math.Abs(num2) < medio && cajaMuro.MaxT - cajaMuro.MinT < 2.0 * medio;
            })));

            // Discards degenerate joints thinner than 1 mm along the wall, 2 mm across it or 1 mm
            // in height before any solid is built.
            List<JuntaMortero> list2 = new List<JuntaMortero>((IEnumerable<JuntaMortero>)((IEnumerable<JuntaMortero>)MorteroJuntas.Calcular(list, new double?(baseZ), e.JuntaMaxM)).Where<JuntaMortero>((Func<JuntaMortero, bool>)(juntaMortero => juntaMortero.Caja.MaxS - juntaMortero.Caja.MinS >= 0.001 && juntaMortero.Caja.MaxT - juntaMortero.Caja.MinT >= 0.002 && juntaMortero.Caja.MaxZ - juntaMortero.Caja.MinZ >= 0.001)));
            JointResult mortero = new JointResult
            {
                LargoM = MorteroJuntas.LargoVisto(list2),
                AnchoM = MorteroJuntas.AnchoMedio(list2),
                ProfundidadM = ((list2.Count != 0) ? list2.Max<JuntaMortero>((Func<JuntaMortero, double>)((JuntaMortero hjm) => PerfilesJunta.Profundidad(hjm, e.Perfil, e.ProfundidadUsada))) : 0.0)
            };
            List<GeometryObject> list3 = new List<GeometryObject>();
            if (list2.Count > 0)
            {
                SolidOptions solidOptions = new SolidOptions(GetOrCreateMortarMaterial(a), ElementId.InvalidElementId);
                // CollectJointObstacles calls Min and Max on the joint list, which would throw on
                // an empty list; the Count check above keeps it from being reached with none.
                List<ValueTuple<Solid, BoundingBoxXYZ>> list4 = CollectJointObstacles(a, list2, punto, xyz, bisector);
                // Opening cutters reach 5 cm past the search band so they pass through the whole
                // joint depth.
                list4.AddRange(CollectOpeningCutters(a, b, line, medio + 0.05));
                foreach (JuntaMortero jm in list2)
                {
                    try
                    {
                        Solid solid = CreateJointSolid(jm, e, punto, xyz, bisector, solidOptions);
                        if (solid == null)
                        {
                            continue;
                        }
                        // Subtraction runs after extrusion. A joint that is fully consumed, or
                        // that ends below 1e-9 cubic feet, is left out and not counted.
                        solid = SubtractObstacles(solid, list4);
                        if (solid == null || solid.Volume < 1e-09)
                        {
                            continue;
                        }
                        list3.Add(solid);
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
            return CommitShape(a, list3, mortero, anterior, e, c);
        }

        /// <summary>
        /// Solidos de junta siguiendo el aparejo guardado del muro.
        /// </summary>
        private static JointResult? BuildAnchoredJoints(Document a, Wall b, Line c, ICollection<ElementId> d, AjusteJunta e, ElementId? anterior)
        {
            // The saved bond stores its anchor, direction and panel in metres. Positions are
            // scaled to feet by M2F, and distances handed to the pattern are scaled back by F2M.
            AparejoGuardado aparejoGuardado = e.Aparejo;
            XYZ dir = new XYZ(aparejoGuardado.Direccion.X, aparejoGuardado.Direccion.Y, 0.0);
            BoundingBoxXYZ mbr = b.get_BoundingBox(null);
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
            XYZ? vec = null;
            double medio;
            // With saved panel sizes, the extrusion thickness in feet is the saved thickness minus
            // the joint depth on both faces, floored at 2 mm. For example, 0.14 − 2·0.01 = 0.12 m
            // gives about 0.394 ft.
            if (aparejoGuardado.PanoAncho > 0.0 && aparejoGuardado.PanoAlto > 0.0)
            {
                vec = new XYZ(aparejoGuardado.PanoOrigen.X, aparejoGuardado.PanoOrigen.Y, aparejoGuardado.PanoOrigen.Z) * M2F;
                panoAncho = aparejoGuardado.PanoAncho;
                panoAlto = aparejoGuardado.PanoAlto;
                medio = Math.Max(0.002, aparejoGuardado.Espesor - 2.0 * e.ProfundidadUsada) * M2F;
            }
            else
            {
                // Without a saved panel, the wall line is projected onto the anchor direction. Its
                // span gives the panel width in metres, and the smaller projection marks where the
                // panel starts.
                double num = ProjectOnAnchor(((Curve)c).GetEndPoint(0), ref marco);
                double num2 = ProjectOnAnchor(((Curve)c).GetEndPoint(1), ref marco);
                double num3 = Math.Min(num, num2);
                panoAncho = Math.Abs(num2 - num);
                Level level = a.GetElement(b.LevelId) as Level;
                double num4 = ((level != null ? level.Elevation : 0.0)
                            + (b.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0)) * F2M;
                panoAlto = mbr.Max.Z * F2M - num4;
                // Offset across the wall, in feet, from the anchor to the midpoint of the wall
                // line; it moves the panel origin onto the wall centre.
                double num5 = (((Curve)c).Evaluate(0.5, true) - ancla).DotProduct(nor);
                // Panel origin: anchor shifted to the wall's base elevation, then along dir to the
                // start of the span, then across onto the wall centre.
                vec = new XYZ(ancla.X, ancla.Y, num4 * M2F) + dir * (num3 * M2F) + nor * num5;
                medio = Math.Max(0.002, b.Width * F2M - 2.0 * e.ProfundidadUsada) * M2F;
            }
            // Panels under 5 cm in either direction return null without touching any previous
            // shape.
            if (panoAncho < 0.05 || panoAlto < 0.05) return null;
            // The anchor's position relative to the panel origin, along dir and in Z in metres, is
            // passed to the pattern so the bond stays registered to the anchor whatever the
            // panel's extent.
            XYZ xyz = ancla - vec;
            AparejoPano patron = PatronesLadrillo.Colocar(aparejoGuardado.Patron, aparejoGuardado.Largo, aparejoGuardado.Alto, aparejoGuardado.JuntaH, aparejoGuardado.JuntaV, panoAncho, panoAlto, xyz.DotProduct(dir) * F2M, xyz.Z * F2M);
            JointResult mortero = new JointResult
            {
                ProfundidadM = e.ProfundidadUsada
            };
            // Two opposite horizontal corners of the panel footprint, spanning its length and
            // ±medio across. The obstacle search outline takes their min and max, runs from panel
            // base to top, and grows by the margin on every side.
            XYZ[] array = new XYZ[2]
            {
                vec - nor * medio, vec + dir * (panoAncho * M2F) + nor * medio
            };
            XYZ offset = new XYZ(0.32808398950131235, 0.32808398950131235, 0.32808398950131235);
            List<ValueTuple<Solid, BoundingBoxXYZ>> list = CollectObstacles(a, new Outline(new XYZ(array.Min((XYZ xyz2) => xyz2.X), array.Min((XYZ xyz2) => xyz2.Y), vec.Z) - offset, new XYZ(array.Max((XYZ xyz2) => xyz2.X), array.Max((XYZ xyz2) => xyz2.Y), vec.Z + panoAlto * M2F) + offset));
            // medio is a full thickness in feet, so half of it in metres plus 5 cm gives the
            // cutter half-depth. Plain openings are cut only when the pattern is not Celosia;
            // doors, windows and embedded walls are always cut.
            list.AddRange(CollectOpeningCutters(a, b, c, medio / 2.0 * F2M + 0.05, !(aparejoGuardado.Patron == PatronColocacion.Celosia)));
            SolidOptions solidOptions = new SolidOptions(GetOrCreateMortarMaterial(a), ElementId.InvalidElementId);
            List<GeometryObject> list2 = new List<GeometryObject>();
            double num6 = 0.0;
            double num7 = 0.0;
            foreach (JuntaPatron item in patron.Juntas)
            {
                try
                {
                    List<XYZ> list3 = new List<XYZ>();
                    foreach (ValueTuple<double, double> item2 in item.Contorno)
                    {
                        // Pattern contour points (metres along dir and up) become world points on
                        // the face shifted back by half the thickness, so extruding medio along
                        // nor centres the joint on the panel.
                        XYZ xyz2 = vec + dir * (item2.Item1 * M2F) + XYZ.BasisZ * (item2.Item2 * M2F) - nor * (medio / 2.0);
                        // Consecutive points closer than the tolerance are merged. A closing point
                        // that repeats the first is removed below, so Line.CreateBound never gets
                        // a zero-length segment.
                        if (list3.Count == 0 || xyz2.DistanceTo(list3[list3.Count - 1]) > 0.0016404199475065614)
                        {
                            list3.Add(xyz2);
                        }
                    }
                    if (list3.Count > 1 && list3[0].DistanceTo(list3[list3.Count - 1]) <= 0.0016404199475065614)
                    {
                        list3.RemoveAt(list3.Count - 1);
                    }
                    // Contours that collapse below three points cannot form a loop and are
                    // skipped.
                    if (list3.Count < 3)
                    {
                        continue;
                    }
                    CurveLoop curveLoop = new CurveLoop();
                    for (int i = 0; i < list3.Count; i++)
                    {
                        curveLoop.Append((Curve)Line.CreateBound(list3[i], list3[(i + 1) % list3.Count]));
                    }
                    // The loop is oriented counterclockwise about nor, the direction it is
                    // extruded in.
                    if (!curveLoop.IsCounterclockwise(nor))
                    {
                        curveLoop.Flip();
                    }
                    Solid solid = SubtractObstacles(GeometryCreationUtilities.CreateExtrusionGeometry((IList<CurveLoop>)new List<CurveLoop>
                    {
                        curveLoop
                    }, nor, medio, solidOptions), list);
                    if (solid == null || solid.Volume < 1e-09)
                    {
                        continue;
                    }
                    list2.Add(solid);
                    mortero.VolumenM3 += solid.Volume * F2M * F2M * F2M;
                    mortero.Juntas++;
                    // Length is each surviving joint's area divided by its width, with the width
                    // floored at 0.0001 to avoid division by zero. For example, 0.01 m² at 0.01 m
                    // wide adds 1 m.
                    mortero.LargoM += item.Area / Math.Max(0.0001, item.Ancho);
                    // num6 sums joint areas and num7 sums width times area. Their ratio becomes
                    // the area-weighted mean width set after the loop, or 0 when nothing was
                    // added.
                    num6 += item.Area;
                    num7 += item.Ancho * item.Area;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString624(), ex);
                }
            }
            mortero.AnchoM = ((num6 > 0.0) ? (num7 / num6) : 0.0);
            return CommitShape(a, list2, mortero, anterior, e, d);
        }

        /// <summary>
        /// Reuses the DirectShape named by anterior when it still exists. With no geometry it
        /// deletes that shape and returns the result with ShapeId unset. Otherwise it creates a
        /// Generic Model DirectShape when needed and tags it with the application and data ids that
        /// CollectNearbyBoxes filters on.
        /// </summary>
        private static JointResult CommitShape(Document a, List<GeometryObject> b, JointResult c, ElementId? anterior, AjusteJunta d, ICollection<ElementId> e)
        {
            DirectShape directShape = ((anterior != null && anterior != ElementId.InvalidElementId) ? (a.GetElement(anterior) as DirectShape) : null);
            if (b.Count == 0)
            {
                if (directShape != null)
                {
                    a.Delete(directShape.Id);
                }
                return c;
            }
            DirectShape directShape2 = directShape ?? DirectShape.CreateElement(a, new ElementId(BuiltInCategory.OST_GenericModel));
            directShape2.ApplicationId = StringTable.GetString588();
            directShape2.ApplicationDataId = StringTable.GetString625();
            // When the whole set fails validation, each solid is tested alone. The list named
            // rejected holds the solids that pass; the others are dropped, and their volume and
            // count are removed from the totals.
            if (!directShape2.IsValidShape((IList<GeometryObject>)b))
            {
                List<GeometryObject> rejected = b.Where((GeometryObject b2) => directShape2.IsValidShape((IList<GeometryObject>)new List<GeometryObject> {
                    b2
                })).ToList();

                c.VolumenM3 -= ((IEnumerable<GeometryObject>)b.Except(rejected)).OfType<Solid>().Sum((Func<Solid, double>)((Solid s) => s.Volume)) * F2M * F2M * F2M;
                c.Juntas -= b.Count - rejected.Count;
                b = rejected;
            }
            // SetShape replaces any geometry a reused shape had before.
            directShape2.SetShape((IList<GeometryObject>)b);
            WriteShapeParameters(a, directShape2, d, c, e);
            c.ShapeId = directShape2.Id;
            return c;
        }
        /// <summary>
        /// b is a depth in metres. Depths of 0.5 mm or more are formatted in millimetres (0.01
        /// becomes 10); smaller depths use the fixed prefix with only the profile name.
        /// </summary>
        public static string BuildJointName(AjusteJunta a, double b)
        {
            string item = PerfilesJunta.Nombre(a.Perfil).ToLowerInvariant();
            if (!(b * 1000.0 < 0.5))
            {
                return string.Format(StringTable.GetString626(), item, b * 1000.0);
            }
            return StringTable.GetString627() + item;
        }

        private static void WriteShapeParameters(Document a, DirectShape b, AjusteJunta c, JointResult d, ICollection<ElementId> e)
        {
            string text = BuildJointName(c, d.ProfundidadM);
            // Family name of the first listed type that resolves to a family, with a fixed prefix
            // stripped; empty when none resolves.
            string text2 = e.Select((ElementId id) => (a.GetElement(id) as FamilySymbol)?.Family?.Name)
                            .FirstOrDefault((string p) => !string.IsNullOrEmpty(p)) ?? string.Empty;
            if (text2.StartsWith(StringTable.GetString598(), StringComparison.OrdinalIgnoreCase))
            {
                text2 = text2.Substring(StringTable.GetString598().Length).Trim();
            }
            try
            {
                // A naming failure is logged and does not stop the parameters from being written.
                b.SetName(StringTable.GetString628() + text);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString629(), ex);
            }
            SetBuiltInText(b, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, string.Format(StringTable.GetString630(), new object[4]
            {
                text2,
                text.ToLowerInvariant(),
                d.Juntas,
                d.VolumenM3
            }));
            SetText(b, StringTable.GetString631(), StringTable.GetString632());

            SetText(b, StringTable.GetString633(), text);
            SetText(b, StringTable.GetString634(), StringTable.GetString635());
            SetText(b, StringTable.GetString636(), text2);
            // Lengths are stored in metres in the result and converted to feet by M2F, and volume
            // by M2F cubed, because Revit parameters hold internal units.
            SetNumber(b, StringTable.GetString637(), d.LargoM * M2F);
            SetNumber(b, StringTable.GetString638(), d.AnchoM * M2F);
            SetNumber(b, StringTable.GetString639(), d.ProfundidadM * M2F);
            SetNumber(b, StringTable.GetString640(), d.VolumenM3 * M2F * M2F * M2F);
        }

        /// <summary>
        /// SetText, SetNumber and SetBuiltInText share one rule: a missing or read-only parameter
        /// is skipped silently, and a failed Set is logged without being rethrown.
        /// </summary>
        private static void SetText(Element a, string b, string c)
        {
            try
            {
                Parameter parameter = a.LookupParameter(b);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(c);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString641(), ex);
            }
        }

        private static void SetNumber(Element a, string b, double c)
        {
            try
            {
                Parameter parameter = a.LookupParameter(b);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(c);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString641(), ex);
            }
        }

        private static void SetBuiltInText(Element a, BuiltInParameter b, string c)
        {
            try
            {
                Parameter parameter = a.get_Parameter(b);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(c);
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
        private static Solid? CreateJointSolid(JuntaMortero a, AjusteJunta b, XYZ c, XYZ d, XYZ e, SolidOptions f)
        {
            ProfileFrame marco;
            marco.origen = c;
            marco.dir = d;
            marco.normal = e;
            // Joints under 3 mm wide always get the Enrasada profile, whatever profile the
            // settings choose.
            PerfilJunta perfilJunta = ((a.Ancho < 0.003) ? PerfilJunta.Enrasada : b.Perfil);
            List<PerfilesJunta.Tramo> tramos = PerfilesJunta.Seccion(a, perfilJunta, b.ProfundidadUsada);
            marco.asiento = a.Tipo == TipoJunta.Asiento;
            marco.boxBounds = a.Caja;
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
            XYZ vec = (marco.asiento ? marco.dir : XYZ.BasisZ);
            double largo = (marco.asiento ? (marco.boxBounds.MaxS - marco.boxBounds.MinS) : (marco.boxBounds.MaxZ - marco.boxBounds.MinZ)) * M2F;
            if (!curveLoop.IsCounterclockwise(vec))
            {
                curveLoop.Flip();
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry((IList<CurveLoop>)new List<CurveLoop> { curveLoop }, vec, largo, f);
        }

        /// <summary>
        /// Takes the union of all joint boxes, maps its four S/T corners to world points, and adds
        /// the margin on every side to get one search outline. The joint list must not be empty.
        /// </summary>
        private static List<ValueTuple<Solid, BoundingBoxXYZ>> CollectJointObstacles(Document a, List<JuntaMortero> b, XYZ c, XYZ d, XYZ e)
        {
            double num = b.Min((JuntaMortero hjm) => hjm.Caja.MinS);
            double num2 = b.Max((JuntaMortero hjm) => hjm.Caja.MaxS);
            double num3 = b.Min((JuntaMortero hjm) => hjm.Caja.MinT);
            double num4 = b.Max((JuntaMortero hjm) => hjm.Caja.MaxT);
            double num5 = b.Min((JuntaMortero hjm) => hjm.Caja.MinZ);
            double num6 = b.Max((JuntaMortero hjm) => hjm.Caja.MaxZ);
            List<XYZ> list = (from par in new (double, double)[4]
            {
                (num, num3),
                (num2, num3),
                (num2, num4),
                (num, num4)
            }
            select c + d * (par.Item1 * M2F) + e * (par.Item2 * M2F)).ToList();
            double num7 = 0.32808398950131235;
            return CollectObstacles(a, new Outline(new XYZ(list.Min((XYZ xyz) => xyz.X) - num7, list.Min((XYZ xyz) => xyz.Y) - num7, num5 * M2F - num7), new XYZ(list.Max((XYZ xyz) => xyz.X) + num7, list.Max((XYZ xyz) => xyz.Y) + num7, num6 * M2F + num7)));
        }

        private static List<ValueTuple<Solid, BoundingBoxXYZ>> CollectObstacles(Document a, Outline b)
        {
            List<ValueTuple<Solid, BoundingBoxXYZ>> list = new List<ValueTuple<Solid, BoundingBoxXYZ>>();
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
            foreach (Element element in new FilteredElementCollector(a).WherePasses(new ElementMulticategoryFilter(categorias)).WherePasses(new BoundingBoxIntersectsFilter(b)).WhereElementIsNotElementType())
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
                    list.Add(new ValueTuple<Solid, BoundingBoxXYZ>(solid, GetWorldBox(solid)));
                }
            }
            return list;
        }

        /// <summary>
        /// Builds one box-shaped cutter per qualifying insert of the wall. Each box spans the
        /// insert's along-wall range returned by GetOpeningBounds, ±medioM across the wall line,
        /// and rises from its base to its top height.
        /// </summary>
        private static IEnumerable<ValueTuple<Solid, BoundingBoxXYZ>> CollectOpeningCutters(Document doc, Wall wall, Line linea, double medioM, bool conHuecos = true)
        {
            LineFrame rayo;
            rayo.inicio = ((Curve)linea).GetEndPoint(0);
            rayo.dir = new XYZ(linea.Direction.X, linea.Direction.Y, 0.0).Normalize();
            rayo.normal = new XYZ(-rayo.dir.Y, rayo.dir.X, 0.0);
            double num = medioM * M2F;
            foreach (ElementId elementId in ((HostObject)wall).FindInserts(true, false, true, true))
            {
                Element element = doc.GetElement(elementId);
                // Skips elements that are none of: doors or windows, Opening elements when
                // conHuecos is set, or embedded walls.
                if (element == null || !(BrickWallManager.IsDoorOrWindow(element) || (conHuecos && element is Opening) || element is Wall))
                {
                    continue;
                }
                ValueTuple<double, double, double, double>? valueTuple = BrickWallManager.GetOpeningBounds(doc, element, linea);
                if (valueTuple == null)
                {
                    continue;
                }
                ValueTuple<double, double, double, double> valueTuple2 = valueTuple.Value;
                double item = valueTuple2.Item1;
                double item2 = valueTuple2.Item2;
                BaseHeight altura;
                altura.baseZ2 = valueTuple2.Item3;
                double z2 = valueTuple2.Item4;
                // The bounds are used directly with the unit direction, so they are feet measured
                // from the line's start. Only medioM is converted.
                XYZ[] array = new XYZ[4]
                {
                    MapLinePoint(item, 0.0 - num, ref rayo, ref altura),
                    MapLinePoint(item2, 0.0 - num, ref rayo, ref altura),
                    MapLinePoint(item2, num, ref rayo, ref altura),
                    MapLinePoint(item, num, ref rayo, ref altura)
                };
                CurveLoop curveLoop = new CurveLoop();
                for (int i = 0; i < 4; i++)
                {
                    curveLoop.Append((Curve)Line.CreateBound(array[i], array[(i + 1) % 4]));
                }
                Solid solid = null;
                try
                {
                    CurveLoop item3 = curveLoop;
                    List<CurveLoop> obj = new List<CurveLoop>();
                    obj.Add(item3);
                    // A failed extrusion, such as a top not above the base, is logged and that
                    // insert is skipped.
                    solid = GeometryCreationUtilities.CreateExtrusionGeometry(obj, XYZ.BasisZ, z2 - altura.baseZ2);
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
        private static BoundingBoxXYZ GetWorldBox(Solid a)
        {
            BoundingBoxXYZ boundingBox = a.GetBoundingBox();
            Transform transform = boundingBox.Transform;
            XYZ xYZ = transform.OfPoint(boundingBox.Min);
            XYZ xYZ2 = transform.OfPoint(boundingBox.Max);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(xYZ.X, xYZ2.X), Math.Min(xYZ.Y, xYZ2.Y), Math.Min(xYZ.Z, xYZ2.Z)),
                Max = new XYZ(Math.Max(xYZ.X, xYZ2.X), Math.Max(xYZ.Y, xYZ2.Y), Math.Max(xYZ.Z, xYZ2.Z))
            };
        }

        /// <summary>
        /// Recurses into nested geometry instances, yielding their transformed geometry and
        /// skipping solids with no volume.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement a)
        {
            foreach (GeometryObject geometryObject in a)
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
                foreach (Solid item in EnumerateSolids(geometryInstance.GetInstanceGeometry()))
                {
                    yield return item;
                }
            }
        }

        /// <summary>Diferencia de solidos con los obstaculos que solapan su caja.</summary>
        private static Solid? SubtractObstacles(Solid a, List<ValueTuple<Solid, BoundingBoxXYZ>> obstaculos)
        {
            // The joint's box is taken once, so later obstacles are tested against the uncut
            // joint's extent.
            BoundingBoxXYZ boundingBoxXYZ = GetWorldBox(a);
            Solid solid = a;
            foreach (ValueTuple<Solid, BoundingBoxXYZ> item in obstaculos)
            {
                Solid item2 = item.Item1;
                BoundingBoxXYZ item3 = item.Item2;
                if (solid == null)
                {
                    break;
                }
                if (item3.Max.X < boundingBoxXYZ.Min.X || item3.Min.X > boundingBoxXYZ.Max.X || item3.Max.Y < boundingBoxXYZ.Min.Y || item3.Min.Y > boundingBoxXYZ.Max.Y || item3.Max.Z < boundingBoxXYZ.Min.Z || item3.Min.Z > boundingBoxXYZ.Max.Z)
                {
                    continue;
                }
                try
                {
                    solid = BooleanOperationsUtils.ExecuteBooleanOperation(solid, item2, BooleanOperationsType.Difference);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString642(), ex);
                }
            }
            return solid;
        }



        /// <summary>Lee propiedades del elemento/documento; sin efectos colaterales relevantes.</summary>
        internal static CajaMuro? TryGetInstanceBox(FamilyInstance a, XYZ b, XYZ c, XYZ d)
        {
            FamilySymbol symbol = a.Symbol;
            // Uses the type's geometry box at Fine detail, falling back to Coarse when it is
            // missing or flat in X or Z. If both fail, no box is returned.
            BoundingBoxXYZ boundingBoxXYZ = ((symbol != null) ? ((Element)symbol).get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            }) : null)?.GetBoundingBox();
            if (boundingBoxXYZ == null || boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X < 0.0001 || boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z < 0.0001)
            {
                FamilySymbol symbol2 = a.Symbol;
                boundingBoxXYZ = ((symbol2 != null) ? ((Element)symbol2).get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Coarse
                }) : null)?.GetBoundingBox();
            }
            if (boundingBoxXYZ == null || boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X < 0.0001 || boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z < 0.0001)
            {
                return null;
            }
            Transform transform = a.GetTransform();
            List<XYZ> puntos = new List<XYZ>();
            // All eight corners of the type box are moved by the instance transform, so a rotated
            // brick still gets a box that encloses it in the wall frame.
            foreach (double item in new double[2] { boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.X })
            {
                foreach (double item2 in new double[2] { boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Y })
                {
                    foreach (double item3 in new double[2] { boundingBoxXYZ.Min.Z, boundingBoxXYZ.Max.Z })
                    {
                        puntos.Add(transform.OfPoint(new XYZ(item, item2, item3)));
                    }
                }
            }
            return ProjectBox(puntos, b, c, d);
        }

        private static CajaMuro? TryGetElementBox(Element a, XYZ b, XYZ c, XYZ d)
        {
            GeometryElement geometryElement = a.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            });
            if (geometryElement == null)
            {
                return null;
            }
            List<XYZ> list = new List<XYZ>();
            // Gathers the tessellated edge points of every solid; a shape without solids yields no
            // box.
            foreach (Solid item in EnumerateSolids(geometryElement))
            {
                foreach (Edge edge in item.Edges)
                {
                    list.AddRange(edge.Tessellate());
                }
            }
            if (list.Count == 0)
            {
                return null;
            }
            return ProjectBox(list, b, c, d);
        }

        /// <summary>
        /// S and T are the offsets from b along c and d, and Z is the absolute height, all in
        /// metres. For example, a point 1 ft along c gives S = 0.3048. An empty input would leave
        /// the extremes at MaxValue and MinValue.
        /// </summary>
        private static CajaMuro ProjectBox(IEnumerable<XYZ> a, XYZ b, XYZ c, XYZ d)
        {
            double num = double.MaxValue;
            double num2 = double.MinValue;
            double num3 = double.MaxValue;
            double num4 = double.MinValue;
            double num5 = double.MaxValue;
            double num6 = double.MinValue;
            foreach (XYZ item in a)
            {
                XYZ xYZ = item - b;
                double num7 = xYZ.DotProduct(c) * F2M;
                double num8 = xYZ.DotProduct(d) * F2M;
                double num9 = item.Z * F2M;
                num = Math.Min(num, num7);
                num2 = Math.Max(num2, num7);
                num3 = Math.Min(num3, num8);
                num4 = Math.Max(num4, num8);
                num5 = Math.Min(num5, num9);
                num6 = Math.Max(num6, num9);
            }
            return new CajaMuro(num, num2, num3, num4, num5, num6);
        }

        internal static ElementId GetOrCreateMortarMaterial(Document a)
        {
            // Looks the material up by name, ignoring case. Otherwise it creates one with a grey
            // colour and, where possible, an appearance asset copied from the first library asset
            // matching either of two names.
            Material material = new FilteredElementCollector(a).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault((Func<Material, bool>)((Material ide) => string.Equals(ide.Name, StringTable.GetString635(), StringComparison.OrdinalIgnoreCase)));
            if (material != null)
            {
                return material.Id;
            }
            ElementId elementId = Material.Create(a, StringTable.GetString635());
            Material material2 = a.GetElement(elementId) as Material;
            if (material2 != null)
            {
                material2.Color = new Color(196, 194, 188);
                try
                {
                    foreach (Autodesk.Revit.DB.Visual.Asset asset in a.Application.GetAssets(Autodesk.Revit.DB.Visual.AssetType.Appearance))
                        if (((Autodesk.Revit.DB.Visual.AssetProperty)asset).Name == StringTable.GetString643() || ((Autodesk.Revit.DB.Visual.AssetProperty)asset).Name == StringTable.GetString644())
                        {
                            material2.AppearanceAssetId = ((Element)AppearanceAssetElement.Create(a, StringTable.GetString635(), asset)).Id;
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
        /// Horizontal distance in metres of a from the anchor along the anchor direction; height is
        /// ignored.
        /// </summary>
        private static double ProjectOnAnchor(XYZ a, ref AnchorFrame b) => ((a.X - b.ancla.X) * b.dir.X + (a.Y - b.ancla.Y) * b.dir.Y) * F2M;

        /// <summary>
        /// u is the offset inside the box: up from MinZ for bed joints, along from MinS for the
        /// others. p is the offset across the wall along the normal. Both are in metres.
        /// </summary>
        private static XYZ MapProfilePoint(double a, double b, ref ProfileFrame c) => c.asiento
            ? c.origen + c.dir * (c.boxBounds.MinS * M2F) + c.normal * (b * M2F) + XYZ.BasisZ * ((c.boxBounds.MinZ + a) * M2F)
            : c.origen + c.dir * ((c.boxBounds.MinS + a) * M2F) + c.normal * (b * M2F) + XYZ.BasisZ * (c.boxBounds.MinZ * M2F);

        /// <summary>
        /// All arguments here are already in feet.
        /// </summary>
        private static XYZ MapLinePoint(double a, double b, ref LineFrame c, ref BaseHeight d) => new XYZ(c.inicio.X, c.inicio.Y, d.baseZ2) + c.dir * a + c.normal * b;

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
