/*
 * Builds Revit views and annotation elements for the chat window's quick commands: a section
 * around the whole model, numbered sheets, a copy of a legend, a 1 m filled square, a 3 m
 * horizontal model line, a view filter, and floor plans for levels that have none. Each method
 * takes the Revit document, picks the first suitable type it finds, and creates or changes
 * elements directly. Revit only allows these changes inside an open transaction, so callers must
 * open one before calling. Every method returns the same tuple of success flag, Spanish message,
 * created, modified and total counts. Exceptions are caught inside each method and come back as a
 * failed tuple with all counts at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Annotations;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // =====================================================================
        // COMANDOS RÁPIDOS - Geometría y Documentación
        // =====================================================================

        #region Crear Sección Longitudinal/Transversal - Igual que Create Section

        /// <summary>
        /// Crea una sección que abarca TODOS los elementos visibles en la vista.
        /// Igual que el comando "Create Section" de Revit pero automático.
        /// Uso: crear sección, section, seccion longitudinal, crear sección transversal
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateSectionInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            // Works in three stages: it merges the bounding boxes of all model elements into one
            // extent, pads that extent, then places a section box centred on it and oriented by
            // the requested direction. Any exception from collection, creation or naming (apart
            // from the rename itself) returns false with zero counts.
            try
            {
                // Obtener tipo de sección
                var sectionType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);

                // This check comes first so that nothing is created in a project with no section
                // view family type. The first matching type in collector order is used.
                if (sectionType == null)
                    return (false, "No se encontró tipo de vista de sección", 0, 0, 0);

                // Determinar orientación: transversal o longitudinal
                string orientation = parameters.TryGetValue("orientation", out var orig) ? orig?.ToString()?.ToLower() : "longitudinal";
                // The match ignores case because of ToLower. An absent key gives "longitudinal". A
                // key whose value is null gives null. In both cases, and for any other text, the
                // section is longitudinal.
                bool isTransverse = orientation == "transversal" || orientation == "transverse";

                // Obtener bounding box de todos los elementos en el proyecto
                var allElements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category != null)
                    .ToList();

                // The minimums start at MaxValue and the maximums at MinValue so that the first
                // real box replaces them. If no element has a box, minX stays at MaxValue, and the
                // check below uses that as its signal.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                foreach (var elem in allElements)
                {
                    // A null view argument asks for the element's model-space box. Elements with
                    // no geometry return null and are skipped, so they do not pull the extent
                    // toward the origin.
                    var bb = elem.get_BoundingBox(null);
                    if (bb != null)
                    {
                        minX = Math.Min(minX, bb.Min.X);
                        minY = Math.Min(minY, bb.Min.Y);
                        minZ = Math.Min(minZ, bb.Min.Z);
                        maxX = Math.Max(maxX, bb.Max.X);
                        maxY = Math.Max(maxY, bb.Max.Y);
                        maxZ = Math.Max(maxZ, bb.Max.Z);
                    }
                }

                // Si no hay elementos con bounding box, usar dimensiones por defecto
                if (minX == double.MaxValue)
                {
                    // Values are divided by 0.3048 because Revit's internal length unit is feet.
                    // For example, 5 m becomes about 16.40 ft, so the default extent is about 32.8
                    // ft square and 32.8 ft tall.
                    minX = -5.0 / 0.3048; // 5m en pies
                    maxX = 5.0 / 0.3048;
                    minY = -5.0 / 0.3048;
                    maxY = 5.0 / 0.3048;
                    minZ = 0;
                    maxZ = 10.0 / 0.3048; // 10m altura en pies
                }

                // Margen de 2m (6.56 pies) para asegurar que todo quede dentro
                double margin = 2.0 / 0.3048; // 2m en pies

                // The pad is applied on every side, so each span grows by 4 m in total. For
                // example, walls spanning X from 0 to 20 m become −2 to 22 m, which gives a width
                // of 24 m (about 78.74 ft).
                minX -= margin;
                minY -= margin;
                minZ -= margin;
                maxX += margin;
                maxY += margin;
                maxZ += margin;

                // Crear bounding box para la sección
                var sectionBox = new BoundingBoxXYZ();

                // Centro de la sección
                double centerX = (minX + maxX) / 2.0;
                double centerY = (minY + maxY) / 2.0;
                double centerZ = (minZ + maxZ) / 2.0;

                // Orientación según tipo de sección:
                // - Transversal: la sección ve en dirección Y (cortando a través del edificio)
                //   El AREA visible es X (ancho) x Z (alto)
                // - Longitudinal: la sección ve en dirección X (a lo largo del edificio)
                //   El AREA visible es Y (ancho) x Z (alto)

                double width, depth, height;
                Transform transform;

                // Both branches build an orthonormal frame where BasisX × BasisY = BasisZ. In the
                // transverse frame, X × Z = −Y. In the longitudinal frame, Y × Z = X. Local X runs
                // across the view, local Y is vertical, and local Z is the cut depth.
                if (isTransverse)
                {
                    // Sección TRANSVERSAL: vista hacia Y
                    // Ancho = X, Alto = Z, Profundidad = Y
                    // Para VER X, miramos en dirección Y (ViewDir = -Y)
                    // El transform debe orientar X -> right, Z -> up, Y -> profundidad
                    width = maxX - minX;   // X en pies
                    depth = maxZ - minZ;     // Z (altura) en pies -> se usa como "alto" en la vista
                    height = maxY - minY;    // Y en pies -> se usa como profundidad

                    // Crear transform para vista transversal
                    transform = Transform.Identity;
                    // The origin is the centre of the padded extent, so the box's half-extents
                    // below reach exactly to its edges.
                    transform.Origin = new XYZ(centerX, centerY, centerZ);
                    transform.BasisX = XYZ.BasisX;     // X a la derecha
                    transform.BasisY = XYZ.BasisZ;     // Z hacia arriba
                    transform.BasisZ = XYZ.BasisY.Negate(); // -Y hacia adentro (cortando el edificio)
                }
                else
                {
                    // Sección LONGITUDINAL: vista hacia X
                    // Ancho = Y, Alto = Z, Profundidad = X
                    width = maxY - minY;  // Y en pies
                    depth = maxZ - minZ;   // Z en pies (alto)
                    height = maxX - minX;  // X en pies (profundidad)

                    // Crear transform para vista longitudinal
                    transform = Transform.Identity;
                    transform.Origin = new XYZ(centerX, centerY, centerZ);
                    transform.BasisX = XYZ.BasisY;     // Y a la derecha
                    transform.BasisY = XYZ.BasisZ;     // Z hacia arriba
                    transform.BasisZ = XYZ.BasisX;     // X hacia afuera
                }

                // Min and Max are local to this transform. Local Y takes the vertical span (held
                // in depth) and local Z takes the horizontal span through the model (held in
                // height), each centred on zero.
                sectionBox.Transform = transform;

                // El bounding box está centrado en el origen del transform
                sectionBox.Min = new XYZ(-width / 2.0, -depth / 2.0, -height / 2.0);
                sectionBox.Max = new XYZ(width / 2.0, depth / 2.0, height / 2.0);

                // Crear la sección
                var section = ViewSection.CreateSection(doc, sectionType.Id, sectionBox);

                // Nombre único
                var existingSections = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSection))
                    .Cast<ViewSection>()
                    .Select(v => v.Name)
                    .ToList();

                // Nombre según orientación: "Sección Transversal N" o "Sección Longitudinal N"
                int numero = 1;
                string newName = isTransverse ? $"Sección Transversal {numero}" : $"Sección Longitudinal {numero}";
                // List.Contains compares names exactly, including case. For example, if "Sección
                // Longitudinal 1" and "Sección Longitudinal 2" already exist, the loop settles on
                // 3. The list includes the section just created, which still has Revit's default
                // name.
                while (existingSections.Contains(newName))
                {
                    numero++;
                    newName = isTransverse ? $"Sección Transversal {numero}" : $"Sección Longitudinal {numero}";
                }

                // A rename failure is logged but not fatal, so the section stays in the document
                // and the method still reports success.
                try { section.Name = newName; }
                catch (Exception nameEx)
                {
                    ErrorLogger.LogException("Chat", "ChatView.Commands.CreateSectionInternal", nameEx);
                }

                // Configurar nivel de detalle de la vista a Fino
                var detailLevelParam = section.get_Parameter(BuiltInParameter.VIEW_DETAIL_LEVEL);
                // The guard skips the write when the parameter is missing or read-only, for
                // example when the view's settings lock it. The section is then kept at its type's
                // detail level.
                if (detailLevelParam != null && !detailLevelParam.IsReadOnly)
                {
                    detailLevelParam.Set(3); // Fino
                }

                string orientationName = isTransverse ? "Transversal" : "Longitudinal";
                // Widths are converted back from feet to metres and shown to two decimals. The
                // counts report one created element.
                return (true, $"Sección creada exitosamente\nNombre: {newName}\nOrientación: {orientationName}\n" +
                    $"Dimensiones: {width * 0.3048:F2}m x {depth * 0.3048:F2}m\n" +
                    $"Profundidad: {height * 0.3048:F2}m", 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error al crear sección: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Crear Láminas/Conjunto Láminas
        /// <summary>
        /// Crea láminas nuevas en el proyecto.
        /// Uso: crear lamina, crear lámina nueva, nueva lamina, crear 5 láminas, crear lamina con cuadro
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateSheetsInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // Uses the first title block type the collector returns. The user cannot choose
                // which title block is used.
                var titleblock = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .FirstOrDefault();

                if (titleblock == null)
                    return (false, "No se encontró cuadro de rotulación", 0, 0, 0);

                // Revit refuses to place instances of an inactive family symbol, so the title
                // block is activated before the first sheet is created.
                if (!titleblock.IsActive)
                    titleblock.Activate();

                // A value that cannot be converted to an integer throws, and the catch below
                // reports the failure. A count of zero or less skips the loop and returns success
                // with zero sheets.
                int count = Convert.ToInt32(parameters.GetValueOrDefault("Count", 1));
                string prefix = parameters.GetValueOrDefault("Prefix", "A")?.ToString();

                var usedNumbers = new HashSet<string>(new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);

                int created = 0;
                int n = 0;
                for (int i = 1; i <= count; i++)
                {
                    var sheet = ViewSheet.Create(doc, titleblock.Id);
                    // The D2 format pads to two digits. With prefix "A", sheet 3 becomes "A03" and
                    // sheet 100 becomes "A100". Numbers already used in the document are skipped,
                    // so a later call continues after the existing sheets.
                    do { n++; } while (usedNumbers.Contains($"{prefix}{n:D2}"));
                    sheet.SheetNumber = $"{prefix}{n:D2}";
                    sheet.Name = $"Lámina {n}";
                    created++;
                }

                return (true, $"{created} lámina(s) creada(s)", created, 0, created);
            }
            catch (Exception ex)
            {
                return (false, $"Error al crear láminas: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Informa cuántas láminas hay disponibles para un conjunto.
        /// Uso: crear conjunto de laminas, crear sheet set
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateSheetSetInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // Only counts the sheets, including every ViewSheet element. It creates and
                // changes nothing, which is why Created is 0 and the count goes in Total.
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .ToList();

                return (true, $"Conjunto de {sheets.Count} láminas disponibles", 0, 0, sheets.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Crear Leyenda

        /// <summary>
        /// Crea una leyenda duplicando una existente.
        /// Las leyendas nuevas son vistas vacías - usar como base.
        /// Uso: crear leyenda, nueva leyenda, crear legend
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateLegendInternal(Document doc)
        {
            try
            {
                // Templates are excluded so that only real legend views can serve as the source. A
                // legend cannot be created from nothing here, so at least one must already exist.
                var legends = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.ViewType == ViewType.Legend && !v.IsTemplate)
                    .ToList();

                if (!legends.Any())
                {
                    return (false, "No hay leyendas existentes para duplicar.\n\n" +
                        "Crea la primera leyenda manualmente:\n" +
                        "Vista > Crear > Leyenda\n\n" +
                        "Luego usa este comando para duplicar leyendas rapidamente.", 0, 0, 0);
                }

                // The source is whichever legend the collector returns first.
                var baseLeg = legends.First();
                // The Duplicate option copies the view itself. It does not copy detailing the way
                // ViewDuplicateOption.WithDetailing does.
                var newId = baseLeg.Duplicate(ViewDuplicateOption.Duplicate);
                var newLeg = doc.GetElement(newId) as View;

                // The number is the existing legend count plus one, padded to two digits, followed
                // by a day/month stamp. For example, two existing legends give "Leyenda 03 -
                // dd/MM". If that name is already taken, the rename throws and the copy keeps
                // Revit's default name.
                string newName = $"Leyenda {legends.Count + 1:D2} - {DateTime.Now:dd/MM}";
                try { if (newLeg != null) newLeg.Name = newName; }
                catch (Exception nameEx)
                {
                    ErrorLogger.LogException("Chat", "ChatView.Commands.CreateLegendInternal", nameEx);
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("LEYENDA CREADA");
                sb.AppendLine($"Nombre: {newName}");
                sb.AppendLine($"Duplicada de: {baseLeg.Name}");
                sb.AppendLine($"Leyendas totales: {legends.Count + 1}");

                return (true, sb.ToString(), 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Crear Región Pintada
        /// <summary>
        /// Crea una región rellena (pintada) de 1m x 1m en la vista activa.
        /// Uso: crear region pintada, region rellena, filled region
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateFilledRegionInternal(
            Document doc, UIDocument? uidoc)
        {
            try
            {
                var activeView = doc.ActiveView;
                // Only 3D views are rejected here. Any other active view type is allowed through
                // to FilledRegion.Create.
                if (activeView == null || activeView.ViewType == ViewType.ThreeD)
                    return (false, "Esta funcion requiere una vista 2D activa (planta, alzado, seccion).", 0, 0, 0);

                var filledRegionTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilledRegionType))
                    .Cast<FilledRegionType>()
                    .ToList();

                if (!filledRegionTypes.Any())
                    return (false, "No hay tipos de region rellena disponibles en el proyecto.", 0, 0, 0);

                var regionType = filledRegionTypes.First();

                // Half of 1 m is converted to feet (about 1.64 ft), so each side of the square is
                // 1 m.
                double halfSize = 0.5 / 0.3048;

                // The corners are listed counter-clockwise in the view plane, around the point of
                // that plane nearest the model origin rather than the visible part of the view.
                var right = activeView.RightDirection;
                var up = activeView.UpDirection;
                var center = activeView.ViewDirection.Multiply(activeView.ViewDirection.DotProduct(activeView.Origin));
                var pts = new XYZ[]
                {
                    center - right * halfSize - up * halfSize,
                    center + right * halfSize - up * halfSize,
                    center + right * halfSize + up * halfSize,
                    center - right * halfSize + up * halfSize
                };

                var curveLoop = new CurveLoop();
                for (int i = 0; i < 4; i++)
                {
                    // The modulo closes the loop: i = 3 joins pts[3] back to pts[0], so the four
                    // segments form one closed CurveLoop.
                    curveLoop.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
                }

                // The region uses the first filled region type found. It is owned by the active
                // view and appears only there.
                FilledRegion.Create(doc, regionType.Id, activeView.Id,
                    new List<CurveLoop> { curveLoop });

                return (true, $"Region rellena creada en '{activeView.Name}'\n" +
                    $"Tipo: {regionType.Name}\n" +
                    $"Tamano: 1m x 1m centrada en el origen\n" +
                    $"Muevela a la posicion deseada con Modificar > Mover", 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Crear Línea de Separación
        /// <summary>
        /// Crea una linea de separacion visual entre ambientes (no es una separacion logica de Room).
        /// Para separar ambientes logicamente, usar Room Separation tool en Revit.
        /// Uso: crear separacion ambiente, separacion de espacios, room separation line
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateRoomSeparationInternal(
            Document doc, UIDocument? uidoc)
        {
            try
            {
                // The cast returns null for any view that is not a ViewPlan, such as sections or
                // 3D views, and the method then stops.
                var activeView = doc.ActiveView as ViewPlan;
                if (activeView == null)
                    return (false, "Esta funcion requiere una vista de planta activa.", 0, 0, 0);

                // A plan without an associated level falls back to the lowest level by elevation.
                var level = doc.GetElement(activeView.GenLevel?.Id ?? ElementId.InvalidElementId) as Level;
                if (level == null)
                {
                    level = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .FirstOrDefault();
                }

                if (level == null)
                    return (false, "No se encontro nivel para crear la linea de separacion.", 0, 0, 0);

                // The sketch plane is horizontal at the level's elevation. Both endpoints below
                // use that same Z so the line lies in the plane, which NewModelCurve requires.
                var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation));
                var sketchPlane = SketchPlane.Create(doc, plane);

                // Half of 3 m in feet. The line runs along the X axis at y = 0, from −1.5 m to
                // +1.5 m.
                double halfLength = 1.5 / 0.3048;
                var start = new XYZ(-halfLength, 0, level.Elevation);
                var end = new XYZ(halfLength, 0, level.Elevation);

                var line = Line.CreateBound(start, end);

                // Creates a model curve on the sketch plane. The summary text calls it a room
                // separation line.
                doc.Create.NewModelCurve(line, sketchPlane);

                // Counts whatever elements are in the room separation lines category after the
                // curve is created. This number is shown only in the message.
                var separations = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_RoomSeparationLines)
                    .WhereElementIsNotElementType()
                    .GetElementCount();

                return (true, $"Linea de separacion de ambiente creada\n" +
                    $"Nivel: {level.Name}\n" +
                    $"Longitud: 3m (centrada en el origen)\n" +
                    $"Total lineas de separacion: {separations}\n\n" +
                    $"Muevela y ajusta su longitud con Modificar.", 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Crear Filtro de Vista
        /// <summary>
        /// Crea un filtro para controlar la visibilidad de elementos en la vista activa.
        /// Uso: crear filtro vista, filtro de vista, view filter
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateViewFilterInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // The filter name is taken from "FilterName", then "name", then a timestamp of the
                // form Filtro_yyyyMMdd_HHmmss. Revit rejects duplicate filter names, so an
                // existing name throws and the catch returns false.
                string filterName = parameters.GetValueOrDefault("FilterName")?.ToString()
                    ?? parameters.GetValueOrDefault("name")?.ToString()
                    ?? $"Filtro_{DateTime.Now:yyyyMMdd_HHmmss}";

                // Lowercasing makes the keyword checks below ignore case. A missing category
                // leaves the string null, which the IsNullOrEmpty check handles.
                string category = parameters.GetValueOrDefault("Category")?.ToString()?.ToLower();

                var categories = new List<ElementId>();
                if (!string.IsNullOrEmpty(category))
                {
                    // Only the first matching keyword in this order counts. For example, "muro y
                    // puerta" yields walls alone, because the checks stop at the first match.
                    if (category.Contains("muro") || category.Contains("wall"))
                        categories.Add(new ElementId(BuiltInCategory.OST_Walls));
                    else if (category.Contains("puerta") || category.Contains("door"))
                        categories.Add(new ElementId(BuiltInCategory.OST_Doors));
                    else if (category.Contains("ventana") || category.Contains("window"))
                        categories.Add(new ElementId(BuiltInCategory.OST_Windows));
                    else if (category.Contains("piso") || category.Contains("floor"))
                        categories.Add(new ElementId(BuiltInCategory.OST_Floors));
                }

                // If no keyword matched, or no category was given, the filter defaults to walls.
                // The category list is therefore never empty.
                if (!categories.Any())
                    categories.Add(new ElementId(BuiltInCategory.OST_Walls));

                // The filter is created with categories only and no rules. It is not added to any
                // view, which the message explains to the user.
                var filter = ParameterFilterElement.Create(doc, filterName, categories);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("FILTRO DE VISTA CREADO");
                sb.AppendLine();
                sb.AppendLine($"Nombre: {filterName}");
                sb.AppendLine();
                sb.AppendLine("Para aplicar el filtro:");
                sb.AppendLine("1. Vista > Visibilidad/Graficos (VG)");
                sb.AppendLine("2. Pestana Filtros > Anadir");
                sb.AppendLine("3. Seleccione el filtro creado");

                return (true, sb.ToString(), 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Crear Plantas de Piso
        /// <summary>
        /// Crea plantas de piso (Floor Plans) para todos los niveles que no tienen una.
        /// Uso: crear plantas de piso, plantas por nivel, todas las plantas
        /// </summary>
        private (bool Success, string Message, int Created, int Modified, int Total) CreateAllFloorPlansInternal(Document doc)
        {
            try
            {
                // Levels are sorted by elevation so the created and skipped lists in the message
                // read from the lowest floor up.
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                if (!levels.Any())
                    return (false, "No se encontraron niveles en el proyecto", 0, 0, 0);

                // New plans use the first floor plan view family type found.
                var floorPlanType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);

                if (floorPlanType == null)
                    return (false, "No se encontró tipo de vista de planta", 0, 0, 0);

                int created = 0;
                var createdViews = new List<string>();
                var existingViews = new List<string>();

                // Only non-template floor plans count toward their level. A level that has only a
                // ceiling or area plan therefore still gets a floor plan.
                var floorPlansByLevel = new Dictionary<ElementId, ViewPlan>();
                foreach (var plan in new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>())
                {
                    if (plan.IsTemplate || plan.ViewType != ViewType.FloorPlan)
                        continue;

                    // Plans with no associated level give null here and are skipped, so they never
                    // mark a level as covered.
                    var levelId = plan.GenLevel?.Id;
                    if (levelId == null)
                        continue;

                    // Only the first plan seen for each level is kept. Whether a plan exists is
                    // all that matters later.
                    if (!floorPlansByLevel.ContainsKey(levelId))
                        floorPlansByLevel[levelId] = plan;
                }

                // Each level gets at most one new plan. Running the command again creates nothing
                // for levels covered by the first run.
                foreach (var level in levels)
                {
                    floorPlansByLevel.TryGetValue(level.Id, out var floorPlanForLevel);

                    if (floorPlanForLevel == null)
                    {
                        // The plan is created on the level with Revit's default view name.
                        var newView = ViewPlan.Create(doc, floorPlanType.Id, level.Id);
                        created++;
                        createdViews.Add(level.Name);
                    }
                    else
                    {
                        existingViews.Add(level.Name);
                    }
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("PLANTAS DE PISO CREADAS");
                sb.AppendLine();

                if (createdViews.Any())
                {
                    sb.AppendLine("VISTAS CREADAS:");
                    foreach (var v in createdViews)
                        sb.AppendLine($"- {v}");
                }

                if (existingViews.Any())
                {
                    sb.AppendLine();
                    sb.AppendLine("OMITIDOS (ya existentes):");
                    foreach (var v in existingViews)
                        sb.AppendLine($"- {v}");
                }

                sb.AppendLine();
                // For example, four levels with one existing plan give "3 vistas creadas de 4
                // niveles".
                sb.AppendLine($"RESULTADO: {created} vistas creadas de {levels.Count} niveles");

                // Total reports the number of views created, not the number of levels.
                return (true, sb.ToString(), created, 0, created);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion
    }
}
