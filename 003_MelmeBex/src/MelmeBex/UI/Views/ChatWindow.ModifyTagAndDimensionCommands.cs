/*
 * Runs chat commands on the open model and turns each result into a five-value tuple: a success
 * flag, a Spanish message and three counters. Most commands start from the current selection or
 * from collectors over the document or the active view. They edit the model directly without
 * opening a Transaction, so the Revit API requires the caller to have one open. Every method
 * catches its own exceptions and reports them as a failed result, so a bad element or argument
 * never escapes to the chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Web.WebView2.Core;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using QRCoder;
using Annotations;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using PdfPage = PdfSharp.Pdf.PdfPage;
using PdfReader = PdfSharp.Pdf.IO.PdfReader;
using PdfSharpImage = PdfSharp.Drawing.XImage;
using PdfSharpGraphics = PdfSharp.Drawing.XGraphics;
using PdfSharpFont = PdfSharp.Drawing.XFont;
using PdfSharpBrush = PdfSharp.Drawing.XBrushes;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using Orientation = System.Windows.Controls.Orientation;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        #region Unjoin Geometry Methods

        /// <summary>
        /// Separates the first selected element from each of the other selected elements, only
        /// where they are actually joined. Joins among the non-first elements are left alone; with
        /// A, B, C selected, only A–B and A–C are checked. The count goes into the Eventos and
        /// Datos slots, and Ok is true even when nothing was joined.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) UnjoinGeometryInternal(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc)
        {
            try
            {
                var selected = uidoc.Selection.GetElementIds().ToList();
                // Fewer than two elements gives no pair to test, so the call fails early.
                if (selected.Count < 2)
                    return (false, "Seleccione al menos 2 elementos para separar geometría", 0, 0, 0);

                int unjoined = 0;
                var first = doc.GetElement(selected.First());

                foreach (var id in selected.Skip(1))
                {
                    var elem = doc.GetElement(id);
                    if (Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, first, elem))
                    {
                        Autodesk.Revit.DB.JoinGeometryUtils.UnjoinGeometry(doc, first, elem);
                        unjoined++;
                    }
                }

                return (true, $"{unjoined} separación(es) de geometría realizada(s)", 0, unjoined, unjoined);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Element Modification Methods

        /// <summary>
        /// Writes one named parameter on every selected element that has it writable. The text
        /// value is converted according to the parameter's storage type. A value that does not
        /// parse is skipped silently rather than failing the call. ElementId-typed parameters are
        /// never changed.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) ModifyElementPropertiesInternal(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc, Dictionary<string, object?> parameters)
        {
            try
            {
                var selected = uidoc.Selection.GetElementIds().ToList();
                if (!selected.Any())
                    return (false, "Seleccione elementos para modificar propiedades", 0, 0, 0);

                // Both keys are read as text whatever object the caller stored, so numbers arrive
                // here as strings and are parsed below.
                var paramName = parameters.GetValueOrDefault("ParameterName")?.ToString();
                var paramValue = parameters.GetValueOrDefault("ParameterValue")?.ToString();

                if (string.IsNullOrEmpty(paramName))
                    return (false, "Especifique el nombre del parámetro", 0, 0, 0);

                int modified = 0;

                foreach (var id in selected)
                {
                    var elem = doc.GetElement(id);
                    // LookupParameter matches by display name, so the same name can resolve to
                    // different parameters on elements of different categories.
                    var param = elem.LookupParameter(paramName);
                    if (param != null && !param.IsReadOnly)
                    {
                        switch (param.StorageType)
                        {
                            case Autodesk.Revit.DB.StorageType.String:
                                // A missing ParameterValue clears a text parameter to an empty
                                // string instead of skipping it.
                                param.Set(paramValue ?? "");
                                modified++;
                                break;
                            case Autodesk.Revit.DB.StorageType.Double:
                                // Parsed with the invariant culture, so "2.5" is 2.5 whatever
                                // the machine's culture; a failure leaves the element unmodified
                                // and uncounted.
                                if (double.TryParse(paramValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dblVal))
                                {
                                    param.Set(dblVal);
                                    modified++;
                                }
                                break;
                            case Autodesk.Revit.DB.StorageType.Integer:
                                if (int.TryParse(paramValue, out var intVal))
                                {
                                    param.Set(intVal);
                                    modified++;
                                }
                                break;
                        }
                    }
                }

                // modified counts parameter writes, one per element at most, and fills both the
                // Eventos and Datos slots.
                return (true, $"{modified} elemento(s) modificado(s)", 0, modified, modified);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Batch modification has no behaviour of its own and shares every rule of the
        /// single-parameter method.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) ModifyElementsBatchInternal(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc, Dictionary<string, object?> parameters)
        {
            return ModifyElementPropertiesInternal(doc, uidoc, parameters);
        }

        /// <summary>
        /// Gives the selected elements consecutive text values made of a prefix and a running
        /// number, in the order the selection returns the ids. The counter advances only after a
        /// successful write, so numbers stay gapless. For example, with prefix "P" and StartNumber
        /// 5, three elements where the middle one is read-only become P5, skipped, P6.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) NumberElementsBatchInternal(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc, Dictionary<string, object?> parameters)
        {
            try
            {
                var selected = uidoc.Selection.GetElementIds().ToList();
                if (!selected.Any())
                    return (false, "Seleccione elementos para numerar", 0, 0, 0);

                var prefix = parameters.GetValueOrDefault("Prefix", "")?.ToString() ?? "";
                // Convert.ToInt32 throws on text that is not an integer; the outer catch turns
                // that into an error result before anything is written.
                var startNumber = Convert.ToInt32(parameters.GetValueOrDefault("StartNumber", 1));
                var paramName = parameters.GetValueOrDefault("ParameterName", "Mark")?.ToString();

                int numbered = 0;
                int counter = startNumber;

                foreach (var id in selected)
                {
                    var elem = doc.GetElement(id);
                    // When the named parameter is absent, the built-in Mark parameter is used
                    // instead, so elements without the requested parameter are still numbered.
                    var param = elem.LookupParameter(paramName!) ?? elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    // Only writable text parameters take a value; a numeric parameter with the
                    // same name is skipped and does not use up a number.
                    if (param != null && !param.IsReadOnly && param.StorageType == Autodesk.Revit.DB.StorageType.String)
                    {
                        param.Set($"{prefix}{counter}");
                        numbered++;
                        counter++;
                    }
                }

                // The message shows the first value issued even when no element could be numbered.
                return (true, $"{numbered} elemento(s) numerado(s) desde {prefix}{startNumber}", 0, numbered, numbered);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Annotation Methods

        /// <summary>
        /// Renames every straight grid in the project. Vertical grids get numbers 1, 2, 3… from
        /// left to right, and horizontal grids get letters A, B, C… from bottom to top. Grids whose
        /// curve is not a line, such as arcs, are never collected and keep their names.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) RenumberGridsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var grids = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Grid))
                    .Cast<Autodesk.Revit.DB.Grid>()
                    .ToList();

                if (!grids.Any())
                    return (false, "No se encontraron rejillas en el proyecto", 0, 0, 0);

                var horizontalGrids = new List<(Autodesk.Revit.DB.Grid Grid, double Y)>();
                var verticalGrids = new List<(Autodesk.Revit.DB.Grid Grid, double X)>();

                foreach (var grid in grids)
                {
                    if (grid.Curve is Autodesk.Revit.DB.Line line)
                    {
                        // The grid counts as horizontal when its run in X exceeds its run in Y. A
                        // 45-degree grid, where both are equal, falls into the vertical list.
                        var dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                        // The midpoint is the sorting key: the Y of horizontal grids and the X of
                        // vertical grids. For example, vertical grids at X = 0, 20 and 10 become
                        // 1, 3 and 2.
                        var midPoint = line.Evaluate(0.5, true);

                        if (Math.Abs(dir.X) > Math.Abs(dir.Y))
                            horizontalGrids.Add((grid, midPoint.Y));
                        else
                            verticalGrids.Add((grid, midPoint.X));
                    }
                }

                horizontalGrids = horizontalGrids.OrderBy(g => g.Y).ToList();
                verticalGrids = verticalGrids.OrderBy(g => g.X).ToList();

                int renamed = 0;
                char alpha = 'A';
                int nextNumber = 1;

                var report = new StringBuilder();
                report.AppendLine(" RENUMERACIÓN DE REJILLAS");
                report.AppendLine();

                report.AppendLine($"EJES VERTICALES ({verticalGrids.Count}):");
                foreach (var (grid, x) in verticalGrids)
                {
                    var oldName = grid.Name;
                    // The number is taken before the rename is tried, so a failed rename leaves a
                    // gap in the sequence instead of shifting later grids.
                    var newName = $"{nextNumber++}";
                    try
                    {
                        // Setting a name another grid still holds throws. That grid is reported as
                        // a warning, so running the method over already-named grids can leave some
                        // of them unchanged.
                        grid.Name = newName;
                        report.AppendLine($"{oldName} -> {newName}");
                        renamed++;
                    }
                    catch
                    {
                        // The failure is recorded in the report and the loop continues, so one
                        // rejected name does not stop the rest.
                        report.AppendLine($"[AVISO] {oldName}: no se pudo renombrar");
                    }
                }

                report.AppendLine();
                report.AppendLine($"EJES HORIZONTALES ({horizontalGrids.Count}):");
                foreach (var (grid, y) in horizontalGrids)
                {
                    var oldName = grid.Name;
                    var newName = $"{alpha++}";
                    try
                    {
                        grid.Name = newName;
                        report.AppendLine($"{oldName} -> {newName}");
                        renamed++;
                    }
                    catch
                    {
                        report.AppendLine($"[AVISO] {oldName}: no se pudo renombrar");
                    }
                }
                report.AppendLine();
                report.AppendLine($"Total: {renamed} rejilla(s) renumerada(s)");

                // renamed counts both lists together and fills the Eventos and Datos slots.
                return (true, report.ToString(), 0, renamed, renamed);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Tag Operations

        /// <summary>
        /// Moves every room tag in the project so it sits on its room's location point. Only the
        /// plan offset is applied, so the tag keeps its own elevation.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) CenterRoomTagsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var tags = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_RoomTags)
                    .WhereElementIsNotElementType()
                    .Cast<RoomTag>()
                    .ToList();

                if (!tags.Any())
                    return (false, "No se encontraron etiquetas de ambiente. Agregue ambientes y etiquételos primero.", 0, 0, 0);

                int centered = 0;
                int skipped = 0;
                var errors = new List<string>();

                foreach (var tag in tags)
                {
                    try
                    {
                        var room = tag.Room;
                        // Tags of unplaced or zero-area rooms are counted as skipped. Tags lacking
                        // a point location on the room or the tag are dropped without being
                        // counted in either total.
                        if (room == null || room.Area <= 0)
                        {
                            skipped++;
                            continue;
                        }

                        var roomLoc = room.Location as LocationPoint;
                        if (roomLoc == null)
                            continue;

                        var tagLoc = tag.Location as LocationPoint;
                        if (tagLoc == null)
                            continue;

                        var roomPoint = roomLoc.Point;
                        var tagPoint = tagLoc.Point;
                        // The move is the difference between the two points. A room at (10, 5, 0)
                        // and a tag at (12, 4, 3) give a move of (-2, 1, 0).
                        var offset = roomPoint - tagPoint;

                        tag.Location.Move(new XYZ(offset.X, offset.Y, 0));
                        centered++;
                    }
                    catch (System.Exception ex)
                    {
                        // A failure on one tag is collected with its id and the loop goes on to
                        // the next tag.
                        errors.Add($"ID {ModelExtensions.ElementIdToLong(tag.Id)}: {ex.Message}");
                    }
                }

                var report = new StringBuilder();
                report.AppendLine("CENTRADO DE ETIQUETAS DE AMBIENTE");
                report.AppendLine();
                report.AppendLine($"Centradas: {centered}");
                report.AppendLine($"Omitidas: {skipped}");

                if (errors.Any())
                {
                    report.AppendLine();
                    report.AppendLine("- Errores:");
                    // At most five errors are listed, to keep the chat message short; the rest are
                    // dropped from the report.
                    foreach (var err in errors.Take(5))
                        report.AppendLine($"- {err}");
                }

                return (true, report.ToString(), 0, centered, centered);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Tag Elements Methods

        /// <summary>
        /// Places one category tag on each selected family instance in the active view, anchored at
        /// its point location or at the midpoint of its location curve. Other selected elements,
        /// such as walls, are ignored without comment. The tag count fills the Transacciones and
        /// Datos slots.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) TagElementsInternal(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc)
        {
            try
            {
                var selected = uidoc.Selection.GetElementIds().ToList();
                if (!selected.Any())
                    return (false, "Seleccione elementos para etiquetar", 0, 0, 0);

                int tagged = 0;
                var view = doc.ActiveView;

                foreach (var id in selected)
                {
                    var elem = doc.GetElement(id);
                    if (elem is FamilyInstance fi)
                    {
                        var point = (fi.Location as LocationPoint)?.Point
                            ?? (fi.Location as LocationCurve)?.Curve.Evaluate(0.5, true);
                        // Instances with neither a point nor a curve location cannot be anchored,
                        // so they are passed over.
                        if (point == null) continue;

                        try
                        {
                            var tag = IndependentTag.Create(doc, view.Id, new Reference(elem), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                            if (tag != null) tagged++;
                        }
                        catch (System.Exception ex)
                        {
                            // A tag that cannot be created is logged and not counted, and the
                            // remaining elements are still processed.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ChatView.Commands.TagElementsInternal", ex);
                        }
                    }
                }

                return (true, $"{tagged} elemento(s) etiquetado(s)", tagged, 0, tagged);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Tags the elements of six common categories that are visible in the active view, skipping
        /// those that already carry a tag. It builds a per-category report with Spanish category
        /// labels.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) TagAllElementsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var view = doc.ActiveView;
                if (view == null)
                    return (false, "No hay vista activa", 0, 0, 0);

                var targetCategories = new Dictionary<BuiltInCategory, string>
                {
                    { BuiltInCategory.OST_Doors, "Puertas" },
                    { BuiltInCategory.OST_Windows, "Ventanas" },
                    { BuiltInCategory.OST_Rooms, "Ambientes" },
                    { BuiltInCategory.OST_Walls, "Muros" },
                    { BuiltInCategory.OST_Columns, "Columnas" },
                    { BuiltInCategory.OST_StructuralFraming, "Vigas" }
                };

                var report = new StringBuilder();
                report.AppendLine(" ETIQUETADO AUTOMÁTICO COMPLETADO");
                report.AppendLine();

                int totalTagged = 0;
                int totalAlready = 0;

                foreach (var entry in targetCategories)
                {
                    var category = entry.Key;
                    var name = entry.Value;

                    var elements = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(category)
                        .WhereElementIsNotElementType()
                        .ToList();

                    if (!elements.Any()) continue;

                    // The set of tagged ids is rebuilt for each category, so it also sees tags
                    // created for earlier categories in this same run.
                    var existingTagIds = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(IndependentTag))
                        .Cast<IndependentTag>()
                        .SelectMany(t => ModelExtensions.EnumerateTaggedLinkElementIds(t))
                        .Select(lid => lid.LinkedElementId == ElementId.InvalidElementId ? lid.HostElementId : lid.LinkedElementId)
                        .ToHashSet();

                    int tagged = 0;
                    int alreadyTagged = 0;

                    foreach (var elem in elements)
                    {
                        if (existingTagIds.Contains(elem.Id))
                        {
                            alreadyTagged++;
                            continue;
                        }

                        // The anchor is chosen in order: a location point, then the midpoint of a
                        // location curve, then, for rooms only, the centre of the room's view
                        // bounding box at its lowest Z.
                        XYZ point = null;

                        var loc = elem.Location as LocationPoint;
                        if (loc != null)
                            point = loc.Point;
                        else
                        {
                            var locCurve = elem.Location as LocationCurve;
                            if (locCurve != null)
                                point = locCurve.Curve.Evaluate(0.5, true);
                            else
                            {
                                var room = elem as Room;
                                if (room != null)
                                {
                                    var roomBBox = room.get_BoundingBox(view);
                                    if (roomBBox != null)
                                        point = new XYZ((roomBBox.Min.X + roomBBox.Max.X) / 2, (roomBBox.Min.Y + roomBBox.Max.Y) / 2, roomBBox.Min.Z);
                                }
                            }
                        }

                        if (point == null) continue;

                        try
                        {
                            var tag = IndependentTag.Create(doc, view.Id, new Reference(elem), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                            if (tag != null)
                            {
                                tagged++;
                                totalTagged++;
                            }
                        }
                        catch
                        {
                            // A failed creation is counted together with the already-tagged
                            // elements, so the "ya tenían" figure can include elements that simply
                            // could not be tagged.
                            alreadyTagged++;
                        }
                    }

                    if (tagged > 0 || alreadyTagged > 0)
                    {
                        // Produces lines such as "Puertas: 3 etiquetados(2 ya tenían)"; categories
                        // with nothing tagged and nothing already tagged are left out.
                        report.AppendLine($"{name}: {tagged} etiquetados{(alreadyTagged > 0 ? $"({alreadyTagged} ya tenían)" : "")}");
                    }

                    totalAlready += alreadyTagged;
                }

                report.AppendLine();
                report.AppendLine($"TOTAL: {totalTagged} etiquetas creadas");
                if (totalAlready > 0)
                    report.AppendLine($"{totalAlready} elementos ya etiquetados");

                return (true, report.ToString(), totalTagged, 0, totalTagged);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error al etiquetar: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Tag and Dimension Methods

        /// <summary>
        /// The uidoc argument is not used; dimensioning always works on the active view of the
        /// document.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) PlaceDimensionsInternal(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc)
        {
            return DimensionWallsInternal(doc);
        }

        /// <summary>
        /// Adds one dimension beside each of the first 15 walls in the active plan view. It uses as
        /// references those wall faces whose normal is nearly parallel to the wall's line.
        /// When no dimension can be built it still returns Ok, with the wall count in Datos and a
        /// hint to dimension by hand.
        /// </summary>
        private (bool Ok, string Message, int Transacciones, int Eventos, int Datos) DimensionWallsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                if (!(doc.ActiveView is ViewPlan plan))
                    return (false, "Esta funcion requiere una vista de planta activa.", 0, 0, 0);

                var walls = new FilteredElementCollector(doc, plan.Id)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType().OfType<Wall>().Where(w => w.Location is LocationCurve).ToList();
                if (!walls.Any())
                    return (false, "No hay muros en la vista activa.", 0, 0, 0);

                // The first DimensionType the collector returns is used, whatever its style.
                var dimType = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().FirstOrDefault();
                if (dimType == null)
                    return (false, "No hay tipos de cota disponibles.", 0, 0, 0);

                int created = 0;
                // ComputeReferences is required so that the faces returned carry references a
                // dimension can attach to.
                var opt = new Options { View = plan, ComputeReferences = true };

                // Take(15) caps the work per call; the message below reports Math.Min(walls.Count,
                // 15) as processed.
                foreach (var wall in walls.Take(15))
                {
                    try
                    {
                        var locCurve = wall.Location as LocationCurve;
                        // Curved walls are skipped, because the direction test below needs a
                        // single straight direction.
                        if (!(locCurve?.Curve is Line wl)) continue;
                        var refs = new ReferenceArray();
                        var geoElem = wall.get_Geometry(opt);
                        if (geoElem == null) continue;
                        foreach (var geoObj in geoElem)
                        {
                            if (!(geoObj is Solid s)) continue;
                            foreach (Face f in s.Faces)
                            {
                                if (f.Reference == null) continue;
                                var n = f.ComputeNormal(new UV(0.5, 0.5));
                                // |cross| < 0.1 keeps normals within about 6 degrees of the wall
                                // direction, either way. The normal is sampled once at the face's UV
                                // midpoint.
                                if (n.CrossProduct(wl.Direction).GetLength() < 0.1) refs.Append(f.Reference);
                            }
                        }
                        // A dimension needs at least two references, so walls yielding fewer are
                        // skipped.
                        if (refs.Size < 2) continue;
                        // For a wall running along (1, 0, 0), the cross product with Z is (0, -1,
                        // 0), so the dimension line is offset toward negative Y.
                        var perp = wl.Direction.CrossProduct(XYZ.BasisZ).Normalize();
                        var mid = wl.Evaluate(0.5, true);
                        // 1000.0 / 304.8 is about 3.28 model units of sideways offset from the
                        // wall midpoint.
                        var lp = mid + perp * (1000.0 / 304.8);
                        var dl = Line.CreateUnbound(lp, wl.Direction);
                        doc.Create.NewDimension(plan, dl, refs, dimType);
                        created++;
                    }
                    catch (System.Exception ex)
                    {
                        // A failure on one wall is logged and the loop continues with the next
                        // wall, so a single bad wall does not end the call.
                        Diagnostics2.ErrorLogger.LogException(
                            "Chat",
                            "ChatView.Commands.DimensionWallsInternal",
                            $"[ChatView.Commands] No se pudo crear una cota; se omite: {ex.Message}",
                            ex);
                    }
                }

                return created > 0
                    ? (true, $"{created} cota(s) creada(s) en '{plan.Name}'\nMuros procesados: {Math.Min(walls.Count, 15)}", created, 0, created)
                    : (true, $"Muros en vista: {walls.Count}\nLas referencias geometricas no pudieron extraerse automaticamente.\nUsa Anotar > Cota alineada > selecciona caras de muro.", 0, 0, walls.Count);
            }
            catch (System.Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion
    }
}
