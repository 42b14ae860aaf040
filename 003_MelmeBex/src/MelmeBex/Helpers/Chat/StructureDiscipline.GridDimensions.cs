/*
 * Adds chained linear dimensions between the straight grid lines visible in the active view, with
 * one Revit transaction per command. Both commands split the grids into mostly-horizontal and
 * mostly-vertical lists and sort each list by the midpoint value that GetGridMidpointY or
 * GetGridMidpointX returns. They then place at most one chain per list, a fixed distance past the
 * farthest grid end. DimensionColumns also requires a plan view and at least one structural
 * column, which it only counts, while DimensionGrids needs just two grids. A chain that fails is
 * logged and skipped; any other exception rolls back the whole transaction and is returned as an
 * error string.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Handler for simple structural operations through chat commands.
    /// </summary>
    public partial class StructureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Returns a Spanish summary of how many chains were placed. Returns a message instead when
        /// the view is not a plan, or when it has no columns, no grids or no linear dimension type.
        /// </summary>
        private string DimensionColumns(UIApplication app)
        {
            // The document comes from the active UI document, so the command acts on whichever
            // model and view the user has open at the time.
            var doc = app.ActiveUIDocument?.Document;
            string result = "";
            int dimCount = 0;

            // NewDimension can only run inside a started transaction. Every early return below
            // rolls back first, so an exit that creates nothing leaves nothing pending when the
            // using block disposes the transaction.
            using (Transaction trans = new Transaction(doc, "Acotar Columnas a Ejes"))
            {
                trans.Start();
                try
                {
                    View activeView = doc.ActiveView;
                    // The plan-view check runs before any collecting, so sections and 3D views end
                    // the command at once.
                    if (!(activeView is ViewPlan))
                    {
                        trans.RollBack();
                        return "Esta funci\u00f3n requiere una vista de planta activa.";
                    }

                    // Collect columns in the active view
                    var columns = new FilteredElementCollector(doc, activeView.Id)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .ToList();

                    // Collect grids in the active view
                    var grids = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(Grid))
                        .Cast<Grid>()
                        .ToList();

                    // Columns are never referenced by the dimensions. They are only required here
                    // and counted in the summary, so a plan with grids but no columns still
                    // produces no chains.
                    if (columns.Count == 0)
                    {
                        trans.RollBack();
                        return "No hay columnas estructurales en la vista activa.";
                    }
                    if (grids.Count == 0)
                    {
                        trans.RollBack();
                        return "No hay ejes (grids) en la vista activa.\n\nLas columnas se acotan respecto a los ejes estructurales.";
                    }

                    // Get dimension type
                    var dimType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

                    // FirstOrDefault takes the first linear type in collector order, so which
                    // style is used depends on the model's contents and not on any setting.
                    if (dimType == null)
                    {
                        trans.RollBack();
                        return "No se encontró un tipo de cota lineal.";
                    }

                    // Organize grids by direction (X-direction grids have Y-value position, Y-direction grids have X-value position)
                    var xGrids = new List<Grid>(); // Horizontal grids (vary in Y)
                    var yGrids = new List<Grid>(); // Vertical grids (vary in X)

                    foreach (var grid in grids)
                    {
                        // Grids whose curve is not a Line, such as arcs, join neither list. They
                        // are not dimensioned and not counted as horizontal or vertical in the
                        // summary.
                        if (grid.Curve is Line line)
                        {
                            var dir = line.Direction.Normalize();
                            // A direction of (0.6, 0.8) has |X| 0.6 below |Y| 0.8 and goes to
                            // yGrids. An exact 45° direction ties, and because the test is strict
                            // it also goes to yGrids.
                            if (Math.Abs(dir.X) > Math.Abs(dir.Y))
                                xGrids.Add(grid); // Mostly horizontal, runs in X
                            else
                                yGrids.Add(grid); // Mostly vertical, runs in Y
                        }
                    }

                    // Sorting puts the extreme grids at First and Last, so the dimension line
                    // drawn between their midpoints spans every reference in the chain.
                    xGrids = xGrids.OrderBy(g => GetGridMidpointY(g)).ToList();
                    yGrids = yGrids.OrderBy(g => GetGridMidpointX(g)).ToList();

                    // Create dimension line for horizontal grids (dimension the Y positions)
                    if (xGrids.Count >= 2)
                    {
                        try
                        {
                            var refs = new ReferenceArray();
                            // max is the largest X of any horizontal grid endpoint, meaning the
                            // right end of the longest reach, and the chain is placed past it.
                            double min = double.MaxValue, max = double.MinValue;
                            foreach (var g in xGrids)
                            {
                                refs.Append(new Reference(g));
                                var c = g.Curve;
                                min = Math.Min(min, Math.Min(c.GetEndPoint(0).X, c.GetEndPoint(1).X));
                                max = Math.Max(max, Math.Max(c.GetEndPoint(0).X, c.GetEndPoint(1).X));
                            }

                            // Each list was already checked for two grids, and each grid appends
                            // exactly one reference, so this check only repeats that condition.
                            if (refs.Size >= 2)
                            {
                                var first = xGrids.First();

                                // Place dimension line to the RIGHT of the grid ends (positive X direction)
                                double yOffset = max + 3.0;
                                // With horizontal grids ending at X = 0 and X = 40 and sorted
                                // midpoints at Y = 0 and Y = 30, the line runs from (43, 0) to
                                // (43, 30). That is 3 internal units, which are feet in Revit, to
                                // the right.
                                double x1 = GetGridMidpointY(xGrids.First()); // Use first grid's Y position
                                double x2 = GetGridMidpointY(xGrids.Last());

                                var dimLine = Line.CreateBound(
                                    new XYZ(yOffset, x1, 0),
                                    new XYZ(yOffset, x2, 0));

                                // Revit measures between consecutive references along dimLine, so
                                // the sorted grids yield one chain with a segment for each
                                // neighbouring pair.
                                doc.Create.NewDimension(activeView, dimLine, refs, dimType);
                                dimCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here is logged and skipped without raising dimCount, so
                            // the vertical chain and the commit still proceed.
                            Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.DimensionColumnsAsync", $"[StructureDiscipline] No se pudo crear una cota estructural; se omite: {ex.Message}", ex);
                        }
                    }

                    // Create dimension line for vertical grids (dimension the X positions)
                    if (yGrids.Count >= 2)
                    {
                        try
                        {
                            var refs = new ReferenceArray();
                            double min = double.MaxValue, max = double.MinValue;
                            foreach (var g in yGrids)
                            {
                                // Here max tracks the highest Y over the vertical grids'
                                // endpoints, so the chain sits above the topmost grid end.
                                refs.Append(new Reference(g));
                                var c = g.Curve;
                                min = Math.Min(min, Math.Min(c.GetEndPoint(0).Y, c.GetEndPoint(1).Y));
                                max = Math.Max(max, Math.Max(c.GetEndPoint(0).Y, c.GetEndPoint(1).Y));
                            }

                            if (refs.Size >= 2)
                            {
                                // Place dimension line ABOVE the grids (positive Y direction)
                                double yOffset = max + 3.0;
                                // With vertical grids at X = 0 and X = 24 and tops at Y = 50, the
                                // line runs from (0, 53) to (24, 53).
                                double x1 = GetGridMidpointX(yGrids.First());
                                double x2 = GetGridMidpointX(yGrids.Last());

                                var dimLine = Line.CreateBound(
                                    new XYZ(x1, yOffset, 0),
                                    new XYZ(x2, yOffset, 0));

                                doc.Create.NewDimension(activeView, dimLine, refs, dimType);
                                dimCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in this chain is logged and skipped the same way, so a
                            // horizontal chain that was already placed is kept.
                            Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.DimensionColumnsAsync", $"[StructureDiscipline] No se pudo crear una cota estructural; se omite: {ex.Message}", ex);
                        }
                    }

                    // The summary counts only straight grids, so the two direction counts can add
                    // up to less than the number of grids collected.
                    result = $"ACOTADO DE COLUMNAS COMPLETADO\n\n" +
                             $"Cadenas de cotas creadas: {dimCount}\n" +
                             $"Columnas en vista: {columns.Count}\n" +
                             $"Ejes horizontales: {xGrids.Count}\n" +
                             $"Ejes verticales: {yGrids.Count}\n" +
                             $"Vista: {activeView.Name}";

                    // One commit keeps every chain that succeeded, so undo removes them all in a
                    // single step.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception not caught by a per-chain block ends up here. Everything is
                    // rolled back, including chains already created, and the message is returned
                    // instead of the summary.
                    result = $"Error: {ex.Message}";
                    trans.RollBack();
                }
            }

            return result;
        }

        /// <summary>
        /// These wrappers only pass through to GetGridMidpointY and GetGridMidpointX.
        /// </summary>
        private double MidpointYOf(Grid g) => GetGridMidpointY(g);
        private double MidpointXOf(Grid g) => GetGridMidpointX(g);

        /// <summary>
        /// Works like DimensionColumns, but with no view-type or column requirement and with chains
        /// 5 units past the grid ends. It places the chain above the vertical grids before the
        /// chain beside the horizontal ones, and returns a summary without a column count.
        /// </summary>
        private string DimensionGrids(UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            string result = "";
            int dimCount = 0;

            using (Transaction trans = new Transaction(doc, "Acotar Ejes Estructurales"))
            {
                trans.Start();
                try
                {
                    // No view-type check is made here, so any active view whose collector returns
                    // grids is dimensioned.
                    View activeView = doc.ActiveView;

                    var grids = new FilteredElementCollector(doc, activeView.Id)
                        .OfClass(typeof(Grid))
                        .Cast<Grid>()
                        .ToList();

                    // The threshold counts every grid, curved ones included. Two grids that are
                    // curved, or that run in different directions, pass this check and still
                    // produce zero chains.
                    if (grids.Count < 2)
                    {
                        trans.RollBack();
                        return "Se necesitan al menos 2 ejes para crear cotas.";
                    }

                    // Get linear dimension type
                    var dimType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

                    // Organize grids by direction
                    var xGrids = new List<Grid>(); // Horizontal grids (vary in Y, dimension across X)
                    var yGrids = new List<Grid>(); // Vertical grids (vary in X, dimension across Y)

                    foreach (var grid in grids)
                    {
                        if (grid.Curve is Line line)
                        {
                            var dir = line.Direction.Normalize();
                            if (Math.Abs(dir.X) > Math.Abs(dir.Y))
                                xGrids.Add(grid);
                            else
                                yGrids.Add(grid);
                        }
                    }

                    // The same split and sort as DimensionColumns are used, so First and Last are
                    // the outermost grids of each direction.
                    xGrids = xGrids.OrderBy(g => GetGridMidpointY(g)).ToList();
                    yGrids = yGrids.OrderBy(g => GetGridMidpointX(g)).ToList();

                    // Create dimension line above grids (offset in Y)
                    if (yGrids.Count >= 2)
                    {
                        try
                        {
                            var refs = new ReferenceArray();
                            double max = double.MinValue;
                            foreach (var g in yGrids)
                            {
                                refs.Append(new Reference(g));
                                var c = g.Curve;
                                max = Math.Max(max, Math.Max(c.GetEndPoint(0).Y, c.GetEndPoint(1).Y));
                            }

                            if (refs.Size >= 2)
                            {
                                // With vertical grid tops at Y = 50 the chain sits at Y = 55. It
                                // runs from the leftmost to the rightmost grid midpoint X.
                                double yOffset = max + 5.0;
                                double x1 = GetGridMidpointX(yGrids.First());
                                double x2 = GetGridMidpointX(yGrids.Last());

                                var dimLine = Line.CreateBound(
                                    new XYZ(x1, yOffset, 0),
                                    new XYZ(x2, yOffset, 0));

                                doc.Create.NewDimension(activeView, dimLine, refs, dimType);
                                dimCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed chain is logged and skipped. dimCount stays unchanged and
                            // the second chain is still attempted.
                            Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.DimensionGridsAsync", $"[StructureDiscipline] No se pudo crear una cota estructural; se omite: {ex.Message}", ex);
                        }
                    }

                    // Create dimension line to the right of grids (offset in X)
                    if (xGrids.Count >= 2)
                    {
                        try
                        {
                            var refs = new ReferenceArray();
                            double max = double.MinValue;
                            foreach (var g in xGrids)
                            {
                                refs.Append(new Reference(g));
                                var c = g.Curve;
                                max = Math.Max(max, Math.Max(c.GetEndPoint(0).X, c.GetEndPoint(1).X));
                            }

                            if (refs.Size >= 2)
                            {
                                // With horizontal grids reaching X = 40 the chain is placed at X =
                                // 45. It runs between the lowest and highest grid midpoint Y.
                                double xOffset = max + 5.0;
                                double y1 = GetGridMidpointY(xGrids.First());
                                double y2 = GetGridMidpointY(xGrids.Last());

                                var dimLine = Line.CreateBound(
                                    new XYZ(xOffset, y1, 0),
                                    new XYZ(xOffset, y2, 0));

                                doc.Create.NewDimension(activeView, dimLine, refs, dimType);
                                dimCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.DimensionGridsAsync", $"[StructureDiscipline] No se pudo crear una cota estructural; se omite: {ex.Message}", ex);
                        }
                    }

                    // The reported counts reflect the straight grids only, and dimCount is 0, 1 or
                    // 2 depending on which chains succeeded.
                    result = $"ACOTADO DE EJES COMPLETADO\n\n" +
                             $"Cadenas de cotas creadas: {dimCount}\n" +
                             $"Ejes horizontales: {xGrids.Count}\n" +
                             $"Ejes verticales: {yGrids.Count}\n" +
                             $"Vista: {activeView.Name}";

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Anything not caught per chain rolls back all chains from this run and
                    // replaces the summary with the error message.
                    result = $"Error: {ex.Message}";
                    trans.RollBack();
                }
            }

            return result;
        }

        /// <summary>
        /// These further wrappers only pass through to GetGridMidpointY and GetGridMidpointX.
        /// </summary>
        private double MidpointYValue(Grid g) => GetGridMidpointY(g);
        private double MidpointXValue(Grid g) => GetGridMidpointX(g);
    }
}
