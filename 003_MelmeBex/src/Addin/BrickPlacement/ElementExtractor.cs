/*
 * Collects model instances for named built-in categories while dropping design-option elements,
 * and offers helpers that the add-in chains together: listing distinct category names, finding
 * writable text parameters common to a selection, reducing each element to plan points, splitting
 * grids by direction, and labelling each element with its nearest grids. GetElementOutlines
 * flattens positions to Z = 0 and emits either a single XYZ or a list of 2 or 4 XYZ.
 * BuildGridDimensionRows branches on exactly those shapes, so the two must change together. Every
 * public method logs and returns an empty result rather than throwing. Loops catch errors per
 * item, so one bad element only drops itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Commands.GridN8;
using Diagnostics2;

namespace Addin.BrickPlacement;

/// <summary>
/// A set of stateless static helpers; the only outside state they read is the add-in's JSON
/// settings path and current document, both taken from PushButton.
/// </summary>
internal class ElementExtractor
{
    /// <summary>
    /// Returns instances of every category whose built-in enum name is given, skipping element
    /// types and anything IsPrimaryOptionElement rejects. Names that do not parse as
    /// BuiltInCategory are ignored silently. TryParse is case-sensitive here, and a repeated name
    /// adds the same elements twice. A null document or an empty name list returns an empty list.
    /// </summary>
    public static List<Element> GetElementsByCategoryNames(Document doc, List<string> categoryNames)
    {
        List<Element> elements = new List<Element>();
        try
        {
            if (doc == null)
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5851());
                return elements;
            }
            if (categoryNames == null || !categoryNames.Any())
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5920());
                return elements;
            }
            foreach (string categoryName in categoryNames)
            {
                // Caught per name so that a failure while collecting one category still lets the
                // remaining names be collected.
                try
                {
                    if (Enum.TryParse<BuiltInCategory>(categoryName, out var builtInCategory))
                    {
                        List<Element> found = (from e in new FilteredElementCollector(doc).OfCategory(builtInCategory).WhereElementIsNotElementType()
                            where IsPrimaryOptionElement(e)
                            select e).ToList();
                        if (found.Count > 0)
                        {
                            elements.AddRange(found);
                            ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5921(), categoryName, found.Count));
                        }
                    }
                }
                catch (Exception errorDetails)
                {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5922(), StringTable.GetCachedString5923() + categoryName + StringTable.DecodedString180() + errorDetails.Message, errorDetails);
                }
            }
            ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5924(), elements.Count));
        }
        catch (Exception errorDetails2)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5922(), StringTable.GetCachedString5925() + errorDetails2.Message, errorDetails2);
        }
        return elements;
    }

    /// <summary>
    /// Keeps an element only if it is valid, is not in a non-primary design option, and has a
    /// DESIGN_OPTION_ID parameter that is absent, empty or holds InvalidElementId.
    /// </summary>
    private static bool IsPrimaryOptionElement(Element element)
    {
        if (element == null || !element.IsValidObject)
        {
            return false;
        }
        if (element.DesignOption != null && !element.DesignOption.IsPrimary)
        {
            return false;
        }
        // The property pattern matches a non-null parameter whose HasValue is true. Any real
        // option id stored there rejects the element, even after the DesignOption check above has
        // passed.
        if (element.get_Parameter(BuiltInParameter.DESIGN_OPTION_ID) is Parameter { HasValue: not false } parameter && parameter.AsElementId() != ElementId.InvalidElementId)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the alphabetical list of distinct category names in a selection, dropping elements
    /// without a category. Grouping is by category Id, so two categories sharing a display name
    /// would both appear.
    /// </summary>
    public static List<string> GetSortedCategoryNames(List<Element> elements)
    {
        try
        {
            if (elements == null || !elements.Any())
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5926());
                return new List<string>();
            }
            // Only the first element of each category group is kept, and only to read its name.
            List<Element> source = (from g in elements.Where((Element e) => e?.Category != null).GroupBy((Element e) => e.Category.Id)
                select g.First()).ToList();
            return (from name in source.Select((Element e) => e.Category.Name)
                orderby name
                select name).ToList();
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5927(), StringTable.GetCachedString5928() + errorDetails.Message, errorDetails);
            return new List<string>();
        }
    }

    /// <summary>
    /// Finds the parameter names that every element in the list carries, then returns the matching
    /// Parameter objects of the first element, limited to writable string parameters. Example:
    /// element 1 has Mark and Comments and element 2 has only Comments, so only element 1's
    /// Comments parameter can be returned, and only if it is writable text. A null first element
    /// throws, and the catch returns an empty list.
    /// </summary>
    public static List<Parameter> GetCommonWritableTextParameters(Document doc, List<Element> elements)
    {
        try
        {
            if (elements == null || elements.Count == 0)
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5929());
                return new List<Parameter>();
            }
            HashSet<string> parametersName = new HashSet<string>(from p in elements.First().Parameters.Cast<Parameter>()
                where p?.Definition != null
                select p.Definition.Name);
            // Null elements after the first are skipped rather than emptying the intersection.
            foreach (Element element in elements.Skip(1))
            {
                if (element == null)
                {
                    continue;
                }
                HashSet<string> other = new HashSet<string>(from p in element.Parameters.Cast<Parameter>()
                    where p?.Definition != null
                    select p.Definition.Name);
                parametersName.IntersectWith(other);
            }
            // The names come from the intersection, but the storage-type and read-only checks look
            // only at the first element's parameter.
            List<Parameter> parameters = (from p in elements.First().Parameters.Cast<Parameter>()
                where p?.Definition != null && parametersName.Contains(p.Definition.Name) && p.StorageType == StorageType.String && !p.IsReadOnly
                select p).ToList();
            ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5930(), parameters.Count));
            return parameters;
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5931(), StringTable.GetCachedString5932() + errorDetails.Message, errorDetails);
            return new List<Parameter>();
        }
    }

    /// <summary>
    /// Turns each element into an ElementLocation holding its plan geometry: two end points for a
    /// curve-based element, one point for a point-based element, and up to four extreme points from
    /// the solid or bounding box for anything else. Elements that fail are skipped, and a message
    /// with the category and id is appended to errors when errors is not null.
    /// </summary>
    public static List<ElementLocation> GetElementOutlines(List<Element> elements, List<string> errors)
    {
        List<ElementLocation> locations = new List<ElementLocation>();
        try
        {
            if (elements == null || !elements.Any())
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5933());
                return locations;
            }
            foreach (Element element in elements)
            {
                try
                {
                    if (element?.Location == null)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5934(), element?.Id));
                        continue;
                    }
                    // Holds either a single XYZ or a List<XYZ>; downstream code tells the shapes
                    // apart by type and count.
                    object location = null;
                    if (element.Location is LocationCurve locationCurve)
                    {
                        // End points are flattened to Z = 0 so that only plan position counts.
                        Curve curve = locationCurve.Curve;
                        XYZ startPoint = curve.GetEndPoint(0);
                        XYZ endPoint = curve.GetEndPoint(1);
                        location = new List<XYZ>
                        {
                            new XYZ(startPoint.X, startPoint.Y, 0.0),
                            new XYZ(endPoint.X, endPoint.Y, 0.0)
                        };
                    }
                    else if (element.Location is LocationPoint locationPoint)
                    {
                        // Only structural columns get outline handling; other point-based families
                        // always collapse to their insertion point.
                        if (element.Category != null && CategoryExtensions.GetBuiltInCategory(element.Category) == BuiltInCategory.OST_StructuralColumns)
                        {
                            // A null view requests the model bounding box rather than a
                            // view-specific one.
                            BoundingBoxXYZ boundingBoxXYZ = element.get_BoundingBox((View)null);
                            if (boundingBoxXYZ != null)
                            {
                                XYZ min = boundingBoxXYZ.Min;
                                XYZ max = boundingBoxXYZ.Max;
                                double sizeX = Math.Abs(min.X - max.X);
                                double sizeY = Math.Abs(min.Y - max.Y);
                                // The longer plan side decides whether the column is treated as a
                                // slender, wall-like shape.
                                double longSide = Math.Max(sizeX, sizeY);
                                // Default threshold of 30, read as centimetres, used when the
                                // setting is missing or unreadable. The JSON file is read again
                                // for every column.
                                int thresholdCm = 30;
                                try
                                {
                                    dynamic setting = JsonFileHelper.ReadJson(PushButton.jsonPath, StringTable.GetCachedString5935());
                                    if (setting != null)
                                    {
                                        thresholdCm = Convert.ToInt32(setting);
                                    }
                                }
                                catch
                                {
                                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5937(), StringTable.GetCachedString5938(), null);
                                }
                                // Example: 30 becomes 0.30 m, about 0.984 ft in Revit's internal
                                // units. A column measuring 0.60 m by 0.25 m exceeds this, so it
                                // is represented by two points along its long X side at mid Y.
                                double threshold = UnitUtils.ConvertToInternalUnits(thresholdCm / 100.0, UnitTypeId.Meters);
                                if (longSide > threshold)
                                {
                                    XYZ firstPoint;
                                    XYZ secondPoint;
                                    // When both sides are equal, the X branch is taken because
                                    // longSide then equals sizeX.
                                    if (longSide == sizeX)
                                    {
                                        firstPoint = new XYZ(min.X, (min.Y + max.Y) / 2.0, 0.0);
                                        secondPoint = new XYZ(max.X, (min.Y + max.Y) / 2.0, 0.0);
                                    }
                                    else
                                    {
                                        firstPoint = new XYZ((min.X + max.X) / 2.0, min.Y, 0.0);
                                        secondPoint = new XYZ((min.X + max.X) / 2.0, max.Y, 0.0);
                                    }
                                    location = new List<XYZ> { firstPoint, secondPoint };
                                }
                                else
                                {
                                    XYZ point = locationPoint.Point;
                                    location = new XYZ(point.X, point.Y, 0.0);
                                }
                            }
                            else
                            {
                                XYZ point = locationPoint.Point;
                                location = new XYZ(point.X, point.Y, 0.0);
                            }
                        }
                        else
                        {
                            XYZ point = locationPoint.Point;
                            location = new XYZ(point.X, point.Y, 0.0);
                        }
                    }
                    else
                    {
                        // Elements with neither a curve nor a point location fall back to their
                        // largest solid.
                        try
                        {
                            Solid solid = GetLargestSolid(element);
                            if (solid != null && solid.Volume > 0.0)
                            {
                                List<XYZ> vertices = GetSolidVertices(solid);
                                if (vertices != null && vertices.Any())
                                {
                                    // The point order is min X, max X, min Y, max Y, and
                                    // BuildGridDimensionRows relies on it: indices 0 and 1 are
                                    // measured against vertical grids, and indices 2 and 3 against
                                    // horizontal grids. These points keep their Z value.
                                    XYZ maxX = vertices.OrderByDescending((XYZ p) => p.X).First();
                                    XYZ minX = vertices.OrderBy((XYZ p) => p.X).First();
                                    XYZ maxY = vertices.OrderByDescending((XYZ p) => p.Y).First();
                                    XYZ minY = vertices.OrderBy((XYZ p) => p.Y).First();
                                    location = new List<XYZ> { minX, maxX, minY, maxY };
                                }
                            }
                        }
                        catch (Exception exception2)
                        {
                            ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5937(), exception2);
                        }
                        // Reached when no solid was found or vertex extraction failed. The
                        // bounding box here is taken in the current document's active view.
                        if (location == null)
                        {
                            BoundingBoxXYZ viewBox = element.get_BoundingBox(PushButton.doc?.ActiveView);
                            if (viewBox != null)
                            {
                                XYZ min = viewBox.Min;
                                XYZ max = viewBox.Max;
                                location = new List<XYZ>
                                {
                                    new XYZ(min.X, min.Y, 0.0),
                                    new XYZ(max.X, min.Y, 0.0),
                                    new XYZ(min.X, min.Y, 0.0),
                                    new XYZ(min.X, max.Y, 0.0)
                                };
                            }
                        }
                    }
                    if (location != null)
                    {
                        locations.Add(new ElementLocation(element, location));
                    }
                    else
                    {
                        ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5939(), element.Id));
                    }
                }
                catch (Exception ex)
                {
                    string categoryName = element?.Category?.Name ?? StringTable.GetCachedString5940();
                    errors?.Add(string.Format(StringTable.GetCachedString5941(), categoryName, element?.Id, ex.Message));
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5937(), string.Format(StringTable.GetCachedString5942(), element?.Id, ex.Message), ex);
                }
            }
            ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5943(), locations.Count));
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5937(), StringTable.GetCachedString5944() + errorDetails.Message, errorDetails);
        }
        return locations;
    }

    /// <summary>
    /// Reads default geometry, expands instance geometry one level, and returns the solid with the
    /// largest positive volume. Returns null when there is no such solid or reading fails.
    /// </summary>
    private static Solid GetLargestSolid(Element element)
    {
        try
        {
            if (element == null)
            {
                return null;
            }
            GeometryElement geometryElement = element.get_Geometry(new Options());
            if (geometryElement == null)
            {
                return null;
            }
            return (from s in geometryElement.OfType<GeometryObject>().SelectMany((GeometryObject geometryObject) => (geometryObject is GeometryInstance geometryInstance) ? geometryInstance.GetInstanceGeometry().OfType<Solid>() : ((geometryObject is Solid solid) ? new List<Solid> { solid } : new List<Solid>())).Where((Solid s) => s != null && s.Volume > 0.0)
                orderby s.Volume descending
                select s).FirstOrDefault();
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5945(), StringTable.GetCachedString5946() + errorDetails.Message, errorDetails);
            return null;
        }
    }

    /// <summary>
    /// Gathers points from every edge of every face loop by tessellation, so curved edges
    /// contribute intermediate points as well as their ends.
    /// </summary>
    private static List<XYZ> GetSolidVertices(Solid solid)
    {
        try
        {
            if (solid == null)
            {
                return new List<XYZ>();
            }
            return solid.Faces.OfType<Face>().SelectMany((Face f) => f.EdgeLoops.Cast<EdgeArray>()).SelectMany((EdgeArray l) => l.Cast<Edge>())
                .SelectMany((Edge e) => e.Tessellate())
                .Distinct()
                .ToList();
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5947(), StringTable.GetCachedString5948() + errorDetails.Message, errorDetails);
            return new List<XYZ>();
        }
    }

    /// <summary>
    /// Splits grids into horizontal and vertical lists by the direction of each grid curve at its
    /// midpoint. Grids without a curve, or that throw, are left out of both lists.
    /// </summary>
    public static (List<Grid> gridsHorizontal, List<Grid> gridsVertical) SplitGridsByDirection(List<Grid> grids)
    {
        List<Grid> horizontal = new List<Grid>();
        List<Grid> vertical = new List<Grid>();
        try
        {
            if (grids == null || !grids.Any())
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5949());
                return (gridsHorizontal: horizontal, gridsVertical: vertical);
            }
            foreach (Grid grid in grids)
            {
                try
                {
                    if (grid?.Curve == null)
                    {
                        continue;
                    }
                    // A normalized parameter of 0.5 gives the tangent at mid-length, which is
                    // BasisX of the derivatives.
                    XYZ tangent = grid.Curve.ComputeDerivatives(0.5, true).BasisX.Normalize();
                    // AngleTo returns 0 to 180 degrees, so the curve's direction sign does not
                    // matter. Example: tangent (1,1,0) gives 45 and counts as horizontal; (0,1,0)
                    // gives 90 and counts as vertical; (-1,0.2,0) gives about 168.7 and counts as
                    // horizontal.
                    double angle = Math.Round(tangent.AngleTo(XYZ.BasisX) * 180.0 / Math.PI, 2);
                    if (angle <= 45.0 || angle >= 135.0)
                    {
                        horizontal.Add(grid);
                    }
                    else
                    {
                        vertical.Add(grid);
                    }
                }
                catch (Exception errorDetails)
                {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5950(), StringTable.GetCachedString5951() + grid?.Name + StringTable.DecodedString180() + errorDetails.Message, errorDetails);
                }
            }
            ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5952(), horizontal.Count, vertical.Count));
        }
        catch (Exception errorDetails2)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5950(), StringTable.GetCachedString5953() + errorDetails2.Message, errorDetails2);
        }
        return (gridsHorizontal: horizontal, gridsVertical: vertical);
    }

    /// <summary>
    /// Produces one row per usable item in locations, each with two cells: nearest horizontal grids
    /// from horizontalGrids, then nearest vertical grids from verticalGrids. When withDistance is
    /// true, each label includes the distance in metres rounded to two places; otherwise it holds
    /// only the grid name. Items that are neither XYZ nor List&lt;XYZ&gt; are skipped, so the row
    /// count can be smaller than the item count.
    /// </summary>
    public static List<List<string>> BuildGridDimensionRows(List<object> locations, List<Grid> horizontalGrids, List<Grid> verticalGrids, bool withDistance = true)
    {
        // A null GridDistance, from an empty or failed search, becomes an empty label.
        string FormatGridDistance(GridDistance gridDistance) => gridDistance == null ? string.Empty : (withDistance ? string.Format(StringTable.GetCachedString5962(), gridDistance.NameGrid, Math.Round(UnitUtils.ConvertFromInternalUnits(gridDistance.Distance, UnitTypeId.Meters), 2)) : gridDistance.NameGrid);

        List<List<string>> rows = new List<List<string>>();
        try
        {
            if (locations == null)
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5954());
                return rows;
            }
            // Both grid sets must be non-empty; otherwise no rows are produced at all.
            if (horizontalGrids == null || !horizontalGrids.Any() || verticalGrids == null || !verticalGrids.Any())
            {
                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.GetCachedString5955());
                return rows;
            }
            foreach (object location in locations)
            {
                try
                {
                    if (location is List<XYZ> points)
                    {
                        string horizontalLabels = string.Empty;
                        string verticalLabels = string.Empty;
                        // Two points, from a curve or a long column: each point is matched against
                        // both grid sets, giving two labels per cell.
                        if (points.Count == 2)
                        {
                            foreach (XYZ point in points)
                            {
                                horizontalLabels = horizontalLabels + FormatGridDistance(FindNearestGrid(horizontalGrids, point)) + StringTable.DecodedString359();
                                verticalLabels = verticalLabels + FormatGridDistance(FindNearestGrid(verticalGrids, point)) + StringTable.DecodedString359();
                            }
                        }
                        else if (points.Count >= 4)
                        {
                            // Four-point outlines: points 2 and 3 (the Y extremes) go to
                            // horizontal grids, and points 0 and 1 (the X extremes) go to vertical
                            // grids. Lists of one or three points produce a row with both cells
                            // empty.
                            for (int i = 0; i < 2; i++)
                            {
                                horizontalLabels = horizontalLabels + FormatGridDistance(FindNearestGrid(horizontalGrids, points[i + 2])) + StringTable.DecodedString359();
                                verticalLabels = verticalLabels + FormatGridDistance(FindNearestGrid(verticalGrids, points[i])) + StringTable.DecodedString359();
                            }
                        }
                        // TrimEnd strips any trailing '/' characters left after the last label.
                        rows.Add(new List<string>
                        {
                            horizontalLabels.TrimEnd('/'),
                            verticalLabels.TrimEnd('/')
                        });
                    }
                    else if (location is XYZ xyz)
                    {
                        // A single point gives one label per cell, with no separator.
                        List<string> row = new List<string>
                        {
                            FormatGridDistance(FindNearestGrid(horizontalGrids, xyz)),
                            FormatGridDistance(FindNearestGrid(verticalGrids, xyz))
                        };
                        rows.Add(row);
                    }
                }
                catch (Exception exception)
                {
                    ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5956(), StringTable.GetCachedString5957() + exception.Message, exception);
                }
            }
            ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.GetCachedString5958(), rows.Count));
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5956(), StringTable.GetCachedString5959() + errorDetails.Message, errorDetails);
        }
        return rows;
    }

    /// <summary>
    /// Returns the grid whose curve lies closest to the point, with its name and its distance in
    /// internal units. On ties the earlier grid wins because the comparison is strict. Returns null
    /// when the list is empty, the point is null, or no grid has a curve.
    /// </summary>
    private static GridDistance FindNearestGrid(List<Grid> grids, XYZ point)
    {
        try
        {
            if (grids == null || !grids.Any() || point == null)
            {
                return null;
            }
            GridDistance result = null;
            double bestDistance = double.MaxValue;
            foreach (Grid grid in grids)
            {
                if (grid?.Curve == null)
                {
                    continue;
                }
                double distance = DistanceToCurve(grid.Curve, point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = new GridDistance(((Element)grid).Name ?? StringTable.CachedText3360(), distance);
                }
            }
            return result;
        }
        catch (Exception errorDetails)
        {
            ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString5960(), StringTable.GetCachedString5961() + errorDetails.Message, errorDetails);
            return null;
        }
    }

    /// <summary>
    /// For a straight grid, returns the perpendicular distance to the unbounded line through it, so
    /// a point beyond the grid's end is still measured square to the line. Example: a line from
    /// (0,0,0) with direction (1,0,0) and the point (5,3,0) give offset (5,3,0), projection 5,
    /// remainder (0,3,0) and distance 3. Other curve types use the API's own point-to-curve
    /// distance.
    /// </summary>
    private static double DistanceToCurve(Curve curve, XYZ point)
    {
        if (curve is Line line)
        {
            XYZ endPoint = line.GetEndPoint(0);
            XYZ direction = line.Direction;
            XYZ offset = point - endPoint;
            double projection = offset.DotProduct(direction);
            return (offset - direction * projection).GetLength();
        }
        return curve.Distance(point);
    }
}
