/*
 * Builds plain-text reports for the chat window from the open Revit document and the current
 * selection. The helpers count structural elements and the rebar tied to them, list one element's
 * parameters, write one parameter value to many selected elements, copy values from the first
 * selected element to the rest, and list or bind a shared text parameter. Each helper returns the
 * same tuple: a success flag, the report text and three counters whose meaning differs per method.
 * Any exception is turned into a failed tuple with the message rather than rethrown. The parameter
 * writes and the binding insert change the document but start no transaction here, so the caller
 * must already have one open on doc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Annotations;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        // Generador de armadura estructural
        private (bool Success, string Output, int Count1, int Count2, int Count3) GenerateReinforcementInternal(Document doc)
        {
            // Only reads the model; nothing is created or changed. Count1 and Count2 are always 0,
            // and Count3 carries the element total.
            try
            {
                StringBuilder sb = new StringBuilder();

                // The Cast assumes every non-type element in the structural column and framing
                // categories is a FamilyInstance.
                List<FamilyInstance> columns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();

                List<FamilyInstance> beams = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();

                // Foundations stay as plain Element, so any element kind in that category is
                // counted.
                List<Element> footings = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType()
                    .ToList();

                // Floors whose type is a foundation slab are left out. Only the remaining floors
                // are reported as structural slabs.
                List<Floor> slabs = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType()
                    .OfType<Floor>()
                    .Where(f => !f.FloorType.IsFoundationSlab)
                    .ToList();

                List<Element> existingRebar = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rebar)
                    .WhereElementIsNotElementType()
                    .ToList();

                // Bar and cover types are element types, so they are collected by class with no
                // instance filter.
                List<RebarBarType> rebarTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .ToList();

                List<RebarCoverType> coverTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarCoverType))
                    .Cast<RebarCoverType>()
                    .ToList();

                sb.AppendLine("ANALISIS DE ARMADURA ESTRUCTURAL");
                sb.AppendLine();
                sb.AppendLine("ELEMENTOS ESTRUCTURALES:");
                sb.AppendLine($"  Columnas estructurales: {columns.Count}");
                sb.AppendLine($"  Vigas estructurales:    {beams.Count}");
                sb.AppendLine($"  Losas estructurales:    {slabs.Count}");
                sb.AppendLine($"  Cimentaciones:          {footings.Count}");
                sb.AppendLine();
                sb.AppendLine($"ARMADURAS EXISTENTES: {existingRebar.Count}");
                sb.AppendLine($"TIPOS DE BARRA:       {rebarTypes.Count}");
                sb.AppendLine($"RECUBRIMIENTOS:       {coverTypes.Count}");
                sb.AppendLine();

                // Verificar qué elementos tienen armadura - optimizado con HashSet
                HashSet<ElementId> elementsWithRebar = new HashSet<ElementId>(
                    existingRebar
                        .Select(r => r.LookupParameter("Selecciona el elemento a Reforzar")?.AsElementId())
                        .Where(id => id != ElementId.InvalidElementId));

                // The set holds the element ids read from each rebar's "Selecciona el elemento a
                // Reforzar" parameter, with invalid ids dropped. A column or beam counts as
                // reinforced if any rebar points at it. Several bars on one host collapse to a
                // single entry, so a beam with 12 bars still adds only 1.
                int columnsWithRebar = columns.Count(c => elementsWithRebar.Contains(c.Id));
                int beamsWithRebar = beams.Count(b => elementsWithRebar.Contains(b.Id));

                sb.AppendLine("COBERTURA DE ARMADO:");
                sb.AppendLine($"  Columnas con armadura: {columnsWithRebar}/{columns.Count}");
                sb.AppendLine($"  Vigas con armadura:    {beamsWithRebar}/{beams.Count}");
                sb.AppendLine();

                // Sugerencias
                if (columns.Count > 0 || beams.Count > 0)
                {
                    // Example: 10 columns with 7 matched gives 3, and one warning line is printed.
                    // Zero skips the line.
                    int columnsWithoutRebar = columns.Count - columnsWithRebar;
                    int beamsWithoutRebar = beams.Count - beamsWithRebar;

                    if (columnsWithoutRebar > 0)
                        sb.AppendLine($"ATENCION: {columnsWithoutRebar} columna(s) sin armadura.");
                    if (beamsWithoutRebar > 0)
                        sb.AppendLine($"ATENCION: {beamsWithoutRebar} viga(s) sin armadura.");

                    sb.AppendLine();
                }

                // Mostrar tipos de barra disponibles
                if (rebarTypes.Any())
                {
                    sb.AppendLine("TIPOS DE BARRA DISPONIBLES:");
                    // At most eight bar types are listed, in collector order.
                    foreach (var type in rebarTypes.Take(8))
                    {
                        Parameter? diameterParam = type.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
                        // The stored diameter is in Revit's internal feet and is converted to
                        // millimetres. For example, 0.0525 ft × 304.8 = 16.002, printed as "16mm".
                        string diameter = diameterParam != null ? $" (d={diameterParam.AsDouble() * 304.8:F0}mm)" : "";
                        sb.AppendLine($"  {type.Name}{diameter}");
                    }
                    sb.AppendLine();
                }

                sb.AppendLine("PARA ARMAR AUTOMATICAMENTE:");
                sb.AppendLine("  Seleccione un elemento > Estructura > Armadura > Armadura");
                sb.AppendLine("  O use Dynamo con 'Rebar.ByCurve' para armado masivo");

                // Footings and slabs are included in this total even though coverage above is only
                // worked out for columns and beams.
                int totalElements = columns.Count + beams.Count + footings.Count + slabs.Count;

                return (true, sb.ToString(), 0, 0, totalElements);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // ===== PARÁMETROS COMMANDS =====

        private (bool Success, string Output, int Count1, int Count2, int Count3) ListParametersInternal(Document doc, UIDocument uidoc)
        {
            try
            {
                // Only the first selected id is used. Any further selected elements are ignored.
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                if (!selectedIds.Any())
                    return (false, "Seleccione un elemento para listar sus parámetros", 0, 0, 0);

                var element = doc.GetElement(selectedIds.First());
                // The type is looked up from the type id. The cast gives null when the element has
                // no type, and the type section is then skipped.
                var elementType = doc.GetElement(element.GetTypeId()) as ElementType;

                var sb = new StringBuilder();
                sb.AppendLine($"PARÁMETROS DEL ELEMENTO");
                sb.AppendLine();
                sb.AppendLine($"ELEMENTO: {element.Name}");
                sb.AppendLine($"ID: {ModelExtensions.ElementIdToInt(element.Id)}");
                sb.AppendLine($"Categoría: {element.Category?.Name ?? "Sin categoría"}");
                sb.AppendLine($"Tipo: {elementType?.Name ?? "N/A"}");
                sb.AppendLine();

                // Parámetros de instancia
                sb.AppendLine("PARÁMETROS DE INSTANCIA:");
                // Parameters without a value are dropped, and the rest are sorted by definition
                // name so the output order is stable.
                var instanceParams = element.Parameters.Cast<Parameter>()
                    .Where(p => p.HasValue)
                    .OrderBy(p => p.Definition.Name)
                    .ToList();

                int count = 0;
                foreach (var param in instanceParams.Take(25))
                {
                    // The formatted display string is tried first, then the raw string. Doubles
                    // with neither fall back to the internal value at four decimals, for example
                    // 0.32808 shown as "0.3281".
                    string value = param.AsValueString() ?? param.AsString() ?? "";
                    if (param.StorageType == StorageType.Double && string.IsNullOrEmpty(value))
                        value = param.AsDouble().ToString("F4");

                    // Names over 30 characters are cut to 27 plus "...". For example, a
                    // 35-character name becomes exactly 30 characters, then is left-padded into a
                    // 32-wide column.
                    string shortName = param.Definition.Name.Length > 30
                        ? param.Definition.Name.Substring(0, 27) + "..."
                        : param.Definition.Name;

                    sb.AppendLine($" {shortName,-32} = {value}");
                    count++;
                }

                // Only the first 25 instance parameters are printed. A line reports how many more
                // there are, for example 40 gives "... y 15".
                if (instanceParams.Count > 25)
                    sb.AppendLine($"... y {instanceParams.Count - 25} parámetros más");

                // Parámetros de tipo
                if (elementType != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("PARÁMETROS DE TIPO:");
                    // At most 15 type parameters are shown. There is no "more" line and no double
                    // fallback for them.
                    var typeParams = elementType.Parameters.Cast<Parameter>()
                        .Where(p => p.HasValue)
                        .OrderBy(p => p.Definition.Name)
                        .Take(15)
                        .ToList();

                    foreach (var param in typeParams)
                    {
                        string value = param.AsValueString() ?? param.AsString() ?? "";
                        string shortName = param.Definition.Name.Length > 30
                            ? param.Definition.Name.Substring(0, 27) + "..."
                            : param.Definition.Name;
                        sb.AppendLine($" {shortName,-32} = {value}");
                    }
                }

                sb.AppendLine();
                sb.AppendLine($"Total parámetros mostrados: {count}");

                // Count3 is the number of instance parameters printed, capped at 25. Type
                // parameters are not included.
                return (true, sb.ToString(), 0, 0, count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        private (bool Success, string Output, int Count1, int Count2, int Count3) BatchParametersInternal(
            Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                if (!selectedIds.Any())
                    return (false, "Seleccione elementos para modificar parámetros en lote", 0, 0, 0);

                // The name is read from "ParameterName" first, then "parameter". The value is read
                // from "Value", then "value". A missing value is written as an empty string for
                // string parameters.
                string? paramName = (parameters.TryGetValue("ParameterName", out var pn) ? pn?.ToString() : null)
                    ?? (parameters.TryGetValue("parameter", out var p2) ? p2?.ToString() : null);
                string? paramValue = (parameters.TryGetValue("Value", out var pv) ? pv?.ToString() : null)
                    ?? (parameters.TryGetValue("value", out var v2) ? v2?.ToString() : null);

                // Only the name is required. An empty or missing name stops the command before any
                // element is touched.
                if (string.IsNullOrEmpty(paramName))
                    return (false, "Especifique el nombre del parámetro (ParameterName o parameter)", 0, 0, 0);

                var sb = new StringBuilder();
                sb.AppendLine($"MODIFICACIÓN MASIVA DE PARÁMETROS");
                sb.AppendLine();
                sb.AppendLine($"Parámetro: {paramName}");
                sb.AppendLine($"Valor nuevo: {paramValue ?? "(vacío)"}");
                sb.AppendLine($"Elementos: {selectedIds.Count}");
                sb.AppendLine();

                // Each selected element lands in exactly one bucket: modified, not found,
                // read-only or failed.
                int modified = 0;
                int notFound = 0;
                int readOnly = 0;
                int failed = 0;
                var errors = new List<string>();

                foreach (var id in selectedIds)
                {
                    var element = doc.GetElement(id);
                    // LookupParameter matches by display name. If several parameters share the
                    // name, the API returns one of them.
                    var param = element.LookupParameter(paramName);

                    if (param == null)
                    {
                        notFound++;
                        continue;
                    }

                    if (param.IsReadOnly)
                    {
                        readOnly++;
                        continue;
                    }

                    try
                    {
                        // Text is parsed only for integer and double storage. If parsing fails,
                        // for example "abc" for an integer, the arm falls to the string overload,
                        // and whatever that returns or throws is counted as failed. Doubles are
                        // set in internal units, so "3" on a length parameter means 3 feet.
                        // A double with a decimal point reads the same in every culture; other
                        // text is read in the current culture.
                        bool success = param.StorageType switch
                        {
                            StorageType.String => param.Set(paramValue ?? ""),
                            StorageType.Integer when int.TryParse(paramValue, out int intVal) => param.Set(intVal),
                            StorageType.Double when double.TryParse(paramValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dblVal)
                                || double.TryParse(paramValue, out dblVal) => param.Set(dblVal),
                            _ => param.Set(paramValue ?? "")
                        };

                        // A false return from Set, as well as an exception, counts as failed.
                        if (success) modified++;
                        else failed++;
                    }
                    catch
                    {
                        failed++;
                    }
                }

                sb.AppendLine($"RESULTADOS:");
                sb.AppendLine($"Modificados: {modified}");
                if (notFound > 0) sb.AppendLine($"Parámetro no encontrado: {notFound}");
                if (readOnly > 0) sb.AppendLine($"Solo lectura: {readOnly}");
                if (failed > 0) sb.AppendLine($"Fallidos: {failed}");

                // Count2 is the number of successful writes and Count3 is the selection size. The
                // result is reported as success even if nothing changed.
                return (true, sb.ToString(), 0, modified, selectedIds.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        private (bool Success, string Output, int Count1, int Count2, int Count3) SyncParametersInternal(Document doc, UIDocument uidoc)
        {
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                // The first id in the selection is the source, and every later id is a target.
                // Fewer than two ids leaves nothing to copy to.
                if (selectedIds.Count < 2)
                    return (false, "Seleccione al menos 2 elementos (el primero es la fuente)", 0, 0, 0);

                var sourceElement = doc.GetElement(selectedIds.First());

                var sb = new StringBuilder();
                sb.AppendLine($"SINCRONIZACIÓN DE PARÁMETROS");
                sb.AppendLine();
                sb.AppendLine($"ELEMENTO FUENTE: {sourceElement.Name}");
                sb.AppendLine($"ID: {ModelExtensions.ElementIdToInt(sourceElement.Id)}");
                sb.AppendLine($"Destinos: {selectedIds.Count - 1} elemento(s)");
                sb.AppendLine();

                int synced = 0;
                int elementsUpdated = 0;
                // Maps each parameter name to the number of targets that received it. For example,
                // a name copied to 3 of 4 targets maps to 3.
                var syncedParams = new Dictionary<string, int>();

                foreach (var targetId in selectedIds.Skip(1))
                {
                    var target = doc.GetElement(targetId);
                    int elementSynced = 0;

                    // Every writable source parameter with a value is tried against each target by
                    // name.
                    foreach (Parameter sourceParam in sourceElement.Parameters)
                    {
                        // Read-only source parameters are skipped even though they could be read,
                        // so only values the user can edit are copied.
                        if (!sourceParam.HasValue || sourceParam.IsReadOnly)
                            continue;

                        // Parameters are skipped when the target lacks the name, the target copy
                        // is read-only, or the storage types differ. This keeps each Set call to
                        // the overload matching the source value.
                        var targetParam = target.LookupParameter(sourceParam.Definition.Name);
                        if (targetParam == null || targetParam.IsReadOnly)
                            continue;

                        // Mismo tipo de almacenamiento
                        if (sourceParam.StorageType != targetParam.StorageType)
                            continue;

                        try
                        {
                            // Values are copied raw, with doubles in internal units and ElementIds
                            // as the same id. Storage types not listed count as not written.
                            bool success = sourceParam.StorageType switch
                            {
                                StorageType.String => targetParam.Set(sourceParam.AsString() ?? ""),
                                StorageType.Double => targetParam.Set(sourceParam.AsDouble()),
                                StorageType.Integer => targetParam.Set(sourceParam.AsInteger()),
                                StorageType.ElementId => targetParam.Set(sourceParam.AsElementId()),
                                _ => false
                            };

                            if (success)
                            {
                                elementSynced++;
                                string name = sourceParam.Definition.Name;
                                // Creates the entry at zero on first sight, then increments, so
                                // the count is per target that received the parameter.
                                if (!syncedParams.ContainsKey(name)) syncedParams[name] = 0;
                                syncedParams[name]++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A single failed write is logged and skipped, so the remaining
                            // parameters and targets still proceed.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ChatView.Commands.SyncParametersInternal", "[ChatView.Commands] No se pudo sincronizar un parámetro; se omite: " + ex.Message, ex);
                        }
                    }

                    // A target counts as updated only when at least one parameter was written to
                    // it.
                    if (elementSynced > 0)
                    {
                        synced += elementSynced;
                        elementsUpdated++;
                    }
                }

                sb.AppendLine($"PARÁMETROS SINCRONIZADOS:");
                // Shows the 10 names copied to the most targets, highest first. A line reports how
                // many names were left out.
                foreach (var kvp in syncedParams.OrderByDescending(x => x.Value).Take(10))
                {
                    sb.AppendLine($"• {kvp.Key}: {kvp.Value} elemento(s)");
                }
                if (syncedParams.Count > 10)
                    sb.AppendLine($"... y {syncedParams.Count - 10} parámetros más");

                sb.AppendLine();
                sb.AppendLine($"Total: {synced} parámetros en {elementsUpdated} elementos");

                // Count2 is the total of parameter writes across all targets. Count3 is the number
                // of targets, whether or not they changed.
                return (true, sb.ToString(), 0, synced, selectedIds.Count - 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        private (bool Success, string Output, int Count1, int Count2, int Count3) SharedParameterAddInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // The name is read from "ParameterName" first, then "name". When neither is
                // present, the method only lists what exists.
                string? paramName = (parameters.TryGetValue("ParameterName", out var pn) ? pn?.ToString() : null)
                    ?? (parameters.TryGetValue("name", out var n2) ? n2?.ToString() : null);

                // Collects the names of every parameter already bound in the project. The list is
                // used both for the listing and for the duplicate check.
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                var existingParams = new List<string>();
                while (iterator.MoveNext())
                {
                    if (iterator.Key is InternalDefinition internalDef)
                        existingParams.Add(internalDef.Name);
                }

                var sb = new StringBuilder();

                // Listing mode reports the shared parameter file name only if the path is set and
                // the file exists on disk.
                if (string.IsNullOrEmpty(paramName))
                {
                    // Mostrar parámetros disponibles
                    sb.AppendLine($"PARAMETROS DEL PROYECTO");
                    sb.AppendLine();

                    Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                    if (!string.IsNullOrEmpty(app.SharedParametersFilename) &&
                        System.IO.File.Exists(app.SharedParametersFilename))
                    {
                        sb.AppendLine($"Archivo compartido: {System.IO.Path.GetFileName(app.SharedParametersFilename)}");
                    }
                    else
                    {
                        sb.AppendLine("Sin archivo de parametros compartidos configurado.");
                    }

                    sb.AppendLine();
                    sb.AppendLine($"PARAMETROS EXISTENTES: {existingParams.Count}");

                    // Names are sorted and capped at 25 lines. The overflow count is printed after
                    // them.
                    foreach (var p in existingParams.OrderBy(x => x).Take(25))
                    {
                        sb.AppendLine($"  {p}");
                    }

                    if (existingParams.Count > 25)
                        sb.AppendLine($"  ... y {existingParams.Count - 25} mas");

                    sb.AppendLine();
                    sb.AppendLine("Especifique 'ParameterName' o 'name' para crear un nuevo parametro.");

                    return (true, sb.ToString(), 0, 0, existingParams.Count);
                }

                // Verificar si ya existe
                if (existingParams.Any(p => string.Equals(p, paramName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The comparison ignores case, so "Codigo" matches an existing "CODIGO".
                    // Nothing is created in that case, and the result still counts as success.
                    sb.AppendLine($"El parametro '{paramName}' ya existe en el proyecto.");
                    sb.AppendLine($"Parametros totales: {existingParams.Count}");
                    return (true, sb.ToString(), 0, 0, existingParams.Count);
                }

                // Crear parámetro compartido (simplificado - requiere archivo .txt válido)
                // Para crear parámetros reales, el usuario debe configurar el archivo compartido
                var group = GroupTypeId.IdentityData;
                // The new parameter is always a text parameter placed in the Identity Data group.
                var paramType = SpecTypeId.String.Text;

                // Categorías para aplicar
                var categories = new CategorySet();
                // Walls, doors and rooms are bound only if the document has those categories.
                // Missing ones are skipped.
                var cat1 = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls);
                var cat2 = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Doors);
                var cat3 = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms);
                if (cat1 != null) categories.Insert(cat1);
                if (cat2 != null) categories.Insert(cat2);
                if (cat3 != null) categories.Insert(cat3);

                // An instance binding gives each element in those categories its own value.
                var binding = new InstanceBinding(categories);
                Autodesk.Revit.ApplicationServices.Application app2 = doc.Application;

                bool created = false;
                // Intentar crear con archivo compartido existente.
                if (!string.IsNullOrEmpty(app2.SharedParametersFilename) &&
                    System.IO.File.Exists(app2.SharedParametersFilename))
                {
                    // Creation is attempted only when a shared parameter file is configured and
                    // exists.
                    DefinitionFile defFile = app2.OpenSharedParameterFile();
                    if (defFile != null)
                    {
                        // The group named by the fixed string is reused if present in the file, or
                        // created in it otherwise.
                        DefinitionGroup defGroup = defFile.Groups["MelmeBex"] ??
                                                   defFile.Groups.Create("MelmeBex");

                        // A definition with the same name already in that group is reused.
                        // Otherwise a new user-editable text definition is written to the shared
                        // file.
                        var existingDef = defGroup.Definitions[paramName];
                        ExternalDefinition? extDef;

                        if (existingDef is ExternalDefinition ext)
                        {
                            extDef = ext;
                        }
                        else
                        {
                            var options = new ExternalDefinitionCreationOptions(paramName, paramType)
                            {
                                UserModifiable = true,
                                Description = "Parametro creado por MelmeBex"
                            };
                            extDef = defGroup.Definitions.Create(options) as ExternalDefinition;
                        }

                        if (extDef != null)
                        {
                            // Binding the definition into the project requires the caller's open
                            // transaction. The return value of Insert is not checked, so created
                            // is set whenever a definition was found.
                            doc.ParameterBindings.Insert(extDef, binding, group);
                            created = true;
                        }
                    }
                }

                // Without a usable shared file no parameter can be made. Setup steps are returned
                // and the result is a failure.
                if (!created)
                {
                    sb.AppendLine($"CONFIGURACION REQUERIDA");
                    sb.AppendLine();
                    sb.AppendLine("Para crear parametros compartidos necesita un archivo .txt de parametros:");
                    sb.AppendLine("1. Gestionar > Parametros compartidos > Crear...");
                    sb.AppendLine("2. Seleccione o cree el archivo");
                    sb.AppendLine("3. Vuelva a ejecutar este comando");
                    sb.AppendLine();
                    sb.AppendLine($"Parametro deseado: {paramName}");
                    return (false, sb.ToString(), 0, 0, existingParams.Count);
                }

                sb.AppendLine($"PARAMETRO CREADO");
                sb.AppendLine();
                sb.AppendLine($"Nombre: {paramName}");
                sb.AppendLine($"Tipo: Texto");
                sb.AppendLine($"Grupo: Datos");
                sb.AppendLine($"Categorias: Muros, Puertas, Ambientes");
                sb.AppendLine($"Enlace: Instancia");
                sb.AppendLine();
                sb.AppendLine($"Parametros totales: {existingParams.Count + 1}");

                // Count1 is 1 to mark a creation. Count3 is the prior count plus one, worked out
                // without re-reading the bindings.
                return (true, sb.ToString(), 1, 0, existingParams.Count + 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }


    }
}
