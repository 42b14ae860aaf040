/*
 * Converts a footing element into a FootingGeometry measured in feet and radians, then places
 * straight reinforcing bars with optional end legs into it and counts the bars created.
 * AnalyzeFootingGeometry first uses a SlabFootprint read from the element. Only when that yields
 * no usable size does it fall back to the location point, the instance transform, named
 * parameters, the solid and finally the bounding box. PlaceRebarInFooting takes that geometry and
 * sends irregular outlines through PlaceRebarScanline and rectangular ones through Malla, which
 * lays bars out in a local frame and maps them to model coordinates with TransformPoint. Both
 * paths create every bar through CrearBarra and record each success in one shared
 * RebarPlacementResult. Rebar creation needs an open Revit transaction, and nothing here starts
 * one.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.Resources;
using Core;
using Evvilin.Structural.Models.Zapata;

namespace Evvilin.Structural.Helpers.Zapata
{
    public static partial class RevitUtils
    {
        /// <summary>
        /// Returns every bar type in the document, sorted from the smallest to the largest nominal
        /// diameter, so list consumers see thin bars first; any failure is logged and yields an
        /// empty list rather than null.
        /// </summary>
        public static List<RebarBarType> GetRebarBarTypes(Document doc)
        {
            try
            {
                // The ordering key comes from RevitApiExtensions, so the sort follows whatever
                // diameter that helper reports for each type.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .OrderBy(bt => RevitApiExtensions.GetNominalDiameter(bt))
                    .ToList();
            }
            catch (System.Exception ex)
            {
                Logger.LogMessageWithException("Zapatas — RevitUtils.GetRebarBarTypes", ex);
                return new List<RebarBarType>();
            }
        }

        /// <summary>
        /// Returns null when the element has no bounding box or when anything throws, so callers
        /// must null-check before placing rebar; all sizes are in feet and the angle in radians.
        /// </summary>
        public static FootingGeometry AnalyzeFootingGeometry(Element footing)
        {
            try
            {
                FootingGeometry geometry = new FootingGeometry();
                geometry.Element = footing;
                geometry.BoundingBox = footing.get_BoundingBox(null);
                // Starts empty so callers can iterate BoundaryPoints even when no outline is
                // extracted later.
                geometry.BoundaryPoints = new List<XYZ>();

                if (geometry.BoundingBox == null)
                {
                    Logger.LogError("Zapatas — AnalyzeFootingGeometry sin bounding box");
                    return null;
                }

                // Provisional origin: centre of the box in plan, at the box's lowest Z, so bars
                // can later be placed upward from the footing base.
                geometry.Origin = new XYZ(
                    (geometry.BoundingBox.Min.X + geometry.BoundingBox.Max.X) / 2.0,
                    (geometry.BoundingBox.Min.Y + geometry.BoundingBox.Max.Y) / 2.0,
                    geometry.BoundingBox.Min.Z);

                SlabFootprint frame = SlabFootprint.FromElement(footing);

                // The footprint path wins only when both plan sizes exceed 0.001 ft; a degenerate
                // footprint drops through to the fallback chain below.
                if (frame != null && frame.Length > 0.001 && frame.Width > 0.001)
                {
                    geometry.Frame = frame;
                    geometry.Origin = new XYZ(frame.Center.X, frame.Center.Y, frame.ZBottom);
                    geometry.RotationAngle = frame.RotationAngle;
                    geometry.Length = frame.Length;
                    geometry.Width = frame.Width;
                    // A footprint height of 0.001 ft or less is ignored, and the height keeps its
                    // current value.
                    geometry.Height = frame.Height > 0.001 ? frame.Height : geometry.Height;
                    geometry.IsIrregular = !frame.IsRectangular;
                    geometry.BoundaryPoints = frame.BottomPolygon;
                    // A rotation with a magnitude of 0.001 rad or less counts as unrotated and
                    // gets the identity transform, which matches the threshold TransformPoint
                    // uses.
                    geometry.LocalTransform = System.Math.Abs(frame.RotationAngle) > 0.001
                        ? Transform.CreateRotationAtPoint(XYZ.BasisZ, frame.RotationAngle, geometry.Origin)
                        : Transform.Identity;

                    Logger.LogInfo($"Zapatas — dimensiones plano: L={geometry.LengthCm:F0}cm W={geometry.WidthCm:F0}cm H={geometry.HeightCm:F0}cm angle={frame.RotationAngle * 180 / System.Math.PI:F0}° irregular={geometry.IsIrregular}");
                    return geometry;
                }

                // The raw box extents are kept for later use because, for a rotated footing, they
                // measure the axis-aligned envelope and not the true sides.
                double bbLength = geometry.BoundingBox.Max.X - geometry.BoundingBox.Min.X;
                double bbWidth = geometry.BoundingBox.Max.Y - geometry.BoundingBox.Min.Y;
                geometry.Height = geometry.BoundingBox.Max.Z - geometry.BoundingBox.Min.Z;

                // A location point overrides the box-centre origin in plan but keeps the box's
                // minimum Z as the base level.
                LocationPoint locPoint = footing.Location as LocationPoint;
                if (locPoint != null)
                {
                    geometry.Origin = new XYZ(locPoint.Point.X, locPoint.Point.Y, geometry.BoundingBox.Min.Z);
                    geometry.RotationAngle = locPoint.Rotation;
                }

                if (footing is FamilyInstance familyInstance)
                {
                    try
                    {
                        Transform transform = familyInstance.GetTotalTransform();
                        XYZ basisX = transform.BasisX;
                        double calculatedRotation = System.Math.Atan2(basisX.Y, basisX.X);

                        // The transform's X axis gives the angle as atan2(y, x), but it is used
                        // only when the location point reported roughly no rotation, so a location
                        // rotation always takes precedence.
                        if (System.Math.Abs(geometry.RotationAngle) < 0.001 && System.Math.Abs(calculatedRotation) > 0.001)
                        {
                            geometry.RotationAngle = calculatedRotation;
                            Logger.LogInfo($"Zapatas — rotación desde transform: {calculatedRotation * 180 / System.Math.PI:F0}°");
                        }
                    }
                    catch (System.Exception exTransform)
                    {
                        Logger.LogWarning("Zapatas — error leyendo transform: " + exTransform.Message);
                    }

                    // Each ?? chain tries parameter names in order and takes the first one the
                    // element has; when none matches, the value becomes 0, which triggers the
                    // solid or box fallback below.
                    geometry.Length = GetParameterValueInFeet(footing, "LARGO") ??
                                       GetParameterValueInFeet(footing, "L") ??
                                       GetParameterValueInFeet(footing, "LENGTH") ?? 0;

                    geometry.Width = GetParameterValueInFeet(footing, "ANCHO") ??
                                      GetParameterValueInFeet(footing, "W") ??
                                      GetParameterValueInFeet(footing, "WIDTH") ?? 0;

                    // Height falls back to its previous value, which is 0 at this point, so a
                    // solid-derived height can still fill it in below.
                    geometry.Height = GetParameterValueInFeet(footing, "ALTURA") ??
                                       GetParameterValueInFeet(footing, "H") ??
                                       GetParameterValueInFeet(footing, "PROFUNDIDAD") ??
                                       GetParameterValueInFeet(footing, "ESPESOR") ??
                                       GetParameterValueInFeet(footing, ResourceStrings.GetString108()) ??
                                       GetParameterValueInFeet(footing, ResourceStrings.GetString109()) ??
                                       GetParameterValueInFeet(footing, ResourceStrings.GetString110()) ??
                                       geometry.Height;

                    // Runs only when a plan size is still missing, trying in order the solid's
                    // bottom edges, an inverse of the rotated box, and finally the plain box.
                    if (geometry.Length < 0.001 || geometry.Width < 0.001)
                    {
                        var solidDimensions = ExtractDimensionsFromSolid(footing);
                        if (solidDimensions.HasValue)
                        {
                            geometry.Length = solidDimensions.Value.L;
                            geometry.Width = solidDimensions.Value.W;
                            // A height already found from parameters is kept, and the solid height
                            // is used only when none was found.
                            if (geometry.Height < 0.001)
                                geometry.Height = solidDimensions.Value.H;

                            Logger.LogInfo("Zapatas — dimensiones extraídas del sólido");
                        }
                        else if (System.Math.Abs(geometry.RotationAngle) > 0.01)
                        {
                            // For example, a 4 ft by 2 ft footing rotated 30° has a 4.464 by 3.732
                            // ft box, and CorrectRotatedBoundingBox recovers 4 by 2 from it.
                            var corrected = CorrectRotatedBoundingBox(bbLength, bbWidth, geometry.RotationAngle);
                            geometry.Length = corrected.L;
                            geometry.Width = corrected.W;

                            Logger.LogInfo("Zapatas — dimensiones corregidas por rotación");
                        }
                        else
                        {
                            geometry.Length = bbLength;
                            geometry.Width = bbWidth;
                        }
                    }

                    // Convención: LargoZapata es siempre el mayor
                    if (geometry.Width > geometry.Length)
                    {
                        // After this swap Length is never smaller than Width on this path,
                        // whatever order the parameters or the solid gave.
                        double swap = geometry.Length;
                        geometry.Length = geometry.Width;
                        geometry.Width = swap;
                        geometry.RotationAngle += System.Math.PI / 2.0;
                    }

                    // Irregularity here depends only on the solid's face count, not on the plan
                    // sizes found above.
                    geometry.IsIrregular = DetectIrregularFooting(footing);

                    if (System.Math.Abs(geometry.RotationAngle) > 0.001)
                    {
                        geometry.LocalTransform = Transform.CreateRotationAtPoint(XYZ.BasisZ, geometry.RotationAngle, geometry.Origin);
                    }
                    else
                    {
                        geometry.LocalTransform = Transform.Identity;
                    }
                }
                else
                {
                    // Non-family elements take the box extents as length and width with no
                    // rotation, and are always treated as rectangular.
                    geometry.Length = bbLength;
                    geometry.Width = bbWidth;
                    geometry.IsIrregular = false;
                    geometry.LocalTransform = Transform.Identity;
                }

                if (geometry.IsIrregular)
                {
                    // Only irregular footings get an outline on the fallback path; rectangular
                    // ones keep the empty list.
                    geometry.BoundaryPoints = ExtractBoundaryPoints(footing);
                }

                Logger.LogInfo($"Zapatas — dimensiones fallback: L={geometry.LengthCm:F0}cm W={geometry.WidthCm:F0}cm H={geometry.HeightCm:F0}cm rot={geometry.RotationAngle * 180 / System.Math.PI:F0}° irregular={geometry.IsIrregular}");
                return geometry;
            }
            catch (System.Exception ex)
            {
                Logger.LogMessageWithException("Zapatas — AnalyzeFootingGeometry", ex);
                return null;
            }
        }

        /// <summary>
        /// Treats a footing as irregular when any solid inside a GeometryInstance has more than six
        /// faces, that is, more than a plain box; solids returned directly at the top level are not
        /// inspected, and any exception reports the footing as regular.
        /// </summary>
        private static bool DetectIrregularFooting(Element footing)
        {
            try
            {
                Options options = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = ViewDetailLevel.Fine
                };

                GeometryElement geomElem = footing.get_Geometry(options);
                if (geomElem == null) return false;

                foreach (GeometryObject geomObj in geomElem)
                {
                    if (geomObj is GeometryInstance geomInst)
                    {
                        GeometryElement instGeom = geomInst.GetInstanceGeometry();

                        foreach (GeometryObject instObj in instGeom)
                        {
                            if (instObj is Solid solid && solid.Volume > 0)
                            {
                                int faceCount = solid.Faces.Size;

                                if (faceCount > 6)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the start point of every curve in the first edge loop of the first
        /// downward-facing planar face of each solid found; a failure is logged and returns
        /// whatever points were gathered before it.
        /// </summary>
        private static List<XYZ> ExtractBoundaryPoints(Element footing)
        {
            List<XYZ> boundaryPoints = new List<XYZ>();

            try
            {
                Options options = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = ViewDetailLevel.Fine
                };

                GeometryElement geomElem = footing.get_Geometry(options);
                if (geomElem == null) return boundaryPoints;

                foreach (GeometryObject geomObj in geomElem)
                {
                    Solid targetSolid = null;

                    // A solid at the top level is used directly, and otherwise the first solid
                    // with volume inside an instance is used.
                    if (geomObj is Solid directSolid && directSolid.Volume > 0)
                    {
                        targetSolid = directSolid;
                    }
                    else if (geomObj is GeometryInstance geomInst)
                    {
                        GeometryElement instGeom = geomInst.GetInstanceGeometry();
                        foreach (GeometryObject instObj in instGeom)
                        {
                            if (instObj is Solid solid && solid.Volume > 0)
                            {
                                targetSolid = solid;
                                break;
                            }
                        }
                    }

                    if (targetSolid == null) continue;

                    foreach (Face face in targetSolid.Faces)
                    {
                        if (face is PlanarFace planarFace)
                        {
                            XYZ normal = planarFace.FaceNormal;

                            // A normal whose Z component is below -0.9 marks a face pointing down,
                            // which is taken as the footing base.
                            if (normal.Z < -0.9)
                            {
                                IList<CurveLoop> edges = face.GetEdgesAsCurveLoops();

                                if (edges.Count > 0)
                                {
                                    // Start points alone suffice because each curve in a closed
                                    // loop begins where the previous one ended, so the points
                                    // trace the outline once.
                                    foreach (Curve curve in edges[0])
                                    {
                                        boundaryPoints.Add(curve.GetEndPoint(0));
                                    }
                                }

                                // Leaves the face loop after the first downward face, so a solid
                                // with several bottom faces contributes only one outline.
                                break; // Solo la cara inferior una vez confirmada
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogMessageWithException("Zapatas — error extrayendo contorno", ex);
            }

            return boundaryPoints;
        }

        /// <summary>
        /// Validates the inputs, converts centimetres to feet, checks that the bars fit, and then
        /// places the bottom and/or top grids; every failure leaves Success false with a message in
        /// ErrorMessage.
        /// </summary>
        public static RebarPlacementResult PlaceRebarInFooting(
            Document doc,
            FootingGeometry geometry,
            RebarParameters parameters)
        {
            RebarPlacementResult result = new RebarPlacementResult();

            if (parameters?.BarType == null)
            {
                result.ErrorMessage = "No se especificó el tipo de varilla";
                return result;
            }

            if (geometry?.Element == null)
            {
                result.ErrorMessage = "Geometría no válida";
                return result;
            }

            try
            {
                // 0.0328084 ft per cm, so the default 7.5 cm cover becomes about 0.246 ft.
                double coverFt = parameters.CoverCm * Constants.CM_TO_FEET;
                double spacingXFt = parameters.SpacingXCm * Constants.CM_TO_FEET;
                double spacingYFt = parameters.SpacingYCm * Constants.CM_TO_FEET;
                // Bar size comes from the bar type, not from the user parameters, so the same fit
                // and spacing checks adapt to each type chosen.
                double diametroVarillaFt = RevitApiExtensions.GetNominalDiameter(parameters.BarType);
                // Malla inscrita en el contorno útil, no la caja bruta.
                double borde = coverFt + diametroVarillaFt / 2.0;
                // The bar centreline sits one cover plus half a bar in from each face; for
                // example, a 2 m (6.562 ft) side with a 0.246 ft cover and a 0.052 ft bar gives
                // 6.562 - 2 × 0.272 ≈ 6.018 ft of usable length.
                double largoUtil = geometry.Length - 2.0 * borde;
                double anchoUtil = geometry.Width - 2.0 * borde;

                // Usable length and width must each exceed one bar diameter, or the grid cannot
                // fit inside the cover.
                if (largoUtil <= diametroVarillaFt || anchoUtil <= diametroVarillaFt)
                {
                    result.ErrorMessage = "La recubrimiento excede las dimensiones de la zapata";
                    return result;
                }

                // Both spacings must be at least 1.5 bar diameters; the message converts that
                // limit back to centimetres with 30.48 cm per ft.
                if (spacingXFt < diametroVarillaFt * 1.5 || spacingYFt < diametroVarillaFt * 1.5)
                {
                    result.ErrorMessage = $"Separación menor a 1.5× el diámetro nominal ({diametroVarillaFt * 1.5 * Constants.FEET_TO_CM:F0} cm)";
                    return result;
                }

                // Geometría de la zapata: la caja, salvo que sea irregular.
                SlabFootprint frame = geometry.Frame;
                // The scanline path needs a footprint that is not rectangular and has a polygon of
                // at least three vertices, and everything else uses the rectangular grid.
                bool zapataIrregular = frame != null && !frame.IsRectangular
                                       && frame.BottomPolygon.Count >= 3;

                // Pata en función de la profundidad efectiva.
                double alturaZapata = zapataIrregular ? frame.Height : geometry.Height;
                double pata = LargoDePata(parameters, alturaZapata, coverFt, diametroVarillaFt);

                if (zapataIrregular)
                {
                    PlaceRebarScanline(doc, frame, geometry.Element, parameters, borde,
                        spacingXFt, spacingYFt, diametroVarillaFt, pata, result);

                    // The irregular path reports Success even when no bar was created, so the
                    // counts tell whether anything was placed.
                    result.Success = true;

                    Logger.LogInfo($"Zapatas — TM irregular: {result.TotalBarsPlaced} barras " +
                                      $"(Inf X={result.BarsPlacedXBottom}, Y={result.BarsPlacedYBottom}, Sup X={result.BarsPlacedXTop}, Y={result.BarsPlacedYTop})");
                    return result;
                }

                // The base level comes from the bounding box when there is one, and otherwise from
                // the origin, which AnalyzeFootingGeometry sets to the box's minimum Z.
                double zMinBase = geometry.BoundingBox != null ? geometry.BoundingBox.Min.Z : geometry.Origin.Z;

                // Inferior: YY encima de XX, cada una en su fila.
                if (parameters.PlaceBottomRebar)
                {
                    // Bars running along the length sit lowest, and bars running along the width
                    // sit one diameter above them so the two layers cross without clashing; the
                    // along-length bars are stepped by SpacingY, and the along-width bars by
                    // SpacingX.
                    double zXX = zMinBase + borde;
                    result.BarsPlacedXBottom += Malla(doc, geometry, parameters.BarType,
                        largoUtil, anchoUtil, spacingYFt, zXX, true, false, pata, result);
                    result.BarsPlacedYBottom += Malla(doc, geometry, parameters.BarType,
                        largoUtil, anchoUtil, spacingXFt, zXX + diametroVarillaFt, false, false, pata, result);
                }

                if (parameters.PlaceTopRebar)
                {
                    // The top grid mirrors the bottom one: the along-length bars sit one edge
                    // offset below the top face, and the along-width bars sit one diameter lower
                    // still.
                    double zTop = zMinBase + geometry.Height - borde;
                    result.BarsPlacedXTop += Malla(doc, geometry, parameters.BarType,
                        largoUtil, anchoUtil, spacingYFt, zTop, true, true, pata, result);
                    result.BarsPlacedYTop += Malla(doc, geometry, parameters.BarType,
                        largoUtil, anchoUtil, spacingXFt, zTop - diametroVarillaFt, false, true, pata, result);
                }

                result.Success = true;

                Logger.LogInfo($"Zapatas — TM totalizado: {result.TotalBarsPlaced} barras " +
                                  $"(Inf X={result.BarsPlacedXBottom}, Y={result.BarsPlacedYBottom}, Sup X={result.BarsPlacedXTop}, Y={result.BarsPlacedYTop})");
            }
            catch (System.Exception ex)
            {
                // An exception keeps the counts and ids of any bars created before the failure, so
                // they may be non-zero alongside the error.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                Logger.LogMessageWithException("Zapatas — PlaceRebarInFooting", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the length in feet of the bent leg at each bar end, or 0 for none: free depth =
        /// height − 2 covers − 3 diameters, halved when both grids share the depth, capped at 12
        /// diameters and dropped below 4 diameters.
        /// </summary>
        private static double LargoDePata(RebarParameters parameters, double altura,
                                          double coverFt, double diametro)
        {
            if (!parameters.IncludeHooks) return 0.0;

            // For example, height 2.0 ft, cover 0.25 ft, diameter 0.05 ft gives 2.0 − 0.5 − 0.15 =
            // 1.35 ft, or 0.675 ft with both grids; min(0.6, 0.675) = 0.6 ft, which exceeds 0.2
            // ft, so the leg is 0.6 ft.
            double libre = altura - 2.0 * coverFt - 3.0 * diametro;
            if (parameters.PlaceBottomRebar && parameters.PlaceTopRebar) libre /= 2.0;

            double pata = System.Math.Min(12.0 * diametro, libre);
            // A shallow footing, for instance a height of 0.8 ft with the same cover and bar,
            // leaves 0.15 ft, which is below 4 diameters (0.2 ft), so no legs are drawn at all.
            return pata < 4.0 * diametro ? 0.0 : pata;
        }

        // Malla de una dirección.
        private static int Malla(Document doc, FootingGeometry geometry, RebarBarType tipo,
                                 double largoUtil, double anchoUtil, double separacion,
                                 double z, bool alLargo, bool superior, double pata, RebarPlacementResult result)
        {
            // Along-length bars are distributed across the width (tramo), and each one spans the
            // full usable length (perpendicular); along-width bars do the reverse.
            double tramo = alLargo ? anchoUtil : largoUtil;
            double perpendicular = alLargo ? largoUtil : anchoUtil;

            // At least one interval is always used, and the 1e-6 keeps an exact fit from rounding
            // up to an extra bar when the float ratio lands just above an integer.
            int numBarras = System.Math.Max(1, (int)System.Math.Ceiling(tramo / separacion - 1e-6));
            // The actual pitch is never larger than the requested spacing; for example, a 3.0 ft
            // span at 0.656 ft gives ceil(4.57) = 5 intervals of 0.6 ft.
            double espaciado = tramo / numBarras;
            int colocadas = 0;

            // Loops over numBarras + 1 positions so bars land on both edges; the 5-interval
            // example places 6 bars at offsets -1.5, -0.9, …, 1.5 ft.
            for (int i = 0; i <= numBarras; i++)
            {
                double offset = -tramo / 2.0 + i * espaciado;

                // The local points are relative to the footing centre in plan, but their Z is
                // already an absolute level, which TransformPoint keeps unchanged.
                XYZ localInicio = alLargo
                    ? new XYZ(-perpendicular / 2.0, offset, z)
                    : new XYZ(offset, -perpendicular / 2.0, z);
                XYZ localFin = alLargo
                    ? new XYZ(perpendicular / 2.0, offset, z)
                    : new XYZ(offset, perpendicular / 2.0, z);

                Rebar rebar = CrearBarra(doc, geometry.Element, tipo,
                                         TransformPoint(localInicio, geometry),
                                         TransformPoint(localFin, geometry),
                                         superior, pata);

                // A failed bar is skipped without aborting the grid, so the count returned can be
                // lower than numBarras + 1.
                if (rebar == null) continue;
                result.CreatedRebarIds.Add(rebar.Id);
                colocadas++;
            }

            return colocadas;
        }

        /// <summary>
        /// Places the bottom and top layers from slice segments produced by the footprint, offset
        /// inward by borde at the given level, so the bars follow the polygon rather than a
        /// rectangle.
        /// </summary>
        private static void PlaceRebarScanline(Document doc, SlabFootprint frame, Element host,
                                               RebarParameters parameters,
                                               double borde,
                                               double spacingXFt, double spacingYFt,
                                               double barDiameter, double pata, RebarPlacementResult result)
        {
            // Levels are taken from the footprint's own bottom and height, not from the bounding
            // box the rectangular path uses.
            double z0 = frame.ZBottom;

            if (parameters.PlaceBottomRebar)
            {
                double zXX = z0 + borde;
                // Bars counted as X use DirLong as the first direction with SpacingY, and bars
                // counted as Y reverse the directions with SpacingX, which matches the pairing in
                // the rectangular grid.
                foreach (var barra in frame.BuildSlicePairs(frame.DirLong, frame.DirShort, spacingYFt, borde, zXX))
                {
                    XYZ p = barra.Item1;
                    XYZ q = barra.Item2;
                    if (Registrar(CrearBarra(doc, host, parameters.BarType, p, q, false, pata), result))
                        result.BarsPlacedXBottom++;
                }

                // This layer sits one bar diameter above the first, the same stacking order the
                // rectangular bottom grid uses.
                foreach (var barra in frame.BuildSlicePairs(frame.DirShort, frame.DirLong, spacingXFt, borde, zXX + barDiameter))
                {
                    XYZ p = barra.Item1;
                    XYZ q = barra.Item2;
                    if (Registrar(CrearBarra(doc, host, parameters.BarType, p, q, false, pata), result))
                        result.BarsPlacedYBottom++;
                }
            }

            if (parameters.PlaceTopRebar)
            {
                double zTop = z0 + frame.Height - borde;
                foreach (var barra in frame.BuildSlicePairs(frame.DirLong, frame.DirShort, spacingYFt, borde, zTop))
                {
                    XYZ p = barra.Item1;
                    XYZ q = barra.Item2;
                    if (Registrar(CrearBarra(doc, host, parameters.BarType, p, q, true, pata), result))
                        result.BarsPlacedXTop++;
                }

                // Top bars stack downward: the second layer is one diameter below the first.
                foreach (var barra in frame.BuildSlicePairs(frame.DirShort, frame.DirLong, spacingXFt, borde, zTop - barDiameter))
                {
                    XYZ p = barra.Item1;
                    XYZ q = barra.Item2;
                    if (Registrar(CrearBarra(doc, host, parameters.BarType, p, q, true, pata), result))
                        result.BarsPlacedYTop++;
                }
            }
        }

        /// <summary>
        /// Records a created bar's id and reports success, so callers increment a counter only when
        /// a bar was actually made.
        /// </summary>
        private static bool Registrar(Rebar rebar, RebarPlacementResult result)
        {
            if (rebar == null) return false;
            result.CreatedRebarIds.Add(rebar.Id);
            return true;
        }

        // Barra recta con pata opcional en ambos extremos.
        private static Rebar CrearBarra(Document doc, Element host, RebarBarType tipo,
                                        XYZ inicio, XYZ fin, bool superior, double pata)
        {
            // Segments shorter than 0.05 ft produce no bar, which drops the tiny slivers near
            // sharp corners of the outline.
            if (inicio.DistanceTo(fin) < 0.05) return null;

            try
            {
                XYZ dir = (fin - inicio).Normalize();
                // The normal is horizontal and perpendicular to the bar, which defines the
                // vertical plane holding the straight run and both legs.
                XYZ normal = dir.CrossProduct(XYZ.BasisZ).Normalize();
                // Legs point up from bottom bars and down from top bars, so they always turn back
                // into the concrete.
                XYZ sentidoPata = superior ? XYZ.BasisZ.Negate() : XYZ.BasisZ;

                var curvas = new List<Curve>();
                // Curves are ordered leg, run, leg with each starting where the previous ended,
                // forming one continuous bar shape.
                if (pata > 0.0) curvas.Add(Line.CreateBound(inicio + sentidoPata * pata, inicio));
                curvas.Add(Line.CreateBound(inicio, fin));
                if (pata > 0.0) curvas.Add(Line.CreateBound(fin, fin + sentidoPata * pata));

                // Any exception from creation is logged as a warning and returns null, so one bad
                // bar never stops the rest of the grid.
                return RevitApiExtensions.CreateRebarFromCurves(doc, RebarStyle.Standard, tipo, null, null,
                                                          host, normal, curvas,
                                                          RebarTerminationOrientation.Left,
                                                          RebarTerminationOrientation.Left,
                                                          true, true);
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Zapatas — creando barra: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Shifts a local point by the origin in plan, then rotates it about the origin by
        /// RotationAngle; for example, at 90° the local point (1, 0) becomes the origin plus (0,
        /// 1), and Z is never changed.
        /// </summary>
        private static XYZ TransformPoint(XYZ localPoint, FootingGeometry geometry)
        {
            XYZ globalPoint = new XYZ(
                localPoint.X + geometry.Origin.X,
                localPoint.Y + geometry.Origin.Y,
                localPoint.Z);

            // Uses the same 0.001 rad threshold as the LocalTransform choice, so both treat tiny
            // angles as no rotation.
            if (System.Math.Abs(geometry.RotationAngle) > 0.001)
            {
                double cos = System.Math.Cos(geometry.RotationAngle);
                double sin = System.Math.Sin(geometry.RotationAngle);

                double dx = globalPoint.X - geometry.Origin.X;
                double dy = globalPoint.Y - geometry.Origin.Y;

                globalPoint = new XYZ(
                    geometry.Origin.X + dx * cos - dy * sin,
                    geometry.Origin.Y + dx * sin + dy * cos,
                    globalPoint.Z);
            }

            return globalPoint;
        }
        /// <summary>
        /// Takes the first solid with volume, either at the top level or inside an instance, and
        /// reads its first downward face; returns null if none is found or anything throws.
        /// </summary>
        private static (double L, double W, double H)? ExtractDimensionsFromSolid(Element footing)
        {
            try
            {
                Options options = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = ViewDetailLevel.Fine
                };

                GeometryElement geomElem = footing.get_Geometry(options);
                if (geomElem == null) return null;

                Solid footingSolid = null;
                foreach (GeometryObject geomObj in geomElem)
                {
                    if (geomObj is Solid solid && solid.Volume > 0)
                    {
                        footingSolid = solid;
                        break;
                    }
                    if (geomObj is GeometryInstance geomInst)
                    {
                        foreach (GeometryObject instObj in geomInst.GetInstanceGeometry())
                        {
                            if (instObj is Solid innerSolid && innerSolid.Volume > 0)
                            {
                                footingSolid = innerSolid;
                                break;
                            }
                        }
                        if (footingSolid != null) break;
                    }
                }

                if (footingSolid == null) return null;

                foreach (Face face in footingSolid.Faces)
                {
                    if (face is PlanarFace planarFace && planarFace.FaceNormal.Z < -0.9)
                    {
                        IList<CurveLoop> edges = face.GetEdgesAsCurveLoops();
                        if (edges.Count > 0)
                        {
                            CurveLoop bottomLoop = edges[0];
                            List<Curve> bottomCurves = bottomLoop.ToList();

                            if (bottomCurves.Count >= 2)
                            {
                                // The longer and shorter of the first two curves in the loop
                                // become length and width, while height comes from the solid's
                                // full vertical extent.
                                double edge1 = bottomCurves[0].Length;
                                double edge2 = bottomCurves[1].Length;

                                double rawLength = System.Math.Max(edge1, edge2);
                                double rawWidth = System.Math.Min(edge1, edge2);

                                BoundingBoxXYZ solidBB = footingSolid.GetBoundingBox();
                                double height = solidBB.Max.Z - solidBB.Min.Z;

                                return (rawLength, rawWidth, height);
                            }
                        }
                    }
                }

                return null;
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Zapatas — error extrayendo dimensiones del sólido: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Inverts the box of a rotated rectangle: bbL = L·cos + W·sin and bbW = L·sin + W·cos,
        /// solved with the denominator cos² − sin².
        /// </summary>
        private static (double L, double W) CorrectRotatedBoundingBox(double bbLength, double bbWidth, double rotationAngle)
        {
            double cos = System.Math.Abs(System.Math.Cos(rotationAngle));
            double sin = System.Math.Abs(System.Math.Sin(rotationAngle));

            double denominator = cos * cos - sin * sin;

            // Near 45° the denominator nears zero and the solve is unstable, so the guard falls
            // through to a square estimate.
            if (System.Math.Abs(denominator) > 0.1)
            {
                double L = (bbLength * cos - bbWidth * sin) / denominator;
                double W = (bbWidth * cos - bbLength * sin) / denominator;

                // A negative result means the box does not fit a rectangle at that angle, and the
                // square estimate is used instead.
                if (L > 0 && W > 0)
                {
                    return (System.Math.Max(L, W), System.Math.Min(L, W));
                }
            }

            // For a square of side s, each box side is s·(cos + sin), so this average recovers s
            // exactly.
            double estimated = (bbLength + bbWidth) / (2 * (cos + sin));
            return (estimated, estimated);
        }

        /// <summary>
        /// Family instances are shown as "family : type", other elements by their own name, and a
        /// missing name or any exception yields "Zapata".
        /// </summary>
        public static string GetFootingName(Element footing)
        {
            try
            {
                if (footing is FamilyInstance fi)
                {
                    return fi.Symbol.FamilyName + " : " + fi.Symbol.Name;
                }
                return footing.Name ?? "Zapata";
            }
            catch
            {
                return "Zapata";
            }
        }

        /// <summary>
        /// Lengths are in feet and angles in radians; the Cm properties convert with 30.48 cm per
        /// ft for display and logging only.
        /// </summary>
        public class FootingGeometry
        {
            public Element Element { get; set; }
            public XYZ Origin { get; set; }
            public double Length { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double RotationAngle { get; set; }
            public Transform LocalTransform { get; set; }
            public bool IsIrregular { get; set; }
            public List<XYZ> BoundaryPoints { get; set; } = new List<XYZ>();
            public BoundingBoxXYZ BoundingBox { get; set; }
            public SlabFootprint Frame { get; set; }

            public double LengthCm => Length * Constants.FEET_TO_CM;
            public double WidthCm => Width * Constants.FEET_TO_CM;
            public double HeightCm => Height * Constants.FEET_TO_CM;
        }

        /// <summary>
        /// By default, with no bar type selected, placement fails; the defaults otherwise give a
        /// 7.5 cm cover, 20 cm spacing both ways, a bottom grid only and end legs on.
        /// </summary>
        public class RebarParameters
        {
            public RebarBarType BarType { get; set; } = null;
            public double CoverCm { get; set; } = 7.5;
            public double SpacingXCm { get; set; } = 20.0;
            public double SpacingYCm { get; set; } = 20.0;
            public bool PlaceBottomRebar { get; set; } = true;
            public bool PlaceTopRebar { get; set; } = false;
            public bool IncludeHooks { get; set; } = true;
        }

        /// <summary>
        /// Success stays false until a placement path finishes, and ErrorMessage starts as a
        /// generic failure text that each early check replaces with its specific reason.
        /// </summary>
        public class RebarPlacementResult
        {
            public bool Success { get; set; } = false;
            public int BarsPlacedXBottom { get; set; } = 0;
            public int BarsPlacedYBottom { get; set; } = 0;
            public int BarsPlacedXTop { get; set; } = 0;
            public int BarsPlacedYTop { get; set; } = 0;
            public int TotalBarsPlaced => BarsPlacedXBottom + BarsPlacedYBottom + BarsPlacedXTop + BarsPlacedYTop;
            public string ErrorMessage { get; set; } = "No se pudo colocar la armadura";
            public List<ElementId> CreatedRebarIds { get; set; } = new List<ElementId>();
        }
    }
}
