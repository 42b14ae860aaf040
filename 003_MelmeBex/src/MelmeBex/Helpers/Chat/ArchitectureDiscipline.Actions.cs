/*
 * Implements the architecture chat actions. Each async method hands a piece of model work to
 * RevitElementHelpers.ExecuteRevitActionAsync, together with the shared _cachedExternalEvent and
 * the handler, then awaits the text that work returns and wraps it in a CommandResult. Inline
 * actions open their own named transaction. They commit on success, and on an exception they roll
 * back and turn the exception into result text. Anything thrown by the queue or the await becomes
 * CommandResult.Fail instead. The wall-height, material, deletion and tagging actions reuse shared
 * delegates from DelegateCache.Instance, and private helpers compute midpoints and build dimension
 * reference arrays from wall faces or the faces that bound a room's boundary segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelmeBex.Services;
namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Renumbers placed rooms through the queued action and reports how many changed.
        /// Exceptions inside the transaction are caught there and become message text, so they
        /// return through CommandResult.Ok. Only failures from the queue or the await reach the
        /// outer catch and become Fail.
        /// </summary>
        private async Task<CommandResult> RenameRoomsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    int count = 0;
                    string message = "";

                    using (Transaction trans = new Transaction(doc, "Renombrar Habitaciones"))
                    {
                        trans.Start();

                        try
                        {
                            // Usar FilteredElementCollector en lugar de doc.GetRooms()
                            var rooms = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Rooms)
                                .WhereElementIsNotElementType()
                                .Cast<Room>()
                                .Where(r => r.Area > 0)
                                .OrderBy(r => r.Level.Elevation)
                                .ToList();

                            // Rooms with zero area, such as unplaced or unenclosed ones, are left
                            // out. The list is ordered by the elevation of each room's level
                            // before renumbering, so lower levels come first, and rooms on the
                            // same level keep collector order because OrderBy is stable. count is
                            // what RenumberElements reports, while Total is the size of the
                            // filtered list, so the two can differ.
                            count = RevitElementHelpers.RenumberElements(rooms.Cast<Element>(), "Number", 1, "H-");

                            message = $"Habitaciones renumeradas: {count}\n";
                            message += $"Total: {rooms.Count}\n";
                            message += $"Formato: H-1, H-2, H-3...";

                            // Commit happens only after the message is built. An exception
                            // anywhere above skips it, and the catch rolls back, leaving room
                            // numbers untouched.
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            message = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }

                    return message;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// The same pattern covers the next five actions. The queued work is a shared delegate from
        /// DelegateCache.Instance rather than an inline lambda, so its transaction and message text
        /// are decided there. This wrapper only turns the returned string into Ok, or an exception
        /// into Fail.
        /// </summary>
        private async Task<CommandResult> AdjustHeightsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.AdjustWallHeights);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        private async Task<CommandResult> ChangeMaterialsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.ChangeMaterials);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        private async Task<CommandResult> DeleteElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.DeleteElements);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        private async Task<CommandResult> TagWallsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.TagWalls);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        private async Task<CommandResult> TagWindowsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.TagWindows);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// Despite the name, no legend is created. The action checks that a legend view family type
        /// exists, counts legend views, and returns instructions for making a legend by hand.
        /// </summary>
        private async Task<CommandResult> CreateLegendsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    string message = "";

                    using (Transaction trans = new Transaction(doc, "Crear Leyendas"))
                    {
                        trans.Start();

                        try
                        {
                            // Verificar que existe el tipo de leyenda
                            ViewFamilyType legendType = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewFamilyType))
                                .Cast<ViewFamilyType>()
                                .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.Legend);

                            // With no legend family type, the transaction is rolled back before
                            // returning early. The using block still disposes it on this path.
                            if (legendType == null)
                            {
                                message = "No se encontro tipo de vista de leyenda en el proyecto.";
                                trans.RollBack();
                                return message;
                            }

                            // Contar leyendas existentes
                            int existingCount = new FilteredElementCollector(doc)
                                .OfClass(typeof(View))
                                .Cast<View>()
                                .Where(v => v.ViewType == ViewType.Legend)
                                .Count();

                            // Las leyendas se crean mas facilmente desde la interfaz de Revit
                            // View > Legends > Legend
                            message = "Leyendas en el modelo.\n\n";
                            message += $"Leyendas existentes: {existingCount}\n\n";
                            message += "Para crear una nueva leyenda:\nView > Legends > Legend";

                            // Nothing above modifies the model, so committing records no changes.
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            message = $"Error: {ex.Message}";
                            // The rollback runs only while the transaction is still open.
                            if (trans.HasStarted())
                                trans.RollBack();
                        }
                    }

                    return message;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Places floor plans on the first five non-placeholder sheets, at most one view per sheet,
        /// all within one transaction.
        /// </summary>
        private async Task<CommandResult> PlaceViewsOnSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    int viewsPlaced = 0;
                    string message = "";

                    using (Transaction trans = new Transaction(doc, "Colocar Vistas en Hojas"))
                    {
                        trans.Start();

                        try
                        {
                            // Obtener hojas
                            var sheets = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewSheet))
                                .Cast<ViewSheet>()
                                .Where(s => !s.IsPlaceholder)
                                .ToList();

                            // Obtener vistas disponibles (plantas)
                            var views = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
                                .ToList();

                            // Sheets are checked for emptiness but views are not. With no floor
                            // plans, every sheet finds no view and the placed count stays zero.
                            if (!sheets.Any())
                            {
                                message = "No hay hojas disponibles. Crea hojas primero.";
                                trans.RollBack();
                                return message;
                            }

                            // Colocar vistas en hojas (usar las primeras 5 hojas como demo)
                            foreach (var sheet in sheets.Take(5))
                            {
                                // CanAddViewToSheet rejects a plan that is already on a sheet.
                                // After a Viewport.Create, the next sheet's search passes over
                                // that plan and takes the next unplaced one, so three sheets and
                                // two free plans give two viewports.
                                var view = views.FirstOrDefault(v => Viewport.CanAddViewToSheet(doc, sheet.Id, v.Id));
                                if (view != null && Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                                {
                                    // The point is the viewport centre in sheet coordinates, in
                                    // internal units (feet). Each view is therefore centred one
                                    // foot right and nine inches up from the sheet origin,
                                    // whatever the title block.
                                    XYZ point = new XYZ(1.0, 0.75, 0); // Posición relativa
                                    Viewport.Create(doc, sheet.Id, view.Id, point);
                                    viewsPlaced++;
                                }
                            }

                            message = $"Vistas colocadas: {viewsPlaced}\n";
                            // Processed sheets are capped at five, whether or not a view landed on
                            // them. For example, twelve sheets report 5 and three sheets report 3.
                            message += $"Hojas procesadas: {Math.Min(5, sheets.Count)}";

                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            message = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }

                    return message;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Queues the DimensionWalls method. Only the failure text differs from the other wrappers.
        /// </summary>
        private async Task<CommandResult> DimensionWallsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, DimensionWalls);

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error al acotar muros: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the midpoint of a straight wall's location line; for example, ends (0,0,0) and
        /// (10,4,0) give (5,2,0). Curved walls, or walls without a location curve, yield XYZ.Zero,
        /// the same value a wall centred on the origin would give.
        /// </summary>
        private XYZ GetWallMidpoint(Wall wall)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve?.Curve is Line line)
            {
                XYZ start = line.GetEndPoint(0);
                XYZ end = line.GetEndPoint(1);
                return (start + end) / 2;
            }
            return XYZ.Zero;
        }

        /// <summary>
        /// Tries to place one dimension for a straight wall in the given view and returns whether
        /// it did. Curved walls and walls without a location curve return false without touching
        /// the document.
        /// </summary>
        private bool CreateWallDimension(Document doc, View view, Wall wall, DimensionType dimType, bool isHorizontal)
        {
            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve?.Curve is Line wallLine)
            {
                XYZ start = wallLine.GetEndPoint(0);
                XYZ end = wallLine.GetEndPoint(1);

                // The dimension line copies the wall's location line, shifted two feet along Y
                // when isHorizontal is true or along X otherwise. For example, a wall from (0,0,0)
                // to (10,0,0) in the horizontal case is dimensioned along (0,2,0) to (10,2,0).
                XYZ offset = isHorizontal ?
                    new XYZ(0, 2, 0) :
                    new XYZ(2, 0, 0);

                Line dimLine = Line.CreateBound(start + offset, end + offset);

                ReferenceArray refArray = new ReferenceArray();

                // ComputeReferences must be on, or the returned faces carry no Reference that
                // NewDimension can use. Setting View yields the geometry as seen in that view.
                Options options = new Options { ComputeReferences = true, View = view };
                GeometryElement geo = wall.get_Geometry(options);

                if (geo != null)
                {
                    foreach (GeometryObject obj in geo)
                    {
                        if (obj is Solid solid)
                        {
                            foreach (Face face in solid.Faces)
                            {
                                if (face is PlanarFace pf)
                                {
                                    // A face qualifies when its normal lies within roughly 26
                                    // degrees of the X axis (horizontal case) or the Y axis, since
                                    // 0.9 is the cosine limit. For example, a normal of (0.995,
                                    // 0.1, 0) passes in the horizontal case. Only the first two
                                    // qualifying faces are kept, in the order the solid lists
                                    // them.
                                    XYZ normal = pf.FaceNormal;
                                    if (isHorizontal && Math.Abs(normal.X) > 0.9)
                                    {
                                        refArray.Append(face.Reference);
                                        if (refArray.Size >= 2) break;
                                    }
                                    else if (!isHorizontal && Math.Abs(normal.Y) > 0.9)
                                    {
                                        refArray.Append(face.Reference);
                                        if (refArray.Size >= 2) break;
                                    }
                                }
                            }
                        }
                        // The inner break leaves only the face loop. This check also stops
                        // scanning further solids once two references are held.
                        if (refArray.Size >= 2) break;
                    }
                }

                // Falls back to a reference to the wall itself. One face plus the wall makes two
                // references and allows the dimension, but with no qualifying face the array holds
                // only one and the method returns false.
                if (refArray.Size < 2)
                {
                    Reference wallRef = new Reference(wall);
                    refArray.Append(wallRef);
                }

                if (refArray.Size >= 2)
                {
                    doc.Create.NewDimension(view, dimLine, refArray, dimType);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Queues the DimensionRooms method and reports its text or the failure.
        /// </summary>
        private async Task<CommandResult> DimensionRoomsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, DimensionRooms);

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error al acotar habitaciones: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Adds up to two dimensions for one room in the given view, one across its width and one
        /// along its height, and returns how many were created (0, 1 or 2). Each dimension is
        /// attempted on its own, so a failure in one is logged and does not stop the other. An
        /// earlier error, while reading bounds or boundaries, is logged at debug level and yields
        /// 0.
        /// </summary>
        private int CreateRoomDimensions(Document doc, View view, Room room, DimensionType dimType)
        {
            int count = 0;

            try
            {
                BoundingBoxXYZ bbox = room.get_BoundingBox(view);
                if (bbox == null) return 0;

                XYZ min = bbox.Min;
                XYZ max = bbox.Max;

                double width = max.X - min.X;
                double height = max.Y - min.Y;
                // Rooms smaller than half a foot in either plan extent are skipped; for example, a
                // box of 3.0 by 0.4 returns 0.
                if (width < 0.5 || height < 0.5) return 0;

                // Obtener segmentos de borde del room
                SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions();
                IList<IList<BoundarySegment>> boundarySegments = room.GetBoundarySegments(boundaryOptions);

                if (boundarySegments == null || !boundarySegments.Any()) return 0;

                // Recopilar todos los segmentos horizontales y verticales
                List<BoundarySegment> horizontalSegments = new List<BoundarySegment>();
                List<BoundarySegment> verticalSegments = new List<BoundarySegment>();

                foreach (var loop in boundarySegments)
                {
                    foreach (var segment in loop)
                    {
                        Curve curve = segment.GetCurve();
                        // Only straight segments are classified, so arcs and other curves never
                        // enter either list. A direction with |X| greater than |Y| counts as
                        // horizontal, so (0.8, 0.6) is horizontal, while an exact 45 degree
                        // segment, where the two are equal, falls into the vertical list.
                        if (curve is Line line)
                        {
                            XYZ dir = line.Direction.Normalize();
                            // Si el segmento es más horizontal, clasificarlo así
                            if (Math.Abs(dir.X) > Math.Abs(dir.Y))
                            {
                                horizontalSegments.Add(segment);
                            }
                            else
                            {
                                verticalSegments.Add(segment);
                            }
                        }
                    }
                }

                // Crear cota horizontal (superior)
                if (verticalSegments.Count >= 2)
                {
                    try
                    {
                        // Los segmentos verticales indican el ancho
                        var leftSegment = verticalSegments.OrderBy(s => GetSegmentMidpoint(s).X).First();
                        var rightSegment = verticalSegments.OrderBy(s => GetSegmentMidpoint(s).X).Last();

                        XYZ leftMid = GetSegmentMidpoint(leftSegment);
                        XYZ rightMid = GetSegmentMidpoint(rightSegment);

                        // The width dimension line runs 1.5 feet above the bounding box's top
                        // edge, at the box's lowest Z, between the two segments' midpoint X
                        // values. For example, a room whose box top is at Y 20 gets its line at Y
                        // 21.5.
                        double yOffset = max.Y + 1.5;
                        Line topLine = Line.CreateBound(
                            new XYZ(leftMid.X, yOffset, min.Z),
                            new XYZ(rightMid.X, yOffset, min.Z)
                        );

                        ReferenceArray refArray = new ReferenceArray();

                        // Crear referencias desde los segmentos
                        Reference leftRef = GetSegmentReference(doc, view, leftSegment);
                        Reference rightRef = GetSegmentReference(doc, view, rightSegment);

                        // A segment without a bounding face is skipped. Any missing reference
                        // leaves fewer than two entries, and the dimension is then omitted without
                        // an error.
                        if (leftRef != null) refArray.Append(leftRef);
                        if (rightRef != null) refArray.Append(rightRef);

                        if (refArray.Size >= 2)
                        {
                            doc.Create.NewDimension(view, topLine, refArray, dimType);
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        MelmeBex.Mcp.McpLog.Warn($"[ArchitectureDiscipline] No se pudo crear una cota; se omite: {ex.Message}");
                    }
                }

                // Crear cota vertical (derecha)
                if (horizontalSegments.Count >= 2)
                {
                    try
                    {
                        // Los segmentos horizontales indican el alto
                        var topSegment = horizontalSegments.OrderBy(s => GetSegmentMidpoint(s).Y).First();
                        var bottomSegment = horizontalSegments.OrderBy(s => GetSegmentMidpoint(s).Y).Last();

                        XYZ topMid = GetSegmentMidpoint(topSegment);
                        XYZ bottomMid = GetSegmentMidpoint(bottomSegment);

                        double xOffset = max.X + 1.5;
                        Line rightLine = Line.CreateBound(
                            new XYZ(xOffset, topMid.Y, min.Z),
                            new XYZ(xOffset, bottomMid.Y, min.Z)
                        );

                        ReferenceArray refArray = new ReferenceArray();

                        Reference topRef = GetSegmentReference(doc, view, topSegment);
                        Reference bottomRef = GetSegmentReference(doc, view, bottomSegment);

                        if (topRef != null) refArray.Append(topRef);
                        if (bottomRef != null) refArray.Append(bottomRef);

                        if (refArray.Size >= 2)
                        {
                            doc.Create.NewDimension(view, rightLine, refArray, dimType);
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        MelmeBex.Mcp.McpLog.Warn($"[ArchitectureDiscipline] No se pudo crear una cota; se omite: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                MelmeBex.Mcp.McpLog.Debug($"[ArchitectureDiscipline] Error creando cotas del ambiente: {ex.Message}");
            }

            return count;
        }

        /// <summary>
        /// Evaluates at normalized parameter 0.5, the middle of the curve's parameter range. For
        /// the straight segments used here, that is the geometric midpoint.
        /// </summary>
        private XYZ GetSegmentMidpoint(BoundarySegment segment)
        {
            Curve curve = segment.GetCurve();
            return curve.Evaluate(0.5, true);
        }

        /// <summary>
        /// A boundary segment's curve carries no reference, so the dimension takes the vertical
        /// planar face of the segment's bounding element that the segment lies on, read with
        /// references as in CreateWallDimension. Returns null when there is none, for example for
        /// a room separation line.
        /// </summary>
        private Reference GetSegmentReference(Document doc, View view, BoundarySegment segment)
        {
            XYZ mid = GetSegmentMidpoint(segment);
            GeometryElement geo = doc.GetElement(segment.ElementId)?.get_Geometry(new Options { ComputeReferences = true, View = view });
            return geo?.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>()
                .FirstOrDefault(f => f.Reference != null && Math.Abs(f.FaceNormal.Z) < 0.1 && Math.Abs((mid - f.Origin).DotProduct(f.FaceNormal)) < 0.01)?.Reference;
        }

        /// <summary>
        /// Reports railing types and existing railings without changing the model, and opens no
        /// transaction. Unlike the other actions, it queues through the externalEvent argument
        /// rather than _cachedExternalEvent, and it never reads parameters.
        /// </summary>
        private async Task<CommandResult> CreateRailingsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    UIDocument uidoc = app.ActiveUIDocument;

                    var railingTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(RailingType))
                        .Cast<RailingType>()
                        .ToList();

                    if (!railingTypes.Any())
                    {
                        return "No hay tipos de barandillas disponibles.\n\nCarga familias de Railing.";
                    }

                    // Counts railing instances in the OST_StairsRailing category, excluding their
                    // types.
                    int count = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StairsRailing)
                        .WhereElementIsNotElementType()
                        .Count();

                    // Only the first five type names are listed, while the count above covers all
                    // types. For example, eight types show "Tipos disponibles: 8" with five
                    // bullets.
                    string types = string.Join("\n", railingTypes.Take(5).Select(rt => $"• {rt.Name}"));

                    return $"BARANDILLAS ARQUITECTÓNICAS\n\n" +
                           $"Tipos disponibles: {railingTypes.Count}\n{types}\n\n" +
                           $"Barandillas existentes: {count}\n\n" +
                           $" Para crear barandilla:\n1. Architecture > Railing > Sketch Path\n2. Dibuja el recorrido\n3. Click Finish ()";
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
    }
}
