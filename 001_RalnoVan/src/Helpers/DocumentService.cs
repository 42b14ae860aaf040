/*
 * Model work of the filter manager (FiltrosWindow): listing the view filters of the document with
 * their uses, the parameters the marked categories can filter by, building rules from a value and
 * an operator, creating or updating filters, and adding or removing them on views. Callers open
 * the transaction; these methods only read and write the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    internal static class DocumentService
    {
        /// <summary>
        /// Tolerance handed to the double rules, in the document's internal units; two doubles
        /// count as equal when they differ by less than this.
        /// </summary>
        private const double Tolerancia = 1e-6;

        /// <summary>A view takes filters when it allows graphic overrides, or is a template.</summary>
        public static bool EsVistaConFiltros(View v)
            => v.IsTemplate || v.AreGraphicsOverridesAllowed();

        /// <summary>The view's template when one is assigned (it controls the filters), else the view.</summary>
        public static View VistaQueGobierna(Document doc, View? vista)
        {
            // The parameter is nullable, but a null view is rejected here with
            // ArgumentNullException rather than failing later on a member access.
            if (vista is null) throw new ArgumentNullException(nameof(vista));
            // A template never has a template of its own, hence the IsTemplate guard. If the
            // template id resolves to nothing, or to something that is not a View, the view itself
            // governs.
            if (!vista.IsTemplate && vista.ViewTemplateId != ElementId.InvalidElementId
                && doc.GetElement(vista.ViewTemplateId) is View plantilla)
                return plantilla;
            return vista;
        }

        /// <summary>
        /// Builds one FiltroInfo per filter element. All views are collected once, and then every
        /// filter scans every view's filter list, so the cost grows with filters × views.
        /// </summary>
        public static List<FiltroInfo> Filtros(Document doc, View? activa)
        {
            List<View> vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            // With no active view, or one that takes no filters, the set stays empty and every
            // filter gets EnVistaActiva false. Otherwise membership is read from the governing
            // view, which may be the template.
            HashSet<ElementId> enActiva = activa is not null && EsVistaConFiltros(activa)
                ? new HashSet<ElementId>(VistaQueGobierna(doc, activa).GetFilters())
                : new HashSet<ElementId>();

            var lista = new List<FiltroInfo>();
            foreach (FilterElement f in new FilteredElementCollector(doc).OfClass(typeof(FilterElement)).Cast<FilterElement>())
            {
                var info = new FiltroInfo
                {
                    Id           = f.Id.Valor(),
                    Nombre       = f.Name,
                    Tipo         = f is ParameterFilterElement ? FiltroTipo.Reglas : FiltroTipo.Seleccion,
                    EnVistaActiva = enActiva.Contains(f.Id),
                };
                // Only rule filters get categories and a rule count; selection filters keep
                // whatever FiltroInfo starts with.
                if (f is ParameterFilterElement pf)
                {
                    // A category that cannot be resolved in this document is shown by its id text
                    // instead of a name.
                    info.Categorias = pf.GetCategories().Select(c => Category.GetCategory(doc, c)?.Name ?? c.ToString()).ToList();
                    // The count is filled only for a plain ElementParameterFilter. A filter whose
                    // rules were joined with OR by CrearFiltro is a LogicalOrFilter and gets an
                    // empty string. Example: three rules joined by AND give "3", the same three
                    // joined by OR give "".
                    info.Reglas = pf.GetElementFilter() is ElementParameterFilter epf
                        ? epf.GetRules().Count.ToString(CultureInfo.InvariantCulture)
                        : string.Empty;
                }
                // Each view is checked on its own filter list and is listed under Plantillas or
                // Vistas by IsTemplate.
                foreach (View v in vistas.Where(v => v.GetFilters().Contains(f.Id)))
                    (v.IsTemplate ? info.Plantillas : info.Vistas).Add(v.Name);
                lista.Add(info);
            }
            // Uses the same comparer that CrearFiltro uses to match an existing filter by name.
            return lista.OrderBy(i => i.Nombre, PatronFiltro.Comparador).ToList();
        }

        /// <summary>
        /// Parameters found on the elements of the categories, by name; frequent when at least half
        /// of those elements carry it.
        /// </summary>
        public static List<ParametroFiltrable> ParametrosFiltrables(Document doc, List<ElementId> cats)
        {
            // No categories means no parameters, so no collector is built.
            if (cats.Count == 0) return new List<ParametroFiltrable>();
            List<Element> elementos = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(cats))
                .WhereElementIsNotElementType()
                .ToElements().ToList();

            // Keyed by parameter id: the first definition name seen is kept, and N counts how many
            // elements carry that parameter.
            var cuenta = new Dictionary<long, (string Nombre, int N)>();
            foreach (Element e in elementos)
                foreach (Parameter p in e.Parameters)
                {
                    // Parameters without a definition or with an invalid id cannot be used in a
                    // rule and are skipped.
                    if (p.Definition is null || p.Id == ElementId.InvalidElementId) continue;
                    long id = p.Id.Valor();
                    cuenta[id] = cuenta.TryGetValue(id, out var c) ? (c.Nombre, c.N + 1) : (p.Definition.Name, 1);
                }

            // The test N * 2 >= elementos.Count is "at least half" in integer arithmetic. Example:
            // with 10 elements, a parameter on 5 gives 10 >= 10 and is frequent, while one on 4
            // gives 8 < 10 and is not.
            return cuenta.Select(kv => new ParametroFiltrable
                         {
                             Id = kv.Key,
                             Nombre = kv.Value.Nombre,
                             Frecuente = kv.Value.N * 2 >= elementos.Count,
                         })
                         .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>The rule for one value, or null when the operator does not fit the value's storage.</summary>
        public static FilterRule? Regla(ElementId pid, ValorParametro v, OperadorFiltro op)
        {
            // Each storage type accepts only certain operators; any other pairing falls through to
            // null so the caller can reject it.
            switch (v.Almacen)
            {
                case StorageType.String:
                    // The raw string is preferred, and the display text is the fallback. The false
                    // argument makes every string comparison case-insensitive.
                    string s = v.Cadena ?? v.Texto;
                    return op switch
                    {
                        OperadorFiltro.Igual      => ParameterFilterRuleFactory.CreateEqualsRule(pid, s, false),
                        OperadorFiltro.Distinto   => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, s, false),
                        OperadorFiltro.Contiene   => ParameterFilterRuleFactory.CreateContainsRule(pid, s, false),
                        OperadorFiltro.NoContiene => ParameterFilterRuleFactory.CreateNotContainsRule(pid, s, false),
                        OperadorFiltro.EmpiezaCon => ParameterFilterRuleFactory.CreateBeginsWithRule(pid, s, false),
                        OperadorFiltro.TerminaCon => ParameterFilterRuleFactory.CreateEndsWithRule(pid, s, false),
                        OperadorFiltro.Mayor      => ParameterFilterRuleFactory.CreateGreaterRule(pid, s, false),
                        OperadorFiltro.MayorIgual => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, s, false),
                        OperadorFiltro.Menor      => ParameterFilterRuleFactory.CreateLessRule(pid, s, false),
                        OperadorFiltro.MenorIgual => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, s, false),
                        _ => null,
                    };
                // Integers take no text operators, so Contiene, EmpiezaCon and the like give null.
                case StorageType.Integer:
                    return op switch
                    {
                        OperadorFiltro.Igual      => ParameterFilterRuleFactory.CreateEqualsRule(pid, v.Entero),
                        OperadorFiltro.Distinto   => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, v.Entero),
                        OperadorFiltro.Mayor      => ParameterFilterRuleFactory.CreateGreaterRule(pid, v.Entero),
                        OperadorFiltro.MayorIgual => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, v.Entero),
                        OperadorFiltro.Menor      => ParameterFilterRuleFactory.CreateLessRule(pid, v.Entero),
                        OperadorFiltro.MenorIgual => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, v.Entero),
                        _ => null,
                    };
                // The value is compared as read by AsDouble in Valores, i.e. in internal units,
                // not as displayed.
                case StorageType.Double:
                    return op switch
                    {
                        OperadorFiltro.Igual      => ParameterFilterRuleFactory.CreateEqualsRule(pid, v.Doble, Tolerancia),
                        OperadorFiltro.Distinto   => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, v.Doble, Tolerancia),
                        OperadorFiltro.Mayor      => ParameterFilterRuleFactory.CreateGreaterRule(pid, v.Doble, Tolerancia),
                        OperadorFiltro.MayorIgual => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, v.Doble, Tolerancia),
                        OperadorFiltro.Menor      => ParameterFilterRuleFactory.CreateLessRule(pid, v.Doble, Tolerancia),
                        OperadorFiltro.MenorIgual => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, v.Doble, Tolerancia),
                        _ => null,
                    };
                case StorageType.ElementId:
                    // A negative IdElemento yields no rule. Otherwise only Igual builds one; any
                    // other operator on an element-id parameter gives null.
                    if (v.IdElemento < 0) return null;
                    return op == OperadorFiltro.Igual
                        ? ParameterFilterRuleFactory.CreateEqualsRule(pid, v.IdElemento.ParaId())
                        : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates the filter, or, when a rule filter of that name exists, leaves it (Omitir) or
        /// replaces its categories and rules (ActualizarReglas). Several rules are joined with OR
        /// when cualquiera is set, else with AND.
        /// </summary>
        public static ResultadoCreacion CrearFiltro(Document doc, string nombre, List<ElementId> cats,
                                                    List<FilterRule> reglas, bool cualquiera, SiExisteFiltro siExiste)
        {
            // Existia, Creado, Actualizado and Error start unset and are filled on the path taken
            // below.
            var r = new ResultadoCreacion { Nombre = nombre };
            // Both rule and selection filters are searched, so a selection filter with the same
            // name is also found and blocks creation.
            FilterElement? existente = new FilteredElementCollector(doc).OfClass(typeof(FilterElement))
                .Cast<FilterElement>().FirstOrDefault(f => PatronFiltro.Comparador.Equals(f.Name, nombre));
            // No rules gives null. One rule, or several joined by AND, go into a single
            // ElementParameterFilter. With cualquiera and several rules, each rule gets its own
            // ElementParameterFilter under a LogicalOrFilter. Example: three rules with cualquiera
            // make an OR of three one-rule filters.
            ElementFilter? filtro = reglas.Count == 0 ? null
                : reglas.Count == 1 || !cualquiera ? new ElementParameterFilter(reglas)
                : new LogicalOrFilter(reglas.Select(x => (ElementFilter)new ElementParameterFilter(x)).ToList());

            if (existente is not null)
            {
                r.Existia = true;
                r.Id = existente.Id.Valor();
                // A name taken by a selection filter returns with Existia and Id set plus an
                // error, and nothing is changed.
                if (existente is not ParameterFilterElement pf)
                {
                    r.Error = Lang.Get("Filtros_StSelectionName");
                    return r;
                }
                // Any other choice leaves the existing filter untouched. An update with an empty
                // rule list replaces the categories but keeps the old element filter.
                if (siExiste == SiExisteFiltro.ActualizarReglas)
                {
                    pf.SetCategories(cats);
                    if (filtro is not null) pf.SetElementFilter(filtro);
                    r.Actualizado = true;
                }
                return r;
            }

            // Without rules the filter selects by categories alone.
            ParameterFilterElement nuevo = filtro is null
                ? ParameterFilterElement.Create(doc, nombre, cats)
                : ParameterFilterElement.Create(doc, nombre, cats, filtro);
            r.Creado = true;
            r.Id = nuevo.Id.Valor();
            return r;
        }

        /// <summary>
        /// Adds the filters to each view (or its template) with the look asked for; colours are
        /// taken from PaletaFiltros starting at primerColor. Returns how many views changed.
        /// </summary>
        public static int AplicarAlVistas(Document doc, IEnumerable<long> filtros, IEnumerable<long> vistas,
                                          OpcionesAspecto aspecto, List<string> avisos, int primerColor)
        {
            // Filter k takes palette index primerColor + k, so every view gets the same colours.
            // Example: primerColor 3 with three filters uses indices 3, 4 and 5.
            List<long> ids = filtros.ToList();
            // Views sharing a template resolve to the same governing view; the set makes that
            // template change once and be counted once.
            var hechas = new HashSet<ElementId>();
            foreach (long vid in vistas)
            {
                // Ids that do not resolve to a view are skipped without a warning.
                if (doc.GetElement(vid.ParaId()) is not View vista) continue;
                View v = VistaQueGobierna(doc, vista);
                if (hechas.Contains(v.Id)) continue;
                if (!EsVistaConFiltros(v))
                {
                    avisos.Add(v.Name + ": " + Lang.Get("Filtros_ActiveNoFilters"));
                    continue;
                }
                // A failure on one view is recorded in avisos and the loop moves on. Overrides
                // already set on that view before the failure stay in the open transaction, and
                // the view is not marked done, so a later view with the same template tries it
                // again.
                try
                {
                    for (int k = 0; k < ids.Count; k++)
                    {
                        ElementId fid = ids[k].ParaId();
                        // SetFilterOverrides also adds the filter to the view when it is not yet
                        // applied, so no separate AddFilter call is made.
                        v.SetFilterOverrides(fid, Aspecto(aspecto, primerColor + k));
                        v.SetFilterVisibility(fid, aspecto.Visible);
                    }
                    hechas.Add(v.Id);
                }
                catch (Exception ex) { avisos.Add(v.Name + ": " + ex.Message); }
            }
            return hechas.Count;
        }

        /// <summary>
        /// Unlike AplicarAlVistas, no check that the view takes filters is made here. A view counts
        /// only when at least one filter was removed from it.
        /// </summary>
        public static int QuitarDeVistas(Document doc, IEnumerable<long> filtros, IEnumerable<long> vistas, List<string> avisos)
        {
            List<ElementId> ids = filtros.Select(i => i.ParaId()).ToList();
            var hechas = new HashSet<ElementId>();
            foreach (long vid in vistas)
            {
                if (doc.GetElement(vid.ParaId()) is not View vista) continue;
                View v = VistaQueGobierna(doc, vista);
                try
                {
                    bool cambio = false;
                    // The loop runs over the requested ids rather than the view's own filter list,
                    // so removing filters does not disturb it. Ids not applied to the view are
                    // skipped.
                    foreach (ElementId fid in ids.Where(v.IsFilterApplied))
                    {
                        v.RemoveFilter(fid);
                        cambio = true;
                    }
                    // A second view sharing an already-cleared template finds nothing applied, so
                    // the template is counted once.
                    if (cambio) hechas.Add(v.Id);
                }
                catch (Exception ex) { avisos.Add(v.Name + ": " + ex.Message); }
            }
            return hechas.Count;
        }

        /// <summary>Model categories of the document's elements, with how many elements each has.</summary>
        public static List<CategoriaFiltrable> Categorias(Document doc)
        {
            // One entry per category id, counting non-type elements.
            var cuenta = new Dictionary<long, CategoriaFiltrable>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                Category? c = e.Category;
                // Elements without a category, and those whose category is not a model category,
                // are left out.
                if (c is null || c.CategoryType != CategoryType.Model) continue;
                long id = c.Id.Valor();
                if (!cuenta.TryGetValue(id, out CategoriaFiltrable? cf))
                    cuenta[id] = cf = new CategoriaFiltrable { Id = id, Nombre = c.Name };
                cf.Elementos++;
            }
            return cuenta.Values.OrderBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Views and templates that take filters.</summary>
        public static List<VistaDestino> Vistas(Document doc)
        {
            // False sorts before true, so views come first and templates last, each group ordered
            // by name.
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(EsVistaConFiltros)
                .Select(v => new VistaDestino
                {
                    Id = v.Id.Valor(),
                    Nombre = v.Name,
                    Tipo = v.ViewType.ToString(),
                    Plantilla = !v.IsTemplate && v.ViewTemplateId != ElementId.InvalidElementId
                        ? doc.GetElement(v.ViewTemplateId)?.Name ?? string.Empty
                        : string.Empty,
                    EsPlantilla = v.IsTemplate,
                })
                .OrderBy(v => v.EsPlantilla).ThenBy(v => v.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Distinct values of the parameter on the categories' elements, with how many elements
        /// hold each; almacen gives the parameter's storage type.
        /// </summary>
        public static List<ValorParametro> Valores(Document doc, List<ElementId> cats, long parametro, out StorageType almacen)
        {
            // Stays String when no element holds a value for the parameter, which also gives an
            // empty list. Otherwise it ends as the storage type of the last value read.
            almacen = StorageType.String;
            // Values are grouped by their display text with ordinal comparison. Two raw values
            // that display the same merge, and the first one read keeps its raw value.
            var valores = new Dictionary<string, ValorParametro>(StringComparer.Ordinal);
            if (cats.Count == 0) return new List<ValorParametro>();
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(cats))
                                                                   .WhereElementIsNotElementType().ToElements())
                foreach (Parameter p in e.Parameters)
                {
                    // Parameters that are unset on an element are not counted as a value.
                    if (p.Id.Valor() != parametro || !p.HasValue) continue;
                    almacen = p.StorageType;
                    var v = new ValorParametro { Almacen = p.StorageType };
                    switch (p.StorageType)
                    {
                        case StorageType.Integer:   v.Entero = p.AsInteger(); v.Texto = p.AsValueString() ?? v.Entero.ToString(CultureInfo.InvariantCulture); break;
                        case StorageType.Double:    v.Doble = p.AsDouble(); v.Texto = p.AsValueString() ?? v.Doble.ToString(CultureInfo.InvariantCulture); break;
                        // An element-id value is shown by the referenced element's name, or by its
                        // number when the id does not resolve.
                        case StorageType.ElementId: v.IdElemento = p.AsElementId().Valor(); v.Texto = doc.GetElement(p.AsElementId())?.Name ?? v.IdElemento.ToString(CultureInfo.InvariantCulture); break;
                        default:                    v.Cadena = p.AsString() ?? string.Empty; v.Texto = v.Cadena; break;
                    }
                    // The first value with a given text creates the entry; every occurrence,
                    // including the first, adds one to Cantidad.
                    if (!valores.TryGetValue(v.Texto, out ValorParametro? ya)) valores[v.Texto] = ya = v;
                    ya.Cantidad++;
                }
            return valores.Values.OrderBy(v => v.Texto, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Elements of the view that fall in the filter's categories and pass its rules.</summary>
        public static List<ElementId> ElementosDelFiltro(Document doc, View vista, ElementId filtro)
        {
            // Selection filters, missing ids and filters without categories give an empty list
            // rather than an error.
            if (doc.GetElement(filtro) is not ParameterFilterElement pf || pf.GetCategories().Count == 0)
                return new List<ElementId>();
            // The view-scoped collector restricts the result to elements visible in that view.
            var col = new FilteredElementCollector(doc, vista.Id)
                .WherePasses(new ElementMulticategoryFilter(pf.GetCategories()))
                .WhereElementIsNotElementType();
            // A rule filter without an element filter matches every element of its categories.
            ElementFilter? regla = pf.GetElementFilter();
            if (regla is not null) col = col.WherePasses(regla);
            return col.ToElementIds().ToList();
        }

        /// <summary>
        /// Builds the override for one filter. indice picks both the fill colour and the line
        /// colour from PaletaFiltros.
        /// </summary>
        private static OverrideGraphicSettings Aspecto(OpcionesAspecto a, int indice)
        {
            var o = new OverrideGraphicSettings();
            // Without Colorear no colours are set at all, but transparency and halftone below
            // still apply.
            if (a.Colorear)
            {
                var (r, g, b) = PaletaFiltros.Color(indice);
                var color = new Color(r, g, b);
                if (a.RellenoSuperficie) o.SetSurfaceForegroundPatternColor(color);
                if (a.RellenoCorte) o.SetCutForegroundPatternColor(color);
                if (a.ColorLineas)
                {
                    var (lr, lg, lb) = PaletaFiltros.Linea(indice);
                    var linea = new Color(lr, lg, lb);
                    o.SetProjectionLineColor(linea);
                    o.SetCutLineColor(linea);
                }
            }
            // Transparency is clamped to 0–100. Example: 120 becomes 100 and -5 becomes 0.
            o.SetSurfaceTransparency(Math.Max(0, Math.Min(100, a.Transparencia)));
            o.SetHalftone(a.MedioTono);
            return o;
        }
    }
}
