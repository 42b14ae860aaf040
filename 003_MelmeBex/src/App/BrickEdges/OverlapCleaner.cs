/*
 * Deletes or cuts component instances that overlap structural elements, measures the free height
 * above a wall axis, and limits what users can pick. RemoveOverlappingInstances takes the bounding
 * boxes of the instances and collects structural elements inside their combined, padded box. Geom
 * turns both sides into solids, and Boolean intersection volumes then decide, per instance,
 * between deleting it and adding solid cuts. MeasureClearanceAlongAxis collects framing and floor
 * solids near the axis and probes them with vertical lines. The two filter classes are independent
 * ISelectionFilter implementations.
 */
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Models.SmartBrick;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.BrickEdges
{
    public static class OverlapCleaner
    {
        private const double M2F = 3.280839895013123;
        private const double F2M = 0.3048;
        /// <summary>
        /// Volume unit for the hit threshold below: a structural element counts as hit only when it
        /// shares more than half of this volume with an instance.
        /// </summary>
        private const double Cm3 = 3.531466672148858e-05;
        /// <summary>
        /// Categories whose elements act as obstacles when RemoveOverlappingInstances decides
        /// between cutting and deleting.
        /// </summary>
        private static readonly List<BuiltInCategory> Categorias =
            new List<BuiltInCategory> {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_StructuralFoundation
            };
        /// <summary>
        /// Deletes family instances that lie mostly inside structural elements
        /// and applies geometry cuts to those that only partially intersect them.
        /// </summary>
        public static (int GeomCuts, int Deleted) RemoveOverlappingInstances(Document doc, ICollection<ElementId> wallIds, double minContInWalls = 0.60)
        {
            // Ids that do not resolve to a FamilyInstance, and instances without a bounding box,
            // are dropped without notice, so they are never cut or deleted.
            var familias = wallIds.Select(doc.GetElement).OfType<FamilyInstance>()
                .Select(e => (E: e, Bb: e.get_BoundingBox(null)))
                .Where(x => x.Bb != null)
                .ToList();
            if (familias.Count == 0) return (0, 0);
            // Padding widens the combined box, so structural elements that only touch an
            // instance's box are still collected.
            var tol = new XYZ(0.16404199475065617, 0.16404199475065617, 0.16404199475065617);
            var bbOutFam = new Outline(
                new XYZ(
                    familias.Min(x => x.Bb.Min.X),
                    familias.Min(x => x.Bb.Min.Y),
                    familias.Min(x => x.Bb.Min.Z)) - tol,
                new XYZ(
                    familias.Max(x => x.Bb.Max.X),
                    familias.Max(x => x.Bb.Max.Y),
                    familias.Max(x => x.Bb.Max.Z)) + tol);
            // Solids for each structural element are computed once here and reused for every
            // instance; elements without a bounding box or without solids are discarded.
            var murosSolidos =
                new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(Categorias))
                    .WherePasses(new BoundingBoxIntersectsFilter(bbOutFam))
                    .WhereElementIsNotElementType()
                    .Select(e => (E: e, Solidos: Geom(e), Bb: e.get_BoundingBox(null)))
                    .Where(x => x.Bb != null && x.Solidos.Count > 0)
                    .ToList();
            if (murosSolidos.Count == 0) return (0, 0);
            int geomCuts = 0, deleted = 0;
            // When the document is already modifiable, no transaction is created and the work runs
            // inside the caller's open transaction; a using block over null is legal in C#.
            using (var t = doc.IsModifiable ? null : new Transaction(doc, StringTable.GetString652()))
            {
                if (t != null)
                {
                    // The warning handler is attached before Start so that it covers the whole
                    // transaction.
                    ViewTemplateDefaults.WarningDeleter.Attach(t);
                    t.Start();
                }
                foreach (var par in familias)
                {
                    var fE = par.E;
                    var bb = par.Bb;
                    var fS = Geom(fE);
                    double vF = fS.Sum(s => s.Volume);
                    // Instances whose solids have no positive volume are skipped and are neither
                    // cut nor deleted.
                    if (vF <= 0) continue;
                    double volInWalls = 0.0;
                    var hitWalls = new List<Element>();
                    foreach (var (mE, murosSolidos_, mbb) in murosSolidos)
                    {
                        // Cheap box rejection: structural elements whose boxes do not overlap this
                        // instance's box skip the costly Boolean operations.
                        if (mbb.Max.X < bb.Min.X || mbb.Min.X > bb.Max.X ||
                            mbb.Max.Y < bb.Min.Y || mbb.Min.Y > bb.Max.Y ||
                            mbb.Max.Z < bb.Min.Z || mbb.Min.Z > bb.Max.Z) { continue; }
                        double interThis = 0.0;
                        foreach (var fs in fS)
                        {
                            foreach (var ms in murosSolidos_)
                            {
                                // A failed Boolean on one solid pair is logged and adds nothing to
                                // the volume, so the remaining pairs are still measured.
                                try
                                {
                                    var inter = BooleanOperationsUtils
                                        .ExecuteBooleanOperation(
                                            fs, ms,
                                            BooleanOperationsType.Intersect);
                                    if (inter != null) interThis += inter.Volume;
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString653(), ex);
                                }
                            }
                        }
                        // Contacts below half a Cm3 are ignored, so solids that merely share faces
                        // do not register as hits.
                        if (interThis > 0.5 * Cm3)
                        {
                            volInWalls += interThis;
                            hitWalls.Add(mE);
                        }
                    }
                    if (hitWalls.Count == 0) continue;
                    // With vF = 1.0 and the default 0.60, a summed overlap of 0.7 deletes the
                    // instance, while 0.3 falls through to the cutting step. Overlaps are summed
                    // across all hit elements.
                    if (volInWalls >= minContInWalls * vF)
                    {
                        try
                        {
                            doc.Delete(fE.Id);
                            deleted++;
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString653(), ex);
                        }
                        continue;
                    }
                    // Elements already cutting this instance are skipped, so no second cut is
                    // added for the same pair.
                    var cutting = new HashSet<ElementId>(
                        SolidSolidCutUtils.GetCuttingSolids(fE));
                    // Set when any hit element cannot cut the instance, either because it is
                    // refused or because an exception is thrown.
                    bool hubo = false;
                    foreach (var mE in hitWalls)
                    {
                        if (cutting.Contains(mE.Id)) continue;
                        try
                        {
                            if (SolidSolidCutUtils.CanElementCutElement(mE, fE,
                                out CutFailureReason reason))
                            {
                                SolidSolidCutUtils.AddCutBetweenSolids(doc, fE, mE);
                                geomCuts++;
                            }
                            else
                            {
                                hubo = true;
                            }
                        }
                        catch (Exception ex) { hubo = true; Diagnostics2.ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString653(), ex); }
                    }
                    // A partial overlap between 15% and 60% still deletes the instance if some cut
                    // could not be made. For example, vF = 1.0 with 0.2 overlap and one refused
                    // cut leads to deletion, while the same overlap with all cuts applied keeps
                    // the instance.
                    if (hubo && volInWalls > 0.15 * vF) // intersects > 15% to delete
                    {
                        try
                        {
                            doc.Delete(fE.Id);
                            deleted++;
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString653(), ex);
                        }
                    }
                }
                // Commits only a transaction this method started; a caller's transaction is left
                // open.
                t?.Commit();
            }
            return (geomCuts, deleted);
        }
        /// <summary>
        /// Flattens an element's fine-detail geometry into solids, recursing into nested instance
        /// geometry and dropping solids with near-zero volume.
        /// </summary>
        private static List<Solid> Geom(Element e)
        {
            var lista = new List<Solid>();
            void R(GeometryElement g)
            {
                if (g == null) return;
                foreach (GeometryObject go in g)
                {
                    if (go is Solid s && s.Volume > 1e-9) lista.Add(s);
                    else if (go is GeometryInstance gi) R(gi.GetInstanceGeometry());
                }
            }
            R(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }));
            return lista;
        }
        /// <summary>
        /// Returns the absolute Z of the lowest structure seen from the probes, or null when the
        /// input is invalid, no candidate solids exist, or no probe hits anything.
        /// </summary>
        public static double? MeasureClearanceAlongAxis(Document doc, WallAxis eje,
                                           double ssb = 8.0)
        {
            if (doc == null || eje == null || eje.Length <= 0.05) return null;
            // The direction is projected onto the XY plane; a vertical axis has no horizontal
            // direction and returns null.
            var dir = new XYZ(eje.Direction.X, eje.Direction.Y, 0);
            if (dir.GetLength() < 1e-9) return null;
            dir = dir.Normalize();
            const double MpF = 3.280839895013123;
            var pi = new XYZ(eje.Start.X * MpF, eje.Start.Y * MpF, 0);
            var pf = pi + dir * (eje.Length * MpF);
            // Probes run from 0.30 above BaseZ up to ssb above it, so structure lower than the
            // start of that range is never seen.
            double zB = (eje.BaseZ + 0.30) * MpF;
            double zT = (eje.BaseZ + ssb) * MpF;
            // Lateral padding around the axis box collects structure that sits slightly off the
            // wall line.
            const double TolFt = 0.5 * MpF;
            var bbOut = new Outline(
                new XYZ(Math.Min(pi.X, pf.X) - TolFt,
                        Math.Min(pi.Y, pf.Y) - TolFt, zB),
                new XYZ(Math.Max(pi.X, pf.X) + TolFt,
                        Math.Max(pi.Y, pf.Y) + TolFt, zT));
            var cats = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors
            };
            var solidos =
                new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(cats))
                    .WherePasses(new BoundingBoxIntersectsFilter(bbOut))
                    .WhereElementIsNotElementType()
                    .SelectMany(e => OverlapCleaner.Geom(e))
                    .ToList();
            if (solidos.Count == 0) return null;
            double? minZ = null;
            // About one probe per 0.1 of axis length, with at least three. A length of 2.05 gives
            // 20 probes, and a length of 0.2 gives 3.
            int nProbes = Math.Max(3, (int)(eje.Length / 0.1));
            var opt = new SolidCurveIntersectionOptions
            {
                ResultType = SolidCurveIntersectionMode.CurveSegmentsInside
            };
            for (int k = 0; k < nProbes; k++)
            {
                // (k + 0.5) / nProbes puts each probe at the midpoint of its slice, so the axis
                // ends themselves are never probed. With 3 probes, the fractions are 1/6, 1/2 and
                // 5/6.
                var pt = pi + dir * (((k + 0.5) / nProbes) * eje.Length * MpF);
                var probe = Line.CreateBound(
                    new XYZ(pt.X, pt.Y, zB),
                    new XYZ(pt.X, pt.Y, zT));
                double? localMinZ = null;
                foreach (var solid in solidos)
                {
                    try
                    {
                        var interseccion = solid.IntersectWithCurve(probe, opt);
                        for (int i = 0; i < interseccion.SegmentCount; i++)
                        {
                            var seg = interseccion.GetCurveSegment(i);
                            // The lower endpoint of each inside segment is the underside of that
                            // solid along the probe.
                            double sz = Math.Min(seg.GetEndPoint(0).Z,
                                                 seg.GetEndPoint(1).Z);
                            if (localMinZ == null || sz < localMinZ) localMinZ = sz;
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString582(), StringTable.GetString654(), ex);
                    }
                }
                // Each probe keeps its lowest hit, and across probes the highest of those minima
                // wins. Probes that hit nothing leave the result unchanged.
                if (localMinZ != null && (minZ == null || localMinZ > minZ))
                    minZ = localMinZ;
            }
            // Multiplying by 0.3048 undoes the MpF scaling applied to the inputs. The value is an
            // absolute Z and is not measured from BaseZ.
            return minZ.HasValue ? minZ.Value * 0.3048 : (double?)null;
        }
    }
    // ---------------------------------------------------------------------------
    // SELECTION FILTERS
    // ---------------------------------------------------------------------------
    /// <summary>
    /// Selection filter: structural framing, columns and walls; only faces whose
    /// horizontal normal is close to the given direction.
    /// </summary>
    public sealed class NormalFacingSelectionFilter : ISelectionFilter
    {
        private readonly Document _doc;
        private readonly double _nx, _ny;
        public NormalFacingSelectionFilter(Document doc, double nx, double ny)
        {
            _doc = doc; _nx = nx; _ny = ny;
        }
        /// <summary>
        /// Only framing, column and wall elements can be picked; elements without a category are
        /// rejected.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem?.Category == null) return false;
            var catId = elem.Category.Id;
            return catId == new ElementId(BuiltInCategory.OST_StructuralFraming)
                || catId == new ElementId(BuiltInCategory.OST_StructuralColumns)
                || catId == new ElementId(BuiltInCategory.OST_Columns)
                || catId == new ElementId(BuiltInCategory.OST_Walls);
        }
        public bool AllowReference(Reference reference, XYZ point)
        {
            try
            {
                var elem = _doc.GetElement(reference);
                var geo = elem?.GetGeometryObjectFromReference(reference);
                if (!(geo is Face face)) return false;
                // If the pick point cannot be projected onto the face, the minimum of the face's
                // UV box serves as the point where the normal is evaluated.
                var uv = face.Project(point)?.UVPoint
                         ?? face.GetBoundingBox().Min;
                var normal = face.ComputeNormal(uv);
                // Length of the horizontal part of the normal; faces that are purely horizontal
                // have none and are rejected.
                double len = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
                if (len < 1e-6) return false;
                // The absolute value accepts faces pointing either way along (_nx, _ny). With
                // direction (1, 0), normal (0.8, 0.6, 0) gives 0.8 and passes, while (0.6, 0.8, 0)
                // gives 0.6 and fails because the test is strict. The result reads as a cosine
                // only when (_nx, _ny) has length 1.
                double dotH = Math.Abs(normal.X / len * _nx + normal.Y / len * _ny);
                return dotH > 0.6;
            }
            catch
            {
                // Any exception while reading the face rejects the reference instead of
                // interrupting the pick.
                return false;
            }
        }
    }
    /// <summary>
    /// Selection filter: columns and straight basic walls.
    /// </summary>
    public sealed class WallSelectionFilter2 : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem?.Category == null) return false;
            var catId = elem.Category.Id;
            if (catId == new ElementId(BuiltInCategory.OST_StructuralColumns)
                || catId == new ElementId(BuiltInCategory.OST_Columns))
                return true;
            if (catId == new ElementId(BuiltInCategory.OST_Walls))
            {
                // Walls qualify only when they are basic walls with a straight line as their
                // location, which excludes other wall kinds and arc walls.
                return elem is Wall w
                    && w.WallType?.Kind == WallKind.Basic
                    && w.Location is LocationCurve lc
                    && lc.Curve is Line;
            }
            return false;
        }
        /// <summary>
        /// Faces and edges are never accepted, so only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ point) => false;
    }
}
