/*
 * Builds infill walls for each detected frame inside one transaction and reports counts, messages
 * and per-pair errors in a WallResult2. Build gets pairs from PorticoDetector and checks the wall
 * type, then runs BuildPairWalls for each pair. It catches errors per pair, so one bad pair
 * doesn't stop the rest. BuildPairWalls re-reads both columns' footprints, picks a height band and
 * places a strip between them. It then creates one wall per height profile, skipping profiles that
 * already have a wall. The transaction commits only if at least one wall was made.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using App.Resources;
using MelmeBex.Localization;

namespace ViewTemplateDefaults
{
    public class WallBuilder
    {
        private readonly Document _doc;
        /// <summary>
        /// Thresholds in feet, for the shortest wall kept and the smallest shared height before
        /// falling back to both columns' full span.
        /// </summary>
        private const double MIN_WALL_LENGTH = 0.32808398950131235;
        private const double MIN_OVERLAP_HEIGHT = 0.9842519685039368;

        public WallBuilder(Document doc) => _doc = doc;

        public WallResult2 Build(PorticoParameters opt)
        {
            var result = new WallResult2();

            try
            {
                List<BeamLayout> pairs = PorticoDetector.DetectPorticos(_doc, opt);
                result.PorticosDetected = pairs.Count;

                // No pairs ends the run early, with zero walls and a message.
                if (pairs.Count == 0)
                {
                    result.Message = Lang.Get(StringTable.GetString4863());
                    result.Success = false;
                    return result;
                }

                WallType wallType = _doc.GetElement(opt.WallTypeId) as WallType;
                // A missing or non-wall type stops before any transaction is opened, and Success
                // stays false by default.
                if (wallType == null)
                {
                    result.Message = Lang.Get(StringTable.GetString4883());
                    return result;
                }

                Logger.Info(string.Format(StringTable.GetString4886(), pairs.Count));
                int skippedSoffit = 0;

                using (Transaction tg = new Transaction(_doc, StringTable.GetString4887()))
                {
                    // Attached before Start, and its Avisos count is logged after the commit or
                    // rollback.
                    WarningDeleter fh = WarningDeleter.Attach(tg);
                    tg.Start();

                    foreach (BeamLayout pair in pairs)
                    {
                        // Each pair has its own try, so a failure is added to Errors and the loop
                        // moves on. Walls from earlier pairs stay in the transaction.
                        try
                        {
                            List<Wall> created = BuildPairWalls(pair, opt.Side, wallType, ref skippedSoffit);
                            foreach (Wall wall in created)
                            {
                                result.CreatedElementIds.Add(wall.Id);
                                result.WallsCreated++;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            result.Errors.Add(string.Format(
                                Lang.Get(StringTable.GetString4868()), ex.Message));
                            Logger.Warning(string.Format(StringTable.GetString4869(),
                                pair.Column1Id, pair.Column2Id, ex.Message));
                        }
                    }

                    // Rolling back when nothing was made leaves the model untouched. Otherwise the
                    // walls from every successful pair commit together.
                    if (result.WallsCreated == 0) tg.RollBack();
                    else tg.Commit();

                    if (fh.Avisos > 0)
                        Logger.Info(string.Format(
                            StringTable.GetString4888(), fh.Avisos));
                }

                result.Success = result.WallsCreated > 0;
                // The skipped-profile count is appended only when some profiles were skipped.
                result.Message = string.Format(Lang.Get(StringTable.GetString4889()),
                    result.WallsCreated, result.PorticosDetected)
                    + (skippedSoffit > 0 ? StringTable.DecodedString199()
                        + string.Format(Lang.Get(StringTable.GetString4821()), skippedSoffit) : StringTable.DecodedString195());
                Logger.Info(string.Format(StringTable.GetString4890(), result.WallsCreated, skippedSoffit));
            }
            catch (System.Exception ex)
            {
                result.Success = false;
                result.Message = string.Format(
                    Lang.Get(StringTable.GetString4824()), ex.Message);
                Logger.Error(ex, StringTable.GetString4891());
            }

            return result;
        }

        private List<Wall> BuildPairWalls(BeamLayout pair, WallSide side, WallType wallType,
            ref int skippedSoffit)
        {
            var walls = new List<Wall>();

            Element col1 = _doc.GetElement(pair.Column1Id);
            Element col2 = _doc.GetElement(pair.Column2Id);

            // Footprints are rebuilt from the live elements, not taken from the layout. A column
            // that can't be measured yields no walls for its pair.
            ElementFootprint s1 = ElementFootprint.FromElement(col1);
            ElementFootprint s2 = ElementFootprint.FromElement(col2);
            if (s1 == null || s2 == null) return walls;

            XYZ c1 = s1.Centro;
            XYZ c2 = s2.Centro;
            if (c1.DistanceTo(c2) < MIN_WALL_LENGTH) return walls;

            BoundingBoxXYZ b1 = s1.Caja, b2 = s2.Caja;

            // The band is normally where both columns overlap. If that overlap is under
            // MIN_OVERLAP_HEIGHT, the full span is used instead. For example, boxes 0–10 and 9–20
            // overlap by 1, and if that is below the threshold the band becomes 0–20.
            double interLow = System.Math.Max(b1.Min.Z, b2.Min.Z);
            double interHigh = System.Math.Min(b1.Max.Z, b2.Max.Z);
            if (interHigh - interLow < MIN_OVERLAP_HEIGHT)
            {
                interLow = System.Math.Min(b1.Min.Z, b2.Min.Z);
                interHigh = System.Math.Max(b1.Max.Z, b2.Max.Z);
            }

            double medioAncho = wallType.Width;
            // The strip is placed at the band's mid height.
            double refZ = (interLow + interHigh) / 2.0;
            WallStrip div = WallStrip.Create(s1, s2, medioAncho, side, refZ);
            if (div == null) return walls;

            // The offsets for the first and second column bound the wall. Less than
            // MIN_WALL_LENGTH between them leaves no room for a wall.
            double tL = div.FarthestOffset(s1);
            double tR = div.NearestOffset(s2);
            if (tR - tL < MIN_WALL_LENGTH) return walls;

            XYZ pl = div.PointAt(tL);
            XYZ pr = div.PointAt(tR);

            foreach (HeightRange tramo in SlopedWallBuilder.BuildProfiles(_doc, pl, pr, interLow, interHigh))
            {
                // A profile that already has a wall between the two points is counted in
                // skippedSoffit, which Build reports, and is not created.
                if (SlopedWallBuilder.HasWallBetween(_doc, pl, pr, tramo.BaseMin, tramo.TopeMax, medioAncho))
                {
                    skippedSoffit++;
                    continue;
                }
                Wall w = SlopedWallBuilder.CreateWall(_doc, pl, pr, tramo, wallType.Id);
                // A null from CreateWall skips only that profile. Each created wall is joined
                // before it is returned.
                if (w == null) continue;
                SlopedWallBuilder.JoinWallElements(_doc, w);
                walls.Add(w);
            }

            return walls;
        }
    }
}
