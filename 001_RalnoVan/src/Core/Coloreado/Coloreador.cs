/*
 * The colouring core behind the Colorizador panel. Escanear lists the categories in scope, the
 * instance parameters of the chosen category and groups its elements by that parameter's value
 * (Heuristico). Aplicar paints the given groups in the active view, element by element or through
 * one view filter per group; Restablecer clears what Aplicar painted; AislarEnVista and
 * Seleccionar isolate or select the groups' elements. Runs only inside Revit's API context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Localization;

namespace RalnoVan.Core.Coloreado;

/// <summary>Escanea, pinta, aísla y selecciona grupos de elementos por valor de parámetro.</summary>
public static class Coloreador
{
    /// <summary>Prefijo de los filtros de vista que crea el modo Filtros.</summary>
    public const string PrefijoFiltro = "Colorizador - ";

    public static ResultadoEscaneo Escanear(UIApplication app, PeticionEscaneo peticion)
    {
        var r = new ResultadoEscaneo { Categoria = peticion.Categoria };
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (doc == null)
        {
            r.Error = Lang.Get("Colz_SinModelo");
            return r;
        }

        var enAlcance = Elementos(uidoc!, peticion.Alcance).Where(e => e.Category != null).ToList();

        var categorias = enAlcance
            .GroupBy(e => e.Category.Id.Value)
            .Select(g => new CategoriaColoreable { Id = g.Key, Nombre = g.First().Category.Name, Cantidad = g.Count() })
            .OrderBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (peticion.Nivel == NivelEscaneo.Todo) r.Categorias = categorias;

        // La categoría pedida si sigue en el alcance; si no, la primera.
        r.Categoria = categorias.Any(c => c.Id == peticion.Categoria)
            ? peticion.Categoria
            : categorias.FirstOrDefault()?.Id ?? -1;
        var elementos = enAlcance.Where(e => e.Category.Id.Value == r.Categoria).ToList();

        var parametros = Parametros(elementos);
        if (peticion.Nivel != NivelEscaneo.Valores) r.Parametros = parametros;
        r.Parametro = parametros.FirstOrDefault(p => p.Clave == peticion.Parametro) ?? parametros.FirstOrDefault();
        if (r.Parametro == null) return r;

        string clave = r.Parametro.Clave;
        r.Escaneo = Heuristico.Agrupar(
            elementos.Select(e => (e.Id, Valor(doc, e.LookupParameter(clave)))),
            peticion.Rangos, peticion.Partes);
        return r;
    }

    /// <summary>Elementos de instancia del alcance pedido.</summary>
    private static IEnumerable<Element> Elementos(UIDocument uidoc, AlcanceColoreado alcance)
    {
        var doc = uidoc.Document;
        switch (alcance)
        {
            case AlcanceColoreado.Seleccion:
                return uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(e => e != null);
            case AlcanceColoreado.Modelo:
                return new FilteredElementCollector(doc).WhereElementIsNotElementType();
            default:
                var vista = uidoc.ActiveView ?? doc.ActiveView;
                return vista == null
                    ? Enumerable.Empty<Element>()
                    : new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType();
        }
    }

    /// <summary>Parámetros de los elementos, por nombre; numérico si guarda número.</summary>
    private static List<ParametroColoreable> Parametros(List<Element> elementos)
    {
        var porNombre = new Dictionary<string, ParametroColoreable>(StringComparer.Ordinal);
        foreach (var e in elementos)
            foreach (Parameter p in e.Parameters)
            {
                string nombre = p.Definition?.Name ?? string.Empty;
                if (nombre.Length == 0 || porNombre.ContainsKey(nombre)) continue;
                porNombre[nombre] = new ParametroColoreable
                {
                    Clave = nombre,
                    Nombre = nombre,
                    ParametroId = p.Id.Value,
                    Numerico = p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer
                };
            }
        return porNombre.Values.OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>double para números, texto para el resto, null sin valor.</summary>
    private static object? Valor(Document doc, Parameter? p)
    {
        if (p == null || !p.HasValue) return null;
        switch (p.StorageType)
        {
            case StorageType.Double: return p.AsDouble();
            case StorageType.Integer: return (double)p.AsInteger();
            case StorageType.ElementId:
                var id = p.AsElementId();
                return id == ElementId.InvalidElementId ? null : doc.GetElement(id)?.Name ?? p.AsValueString();
            default: return p.AsString() ?? p.AsValueString();
        }
    }

    public static ResultadoColoreado Aplicar(UIDocument uidoc, List<Heuristico.GrupoColor> grupos,
        ParametroColoreable parametro, ModoColoreado modo, bool medioTono)
    {
        var r = new ResultadoColoreado();
        var doc = uidoc.Document;
        var vista = uidoc.ActiveView;
        if (vista == null || !vista.AreGraphicsOverridesAllowed())
        {
            r.Error = Lang.Get("Colz_VistaNoAdmite");
            return r;
        }
        r.Vista = vista.Name;
        // Una plantilla puede mandar sobre las sustituciones: se avisa con su nombre.
        if (vista.ViewTemplateId != ElementId.InvalidElementId)
            r.Plantilla = doc.GetElement(vista.ViewTemplateId)?.Name ?? string.Empty;

        var solido = Solido(doc);

        using var t = new Transaction(doc, "Colorizador");
        t.Start();
        foreach (var g in grupos)
        {
            var ogs = Sustitucion(g.Color, solido, medioTono);
            var filtro = modo == ModoColoreado.Filtros ? Filtro(doc, vista, g, parametro) : null;
            if (filtro != null)
            {
                vista.SetFilterOverrides(filtro.Id, ogs);
                r.Filtros++;
                r.Elementos += g.Ids.Count;
                continue;
            }
            // Sin valor, rangos o parámetro sin id: no hay regla de filtro, va por elemento.
            if (modo == ModoColoreado.Filtros) r.PorElemento++;
            foreach (var id in g.Ids)
            {
                vista.SetElementOverrides(id, ogs);
                r.Elementos++;
            }
        }
        t.Commit();
        return r;
    }

    /// <summary>El relleno sólido del modelo, si lo hay.</summary>
    internal static FillPatternElement? Solido(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);

    /// <summary>Líneas y relleno (sólido si lo hay) del color dado.</summary>
    internal static OverrideGraphicSettings Sustitucion((byte R, byte G, byte B) c, FillPatternElement? solido, bool medioTono)
    {
        var color = new Color(c.R, c.G, c.B);
        var ogs = new OverrideGraphicSettings()
            .SetProjectionLineColor(color)
            .SetCutLineColor(color)
            .SetSurfaceForegroundPatternColor(color)
            .SetCutForegroundPatternColor(color)
            .SetHalftone(medioTono);
        if (solido != null)
        {
            ogs.SetSurfaceForegroundPatternId(solido.Id);
            ogs.SetCutForegroundPatternId(solido.Id);
        }
        return ogs;
    }

    /// <summary>Filtro "parámetro = valor" del grupo, creado o reutilizado por nombre.</summary>
    private static ParameterFilterElement? Filtro(Document doc, View vista, Heuristico.GrupoColor g, ParametroColoreable parametro)
    {
        if (g.SinValor || g.Desde.HasValue || parametro.ParametroId == -1 || g.Ids.Count == 0) return null;
        var categoria = doc.GetElement(g.Ids[0])?.Category;
        if (categoria == null) return null;
        string nombre = PrefijoFiltro + parametro.Nombre + " = " + g.Texto;
        var filtro = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>().FirstOrDefault(f => f.Name == nombre)
            ?? ParameterFilterElement.Create(doc, nombre, new List<ElementId> { categoria.Id });
        filtro.SetElementFilter(new ElementParameterFilter(
            ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(parametro.ParametroId), g.Texto)));
        vista.AddFilter(filtro.Id);
        return filtro;
    }

    /// <summary>Quita las sustituciones de los elementos y los filtros del Colorizador de la vista.</summary>
    public static string Restablecer(UIDocument uidoc, List<ElementId> ids)
    {
        var vista = uidoc.ActiveView;
        if (vista == null || !vista.AreGraphicsOverridesAllowed()) return Lang.Get("Colz_VistaNoAdmite");
        var doc = uidoc.Document;
        using var t = new Transaction(doc, "Colorizador");
        t.Start();
        var limpio = new OverrideGraphicSettings();
        foreach (var id in ids) vista.SetElementOverrides(id, limpio);
        foreach (var id in vista.GetFilters())
            if (doc.GetElement(id)?.Name.StartsWith(PrefijoFiltro, StringComparison.Ordinal) == true)
                vista.RemoveFilter(id);
        t.Commit();
        return string.Empty;
    }

    /// <summary>Aísla temporalmente los elementos en la vista activa; devuelve cuántos.</summary>
    public static int AislarEnVista(UIDocument uidoc, List<ElementId> ids, out string error)
    {
        error = string.Empty;
        var vista = uidoc.ActiveView;
        if (vista == null || !vista.CanUseTemporaryVisibilityModes())
        {
            error = Lang.Get("Colz_VistaNoAdmite");
            return 0;
        }
        using var t = new Transaction(uidoc.Document, "Colorizador");
        t.Start();
        vista.IsolateElementsTemporary(ids);
        t.Commit();
        return ids.Count;
    }

    /// <summary>Selecciona los elementos; con mostrar, además los encuadra en la vista.</summary>
    public static int Seleccionar(UIDocument uidoc, List<ElementId> ids, bool mostrar)
    {
        uidoc.Selection.SetElementIds(ids);
        if (mostrar && ids.Count > 0) uidoc.ShowElements(ids);
        return ids.Count;
    }
}
