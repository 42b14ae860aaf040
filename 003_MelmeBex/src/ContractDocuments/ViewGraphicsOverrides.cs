/*
 * Each call to ApplyProfile works out the rows a view can recolour, and ViewColorRules turns each
 * row into target graphics. Inside one transaction, ApplyCategory or ApplyFilter applies those
 * graphics. Both methods store a view's first-seen settings in a per-document ViewSession before
 * touching them. They compare the old and new settings with Signature, so only real differences
 * are written and counted. RevertView later writes those saved values back and removes them, and
 * HasOverridesFor reports whether any remain. Most API calls run under try/catch or RunSafe, so
 * one rejected category, filter or setting is logged and skipped rather than aborting the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using MelmeBex.Models.ColorVistas;
using Diagnostics2;

namespace ContractDocuments
{
    public static class ViewGraphicsOverrides
    {
        /// <summary>
        /// Returns false for a null view or a view template, and also when the check itself throws.
        /// Callers such as ApplyProfile therefore treat any failure as "cannot override" and do
        /// nothing.
        /// </summary>
        public static bool CanOverrideGraphics(View vista)
        {
            try
            {
                return vista != null
                    && !vista.IsTemplate
                    && vista.AreGraphicsOverridesAllowed();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString3997(), ex);
                return false;
            }
        }

        /// <summary>
        /// ¿Guarda la sesión del documento algún valor original de esta vista (categorías, filtros o
        /// nivel de detalle)?
        /// </summary>
        public static bool HasOverridesFor(Document doc, View vista)
        {
            ViewSession sesion;
            // Only reads the table with TryGetValue, so asking never creates a session for a
            // document that was never coloured.
            if (doc == null || vista == null || !_sesiones.TryGetValue(doc, out sesion)) return false;
            ElementId id = vista.Id;
            // Hidden-state entries need no separate check, because ApplyCategory stores an Ocultas
            // entry only after it has stored the Categorias entry for the same key.
            return sesion.Vistas.ContainsKey(id) || sesion.Categorias.Keys.Any(k => k.Item1 == id) || sesion.Filtros.Keys.Any(k => k.Item1 == id);
        }

        /// <summary>Categorías con las que tiene sentido sustituir el color: modelo, anotación, analíticas,
        /// las subcategorías de Importadas y, si hay vista, sus filtros. Cada una lleva los ids de Revit que
        /// la componen (la categoría y sus subcategorías) y una clave con la que el rol decide el color.</summary>
        internal static List<CategorySelection> BuildEntries(Document doc, View vista)
        {
            List<CategorySelection> lista = new List<CategorySelection>();
            // The imports category is looked up once, so the main loop can skip it and its
            // subcategories can be listed separately below. It is null if the lookup failed, and
            // then neither step happens.
            Category importadas = GetImportsCategory(doc);
            foreach (Category cat in doc.Settings.Categories)
            {
                try
                {
                    // Categories hidden from the user interface are never offered.
                    if (cat == null || !cat.IsVisibleInUI) continue;
                    // Los objetos importados se muestran aparte, una fila por subcategoría en la pestaña Importadas.
                    if (importadas != null && cat.Id == importadas.Id) continue;
                    PestanaVista pestana;
                    // Only model, annotation and analytical categories get a tab; any other
                    // category type falls into the default branch and is skipped.
                    switch (cat.CategoryType)
                    {
                        case CategoryType.Model:
                            pestana = PestanaVista.Modelo;
                            break;
                        case CategoryType.Annotation:
                            pestana = PestanaVista.Anotacion;
                            break;
                        case CategoryType.AnalyticalModel:
                            pestana = PestanaVista.Analitico;
                            break;
                        default:
                            continue;
                    }

                    // With a view, categories it refuses to override are dropped. With a null view
                    // every visible category is kept, and no filter rows are added later.
                    if (vista != null && !IsOverridable(vista, cat.Id)) continue;

                    // The numeric id feeds the colour rules that pick the graphic layer and base
                    // group for model categories; the other tabs use fixed values.
                    long id = ModelExtensions.ElementIdToLong(cat.Id);
                    InfoCategoria infoCategoria = new InfoCategoria
                    {
                        Clave = GetCategoryKey(cat),
                        Nombre = cat.Name,
                        Pestana = pestana,
                        Capa = (pestana == PestanaVista.Modelo ? ViewColorRules.GetGraphicLayer(id) : CapaGrafica.Anotaciones),
                        GrupoBase = pestana == PestanaVista.Modelo ? ViewColorRules.GetCategoryGroup(id)
                            : pestana == PestanaVista.Anotacion ? StringTable.GetCachedString3883()
                            : StringTable.GetCachedString3884(),
                        Cortable = cat.IsCuttable
                    };
                    // Ids holds the category first and then its subcategories, and ApplyCategory
                    // relies on index 0 being the parent.
                    lista.Add(new CategorySelection
                    {
                        Info = infoCategoria,
                        Ids = GetCategoryIds(cat)
                    });
                }
                catch (Exception ex)
                {
                    // A category that throws is logged and left out, so one bad category does not
                    // empty the list.
                    ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString3998(), ex);
                }
            }

            // Una fila por subcategoría de Importadas.
            if (importadas != null)
            {
                // Import subcategories are not passed through IsOverridable and are always marked
                // not cuttable.
                foreach (Category sub in importadas.SubCategories)
                {
                    if (sub == null) continue;
                    lista.Add(new CategorySelection
                    {
                        Info = new InfoCategoria
                        {
                            Clave = StringTable.GetCachedString3999() + sub.Name,
                            Nombre = sub.Name,
                            Pestana = PestanaVista.Importadas,
                            Capa = CapaGrafica.Lineas,
                            GrupoBase = StringTable.GetCachedString3885(),
                            Cortable = false
                        },
                        Ids = GetCategoryIds(sub)
                    });
                }
            }

            if (vista != null)
            {
                // Each filter becomes a row whose Ids holds only the filter's own id, which
                // ApplyProfile reads as Ids[0].
                foreach (ElementId fid in GetViewFilters(vista))
                {
                    FilterElement filtro = doc.GetElement(fid) as FilterElement;
                    // Ids that do not resolve to a filter element are skipped.
                    if (filtro == null) continue;
                    lista.Add(new CategorySelection
                    {
                        Info = new InfoCategoria
                        {
                            Clave = StringTable.GetCachedString4000() + filtro.Name,
                            Nombre = filtro.Name,
                            Pestana = PestanaVista.Filtros,
                            Capa = CapaGrafica.Filtro,
                            GrupoBase = StringTable.GetCachedString3869(),
                            Cortable = true
                        },
                        Ids = new List<ElementId>(){ fid }
                    });
                }
            }

            // Rows sort by the numeric order of PestanaVista, then by name ignoring case in the
            // current culture, so tabs and names keep a stable order between calls.
            return lista.OrderBy((CategorySelection x) => x.Info.Pestana).ThenBy<CategorySelection, string>((CategorySelection x) => x.Info.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList<CategorySelection>();
        }

        /// <summary>
        /// Nombres de los patrones de línea y de relleno disponibles en el proyecto, sin repetir y ordenados.
        /// </summary>
        internal static LinePatternSet LoadPatternCatalog(Document doc)
        {
            LinePatternSet catalogo = new LinePatternSet();
            try
            {
                // Names are deduplicated ignoring case, matching the case-insensitive dictionaries
                // in PatternLookup that later turn these names back into ids.
                catalogo.Lineas = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement))
                    .Select((Element e) => e.Name)
                    .Distinct<string>(StringComparer.OrdinalIgnoreCase)
                    .OrderBy((string e) => e, StringComparer.CurrentCultureIgnoreCase)
                    .ToList<string>();

                // Solo rellenos de dibujo que no sean sólidos.
                catalogo.Rellenos = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .Where((FillPatternElement f) => !f.GetFillPattern().IsSolidFill && f.GetFillPattern().Target == FillPatternTarget.Drafting)
                    .Select((FillPatternElement f) => f.Name)
                    .Distinct<string>(StringComparer.OrdinalIgnoreCase)
                    .OrderBy((string e) => e, StringComparer.CurrentCultureIgnoreCase)
                    .ToList<string>();
            }
            catch (Exception ex)
            {
                // On an exception the catalog is still returned; a list assigned before the
                // failure keeps its values.
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4001(), ex);
            }
            return catalogo;
        }

        // Valores originales guardados por documento; se liberan junto con el documento, sin
        // suscripción que limpiar.
        private static readonly ConditionalWeakTable<Document, ViewSession> _sesiones = new ConditionalWeakTable<Document, ViewSession>();

        /// <summary>
        /// An unset colour formats as a fixed text instead of its channels, so Signature can tell
        /// an unset colour from any real one. A valid colour gives red, green and blue joined by
        /// one separator.
        /// </summary>
        internal static string FormatColor(Color color) =>
            color.IsValid ? color.Red.ToString() + StringTable.GetCachedString1038() + color.Green.ToString() + StringTable.GetCachedString1038() + color.Blue.ToString() : StringTable.DecodedString177();

        /// <summary>
        /// Aplica el perfil a la vista. Todas las modificaciones comparten una única
        /// transacción, de modo que se deshacen enteras con un solo Deshacer.
        /// Devuelve los recuentos para el informe final.
        /// </summary>
        public static ColorApplyResult ApplyProfile(Document doc, View vista, PerfilColorVistas perfil)
        {
            // A view that cannot be overridden gets the all-zero result without any transaction
            // being opened.
            ColorApplyResult resultado = new ColorApplyResult();
            if (!CanOverrideGraphics(vista)) return resultado;

            Stopwatch stopwatch = Stopwatch.StartNew();
            // Rows and the pattern lookup are built before the transaction starts, so the measured
            // seconds include them.
            List<CategorySelection> list = BuildEntries(doc, vista);
            PatternLookup recursos = BuildPatternLookup(doc);
            // GetOrCreateValue returns the same session on every call for this document. Originals
            // saved by earlier runs are therefore kept and never overwritten by later ones.
            ViewSession sesion = _sesiones.GetOrCreateValue(doc);
            Transaction t = new Transaction(doc, Lang.Get(StringTable.GetCachedString4002()));
            try
            {
                t.Start();
                // The view style is applied first, inside the same transaction as the category and
                // filter changes.
                ApplyViewStyle(vista, perfil, sesion);
                foreach (CategorySelection entrada in list)
                {
                    // ViewColorRules turns the profile and this row's info into the graphics to
                    // apply.
                    GraficoCategoria g = ViewColorRules.BuildCategoryGraphics(perfil, entrada.Info);
                    // Filter rows carry their single filter id at Ids[0]; every other row goes
                    // through ApplyCategory with the category and all its subcategories.
                    int cambios = (entrada.Info.Pestana == PestanaVista.Filtros) ? ApplyFilter(vista, entrada.Ids[0], g, recursos, sesion) : ApplyCategory(vista, entrada.Ids, g, recursos, sesion);
                    // A negative count means nothing could be changed. TemplateBlocked is ORed, so
                    // one blocked row is enough to report it, and the row adds nothing to the
                    // counts. Example: counts 3, -1, 0 give CategoriesAffected 2 and Cambios 3.
                    if (cambios < 0) // no se pudo modificar; puede que la plantilla de vista la cierre
                    {
                        resultado.TemplateBlocked |= IsLockedByTemplate(vista);
                        continue;
                    }
                    resultado.CategoriesAffected++;
                    resultado.Cambios += cambios;
                }
                // Commit is reached only if no exception escaped the loop. Otherwise the finally
                // block disposes the transaction without committing, and Segundos stays unset.
                t.Commit();
                resultado.Segundos = stopwatch.Elapsed.TotalSeconds;
                return resultado;
            }
            finally
            {
                if (t != null) ((IDisposable)t).Dispose();
            }
        }

        /// <summary>
        /// Devuelve a la vista su estado original: los gráficos, la visibilidad, los filtros y el nivel
        /// de detalle que el panel sustituyó. Devuelve cuántas categorías y filtros se restauraron.
        /// </summary>
        public static int RevertView(Document doc, View vista)
        {
            ViewSession sesion;
            // With no session for the document nothing was ever saved, so 0 is returned without
            // opening a transaction.
            if (!_sesiones.TryGetValue(doc, out sesion)) return 0;

            ElementId id = vista.Id;
            int restauradas = 0;
            Transaction transaction = new Transaction(doc, Lang.Get(StringTable.GetCachedString4003()));
            try
            {
                transaction.Start();

                // Each loop copies the matching entries with ToList before removing them, because
                // a Dictionary cannot be changed while it is being enumerated.
                foreach (KeyValuePair<(ElementId, ElementId), OverrideGraphicSettings> par in sesion.Categorias.Where(p => p.Key.Item1 == id).ToList())
                {
                    // RunSafe only logs a failed restore, so the entry is still removed and
                    // counted, and a second revert returns 0 for it.
                    RunSafe(delegate
                    {
                        vista.SetCategoryOverrides(par.Key.Item2, par.Value);
                    }, StringTable.GetCachedString4004());
                    sesion.Categorias.Remove(par.Key);
                    restauradas++;
                }
                // Hidden states are restored but not counted. The result counts one per saved
                // category or subcategory id and one per filter; for example, a category with two
                // subcategories adds 3.
                foreach (KeyValuePair<(ElementId, ElementId), bool> par2 in sesion.Ocultas.Where(p => p.Key.Item1 == id).ToList())
                {
                    RunSafe(delegate
                    {
                        vista.SetCategoryHidden(par2.Key.Item2, par2.Value);
                    }, StringTable.GetCachedString4005());
                    sesion.Ocultas.Remove(par2.Key);
                }
                // Filters restore both their overrides and their visibility from the single saved
                // tuple.
                foreach (KeyValuePair<(ElementId, ElementId), (OverrideGraphicSettings, bool)> par3 in sesion.Filtros.Where(p => p.Key.Item1 == id).ToList())
                {
                    RunSafe(delegate
                    {
                        vista.SetFilterOverrides(par3.Key.Item2, par3.Value.Item1);
                        vista.SetFilterVisibility(par3.Key.Item2, par3.Value.Item2);
                    }, StringTable.GetCachedString4006());
                    sesion.Filtros.Remove(par3.Key);
                    restauradas++;
                }
                // El mismo criterio que en las categorías: revertir solo si tengo memoria del valor inicial
                if (sesion.Vistas.TryGetValue(id, out System.ValueTuple<ViewDetailLevel, DisplayStyle> original))
                {
                    // Detail level and display style are restored in separate RunSafe calls, so a
                    // failure in one still lets the other run.
                    RunSafe(delegate
                    {
                        if (vista.DetailLevel != original.Item1) vista.DetailLevel = original.Item1;
                    }, StringTable.GetCachedString4007());
                    RunSafe(delegate
                    {
                        if (vista.DisplayStyle != original.Item2) vista.DisplayStyle = original.Item2;
                    }, StringTable.GetCachedString4008());
                    // Removing the view entry lets the next ApplyProfile record the view's
                    // then-current style as its new original.
                    sesion.Vistas.Remove(id);
                }

                transaction.Commit();
                return restauradas;
            }
            finally
            {
                if (transaction != null) ((IDisposable)transaction).Dispose();
            }
        }

        /// <summary>
        /// Nivel de detalle y estilo visual del perfil en la vista. El valor original se guarda una sola
        /// vez por vista (ViewSession.Vistas) para poder restaurarlo.
        /// </summary>
        private static void ApplyViewStyle(View vista, PerfilColorVistas perfil, ViewSession sesion)
        {
            // The first call for a view records its detail level and display style. Later calls
            // keep that first record, so reapplying profiles never replaces the true original.
            if (!sesion.Vistas.TryGetValue(vista.Id, out System.ValueTuple<ViewDetailLevel, DisplayStyle> original))
            {
                original = (vista.DetailLevel, vista.DisplayStyle);
                sesion.Vistas[vista.Id] = original;
            }
            // A profile value that does not parse, or parses to Undefined, falls back to the saved
            // original. Example: an empty NivelDetalle sets the view back to the first recorded
            // detail level.
            ViewDetailLevel detalle = Enum.TryParse<ViewDetailLevel>(perfil.NivelDetalle, out var nivel) && nivel != ViewDetailLevel.Undefined ? nivel : original.Item1;
            RunSafe(delegate
            {
                // La asignación se omite si ya es la vigente
                if (vista.DetailLevel != detalle) vista.DetailLevel = detalle;
            }, StringTable.GetCachedString4009());
            if (vista.ViewType != ViewType.ThreeD) return; // el estilo visual solo se cambia en vistas 3D
            // Same fallback as the detail level: an unparsable or Undefined Estilo3D keeps the
            // original display style.
            DisplayStyle estilo = Enum.TryParse<DisplayStyle>(perfil.Estilo3D, out var s) && s != DisplayStyle.Undefined ? s : original.Item2;
            RunSafe(delegate
            {
                if (vista.DisplayStyle != estilo) vista.DisplayStyle = estilo;
            }, StringTable.GetCachedString4010());
        }

        /// <summary>
        /// Sustituye los gráficos de una categoría y de todas sus subcategorías, guardando antes el
        /// original de cada una; la visibilidad solo se ajusta en la categoría principal. Devuelve cuántos
        /// cambios hizo (-1 si no pudo tratarse ninguna).
        /// </summary>
        private static int ApplyCategory(View vista, List<ElementId> ids, GraficoCategoria row, PatternLookup recursos, ViewSession sesion)
        {
            // cambios starts at -1 and becomes 0 once any id gets past reading its current overrides.
            // So -1 is returned only when every id threw before that point.
            int cambios = -1;
            // One override object and its signature are built once and shared by all ids.
            // Categories pass no original, so they never start from the existing graphics.
            OverrideGraphicSettings ogs = BuildOverrides(row, recursos, null);
            string firma = Signature(ogs);
            for (int i = 0; i < ids.Count; i++)
            {
                ElementId eid = ids[i];
                try
                {
                    (ElementId, ElementId) kvp = (vista.Id, eid);
                    // El original se guarda solo la primera vez.
                    OverrideGraphicSettings original = vista.GetCategoryOverrides(eid);
                    if (!sesion.Categorias.ContainsKey(kvp)) sesion.Categorias[kvp] = original;
                    if (cambios < 0) cambios = 0;
                    // Writing only when the signature differs keeps cambios equal to real changes.
                    // Example: a subcategory that already matches adds nothing, while a parent
                    // still at defaults adds 1.
                    if (Signature(original) != firma)
                    {
                        vista.SetCategoryOverrides(eid, ogs);
                        cambios++;
                    }
                    // Visibility is handled only for index 0, the parent category, and only when
                    // the view allows hiding it.
                    if (i > 0 || !vista.CanCategoryBeHidden(eid)) continue;
                    // The saved value is GetCategoryHidden's result, so true means the category
                    // was hidden when first seen.
                    if (!sesion.Ocultas.TryGetValue(kvp, out bool visible))
                    {
                        visible = vista.GetCategoryHidden(eid);
                        sesion.Ocultas[kvp] = visible;
                    }
                    // The category ends hidden if it was hidden originally or the row is not
                    // visible, so the profile can hide a category but never shows one that started
                    // hidden. Example: originally shown with Visible false gives true, hidden.
                    bool oculta = visible || !row.Visible;
                    if (vista.GetCategoryHidden(eid) != oculta)
                    {
                        vista.SetCategoryHidden(eid, oculta);
                        cambios++;
                    }
                }
                catch (Exception e)
                {
                    // A failing id is logged and the loop moves on to the remaining subcategories.
                    ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4011(), e);
                }
            }
            return cambios;
        }

        /// <summary>Un único filtro: sustituye sus gráficos y su visibilidad. Devuelve los cambios hechos, o -1 si falla.</summary>
        private static int ApplyFilter(View vista, ElementId id, GraficoCategoria row, PatternLookup recursos, ViewSession sesion)
        {
            try
            {
                int cambios = 0;
                (ElementId, ElementId) kvp = (vista.Id, id);
                // El original se guarda solo la primera vez.
                if (!sesion.Filtros.TryGetValue(kvp, out System.ValueTuple<OverrideGraphicSettings, bool> original))
                {
                    // Overrides and visibility are captured together the first time this filter is
                    // seen in this view.
                    original = (vista.GetFilterOverrides(id), vista.GetFilterVisibility(id));
                    sesion.Filtros[kvp] = original;
                }
                // The saved original, not the current state, is the base, so each recolouring
                // starts from the same graphics rather than from the last applied ones.
                OverrideGraphicSettings value = BuildOverrides(row, recursos, original.Item1);
                // Compared with the current overrides, so a filter already showing these graphics
                // counts no change.
                if (Signature(vista.GetFilterOverrides(id)) != Signature(value))
                {
                    vista.SetFilterOverrides(id, value);
                    cambios++;
                }
                // También la visibilidad del filtro.
                bool visible = original.Item2 && row.Visible;
                // As with categories, the profile can only hide: the filter stays visible only
                // when it was originally visible and the row is visible.
                if (vista.GetFilterVisibility(id) != visible)
                {
                    vista.SetFilterVisibility(id, visible);
                    cambios++;
                }
                return cambios;
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4012(), e);
                // Any exception marks the whole filter row as failed, which ApplyProfile then
                // checks against the view template.
                return -1;
            }
        }

        /// <summary>
        /// Versión comparable de los valores de un OverrideGraphicSettings. El original y el
        /// resultado se comparan siempre por esta firma.
        /// </summary>
        private static string Signature(OverrideGraphicSettings ogs) =>
            string.Join(StringTable.GetString547(),
                FormatColor(ogs.ProjectionLineColor), ogs.ProjectionLineWeight, ModelExtensions.ElementIdToLong(ogs.ProjectionLinePatternId),
                FormatColor(ogs.CutLineColor), ogs.CutLineWeight, ModelExtensions.ElementIdToLong(ogs.CutLinePatternId),
                ModelExtensions.ElementIdToLong(ogs.SurfaceForegroundPatternId), FormatColor(ogs.SurfaceForegroundPatternColor), ogs.IsSurfaceForegroundPatternVisible,
                ModelExtensions.ElementIdToLong(ogs.SurfaceBackgroundPatternId), FormatColor(ogs.SurfaceBackgroundPatternColor), ogs.IsSurfaceBackgroundPatternVisible,
                ModelExtensions.ElementIdToLong(ogs.CutForegroundPatternId), FormatColor(ogs.CutForegroundPatternColor), ogs.IsCutForegroundPatternVisible,
                ModelExtensions.ElementIdToLong(ogs.CutBackgroundPatternId), FormatColor(ogs.CutBackgroundPatternColor), ogs.IsCutBackgroundPatternVisible,
                ogs.Transparency, ogs.Halftone, (int)ogs.DetailLevel);

        /// <summary>
        /// With Recolorear and an original, the original is copied and recoloured; otherwise the
        /// base is empty. Each later setter runs only when the row asks for it, so fields the row
        /// leaves empty keep the base's value.
        /// </summary>
        private static OverrideGraphicSettings BuildOverrides(GraficoCategoria g, PatternLookup r, OverrideGraphicSettings original)
        {
            // Al re-tonalizar se parte del original, si lo hay; si no, de cero.
            OverrideGraphicSettings oGS = (g.Recolorear && original != null) ? RecolorOverrides(original, g) : new OverrideGraphicSettings();
            if (!g.Recolorear || original == null)
            {
                // Line colours are set here only when no recoloured original was used; an empty
                // string leaves that colour as it is.
                if (g.LineaColor.Length > 0) oGS.SetProjectionLineColor(ParseColor(g.LineaColor));
                if (g.CorteColor.Length > 0) oGS.SetCutLineColor(ParseColor(g.CorteColor));
            }
            // Weights above 16 are capped, so 20 becomes 16, and zero or less leaves the weight
            // unchanged. RunSafe keeps a rejected weight from stopping the remaining settings.
            if (g.LineaGrosor > 0) RunSafe(delegate { oGS.SetProjectionLineWeight(Math.Min(16, g.LineaGrosor)); }, StringTable.GetCachedString4013());
            if (g.CorteGrosor > 0) RunSafe(delegate { oGS.SetCutLineWeight(Math.Min(16, g.CorteGrosor)); }, StringTable.GetCachedString4014());
            // A null pattern id means no change was asked for or the name is unknown, so the
            // setter is skipped.
            ElementId eid = ResolveLinePattern(g.LineaPatron, r);
            if (eid != null) oGS.SetProjectionLinePatternId(eid);
            ElementId eid2 = ResolveLinePattern(g.CortePatron, r);
            if (eid2 != null) oGS.SetCutLinePatternId(eid2);
            ElementId eid3 = ResolveFillPattern(g.SuperficiePatron, r);
            if (eid3 != null)
            {
                // The surface fill colour falls back to the projection line colour when
                // SuperficieColor is empty.
                Color color = ParseColor(g.SuperficieColor.Length > 0 ? g.SuperficieColor : g.LineaColor);
                oGS.SetSurfaceForegroundPatternId(eid3);
                oGS.SetSurfaceForegroundPatternColor(color);
                oGS.SetSurfaceForegroundPatternVisible(true);
                // Con relleno sólido, el fondo lleva el mismo relleno y el mismo color.
                if (eid3 == r.RellenoSolido)
                {
                    oGS.SetSurfaceBackgroundPatternId(eid3);
                    oGS.SetSurfaceBackgroundPatternColor(color);
                }
            }
            ElementId eid4 = ResolveFillPattern(g.CorteRelleno, r);
            if (eid4 != null)
            {
                // The cut fill colour falls back to the cut line colour when CorteRellenoColor is
                // empty.
                Color color2 = ParseColor(g.CorteRellenoColor.Length > 0 ? g.CorteRellenoColor : g.CorteColor);
                oGS.SetCutForegroundPatternId(eid4);
                oGS.SetCutForegroundPatternColor(color2);
                oGS.SetCutForegroundPatternVisible(true);
                if (eid4 == r.RellenoSolido)
                {
                    oGS.SetCutBackgroundPatternId(eid4);
                    oGS.SetCutBackgroundPatternColor(color2);
                }
            }
            // A negative Transparencia leaves transparency unchanged, and values above 100 are
            // capped, so 150 becomes 100.
            if (g.Transparencia >= 0) oGS.SetSurfaceTransparency(Math.Min(100, g.Transparencia));
            // Halftone is always written, to true or false, unlike the optional fields around it.
            oGS.SetHalftone(g.MedioTono);
            // The detail level is set only for a name that parses to a defined level.
            if (Enum.TryParse<ViewDetailLevel>(g.NivelDetalle, out var viewDetailLevel) && viewDetailLevel != ViewDetailLevel.Undefined)
            {
                RunSafe(delegate { oGS.SetDetailLevel(viewDetailLevel); }, StringTable.GetCachedString4015());
            }
            return oGS;
        }

        /// <summary>
        /// Copia el original cambiando solo los colores: líneas de proyección y de corte siempre, y los
        /// colores de relleno solo donde el original ya tenía uno.
        /// </summary>
        private static OverrideGraphicSettings RecolorOverrides(OverrideGraphicSettings terciario, GraficoCategoria g)
        {
            // Starts from a copy of the original, so patterns, weights and visibility flags stay
            // as they were.
            OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings(terciario);
            Color color = ParseColor(g.LineaColor);
            Color color2 = ParseColor(g.SuperficieColor.Length > 0 ? g.SuperficieColor : g.LineaColor);
            // The cut line colour falls back to the line colour, and the cut fill colour falls
            // back to that cut line colour. Example: with only LineaColor set, all four colours
            // come from it.
            string hex = ((g.CorteColor.Length > 0) ? g.CorteColor : g.LineaColor);
            Color color3 = ParseColor(hex);
            Color color4 = ParseColor(g.CorteRellenoColor.Length > 0 ? g.CorteRellenoColor : hex);
            overrideGraphicSettings.SetProjectionLineColor(color);
            overrideGraphicSettings.SetCutLineColor(color3);
            // A fill colour is replaced only where the original already has a valid colour, so
            // fills that were never coloured stay unset.
            if (terciario.SurfaceForegroundPatternColor.IsValid) overrideGraphicSettings.SetSurfaceForegroundPatternColor(color2);
            if (terciario.SurfaceBackgroundPatternColor.IsValid) overrideGraphicSettings.SetSurfaceBackgroundPatternColor(color2);
            if (terciario.CutForegroundPatternColor.IsValid) overrideGraphicSettings.SetCutForegroundPatternColor(color4);
            if (terciario.CutBackgroundPatternColor.IsValid) overrideGraphicSettings.SetCutBackgroundPatternColor(color4);
            return overrideGraphicSettings;
        }

        /// <summary>
        /// Nombre → patrón de línea del proyecto. Una cadena vacía o la opción «sin cambio» no fijan
        /// patrón; la opción de sólido devuelve la línea sólida.
        /// </summary>
        private static ElementId ResolveLinePattern(string nombre, PatternLookup recursos)
        {
            // The no-change option and an empty name both return null, which BuildOverrides reads
            // as "leave the pattern alone".
            if (nombre == StringTable.GetCachedString3872() || string.IsNullOrEmpty(nombre)) return null;
            if (nombre == StringTable.GetCachedString3871()) return recursos.LineaSolida;
            // Names match ignoring case, and an unknown name also returns null.
            return recursos.Lineas.TryGetValue(nombre, out var value) ? value : null;
        }

        /// <summary>
        /// Nombre → patrón de relleno del proyecto. La opción de sólido devuelve el relleno sólido,
        /// si el proyecto lo tiene.
        /// </summary>
        private static ElementId ResolveFillPattern(string nombre, PatternLookup recursos)
        {
            if (nombre == StringTable.GetCachedString3872() || string.IsNullOrEmpty(nombre)) return null;
            // If the project has no solid fill, the solid option also returns null, so no fill is
            // set.
            if (nombre == StringTable.GetCachedString3871()) return recursos.RellenoSolido == ElementId.InvalidElementId ? null : recursos.RellenoSolido;
            return recursos.Rellenos.TryGetValue(nombre, out var value) ? value : null;
        }

        /// <summary>Catálogos del proyecto resueltos por nombre.</summary>
        private static PatternLookup BuildPatternLookup(Document doc)
        {
            // The solid line pattern id comes from the API, not from the collected elements.
            PatternLookup lookup = new PatternLookup
            {
                LineaSolida = LinePatternElement.GetSolidPatternId()
            };
            foreach (Element item in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)))
            {
                // When names repeat ignoring case, the first element found keeps the name.
                if (!lookup.Lineas.ContainsKey(item.Name)) lookup.Lineas[item.Name] = item.Id;
            }
            foreach (FillPatternElement patron in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
            {
                FillPattern fillPattern = patron.GetFillPattern();
                if (fillPattern.IsSolidFill)
                {
                    // The first solid fill found is kept until a drafting solid fill turns up and
                    // replaces it. With several drafting solids, the last one found wins.
                    if (lookup.RellenoSolido == ElementId.InvalidElementId || fillPattern.Target == FillPatternTarget.Drafting) lookup.RellenoSolido = patron.Id;
                }
                else if (fillPattern.Target == FillPatternTarget.Drafting && !lookup.Rellenos.ContainsKey(patron.Name))
                {
                    // Only drafting, non-solid fills can be resolved by name, which is the same
                    // set LoadPatternCatalog lists.
                    lookup.Rellenos[patron.Name] = patron.Id;
                }
            }
            return lookup;
        }

        /// <summary>Categoría de los objetos importados; sus subcategorías son los archivos importados.</summary>
        private static Category GetImportsCategory(Document document)
        {
            try
            {
                // If this lookup throws, null is returned and BuildEntries then neither skips the
                // imports category nor lists import rows.
                return document.Settings.Categories[BuiltInCategory.OST_ImportObjectStyles];
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4016(), e);
                return null;
            }
        }

        /// <summary>Ids de una categoría y todas sus subcategorías.</summary>
        private static List<ElementId> GetCategoryIds(Category c)
        {
            // The category's own id is always first; if reading subcategories throws, the ids
            // gathered so far are still returned.
            List<ElementId> list = new List<ElementId>(){ c.Id };
            try
            {
                foreach (Category subCategory in c.SubCategories)
                {
                    if (subCategory != null) list.Add(subCategory.Id);
                }
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4017(), e);
            }
            return list;
        }

        /// <summary>Filtros de la vista; ninguno si la vista no admite sustituir gráficos.</summary>
        private static IEnumerable<ElementId> GetViewFilters(View vista)
        {
            try
            {
                ICollection<ElementId> collection;
                if (!vista.AreGraphicsOverridesAllowed())
                {
                    ICollection<ElementId> list = new List<ElementId>();
                    collection = list;
                }
                else collection = vista.GetFilters();
                return collection;
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4018(), e);
                // A failure gives an empty list, so no filter rows are built for the view.
                return new List<ElementId>();
            }
        }

        /// <summary>
        /// ¿Admite la vista sustituir los gráficos de esta categoría? Las cerradas a la edición
        /// contestan false.
        /// </summary>
        private static bool IsOverridable(View vista, ElementId id)
        {
            try
            {
                return vista.IsCategoryOverridable(id);
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4019(), e);
                // An exception counts as not overridable, which drops the category from
                // BuildEntries.
                return false;
            }
        }

        /// <summary>Clave de rol: por id entero para las categorías internas (id negativo), por nombre
        /// para las demás.</summary>
        private static string GetCategoryKey(Category c)
        {
            long id = ModelExtensions.ElementIdToLong(c.Id);
            // Example: an id of -5 gives the first prefix followed by -5. A non-negative id gives
            // the other prefix followed by the category name, so those categories are keyed by
            // name.
            return id < 0 ? StringTable.GetCachedString4021() + id.ToString() : StringTable.GetCachedString4020() + c.Name;
        }

        private static Color ParseColor(string hex)
        {
            (byte r, byte g, byte b) = ViewColorRules.ParseHexColor(hex);
            return new Color(r, g, b);
        }

        private static bool IsLockedByTemplate(View vista)
        {
            try
            {
                // A view without a template, or whose template id does not resolve to a view, is
                // reported as not blocked.
                if (vista.ViewTemplateId == ElementId.InvalidElementId) return false;
                View plantilla = vista.Document.GetElement(vista.ViewTemplateId) as View;
                if (plantilla == null) return false;
                long parametro = -1006961L;
                // The template counts as blocking when this parameter id is not among the ids it
                // leaves uncontrolled, meaning the template controls that parameter.
                return !plantilla.GetNonControlledTemplateParameterIds().Any<ElementId>(p => ModelExtensions.ElementIdToLong(p) == parametro);
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), StringTable.GetCachedString4022(), e);
                return false; // preferible a un falso positivo
            }
        }

        /// <summary>
        /// Runs one step and logs any exception under the given message, so a single rejected
        /// setting does not abort the transaction or the loop around it.
        /// </summary>
        private static void RunSafe(Action accion, string mensaje)
        {
            try
            {
                accion();
            }
            catch (Exception e)
            {
                ErrorLogger.LogException(StringTable.DecodedString277(), mensaje, e);
            }
        }

        /// <summary>
        /// Originals saved per document. Categorias, Ocultas and Filtros are keyed by (view id,
        /// category or filter id), and Vistas by the view id alone. Entries are added only when
        /// absent and removed by RevertView.
        /// </summary>
        private sealed class ViewSession
        {
            public readonly Dictionary<(ElementId, ElementId), OverrideGraphicSettings> Categorias = new Dictionary<(ElementId, ElementId), OverrideGraphicSettings>();
            public readonly Dictionary<(ElementId, ElementId), bool> Ocultas = new Dictionary<(ElementId, ElementId), bool>();
            public readonly Dictionary<(ElementId, ElementId), (OverrideGraphicSettings, bool)> Filtros = new Dictionary<(ElementId, ElementId), (OverrideGraphicSettings, bool)>();
            public readonly Dictionary<ElementId, (ViewDetailLevel, DisplayStyle)> Vistas = new Dictionary<ElementId, (ViewDetailLevel, DisplayStyle)>();
        }

        /// <summary>
        /// Pattern ids for one ApplyProfile call. Both solid ids stay InvalidElementId when not
        /// found, and names match ignoring case.
        /// </summary>
        private sealed class PatternLookup
        {
            public ElementId LineaSolida = ElementId.InvalidElementId;
            public ElementId RellenoSolido = ElementId.InvalidElementId;
            public readonly Dictionary<string, ElementId> Lineas = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, ElementId> Rellenos = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
