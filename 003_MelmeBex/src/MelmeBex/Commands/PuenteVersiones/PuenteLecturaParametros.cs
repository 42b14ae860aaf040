/*
 * Converts Revit element parameters into ParamDto records and collects the document's
 * parameter-to-category bindings as VinculoParamDto. Leer keeps a per-document cache of bound
 * definition ids in two static fields. The cache is rebuilt when an element from a different
 * document arrives, takes in ids bound since, and decides IsUnbound. Each parameter or binding is
 * read inside its own try block, so a failure is logged and only that entry is skipped.
 * ClaveCategoria and EspecificacionDe supply category keys and spec ids used by both readers.
 */
using System;
using System.Collections.Generic;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;

namespace MelmeBex.Commands.PuenteVersiones;

internal static class PuenteLecturaParametros
{
    // Clave de categoría que la recepción sabe reconducir: el BIC es el dato estable.
    public static string ClaveCategoria(Element e)
        => e.Category != null ? "c" + (int)CategoryExtensions.GetBuiltInCategory(e.Category) : e.GetType().Name;

    /// <summary>Todos los vínculos por categoría del documento, de parámetros compartidos y de proyecto.</summary>
    public static List<VinculoParamDto> Vinculos(Document doc)
    {
        var lista = new List<VinculoParamDto>();
        // Family documents return an empty list without reading ParameterBindings.
        if (doc.IsFamilyDocument)
            return lista;

        DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
        while (it.MoveNext())
        {
            try
            {
                // Only internal definitions bound with an ElementBinding are exported; other
                // entries are skipped.
                if (it.Key is not InternalDefinition def
                    || it.Current is not ElementBinding binding)
                    continue;

                var dto = new VinculoParamDto
                {
                    Param = new ParamDto
                    {
                        Name = def.Name,
                        SpecTypeId = EspecificacionDe(def),
                        StorageCode = Almacen(def)
                    },
                    EsTipo = it.Current is TypeBinding
                };
                // Only shared parameters get a Guid; project parameters leave it null, so it is
                // omitted from the JSON.
                if (doc.GetElement(def.Id) is SharedParameterElement sharedEl)
                    dto.Param.Guid = sharedEl.GuidValue.ToString();

                foreach (Category cat in binding.Categories)
                {
                    long id = ModelExtensions.ElementIdToLong(cat.Id);
                    // Only negative ids are kept, which in Revit are built-in categories, so
                    // stored numbers match BuiltInCategory values.
                    if (id >= 0)
                        continue;
                    dto.Categorias.Add((int)id);
                }
                // A binding with no built-in category left is dropped entirely.
                if (dto.Categorias.Count > 0)
                    lista.Add(dto);
            }
            catch (Exception ex)
            {
                // Logs and moves on to the next binding.
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteLectura.Vinculo", ex);
            }
        }
        return lista;
    }

    private static string Almacen(Definition def)
    {
        try
        {
            // Maps the spec to a storage code. Text, URL and multiline text give "S"; Yes/No,
            // integer and pole count give "I"; any measurable spec, such as length, gives "D";
            // everything else gives "E". If reading the data type fails, it falls back to "S".
            ForgeTypeId t = def.GetDataType();
            if (t == SpecTypeId.String.Text || t == SpecTypeId.String.Url
                || t == SpecTypeId.String.MultilineText)
                return "S";
            if (t == SpecTypeId.Boolean.YesNo || t == SpecTypeId.Int.Integer
                || t == SpecTypeId.Int.NumberOfPoles)
                return "I";
            return SpecUtils.IsSpec(t) && UnitUtils.IsMeasurableSpec(t) ? "D" : "E";
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteLectura.Almacen", ex);
            return "S";
        }
    }

    public static List<ParamDto> Leer(Element e)
    {
        var lista = new List<ParamDto>();
        Document doc = e.Document;
        // The cache is keyed on document identity, so alternating elements from two documents
        // rebuilds the set each time.
        if (doc != _docProyecto)
        {
            _deProyecto = new HashSet<ElementId>();
            if (!doc.IsFamilyDocument)
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                    if (it.Key is InternalDefinition idef)
                        _deProyecto.Add(idef.Id);
            }
            _docProyecto = doc;
        }
        foreach (Parameter p in e.Parameters)
        {
            try
            {
                if (p?.Definition == null) continue;
                // Parameters without a value are skipped, except strings, which are read and then
                // dropped at 319 if null or empty.
                if (!p.HasValue && p.StorageType != StorageType.String) continue;
                var dto = new ParamDto { Name = p.Definition.Name, IsReadOnly = p.IsReadOnly, SpecTypeId = EspecificacionDe(p.Definition) };
                if (p.Definition is InternalDefinition def && def.BuiltInParameter != BuiltInParameter.INVALID)
                    dto.BuiltInId = (int)def.BuiltInParameter;
                if (p.IsShared)
                    dto.Guid = p.GUID.ToString();
                // Example: a non-built-in parameter whose id is absent from _deProyecto and from the
                // document's current bindings is marked unbound.
                if (dto.BuiltInId == null && !_deProyecto.Contains(p.Id))
                {
                    if (!doc.IsFamilyDocument && doc.ParameterBindings.Contains(p.Definition))
                        _deProyecto.Add(p.Id);
                    else
                        dto.IsUnbound = true;
                }
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        dto.StorageCode = "D";
                        dto.DoubleValue = p.AsDouble();
                        break;
                    case StorageType.Integer:
                        dto.StorageCode = "I";
                        // Yes/No parameters also land here as integers.
                        dto.IntegerValue = p.AsInteger();
                        break;
                    case StorageType.String:
                        dto.StorageCode = "S";
                        dto.Txt = p.AsString();
                        // Inside the switch, continue skips to the next parameter, so empty text
                        // is never exported.
                        if (string.IsNullOrEmpty(dto.Txt)) continue;
                        break;
                    case StorageType.ElementId:
                    {
                        dto.StorageCode = "E";
                        ElementId refId = p.AsElementId();
                        // Invalid or dangling references are skipped. Valid ones are stored by
                        // element name and category key instead of by id.
                        if (refId == null || refId == ElementId.InvalidElementId) continue;
                        Element refEl = doc.GetElement(refId);
                        if (refEl == null) continue;
                        dto.Ref = refEl.Name;
                        dto.RefCat = ClaveCategoria(refEl);
                        break;
                    }
                    default:
                        // Parameters with no storage type are not exported.
                        continue;
                }
                // The display value is informational only; if it cannot be obtained, the failure
                // is logged and the parameter is still added.
                try { dto.DisplayValue = p.AsValueString(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteLectura.Vs", ex); }
                lista.Add(dto);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteLectura.Leer", ex);
            }
        }
        return lista;
    }

    internal static string? EspecificacionDe(Definition def)
    {
        // Returns the spec's TypeId, or null if there is no data type or reading it throws.
        try { return def.GetDataType()?.TypeId; }
        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteLectura.Especificacion", ex); return null; }
    }

    /// <summary>
    /// The document whose bindings _deProyecto currently holds; null until the first call to Leer.
    /// </summary>
    private static Document? _docProyecto;
    private static HashSet<ElementId> _deProyecto = new HashSet<ElementId>();
}
