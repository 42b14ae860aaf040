/*
 * Cuts walls with the solids of chosen edging elements inside one transaction and reports the
 * result, next to helpers that count model elements by category and gather the ids to use as
 * edging. CutWalls reads the bounding boxes of all edging elements once. For each wall it narrows
 * them by box overlap, confirms real intersection, adds edging elements already joined to the
 * wall, unjoins any joined pair and applies a solid cut. Each wall runs in its own subtransaction,
 * so a failure undoes only that wall's changes, and warnings raised during the run are deleted by
 * a preprocessor. Two data classes at the end hold one purge record and the purge option flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using Annotations;

namespace App.BrickEdges
{
    public static class WallCutter
    {
        /// <summary>
        /// Padding added on every side when FindNearbyElements compares bounding boxes, in model
        /// internal units, so boxes that only touch or differ by rounding still count as
        /// overlapping.
        /// </summary>
        private const double HolguraCaja = 0.01;

        /// <summary>
        /// Returns one entry per category in CategoryFilter.Soportadas and counts element instances
        /// only. A null document gives an empty dictionary. A category whose query throws is logged
        /// and recorded as 0, so every supported category still has a key.
        /// </summary>
        public static Dictionary<BuiltInCategory, int> CountByCategory(Document doc)
        {
            Dictionary<BuiltInCategory, int> result = new Dictionary<BuiltInCategory, int>();
            if (doc == null) return result;
            foreach (BuiltInCategory category in CategoryFilter.Soportadas)
            {
                try
                {
                    result[category] = new FilteredElementCollector(doc)
                        .OfCategory(category)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString765(), ex);
                    result[category] = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts wall instances, not wall types. Any failure is logged and reported as 0, so a
        /// caller cannot tell an error from a model with no walls.
        /// </summary>
        public static int CountWalls(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .GetElementCount();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString766(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Unlike CountWalls, this keeps only walls that have a category, so its count can be
        /// lower, and it leaves exceptions to the caller.
        /// </summary>
        public static List<Wall> GetWalls(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .Cast<Wall>()
                .Where(w => w.Category != null)
                .ToList();
        }

        /// <summary>
        /// Collects instance ids in the categories the filter reports as supported. An empty
        /// selection returns an empty list early, so no multicategory filter is built from an empty
        /// list.
        /// </summary>
        public static List<ElementId> CollectCategoryElementIds(Document doc, CategoryFilter filterSource)
        {
            List<BuiltInCategory> selected = filterSource.GetSupportedCategories();
            if (selected.Count == 0) return new List<ElementId>();
            return new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(selected))
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();
        }

        /// <summary>
        /// Cuts each wall with every edging element that intersects it or is already joined to it,
        /// and returns counts and skip reasons. A null or empty list of walls or of edging ids
        /// returns an empty report without opening a transaction.
        /// </summary>
        public static WallCutReport CutWalls(Document doc, IList<Wall> walls, ICollection<ElementId> borders, Action<int, int> progress = null)
        {
            WallCutReport r = new WallCutReport();
            if (walls == null || walls.Count == 0 || borders == null || borders.Count == 0) return r;
            List<ElementId> borderList = borders.ToList();
            HashSet<ElementId> borderSet = new HashSet<ElementId>(borderList);
            // The edging boxes are read once here and reused for every wall.
            List<System.ValueTuple<ElementId, XYZ, XYZ>> boxes = GetBoundingBoxes(doc, borderList);
            int totalWalls = walls.Count;
            int wallsDone = 0;
            int lastProgress = -1;
            // All cuts go into this single transaction. If an exception escapes before Commit, the
            // finally block disposes the unfinished transaction, which discards its changes.
            Transaction t = new Transaction(doc, StringTable.GetString767());
            try
            {
                FailureHandlingOptions failureOptions = t.GetFailureHandlingOptions();
                // No modal dialog interrupts the run, failure messages are cleared after a
                // rollback, and FailureWarningSuppressor removes warnings as they arise.
                failureOptions.SetForcedModalHandling(false);
                failureOptions.SetClearAfterRollback(true);
                failureOptions.SetFailuresPreprocessor(new FailureWarningSuppressor());
                t.SetFailureHandlingOptions(failureOptions);
                t.Start();
                foreach (Wall wall in walls)
                {
                    wallsDone++;
                    // Example: 120 walls give reportEvery 2, and because lastProgress starts at -1
                    // the callback fires at walls 1, 3, 5 and so on, and always at 120. With fewer
                    // than 100 walls reportEvery is 1, so every wall reports.
                    int reportEvery = Math.Max(1, totalWalls / 50);
                    if (wallsDone == totalWalls || wallsDone - lastProgress >= reportEvery)
                    {
                        lastProgress = wallsDone;
                        progress?.Invoke(wallsDone, totalWalls);
                    }
                    // Deleted or invalid walls are passed over without counting as skipped, but
                    // they still advance wallsDone.
                    if (!IsValidElement(wall)) continue;
                    if (!CanCut(wall))
                    {
                        r.Skipped++;
                        r.SkipReasons.Add(DescribeElement(wall) + StringTable.GetString768());
                        continue;
                    }
                    // This wall's unjoins and cuts go into its own subtransaction, so a failure
                    // rolls back only this wall.
                    using (SubTransaction sub = new SubTransaction(doc))
                    {
                        try
                        {
                            sub.Start();
                            HashSet<ElementId> candidates = new HashSet<ElementId>();
                            // Box overlap is only a cheap prefilter, and the intersection filter
                            // below keeps the ids whose geometry actually meets the wall. If the
                            // intersection query fails, the failure is logged and the wall
                            // continues with its joined elements only.
                            List<ElementId> nearby = FindNearbyElements(wall, boxes);
                            if (nearby.Count > 0)
                            {
                                try
                                {
                                    foreach (ElementId id in new FilteredElementCollector(doc, nearby)
                                                 .WherePasses(new ElementIntersectsElementFilter(wall))
                                                 .ToElementIds())
                                        candidates.Add(id);
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString769(), ex);
                                }
                            }
                            try
                            {
                                // Edging elements already joined to the wall are added even if the
                                // intersection check missed them. Only members of the edging set
                                // are added, so other joined elements are left alone.
                                foreach (ElementId id in JoinGeometryUtils.GetJoinedElements(doc, wall))
                                    if (borderSet.Contains(id)) candidates.Add(id);
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString769(), ex);
                            }

                            int cutsForThisWall = 0;
                            foreach (ElementId bid in candidates)
                            {
                                Element border = doc.GetElement(bid);
                                if (border == null || !IsValidElement(border)) continue;
                                if (!CanCut(border)) continue;
                                // Pairs that already have a cut are skipped, so a second run adds
                                // no duplicate cuts. If the check throws, it reads as no cut and
                                // the cut is attempted.
                                if (CutExists(wall, border)) continue;
                                bool juntosPrevio = AreJoined(doc, wall, border);
                                // Any join between the pair is removed before the cut is added.
                                // The cut is attempted whether or not the unjoin succeeds.
                                if (juntosPrevio)
                                {
                                    try
                                    {
                                        JoinGeometryUtils.UnjoinGeometry(doc, wall, border);
                                        r.Unjoined++;
                                    }
                                    catch (Exception ex)
                                    {
                                        Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString769(), ex);
                                    }
                                }
                                try
                                {
                                    // The wall is the solid being cut and the edging element is
                                    // the cutting solid.
                                    SolidSolidCutUtils.AddCutBetweenSolids(doc, wall, border);
                                    cutsForThisWall++;
                                    r.CutsMade++;
                                }
                                catch (Exception ex)
                                {
                                    // When the cut fails, a join removed above is restored so the
                                    // pair is left as it was found. The pair is then recorded as
                                    // skipped with a shortened error message.
                                    if (juntosPrevio)
                                    {
                                        try { JoinGeometryUtils.JoinGeometry(doc, wall, border); }
                                        catch (Exception exR) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString769(), exR); }
                                    }
                                    r.Skipped++;
                                    r.SkipReasons.Add(DescribeElement(wall) + StringTable.GetString770() + DescribeElement(border) + StringTable.DecodedString180() + TruncateMessage(ex.Message));
                                }
                            }
                            sub.Commit();
                            // A wall counts as cut only when at least one of its pairs took a cut.
                            if (cutsForThisWall > 0) r.WallsCut++;
                        }
                        catch (Exception ex)
                        {
                            // An unexpected failure rolls back this wall's subtransaction if it
                            // started, and records the whole wall as skipped.
                            try { if (sub.HasStarted()) sub.RollBack(); }
                            catch (Exception exR) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString769(), exR); }
                            r.Skipped++;
                            r.SkipReasons.Add(DescribeElement(wall) + StringTable.DecodedString180() + TruncateMessage(ex.Message));
                        }
                    }
                }
                // This equals walls.Count, because every wall, valid or not, advanced wallsDone.
                r.WallsProcessed = wallsDone;
                if (t.Commit() != TransactionStatus.Committed)
                {
                    // The whole transaction was rolled back, so none of its changes remain.
                    r.WallsCut = 0;
                    r.CutsMade = 0;
                    r.Unjoined = 0;
                }
                return r;
            }
            finally
            {
                t.Dispose();
            }
        }

        /// <summary>
        /// Returns the id and the minimum and maximum corners of each element's model bounding box.
        /// Ids with no element or no box are dropped, and an id that fails is logged and dropped
        /// without stopping the rest.
        /// </summary>
        private static List<System.ValueTuple<ElementId, XYZ, XYZ>> GetBoundingBoxes(Document doc, IList<ElementId> ids)
        {
            List<System.ValueTuple<ElementId, XYZ, XYZ>> result = new List<System.ValueTuple<ElementId, XYZ, XYZ>>(ids.Count);
            foreach (ElementId id in ids)
            {
                try
                {
                    BoundingBoxXYZ bb = doc.GetElement(id)?.get_BoundingBox(null);
                    if (bb != null) result.Add(new System.ValueTuple<ElementId, XYZ, XYZ>(id, bb.Min, bb.Max));
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString771(), ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the edging ids whose padded boxes overlap the wall's box on all three axes. If
        /// the wall's box cannot be read or is null, every edging id is returned so none is ruled
        /// out. If no box overlaps, the list is empty.
        /// </summary>
        private static List<ElementId> FindNearbyElements(Wall wall, List<System.ValueTuple<ElementId, XYZ, XYZ>> cajas)
        {
            List<ElementId> result = new List<ElementId>();
            BoundingBoxXYZ cajaMuro;
            try
            {
                cajaMuro = wall.get_BoundingBox(null);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.GetString772(), ex);
                return cajas.Select(c => c.Item1).ToList();
            }
            if (cajaMuro == null) return cajas.Select(c => c.Item1).ToList();
            XYZ a = cajaMuro.Min;
            XYZ b = cajaMuro.Max;
            List<ElementId> candidatos = new List<ElementId>();
            foreach (System.ValueTuple<ElementId, XYZ, XYZ> caja in cajas)
            {
                ElementId bid = caja.Item1;
                XYZ bmin = caja.Item2;
                XYZ bmax = caja.Item3;
                // Example on X: a wall spanning 0 to 10 keeps an edging box that starts at 10.005,
                // which is not above 10 + 0.01, and rejects one that starts at 10.02.
                if (bmax.X < a.X - HolguraCaja || bmin.X > b.X + HolguraCaja) continue;
                if (bmax.Y < a.Y - HolguraCaja || bmin.Y > b.Y + HolguraCaja) continue;
                if (bmax.Z < a.Z - HolguraCaja || bmin.Z > b.Z + HolguraCaja) continue;
                candidatos.Add(bid);
            }
            return candidatos.Count > 0 ? candidatos : result;
        }

        /// <summary>
        /// Any exception during the check counts as invalid.
        /// </summary>
        private static bool IsValidElement(Element e)
        {
            try
            {
                return e != null && e.IsValidObject;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Any exception from the check counts as not cuttable.
        /// </summary>
        private static bool CanCut(Element e)
        {
            try
            {
                return SolidSolidCutUtils.IsAllowedForSolidCut(e);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Which element cuts first is not used here. An exception reads as no existing cut.
        /// </summary>
        private static bool CutExists(Element a, Element b)
        {
            try
            {
                bool firstCutIsWithA;
                return SolidSolidCutUtils.CutExistsBetweenElements(a, b, out firstCutIsWithA);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// An exception reads as not joined, so no unjoin is attempted.
        /// </summary>
        private static bool AreJoined(Document doc, Element a, Element b)
        {
            try
            {
                return JoinGeometryUtils.AreElementsJoined(doc, a, b);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Builds the label used in skip reasons from the format string, the category name (or a
        /// fallback when there is no category) and the numeric id.
        /// </summary>
        private static string DescribeElement(Element e)
        {
            return string.Format(StringTable.GetString773(), e.Category?.Name ?? StringTable.GetString774(), ModelExtensions.ElementIdToLong(e.Id));
        }
        /// <summary>
        /// Keeps at most 90 characters, so a 120-character message becomes its first 90. Null or
        /// empty input gives the fallback string.
        /// </summary>
        private static string TruncateMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return StringTable.DecodedString195();
            return msg.Length <= 90 ? msg : msg.Substring(0, 90);
        }

        /// <summary>
        /// Deletes every warning in the transaction being processed and lets processing continue.
        /// Errors are left in place, and a failure inside this method is logged, not thrown.
        /// </summary>
        private sealed class FailureWarningSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                try { failuresAccessor.DeleteAllWarnings(); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetString764(), StringTable.CachedText7999(), ex); }
                return FailureProcessingResult.Continue;
            }
        }
    }
}

namespace Excavation
{
    using App.Resources;

    /// <summary>
    /// Record for one purge candidate: its id, kind, category, name, detail, reason and discipline.
    /// Id defaults to InvalidElementId and every text field defaults to the same fallback string,
    /// so an unset record never holds null text.
    /// </summary>
    public sealed class PurgeItem
    {
        public Autodesk.Revit.DB.ElementId Id
        {
            get => id;
            set => id = value;
        }
        private Autodesk.Revit.DB.ElementId id = Autodesk.Revit.DB.ElementId.InvalidElementId;

        public UnusedKinds.ItemKind Tipo
        {
            get => tipo;
            set => tipo = value;
        }
        private UnusedKinds.ItemKind tipo = UnusedKinds.ItemKind.Familia;

        public string Categoria
        {
            get => categoria;
            set => categoria = value;
        }
        private string categoria = StringTable.DecodedString195();

        public string Nombre
        {
            get => nombre;
            set => nombre = value;
        }
        private string nombre = StringTable.DecodedString195();

        public string Detalle
        {
            get => detalle;
            set => detalle = value;
        }
        private string detalle = StringTable.DecodedString195();

        public string Motivo
        {
            get => motivo;
            set => motivo = value;
        }
        private string motivo = StringTable.DecodedString195();

        public string Disciplina
        {
            get => disciplina;
            set => disciplina = value;
        }
        private string disciplina = StringTable.DecodedString195();
    }


    /// <summary>
    /// Purge switches, all true by default, so a new instance selects every group.
    /// </summary>
    public sealed class PurgeOptions
    {
        public bool Familias
        {
            get => familias;
            set => familias = value;
        }
        private bool familias = true;

        public bool Vistas
        {
            get => vistas;
            set => vistas = value;
        }
        private bool vistas = true;

        public bool Plantillas
        {
            get => plantillas;
            set => plantillas = value;
        }
        private bool plantillas = true;

        public bool Filtros
        {
            get => filtros;
            set => filtros = value;
        }
        private bool filtros = true;

    }
}
