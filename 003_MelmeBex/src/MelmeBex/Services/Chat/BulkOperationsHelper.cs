/*
 * Creates floor plans, ceiling plans and sheets in batches over levels, element groups, scope
 * boxes or rooms, and adds dimensions, tags and viewports to existing views. Each creating method
 * handles its inputs one at a time inside its own try/catch. It passes any failure to ErrorLogger
 * and moves on, so the returned list or count holds only the items that succeeded and may be
 * shorter than the input. Methods that add elements change the document, so Revit requires the
 * caller to hold an open transaction. The Has queries and GetFirstTitleBlockId only read, and
 * supply inputs such as the title block type id the sheet methods take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Services.Chat
{
    public static class BulkOperationsHelper
    {
        /// <summary>
        /// Makes one floor plan per level from the document's default floor plan view type, in the
        /// order the levels are given.
        /// </summary>
        public static List<ViewPlan> CreateFloorPlansByLevels(Document doc, List<Level> levels)
        {
            List<ViewPlan> list = new List<ViewPlan>();
            // Fetched once and shared by every level in the loop.
            ElementId elementId = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorPlanType);
            foreach (Level level in levels)
            {
                try
                {
                    ViewPlan viewPlan = ViewPlan.Create(doc, elementId, level.Id);
                    // View names must be unique in a Revit document, so a level whose name is
                    // already taken fails here and lands in the catch. The view made on the line
                    // above is then not in the returned list.
                    viewPlan.Name = "Planta - " + level.Name;
                    list.Add(viewPlan);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "BulkOperationsHelper.CreateFloorPlansByLevels", "Error creando vista para nivel " + level.Name + ": " + ex.Message, ex);
                }
            }
            return list;
        }

        /// <summary>
        /// Same loop as CreateFloorPlansByLevels but with the default ceiling plan type and a
        /// different prefix, so a floor plan and a ceiling plan for one level do not clash by name.
        /// </summary>
        public static List<ViewPlan> CreateCeilingPlansByLevels(Document doc, List<Level> levels)
        {
            List<ViewPlan> list = new List<ViewPlan>();
            ElementId elementId = doc.GetDefaultElementTypeId(ElementTypeGroup.CeilingPlanType);
            foreach (Level level in levels)
            {
                try
                {
                    ViewPlan viewPlan = ViewPlan.Create(doc, elementId, level.Id);
                    viewPlan.Name = "Techo - " + level.Name;
                    list.Add(viewPlan);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "BulkOperationsHelper.CreateCeilingPlansByLevels", "Error creando techo para nivel " + level.Name + ": " + ex.Message, ex);
                }
            }
            return list;
        }

        /// <summary>
        /// Creates one sheet per level with the given title block type, numbered from A-100 upward
        /// in the order of the levels, skipping numbers already held by a sheet.
        /// </summary>
        public static List<ViewSheet> CreateSheetsByLevels(Document doc, List<Level> levels, ElementId titleBlockId)
        {
            List<ViewSheet> list = new List<ViewSheet>();
            HashSet<string> usedNumbers = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Select(s => s.SheetNumber));
            int sheetNumber = 100;
            foreach (Level level in levels)
            {
                try
                {
                    ViewSheet viewSheet = ViewSheet.Create(doc, titleBlockId);
                    while (usedNumbers.Contains($"A-{sheetNumber}"))
                        sheetNumber++;
                    viewSheet.SheetNumber = $"A-{sheetNumber}";
                    viewSheet.Name = "Planta - " + level.Name;
                    list.Add(viewSheet);
                    // The counter moves only after the number and name are set, so a failing level
                    // uses no number: with three levels where the second throws, the sheets made
                    // are.
                    sheetNumber++;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "BulkOperationsHelper.CreateSheetsByLevels", "Error creando hoja para nivel " + level.Name + ": " + ex.Message, ex);
                }
            }
            return list;
        }

        /// <summary>
        /// Makes one sheet per distinct level among all instances of the category in the whole
        /// document, numbered prefix-100, prefix-101 and so on, skipping numbers already held by a
        /// sheet.
        /// </summary>
        public static List<ViewSheet> CreateSheetsByCategory(Document doc, BuiltInCategory category, ElementId titleBlockId, string prefix = "A")
        {
            List<ViewSheet> list = new List<ViewSheet>();
            HashSet<string> usedNumbers = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Select(s => s.SheetNumber));
            IList<Element> source = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType()
                .ToElements();
            // Grouping by LevelId puts every element without a level under one key. For that key
            // GetElement yields no Level, so the sheet name falls back to "Sin Nivel".
            var levelGroups = from e in source
                group e by e.LevelId;
            int sheetNumber = 100;
            // Groups come in the order their first element appears in the collector, so sheet
            // numbers follow that order rather than level elevation.
            foreach (var levelGroup in levelGroups)
            {
                try
                {
                    Level level = doc.GetElement(levelGroup.Key) as Level;
                    // LabelUtils gives the category's display name as Revit shows it, which
                    // becomes the first part of the sheet name.
                    string labelFor = LabelUtils.GetLabelFor(category);
                    ViewSheet viewSheet = ViewSheet.Create(doc, titleBlockId);
                    while (usedNumbers.Contains($"{prefix}-{sheetNumber}"))
                        sheetNumber++;
                    viewSheet.SheetNumber = $"{prefix}-{sheetNumber}";
                    viewSheet.Name = labelFor + " - " + (level?.Name ?? "Sin Nivel");
                    list.Add(viewSheet);
                    sheetNumber++;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "BulkOperationsHelper.CreateSheetsByCategory", "Error creando hoja por categoria: " + ex.Message, ex);
                }
            }
            return list;
        }

        /// <summary>
        /// For each element type among the category's instances visible in the view, tries to make
        /// one dimension string through up to ten of that type's point-based instances.
        /// </summary>
        public static List<Dimension> DimensionElementsByCategory(Document doc, View view, BuiltInCategory category)
        {
            List<Dimension> list = new List<Dimension>();
            try
            {
                // Scoping the collector to view.Id limits it to elements visible in that view.
                IList<Element> elements = new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType()
                    .ToElements();
                foreach (IGrouping<ElementId, Element> typeGroup in elements.GroupBy((Element e) => e.GetTypeId()))
                {
                    ReferenceArray referenceArray = new ReferenceArray();
                    // Take(10) caps the references per dimension. For example, a type with 14
                    // instances, 3 of them among its first ten not point-based, gives a dimension
                    // through 7 references. Each instance gives its center left/right plane, which
                    // lies across the dimension line; one without that plane is left out.
                    foreach (Element element in typeGroup.Take(10))
                    {
                        try
                        {
                            Reference reference = (element as FamilyInstance)?.GetReferences(FamilyInstanceReferenceType.CenterLeftRight).FirstOrDefault();
                            if (element.Location is LocationPoint && reference != null)
                            {
                                referenceArray.Append(reference);
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException("Chat", "BulkOperationsHelper.DimensionElementsByCategory", "[BulkOps] No se pudo agregar una referencia para la cota; se omite: " + ex.Message, ex);
                        }
                    }
                    // A dimension needs at least two references, so a type with zero or one
                    // point-based instance in its first ten gets none.
                    if (referenceArray.Size < 2)
                    {
                        continue;
                    }
                    try
                    {
                        // Every dimension uses this same line, from the origin 10 feet along X
                        // (Revit's internal unit is the foot), whatever the elements' positions.
                        Line line = Line.CreateBound(new XYZ(0.0, 0.0, 0.0), new XYZ(10.0, 0.0, 0.0));
                        Dimension dimension = doc.Create.NewDimension(view, line, referenceArray);
                        list.Add(dimension);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Chat", "BulkOperationsHelper.DimensionElementsByCategory", "[BulkOps] No se pudo crear una cota; se omite: " + ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-group handlers, such as in the
                // collector; dimensions already made stay in the returned list.
                ErrorLogger.LogException("Chat", "BulkOperationsHelper.DimensionElementsByCategory", "Error acotando categoria: " + ex.Message, ex);
            }
            return list;
        }

        /// <summary>
        /// Tags every point-based instance of the category visible in the view, tagging by
        /// category, horizontal and without a leader.
        /// </summary>
        public static List<IndependentTag> TagElementsByCategory(Document doc, View view, BuiltInCategory category)
        {
            List<IndependentTag> list = new List<IndependentTag>();
            try
            {
                IList<Element> elements = new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType()
                    .ToElements();
                foreach (Element element in elements)
                {
                    try
                    {
                        // Elements placed by a curve or with no location give null here and get no
                        // tag.
                        XYZ point = (element.Location as LocationPoint)?.Point;
                        if (point != null)
                        {
                            // The tag head sits at the element's own insertion point; an element
                            // whose tag creation throws is skipped and the rest still get tags.
                            IndependentTag tag = IndependentTag.Create(doc, view.Id, new Reference(element), addLeader: false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                            list.Add(tag);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Chat", "BulkOperationsHelper.TagElementsByCategory", "[BulkOps] No se pudo crear una etiqueta; se omite: " + ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "BulkOperationsHelper.TagElementsByCategory", "Error etiquetando categoria: " + ex.Message, ex);
            }
            return list;
        }

        /// <summary>
        /// Runs TagElementsByCategory on each view in turn and sums the tags made, so 5 tags in one
        /// view and 3 in another return 8.
        /// </summary>
        public static int TagElementsInMultipleViews(Document doc, List<View> views, BuiltInCategory category)
        {
            int total = 0;
            foreach (View view in views)
            {
                List<IndependentTag> list = TagElementsByCategory(doc, view, category);
                total += list.Count;
            }
            return total;
        }

        /// <summary>
        /// Pairs views with sheets in order, putting each eligible view on the next unused sheet at
        /// point (1,1), and returns how many viewports were made.
        /// </summary>
        public static int PlaceViewsOnSheets(Document doc, List<ViewSheet> sheets, List<View> views)
        {
            int placed = 0;
            int sheetIndex = 0;
            foreach (View view in views)
            {
                // Stops once the sheets run out, leaving any further views unplaced.
                if (sheetIndex >= sheets.Count)
                {
                    break;
                }
                try
                {
                    ViewSheet viewSheet = sheets[sheetIndex];
                    // Other view kinds, such as schedules or legends, are passed over without
                    // using up a sheet, since sheetIndex moves only after a viewport is made.
                    if (view is ViewPlan || view is View3D || view is ViewSection)
                    {
                        // A viewport is placed only if the document holds at least one title block
                        // element.
                        ElementId elementId = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElementId();
                        if (elementId != ElementId.InvalidElementId)
                        {
                            // If Viewport.Create throws, for example because the view is already
                            // on a sheet, the sheet index does not advance and the next view tries
                            // the same sheet.
                            Viewport.Create(doc, viewSheet.Id, view.Id, new XYZ(1.0, 1.0, 0.0));
                            placed++;
                            sheetIndex++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "BulkOperationsHelper.PlaceViewsOnSheets", "Error colocando vista en hoja: " + ex.Message, ex);
                }
            }
            return placed;
        }

        /// <summary>
        /// OST_VolumeOfInterest is the category Revit uses for scope boxes, so this returns every
        /// scope box instance.
        /// </summary>
        public static List<Element> GetAllScopeBoxes(Document doc)
        {
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType()
                .ToList();
        }

        /// <summary>
        /// Builds one floor plan for each pairing of scope box and level, so 2 boxes and 3 levels
        /// give 6 views. They are grouped by box and ordered by rising elevation within each box.
        /// </summary>
        public static List<ViewPlan> CreateViewsByScopeBoxes(Document doc, List<Element> scopeBoxes)
        {
            List<ViewPlan> list = new List<ViewPlan>();
            ElementId elementId = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorPlanType);
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy((Level l) => l.Elevation)
                .ToList();
            foreach (Element scopeBox in scopeBoxes)
            {
                foreach (Level level in levels)
                {
                    try
                    {
                        ViewPlan viewPlan = ViewPlan.Create(doc, elementId, level.Id);
                        viewPlan.Name = "SB-" + scopeBox.Name + " - " + level.Name;
                        // VIEWER_VOLUME_OF_INTEREST_CROP is the view's scope box parameter, and
                        // assigning the box's id crops the view to it. It is set only when present
                        // and writable; otherwise the view keeps its default extent.
                        Parameter parameter = viewPlan.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                        if (parameter != null && !parameter.IsReadOnly)
                        {
                            parameter.Set(scopeBox.Id);
                        }
                        list.Add(viewPlan);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Chat", "BulkOperationsHelper.CreateViewsByScopeBoxes", "Error creando vista para scope box: " + ex.Message, ex);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Creates one floor plan per room with area above zero, on the room's level and cropped to
        /// the room's bounding box.
        /// </summary>
        public static List<ViewPlan> CreateViewsByRooms(Document doc)
        {
            List<ViewPlan> list = new List<ViewPlan>();
            ElementId elementId = doc.GetDefaultElementTypeId(ElementTypeGroup.FloorPlanType);
            IEnumerable<Autodesk.Revit.DB.Architecture.Room> rooms = (from r in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.Architecture.Room>()
                where r.Area > 0.0
                select r).ToList();
            foreach (Autodesk.Revit.DB.Architecture.Room room in rooms)
            {
                try
                {
                    Level level = doc.GetElement(room.LevelId) as Level;
                    // A room whose level is not found is skipped without a log entry.
                    if (level == null)
                    {
                        continue;
                    }
                    ViewPlan viewPlan = ViewPlan.Create(doc, elementId, level.Id);
                    viewPlan.Name = "Habitacion - " + room.Number + " " + room.Name;
                    // Passing null asks for the room's model-space bounding box rather than one
                    // tied to a view.
                    BoundingBoxXYZ boundingBoxXYZ = room.get_BoundingBox(null);
                    if (boundingBoxXYZ != null)
                    {
                        // A room with no bounding box keeps the full, uncropped level view.
                        viewPlan.CropBoxActive = true;
                        viewPlan.CropBox = boundingBoxXYZ;
                    }
                    list.Add(viewPlan);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "BulkOperationsHelper.CreateViewsByRooms", "Error creando vista para habitacion: " + ex.Message, ex);
                }
            }
            return list;
        }

        public static bool HasLevels(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Any();
        }

        public static bool HasScopeBoxes(Document doc)
        {
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType()
                .Any();
        }

        /// <summary>
        /// Checks for title block types (FamilySymbol), the kind of id ViewSheet.Create takes, not
        /// title blocks placed on sheets.
        /// </summary>
        public static bool HasTitleBlocks(Document doc)
        {
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol))
                .Any();
        }

        /// <summary>
        /// Returns the first title block type found, or InvalidElementId when the document has
        /// none.
        /// </summary>
        public static ElementId GetFirstTitleBlockId(Document doc)
        {
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol))
                .FirstElementId();
        }
    }
}
