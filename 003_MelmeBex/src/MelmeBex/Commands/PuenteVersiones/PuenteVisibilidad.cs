/*
 * Copies a view's graphic settings into portable records and later rebuilds them in another model.
 * LeerGraficos walks one view and fills a VistaDto with the template link, per-category overrides
 * and applied filters. It also adds filter definitions and fill patterns to dictionaries shared by
 * the caller across views, so each is captured once. On the target side, CrearFiltros must run
 * first: it returns a name-to-id map that AplicarGraficos uses to attach filters and their
 * overrides. Pattern keys are turned into target ids through a callback supplied by the caller,
 * and each failing step is logged or recorded so the rest still runs.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Annotations;
using App.BrickEdges;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Reading and applying are symmetric: operator words, pattern keys and the solid-line marker
    /// written by the reading half are exactly the strings the applying half switches on, so a
    /// change on one side needs the matching change on the other.
    /// </summary>
    internal static class PuenteVisibilidad
    {
        // ------- lectura -------
        public static void LeerGraficos(Document doc, View v, VistaDto d, Dictionary<string, FiltroDefDto> filtros, Dictionary<string, PatronDto> patrones)
        {
            try
            {
                // Only the template's name is stored, not its id, so the target side can look it
                // up by name.
                if (v.ViewTemplateId != ElementId.InvalidElementId) d.Plantilla = doc.GetElement(v.ViewTemplateId)?.Name;
                if (v.IsTemplate)
                {
                    d.EsPlantilla = true;
                    // Ids of parameters the template does not control are kept as longs so they
                    // survive being written out.
                    d.NoControlados = v.GetNonControlledTemplateParameterIds().Select(i => ModelExtensions.ElementIdToLong(i)).ToList();
                }
            }
            catch (System.Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteVisibilidad.Plantilla", e); }

            foreach (Category cat in doc.Settings.Categories)
            {
                try
                {
                    // Categories whose visibility this view cannot control are skipped, matching
                    // the same check made when applying.
                    if (!v.CanCategoryBeHidden(cat.Id)) continue;
                    var og = v.GetCategoryOverrides(cat.Id);
                    var g = Grafico(doc, og, patrones);
                    // A null from Grafico means the category carries no override at all, so no
                    // entry is written for it.
                    if (g == null) continue;
                    g.Category = (int)CategoryExtensions.GetBuiltInCategory(cat);
                    d.Graficos.Add(g);
                }
                catch (System.Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteVisibilidad.Categoria", e); }
            }

            try
            {
                // The whole filter loop shares one try block, so a failure on one filter also
                // skips the filters that follow it on this view.
                foreach (ElementId fid in v.GetFilters())
                {
                    if (!(doc.GetElement(fid) is ParameterFilterElement pf)) continue;
                    // Definitions are keyed by filter name in the shared dictionary; a name
                    // already read from an earlier view is not read again, and the first
                    // definition wins.
                    if (!filtros.ContainsKey(pf.Name))
                    {
                        var fd = Filtro(doc, pf);
                        if (fd != null) filtros[pf.Name] = fd;
                    }
                    // The per-view entry holds only the name, visibility and overrides; its
                    // Graficos may be null when the filter has visibility but no override.
                    d.Filtros.Add(new FiltroVistaDto
                    {
                        Nombre = pf.Name,
                        Visible = v.GetFilterVisibility(fid),
                        Graficos = Grafico(doc, v.GetFilterOverrides(fid), patrones),
                    });
                }
            }
            catch (System.Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteVisibilidad.Filtros", e); }
        }

        /// <summary>
        /// Gathers every override into a GraficoDto and returns null when nothing is overridden.
        /// Colours go through Rgb, line patterns through Linea and fill patterns through Relleno,
        /// which also records each pattern's geometry in the shared dictionary.
        /// </summary>
        private static GraficoDto Grafico(Document doc, OverrideGraphicSettings o, Dictionary<string, PatronDto> patrones)
        {
            var g = new GraficoDto
            {
                LineaColor = Rgb(o.ProjectionLineColor), LineaGrosor = o.ProjectionLineWeight, LineaPatron = Linea(doc, o.ProjectionLinePatternId),
                CorteColor = Rgb(o.CutLineColor), CorteGrosor = o.CutLineWeight, CortePatron = Linea(doc, o.CutLinePatternId),
                SupFrente = Relleno(doc, o.SurfaceForegroundPatternId, patrones), SupFrenteColor = Rgb(o.SurfaceForegroundPatternColor),
                SupFondo = Relleno(doc, o.SurfaceBackgroundPatternId, patrones), SupFondoColor = Rgb(o.SurfaceBackgroundPatternColor),
                CorteFrente = Relleno(doc, o.CutForegroundPatternId, patrones), CorteFrenteColor = Rgb(o.CutForegroundPatternColor),
                CorteFondo = Relleno(doc, o.CutBackgroundPatternId, patrones), CorteFondoColor = Rgb(o.CutBackgroundPatternColor),
                MedioTono = o.Halftone, Transparencia = o.Transparency, Detalle = (int)o.DetailLevel,
            };
            // Null is returned only if every colour and pattern is unset, both line weights are
            // negative, halftone is off, transparency is zero and the detail level is Undefined; a
            // single set value keeps the whole record.
            return g.LineaColor == null && g.LineaGrosor < 0 && g.LineaPatron == null && g.CorteColor == null && g.CorteGrosor < 0 && g.CortePatron == null
                && g.SupFrente == null && g.SupFrenteColor == null && g.SupFondo == null && g.SupFondoColor == null
                && g.CorteFrente == null && g.CorteFrenteColor == null && g.CorteFondo == null && g.CorteFondoColor == null
                && !g.MedioTono && g.Transparencia == 0 && o.DetailLevel == ViewDetailLevel.Undefined ? null : g;
        }

        private static string Linea(Document doc, ElementId id)
        {
            // Both a null id and InvalidElementId mean no line pattern override, stored as null.
            if (id == null || id == ElementId.InvalidElementId) return null;
            // The solid pattern has its own fixed id, so it is stored under this marker and turned
            // back into that id by LineaId.
            if (id == LinePatternElement.GetSolidPatternId()) return "<Sólido>";
            return doc.GetElement(id)?.Name;
        }

        private static string Relleno(Document doc, ElementId id, Dictionary<string, PatronDto> patrones)
        {
            // Anything that is not a FillPatternElement in this document yields null, the same as
            // no override.
            if (id == null || id == ElementId.InvalidElementId || !(doc.GetElement(id) is FillPatternElement fp)) return null;
            var fpat = fp.GetFillPattern();
            // The prefix keeps model and drafting patterns with the same name apart: a drafting
            // pattern named Diagonal becomes "D:Diagonal", a model one "M:Diagonal". The returned
            // key is what GraficoDto stores and what the apply callback later resolves.
            string clave = (fpat.Target == FillPatternTarget.Model ? "M:" : "D:") + fp.Name;
            if (!patrones.ContainsKey(clave))
            {
                var p = new PatronDto { Nombre = fp.Name, Modelo = fpat.Target == FillPatternTarget.Model, Solido = fpat.IsSolidFill };
                if (!fpat.IsSolidFill)
                {
                    foreach (FillGrid fg in fpat.GetFillGrids())
                    {
                        // Each grid becomes one row: angle, origin U, origin V, offset and shift,
                        // followed by the dash segments. A grid with segments 0.5 and 0.25 gives a
                        // row of seven numbers.
                        var l = new List<double> { fg.Angle, fg.Origin.U, fg.Origin.V, fg.Offset, fg.Shift };
                        l.AddRange(fg.GetSegments());
                        p.Lineas.Add(l.ToArray());
                    }
                }
                patrones[clave] = p;
            }
            return clave;
        }

        /// <summary>
        /// An invalid colour means no override and is stored as null; otherwise three bytes in red,
        /// green, blue order, the layout ToRevitColor expects.
        /// </summary>
        private static byte[] Rgb(Color c) => c != null && c.IsValid ? new[] { c.Red, c.Green, c.Blue } : null;

        /// <summary>
        /// Builds a filter definition from the filter's categories and its top-level rules.
        /// </summary>
        private static FiltroDefDto Filtro(Document doc, ParameterFilterElement pf)
        {
            var fd = new FiltroDefDto
            {
                Nombre = pf.Name,
                Categorias = pf.GetCategories().Select(c => (int)ModelExtensions.ElementIdToLong(c)).ToList(),
            };
            var ef = pf.GetElementFilter();
            var lista = ef is LogicalAndFilter a ? a.GetFilters()
                      : ef is LogicalOrFilter o ? o.GetFilters()
                      : ef == null ? new List<ElementFilter>() : new List<ElementFilter> { ef };
            // Union is set only for an Or filter; any other combination keeps the record's
            // default, which the apply side treats as And.
            if (ef is LogicalOrFilter) fd.Union = "O";
            foreach (ElementFilter hoja in lista)
            {
                // Only parameter filters carry rules that can be stored, so any other leaf is
                // dropped.
                if (!(hoja is ElementParameterFilter epf)) continue;
                foreach (FilterRule r in epf.GetRules())
                {
                    var rd = Regla(doc, r);
                    if (rd != null) fd.Reglas.Add(rd);
                }
            }
            return fd;
        }

        /// <summary>
        /// Turns one rule into a ReglaDto with a parameter reference, an operator word and a value.
        /// It returns null for rule types not listed, and Filtro drops those.
        /// </summary>
        private static ReglaDto Regla(Document doc, FilterRule regla)
        {
            bool inv = false;
            // An inverse rule is unwrapped and the flag is kept so the negated operator word can
            // be chosen.
            if (regla is FilterInverseRule inver) { regla = inver.GetInnerRule(); inv = true; }
            var d = new ReglaDto();
            ElementId pid = regla.GetRuleParameter();
            // Negative ids are built-in parameters and are stored as numbers. Shared parameters
            // are stored by GUID and name, and any other parameter by element name alone.
            if (ModelExtensions.ElementIdToLong(pid) < 0) d.ParameterId = (int)ModelExtensions.ElementIdToLong(pid);
            else if (doc.GetElement(pid) is SharedParameterElement sp) { d.ParameterGroup = sp.GuidValue.ToString(); d.ParameterName = sp.Name; }
            else d.ParameterName = doc.GetElement(pid)?.Name;

            switch (regla)
            {
                case FilterStringRule s:
                    d.Txt = s.RuleString;
                    // With the inverse flag, contains, begins and ends map to their negated words,
                    // and an equality evaluator maps to "Distinto".
                    d.Operator = s.GetEvaluator() switch
                    {
                        FilterStringContains _ => inv ? "NoContiene" : "Contiene",
                        FilterStringBeginsWith _ => inv ? "NoEmpieza" : "Empieza",
                        FilterStringEndsWith _ => inv ? "NoTermina" : "Termina",
                        FilterStringGreater _ => "Mayor",
                        FilterStringGreaterOrEqual _ => "MayorIgual",
                        FilterStringLess _ => "Menor",
                        FilterStringLessOrEqual _ => "MenorIgual",
                        _ => inv ? "Distinto" : "Igual",
                    };
                    return d;
                case FilterDoubleRule dr:
                    d.DoubleValue = dr.RuleValue;
                    d.Operator = Numerico(dr.GetEvaluator(), inv);
                    return d;
                case FilterIntegerRule ir:
                    d.IntValue = ir.RuleValue;
                    d.Operator = Numerico(ir.GetEvaluator(), inv);
                    return d;
                case HasValueFilterRule _:
                    d.Operator = "Tiene";
                    return d;
                case HasNoValueFilterRule _:
                    d.Operator = "NoTiene";
                    return d;
            }
            // Rule types other than string, double, integer, has-value and has-no-value end here.
            return null;
        }

        /// <summary>
        /// Maps a numeric evaluator to the same operator words used for strings, so the apply side
        /// switches on one shared vocabulary.
        /// </summary>
        private static string Numerico(FilterNumericRuleEvaluator e, bool negada)
        {
            return e switch
            {
                FilterNumericGreater _ => "Mayor",
                FilterNumericGreaterOrEqual _ => "MayorIgual",
                FilterNumericLess _ => "Menor",
                FilterNumericLessOrEqual _ => "MenorIgual",
                _ => negada ? "Distinto" : "Igual",
            };
        }

        // ------- aplicación -------
        public static Dictionary<string, ElementId> CrearFiltros(Document doc, IEnumerable<FiltroDefDto> filtros, List<string> detalle)
        {
            // The map is seeded with every filter already in the target and compares names
            // case-insensitively, so a name that differs only in case counts as existing and is
            // reused rather than created again.
            var mapa = new Dictionary<string, ElementId>(System.StringComparer.OrdinalIgnoreCase);
            foreach (ParameterFilterElement e in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
                mapa[e.Name] = e.Id;
            foreach (FiltroDefDto fd in filtros)
            {
                // A filter that already exists is left as it is; its stored rules are not compared
                // or reapplied.
                if (mapa.ContainsKey(fd.Nombre)) continue;
                try
                {
                    if (mapa.TryGetValue(Nombres.Limpio(fd.Nombre), out ElementId existente)) { mapa[fd.Nombre] = existente; continue; }
                    // Categories that do not exist in the target are dropped; if none remain, no
                    // filter is made and no error is recorded.
                    var cats = fd.Categorias.Select(c => ElementIdConverter.ToElementId(c)).Where(id => Category.GetCategory(doc, id) != null).ToList();
                    if (cats.Count == 0) continue;
                    // Rules whose parameter cannot be found or whose value cannot be rebuilt come
                    // back null and are left out, so a filter may be created with fewer rules than
                    // it was read with.
                    var reglas = fd.Reglas.Select(r => Regla(doc, r)).Where(r => r != null).Cast<FilterRule>().ToList();
                    ElementFilter ef = null;
                    if (reglas.Count > 0)
                    {
                        var hojas = reglas.Select(r => (ElementFilter)new ElementParameterFilter(r)).ToList();
                        // One rule gives one parameter filter with no wrapper; two or more are
                        // joined by Or when Union is "O" and by And otherwise.
                        ef = hojas.Count == 1 ? hojas[0] : (fd.Union == "O" ? (ElementFilter)new LogicalOrFilter(hojas) : new LogicalAndFilter(hojas));
                    }
                    // The created element gets the cleaned name, but the map is keyed by the
                    // stored name, so AplicarGraficos finds it by the name held in the view
                    // record.
                    var pfe = ParameterFilterElement.Create(doc, Nombres.Limpio(fd.Nombre), cats);
                    // If the target rejects the combined filter, the element is kept with its
                    // categories only.
                    if (ef != null && pfe.ElementFilterIsAcceptableForParameterFilterElement(ef)) pfe.SetElementFilter(ef);
                    mapa[fd.Nombre] = pfe.Id;
                }
                catch (System.Exception e)
                {
                    // Failures go into the caller's detail list and do not stop the remaining
                    // filters.
                    detalle.Add($"Filtro de vista {fd.Nombre}: {e.Message}");
                }
            }
            return mapa;
        }

        /// <summary>
        /// Rebuilds a rule from a ReglaDto, returning null when the parameter is missing or no
        /// value field is set.
        /// </summary>
        private static FilterRule Regla(Document doc, ReglaDto x)
        {
            ElementId pid;
            // The parameter is found by stored id first, then by shared GUID, and last by the
            // first ParameterElement whose name matches exactly.
            if (x.ParameterId.HasValue) pid = ElementIdConverter.ToElementId(x.ParameterId.Value);
            else if (x.ParameterGroup != null && System.Guid.TryParse(x.ParameterGroup, out var g) && SharedParameterElement.Lookup(doc, g) is SharedParameterElement sp) pid = sp.Id;
            else
            {
                var pe = new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)).Cast<ParameterElement>().FirstOrDefault(p => p.Name == x.ParameterName);
                if (pe == null) return null;
                pid = pe.Id;
            }
            // The has-value and has-no-value operators need no value field and are handled before
            // any value is checked.
            switch (x.Operator)
            {
                case "Tiene": return ParameterFilterRuleFactory.CreateHasValueParameterRule(pid);
                case "NoTiene": return ParameterFilterRuleFactory.CreateHasNoValueParameterRule(pid);
                default:
                    // The value fields are checked in order text, double, integer, so the first
                    // one set decides the rule type. An operator word not listed falls back to
                    // equality. The false argument turns off case sensitivity in the string
                    // comparisons.
                    if (x.Txt != null)
                        return x.Operator switch
                        {
                            "Contiene" => ParameterFilterRuleFactory.CreateContainsRule(pid, x.Txt, false),
                            "NoContiene" => ParameterFilterRuleFactory.CreateNotContainsRule(pid, x.Txt, false),
                            "Empieza" => ParameterFilterRuleFactory.CreateBeginsWithRule(pid, x.Txt, false),
                            "NoEmpieza" => ParameterFilterRuleFactory.CreateNotBeginsWithRule(pid, x.Txt, false),
                            "Termina" => ParameterFilterRuleFactory.CreateEndsWithRule(pid, x.Txt, false),
                            "NoTermina" => ParameterFilterRuleFactory.CreateNotEndsWithRule(pid, x.Txt, false),
                            "Distinto" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, x.Txt, false),
                            "Mayor" => ParameterFilterRuleFactory.CreateGreaterRule(pid, x.Txt, false),
                            "MayorIgual" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, x.Txt, false),
                            "Menor" => ParameterFilterRuleFactory.CreateLessRule(pid, x.Txt, false),
                            "MenorIgual" => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, x.Txt, false),
                            _ => ParameterFilterRuleFactory.CreateEqualsRule(pid, x.Txt, false),
                        };
                    // Double comparisons use a tolerance of 0.000001.
                    if (x.DoubleValue.HasValue)
                        return x.Operator switch
                        {
                            "Distinto" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, x.DoubleValue.Value, 0.000001),
                            "Mayor" => ParameterFilterRuleFactory.CreateGreaterRule(pid, x.DoubleValue.Value, 0.000001),
                            "MayorIgual" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, x.DoubleValue.Value, 0.000001),
                            "Menor" => ParameterFilterRuleFactory.CreateLessRule(pid, x.DoubleValue.Value, 0.000001),
                            "MenorIgual" => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, x.DoubleValue.Value, 0.000001),
                            _ => ParameterFilterRuleFactory.CreateEqualsRule(pid, x.DoubleValue.Value, 0.000001),
                        };
                    if (x.IntValue.HasValue)
                        return x.Operator switch
                        {
                            "Distinto" => ParameterFilterRuleFactory.CreateNotEqualsRule(pid, x.IntValue.Value),
                            "Mayor" => ParameterFilterRuleFactory.CreateGreaterRule(pid, x.IntValue.Value),
                            "MayorIgual" => ParameterFilterRuleFactory.CreateGreaterOrEqualRule(pid, x.IntValue.Value),
                            "Menor" => ParameterFilterRuleFactory.CreateLessRule(pid, x.IntValue.Value),
                            "MenorIgual" => ParameterFilterRuleFactory.CreateLessOrEqualRule(pid, x.IntValue.Value),
                            _ => ParameterFilterRuleFactory.CreateEqualsRule(pid, x.IntValue.Value),
                        };
                    // No value is set for an operator that needs one, so no rule is built.
                    return null;
            }
        }

        /// <summary>
        /// Writes a VistaDto's overrides onto a view. The filters map comes from CrearFiltros and
        /// relleno turns a stored pattern key such as "M:Diagonal" into a target id. Each category
        /// and filter is handled separately, so one failure is logged and the loop goes on.
        /// </summary>
        public static void AplicarGraficos(Document doc, View v, VistaDto d, Dictionary<string, ElementId> filtros, System.Func<string, ElementId> relleno)
        {
            foreach (GraficoDto g in d.Graficos)
            {
                try
                {
                    // The stored category is a BuiltInCategory number from the reading side,
                    // turned back into an id.
                    var id = new ElementId((BuiltInCategory)g.Category);
                    if (!v.CanCategoryBeHidden(id)) continue;
                    v.SetCategoryOverrides(id, Ogs(doc, g, relleno));
                }
                catch (System.Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteVisibilidad.AplicarCategoria", e); }
            }
            foreach (FiltroVistaDto fv in d.Filtros)
            {
                try
                {
                    // Filters that were not created or found in the target are skipped silently.
                    if (!filtros.TryGetValue(fv.Nombre, out ElementId fid)) continue;
                    // A filter already on the view is not added a second time; its visibility and
                    // overrides are still updated.
                    if (!v.IsFilterApplied(fid)) v.AddFilter(fid);
                    v.SetFilterVisibility(fid, fv.Visible);
                    // When no overrides were recorded, the view's existing overrides for this
                    // filter are left as they are.
                    if (fv.Graficos != null) v.SetFilterOverrides(fid, Ogs(doc, fv.Graficos, relleno));
                }
                catch (System.Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteVisibilidad.AplicarFiltro", e); }
            }
        }

        /// <summary>
        /// Starts from an empty OverrideGraphicSettings and sets only the values that were
        /// recorded. Each setter runs through RunSafely, so a value the target rejects is logged
        /// and the rest are still applied.
        /// </summary>
        private static OverrideGraphicSettings Ogs(Document doc, GraficoDto g, System.Func<string, ElementId> relleno)
        {
            var o = new OverrideGraphicSettings();
            var lc = ToRevitColor(g.LineaColor);
            if (lc != null) RunSafely(() => o.SetProjectionLineColor(lc));
            // Line weights are applied only when positive; negative values come from the reading
            // side when no weight was overridden.
            if (g.LineaGrosor > 0) RunSafely(() => o.SetProjectionLineWeight(g.LineaGrosor));
            var lp = LineaId(doc, g.LineaPatron);
            if (lp != null) RunSafely(() => o.SetProjectionLinePatternId(lp));
            var cc = ToRevitColor(g.CorteColor);
            if (cc != null) RunSafely(() => o.SetCutLineColor(cc));
            if (g.CorteGrosor > 0) RunSafely(() => o.SetCutLineWeight(g.CorteGrosor));
            var cp = LineaId(doc, g.CortePatron);
            if (cp != null) RunSafely(() => o.SetCutLinePatternId(cp));
            // Pattern keys go through the caller's relleno callback; whatever it returns is passed
            // on unchanged.
            if (g.SupFrente != null) RunSafely(() => o.SetSurfaceForegroundPatternId(relleno(g.SupFrente)));
            var s1 = ToRevitColor(g.SupFrenteColor);
            if (s1 != null) RunSafely(() => o.SetSurfaceForegroundPatternColor(s1));
            if (g.SupFondo != null) RunSafely(() => o.SetSurfaceBackgroundPatternId(relleno(g.SupFondo)));
            var s2 = ToRevitColor(g.SupFondoColor);
            if (s2 != null) RunSafely(() => o.SetSurfaceBackgroundPatternColor(s2));
            if (g.CorteFrente != null) RunSafely(() => o.SetCutForegroundPatternId(relleno(g.CorteFrente)));
            var c1 = ToRevitColor(g.CorteFrenteColor);
            if (c1 != null) RunSafely(() => o.SetCutForegroundPatternColor(c1));
            if (g.CorteFondo != null) RunSafely(() => o.SetCutBackgroundPatternId(relleno(g.CorteFondo)));
            var c2 = ToRevitColor(g.CorteFondoColor);
            if (c2 != null) RunSafely(() => o.SetCutBackgroundPatternColor(c2));
            if (g.MedioTono) RunSafely(() => o.SetHalftone(true));
            if (g.Transparencia > 0) RunSafely(() => o.SetSurfaceTransparency(g.Transparencia));
            // Only a positive stored detail level is applied, so 0 means the level is left unset.
            if (g.Detalle >= 0 && g.Detalle != 0) RunSafely(() => o.SetDetailLevel((ViewDetailLevel)g.Detalle));
            return o;
        }

        /// <summary>
        /// Returns the solid pattern id for the marker, the named pattern's id if one exists, and
        /// null otherwise, which Ogs reads as no override.
        /// </summary>
        private static ElementId LineaId(Document doc, string nombre)
        {
            if (nombre == null) return null;
            if (nombre == "<Sólido>") return LinePatternElement.GetSolidPatternId();
            return LinePatternElement.GetLinePatternElementByName(doc, nombre)?.Id;
        }

        /// <summary>
        /// Needs exactly three bytes, as written by Rgb; any other length or null gives no colour.
        /// </summary>
        internal static Color ToRevitColor(byte[] c) => c != null && c.Length == 3 ? new Color(c[0], c[1], c[2]) : null;

        /// <summary>
        /// Runs one setter and logs any exception under a single tag, so a failure never leaves
        /// this method.
        /// </summary>
        internal static void RunSafely(System.Action a)
        {
            try { a(); } catch (System.Exception e) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PuenteVisibilidad.Ogs", e); }
        }
    }
}
