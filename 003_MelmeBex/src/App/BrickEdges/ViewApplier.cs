/*
 * Finds a view template by name or builds a new one from a temporary view, then writes a stored
 * definition onto it. FindOrCreateView is the entry point: it reuses a template of the same
 * family, or creates a support view of the right kind, turns it into a template, deletes the
 * support view and names the result. ApplyViewSettings then runs in a fixed order: detail, style,
 * discipline, scale, phase, category visibility and overrides, filters, and last the set of
 * controlled parameters. The solid fill, the dashed line pattern and the default phase are looked
 * up once and cached in fields for the life of the instance. Every call changes the document, so
 * the caller needs an open Revit transaction; most failures are logged and skipped rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.ViewTemplates;
using ContractDocuments;
using Diagnostics2;

namespace App.BrickEdges
{
    /// <summary>
    /// Busca o crea plantillas de vista a partir de su definición y les aplica detalle,
    /// estilo, escala, fase, visibilidad de categorías, gráficos y filtros.
    /// </summary>
    internal sealed class ViewApplier
    {
        // === Parámetros controlados por la plantilla ===
        // Son los que la plantilla mantiene controlados; el resto de parámetros de la
        // plantilla pasan a no controlados.
        private static readonly BuiltInParameter[] Controlados =
        {
            (BuiltInParameter)(-1006961),
            (BuiltInParameter)(-1006964),
            (BuiltInParameter)(-1006967),
            (BuiltInParameter)(-1006963),
            (BuiltInParameter)(-1011002),
            BuiltInParameter.VIEW_DISCIPLINE,
            BuiltInParameter.VIEW_PHASE,
            (BuiltInParameter)(-1011003),
            (BuiltInParameter)(-1154613),
            (BuiltInParameter)(-1005131),
            (BuiltInParameter)(-1005132),
            (BuiltInParameter)(-1005133),
            (BuiltInParameter)(-1005137),
            (BuiltInParameter)(-1154615),
            (BuiltInParameter)(-1005135),
            (BuiltInParameter)(-1005161)
        };

        private readonly Document _doc;
        /// <summary>
        /// Turns each filter definition into a filter element id; ApplyFilters relies on it
        /// returning InvalidElementId when it cannot.
        /// </summary>
        private readonly ParameterFilterFactory _filtros;

        // Recursos compartidos del documento, resueltos una vez.
        private ElementId _relleno;
        /// <summary>
        /// For these three caches, null means not looked up yet and InvalidElementId means looked
        /// up with nothing found, so a failed lookup is not repeated.
        /// </summary>
        private ElementId _trazo;
        private ElementId _fase;

        internal ViewApplier(Document doc, ParameterFilterFactory filtros)
        {
            _doc = doc;
            _filtros = filtros;
        }

        // =========================================================
        // BÚSQUEDA O CREACIÓN DE LA PLANTILLA
        // =========================================================

        /// <summary>
        /// Busca una plantilla con el nombre de la definición; si es del mismo tipo la devuelve
        /// (y la actualiza si se pide). Si no, la crea a partir de una vista de apoyo.
        /// </summary>
        internal View FindOrCreateView(ViewTemplate definicion, bool actualizar, out bool creada, out bool actualizada)
        {
            creada = false;
            actualizada = false;
            ViewType tipoEsperado = ToViewType(definicion.Familia);
            // Existing templates are collected before anything is created, so both the name lookup
            // and the set of taken names reflect the document as it was on entry.
            List<View> plantillas = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
            // Names are matched without regard to case, and the first match wins even when another
            // template with the same name has the right family.
            View existente = plantillas.FirstOrDefault(v => string.Equals(v.Name, definicion.Nombre, StringComparison.OrdinalIgnoreCase));
            // A same-named template of another family is left alone and a new one is created next
            // to it. For example, a Corte definition named like an existing floor plan template
            // yields a new section template.
            if (existente != null && IsSameFamily(existente.ViewType, tipoEsperado))
            {
                // Without actualizar an existing template is returned unchanged, and both out
                // flags stay false.
                if (actualizar)
                {
                    ApplyViewSettings(existente, definicion);
                    actualizada = true;
                }
                return existente;
            }
            View apoyo = this.CreateSupportView(definicion);
            // Returns null with creada false when no support view can be made, for example when a
            // plan has no level or no matching view family type.
            if (apoyo == null) return null;
            View nueva;
            try
            {
                // The support view is deleted in finally, so it is removed even when
                // CreateViewTemplate throws; the exception still reaches the caller afterwards.
                nueva = apoyo.CreateViewTemplate();
            }
            finally
            {
                DeleteSupportView(apoyo);
            }
            HashSet<string> nombres = new HashSet<string>(from v in plantillas
                                                         select v.Name, StringComparer.OrdinalIgnoreCase);
            // The new name comes from the definition's name and the case-insensitive set of
            // template names taken on entry.
            nueva.Name = NombresDelJuego.UnicoEntre(definicion.Nombre, nombres);
            ApplyViewSettings(nueva, definicion);
            creada = true;
            return nueva;
        }

        /// <summary>
        /// Planta and any value not listed fall to FloorPlan.
        /// </summary>
        private static ViewType ToViewType(FamilyKind familia)
        {
            switch (familia)
            {
                case FamilyKind.PlantaEstructural: return ViewType.EngineeringPlan;
                case FamilyKind.CieloRaso: return ViewType.CeilingPlan;
                case FamilyKind.Corte: return ViewType.Section;
                case FamilyKind.Elevacion: return ViewType.Elevation;
                case FamilyKind.Vista3D: return ViewType.ThreeD;
                default: return ViewType.FloorPlan;
            }
        }

        // El mismo tipo o dos plantas (una puede usarse para la otra).
        private static bool IsSameFamily(ViewType tipo, ViewType esperado) => tipo == esperado || (IsPlanLikeType(tipo) && IsPlanLikeType(esperado));


        /// <summary>
        /// Vista de apoyo para crear la plantilla.
        /// Busca el nivel más bajo del proyecto y, según la familia, crea el tipo de vista adecuado
        /// (planta, corte, elevación o 3D).
        /// </summary>
        private View CreateSupportView(ViewTemplate definicion)
        {
            Level level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
            switch (definicion.Familia)
            {
                // All three plan families need the lowest level, ordered by elevation, to host the
                // view.
                case FamilyKind.Planta:
                case FamilyKind.PlantaEstructural:
                case FamilyKind.CieloRaso:
                    {
                        if (level == null) return null;
                        ViewFamilyType viewFamilyType = ViewBuilder.FindViewFamilyType(_doc, definicion.Familia);
                        if (viewFamilyType == null) return null;
                        return ViewPlan.Create(_doc, viewFamilyType.Id, level.Id);
                    }
                case FamilyKind.Corte:
                    {
                        ViewFamilyType viewFamilyType2 = ViewBuilder.FindViewFamilyType(_doc, definicion.Familia);
                        if (viewFamilyType2 == null) return null;
                        // The section box gets its own axes: X along world X, Y pointing up (world
                        // Z) and Z along negative world Y, so the cut is a vertical plane through
                        // the origin. The box spans 20 by 20 internal units across and 10 deep
                        // behind the cut.
                        BoundingBoxXYZ section = new BoundingBoxXYZ
                        {
                            Transform = Transform.Identity
                        };
                        Transform transform = Transform.Identity;
                        transform.BasisX = XYZ.BasisX;
                        transform.BasisY = XYZ.BasisZ;
                        transform.BasisZ = XYZ.BasisY.Negate();
                        section.Transform = transform;
                        section.Min = new XYZ(-10.0, -10.0, -10.0);
                        section.Max = new XYZ(10.0, 10.0, 0.0);
                        return ViewSection.CreateSection(_doc, viewFamilyType2.Id, section);
                    }
                case FamilyKind.Elevacion:
                    {
                        ViewFamilyType viewFamilyType3 = ViewBuilder.FindViewFamilyType(_doc, definicion.Familia);
                        // An elevation marker needs a host plan, so the first non-template floor
                        // plan in the document is used; without one no support view is made.
                        ViewPlan viewPlan = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
                        if (viewFamilyType3 == null || viewPlan == null) return null;
                        // The marker sits at the origin and uses the definition's scale; the view
                        // is created at marker index 1.
                        ElevationMarker elevationMarker = ElevationMarker.CreateElevationMarker(_doc, viewFamilyType3.Id, XYZ.Zero, definicion.Escala);
                        return elevationMarker.CreateElevation(_doc, viewPlan.Id, 1);
                    }
                // Vista3D and any other family produce an isometric 3D view.
                default:
                    {
                        ViewFamilyType viewFamilyType4 = ViewBuilder.FindViewFamilyType(_doc, definicion.Familia);
                        if (viewFamilyType4 == null) return null;
                        return View3D.CreateIsometric(_doc, viewFamilyType4.Id);
                    }
            }
        }

        private void DeleteSupportView(View origen)
        {
            try
            {
                // En una elevación se borra el marcador que la contiene, con sus vistas.
                ElementId elementId = null;
                // An elevation cannot be deleted apart from its marker, so the marker that holds
                // this view in one of its slots 0 to 3 is deleted instead, taking its views with
                // it.
                if (origen.ViewType == ViewType.Elevation)
                {
                    ElevationMarker elevationMarker = new FilteredElementCollector(_doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>()
                        .FirstOrDefault(m => Enumerable.Range(0, 4).Any(i => m.GetViewId(i) == origen.Id));
                    elementId = elevationMarker?.Id;
                }
                // If no marker is found, the view itself is deleted.
                _doc.Delete(elementId ?? origen.Id);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and swallowed, so the template created from the view
                // is still returned.
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString470(), ex);
            }
        }

        // =========================================================
        // CONFIGURACIÓN DE LA PLANTILLA
        // =========================================================

        /// <summary>
        /// Aquí se aplican todas las reglas a la plantilla de vista
        /// </summary>
        /// <param name="plantilla"></param>
        /// <param name="definicion"></param>
        internal void ApplyViewSettings(View plantilla, ViewTemplate definicion)
        {
            // Each setting has its own try block, so a setting that the template's view type
            // rejects does not stop the ones after it.
            try
            {
                // Gruesa maps to Coarse, Medio to Medium, and every other value to Fine.
                plantilla.DetailLevel = (definicion.Detalle == DetailLevelKind.Gruesa) ? ViewDetailLevel.Coarse : ((definicion.Detalle == DetailLevelKind.Medio) ? ViewDetailLevel.Medium : ViewDetailLevel.Fine);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString471(), ex);
            }
            try
            {
                // Only SombreadoConBordes gives shading with edges; every other style becomes
                // hidden line.
                plantilla.DisplayStyle = ((definicion.Estilo == DisplayStyleKind.SombreadoConBordes) ? DisplayStyle.ShadingWithEdges : DisplayStyle.HLR);
            }
            catch (Exception ex2)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString472(), ex2);
            }
            // The enum value is cast straight to an integer, so the numbers of Especialidad are
            // what gets stored in the discipline parameter.
            WriteControlledParameter(plantilla, BuiltInParameter.VIEW_DISCIPLINE, (int)definicion.Especialidad);
            WriteControlledParameter(plantilla, (BuiltInParameter)(-1005132), 0);
            try
            {
                // The scale is written only when it differs from the current one.
                if (plantilla.Scale != definicion.Escala)
                {
                    plantilla.Scale = definicion.Escala;
                }
            }
            catch (Exception ex3)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString473(), ex3);
            }
            // Fase por defecto: la más usada en las vistas imprimibles
            ElementId elementId = this.GetDefaultPhase();
            // When no printable view has a phase, the template's phase is left as it was.
            if (elementId != ElementId.InvalidElementId)
            {
                Parameter parameter = plantilla.get_Parameter(BuiltInParameter.VIEW_PHASE);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(elementId);
                }
            }
            // Ajuste visibiliad y filtros
            this.ApplyCategoryVisibility(plantilla, definicion);
            ApplyFilters(plantilla, definicion);
            // Runs after all values are written, and each call resets the whole set of
            // non-controlled parameters, so updating an existing template keeps the same
            // controlled set.
            ApplyTemplateControl(plantilla);
        }

        /// <summary>
        /// Writes only to an integer parameter that exists and is writable; any other case is
        /// skipped without a log entry, and only exceptions are logged.
        /// </summary>
        private static void WriteControlledParameter(View plantilla, BuiltInParameter parametro, int valor)
        {
            try
            {
                Parameter parameter = plantilla.get_Parameter(parametro);
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.Integer)
                {
                    parameter.Set(valor);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString474(), ex);
            }
        }

        // =========================================================
        // VISIBILIDAD DE CATEGORÍAS Y GRÁFICOS
        // =========================================================

        /// <summary>
        /// Aplica la visibilidad de categorías y los gráficos por categoría de una vista a partir de su definición.
        /// Oculta las categorías analíticas y pone cada categoría de modelo en visible u oculta según la lista de visibles y forzosos; a las visibles les asigna además color de corte, línea de proyección, relleno, peso, transparencia, línea discontinua y medio tono.
        /// </summary>
        private void ApplyCategoryVisibility(View plantilla, ViewTemplate definicion)
        {
            // Categories listed by the definition and those in the catalog's always-visible list
            // form one whitelist; names that do not resolve to a category are dropped.
            HashSet<ElementId> visibles = this.GetCategoryIds(definicion.Visibles.Concat(ViewTemplateCatalog.SiempreVisibles));
            HashSet<ElementId> medioTono = this.GetCategoryIds(definicion.MedioTono);
            Dictionary<ElementId, SectionStyle> dictionary = new Dictionary<ElementId, SectionStyle>();
            // When two graphic entries name the same category, the later one replaces the earlier
            // one.
            foreach (SectionStyle grafico in definicion.Graficos)
            {
                ElementId elementId = this.GetCategoryId(grafico.Categoria);
                if (elementId != null)
                {
                    dictionary[elementId] = grafico;
                }
            }
            foreach (Category category in _doc.Settings.Categories)
            {
                try
                {
                    // Analytical categories are hidden whether or not they appear in the visible
                    // list.
                    if (category.CategoryType == CategoryType.AnalyticalModel)
                    {
                        if (plantilla.CanCategoryBeHidden(category.Id))
                        {
                            plantilla.SetCategoryHidden(category.Id, hidden: true);
                        }
                        continue;
                    }
                    // Annotation and other non-model categories are not touched, so their
                    // visibility stays as the template had it.
                    if (category.CategoryType != CategoryType.Model)
                    {
                        continue;
                    }
                    if (!plantilla.CanCategoryBeHidden(category.Id))
                    {
                        continue;
                    }
                    bool visible = visibles.Contains(category.Id);
                    // Every hideable model category not in the whitelist is hidden, so on an
                    // update a category missing from the definition becomes hidden.
                    plantilla.SetCategoryHidden(category.Id, !visible);
                    if (!visible)
                    {
                        continue;
                    }
                    if (!plantilla.IsCategoryOverridable(category.Id))
                    {
                        continue;
                    }
                    dictionary.TryGetValue(category.Id, out var value);
                    // Categories without a graphic entry still get overrides built from null,
                    // holding halftone at most, so any earlier overrides on that category are
                    // replaced.
                    plantilla.SetCategoryOverrides(category.Id, this.BuildOverrides(value, medioTono.Contains(category.Id)));
                }
                catch (Exception ex)
                {
                    // A failure is logged with the category's name and the loop moves on to the
                    // next category.
                    ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString475() + category.Name, ex);
                }
            }
        }

        /// <summary>
        /// Construye las sobreescrituras gráficas de una categoría a partir de su definición:
        /// medio tono, colores y grosores de corte y proyección, trazo discontinuo, transparencia
        /// de superficie, rellenos sólidos y la cancelación del relleno de corte.
        /// </summary>
        private OverrideGraphicSettings BuildOverrides(SectionStyle grafico, bool medioTono)
        {
            OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings();
            // Halftone is set when the category is in the definition's halftone list or its own
            // entry asks for it, even if there is no entry.
            if (medioTono || grafico?.MedioTono == true)
            {
                overrideGraphicSettings.SetHalftone(halftone: true);
            }
            if (grafico == null)
            {
                return overrideGraphicSettings;
            }
            if (grafico.ColorCorte != null)
            {
                overrideGraphicSettings.SetCutLineColor(ToColor(grafico.ColorCorte));
            }
            // Weights of zero or less mean no change and are not written.
            if (grafico.PesoCorte > 0)
            {
                overrideGraphicSettings.SetCutLineWeight(grafico.PesoCorte);
            }
            if (grafico.ColorProyeccion != null)
            {
                overrideGraphicSettings.SetProjectionLineColor(ToColor(grafico.ColorProyeccion));
            }
            if (grafico.PesoProyeccion > 0)
            {
                overrideGraphicSettings.SetProjectionLineWeight(grafico.PesoProyeccion);
            }
            // The dashed pattern is applied to projection lines only, not to cut lines.
            if (grafico.Discontinua && GetDashedLinePattern() != ElementId.InvalidElementId)
            {
                overrideGraphicSettings.SetProjectionLinePatternId(GetDashedLinePattern());
            }
            if (grafico.Transparencia > 0)
            {
                // Values of zero or less are skipped and values above 100 are capped, so 150
                // becomes 100.
                overrideGraphicSettings.SetSurfaceTransparency(Math.Min(100, grafico.Transparencia));
            }
            // Both cut and surface fills use the document's solid drafting fill tinted with the
            // given color; when there is none, fill colors are ignored.
            ElementId elementId = GetSolidFill();
            if (grafico.RellenoCorte != null && elementId != ElementId.InvalidElementId)
            {
                overrideGraphicSettings.SetCutForegroundPatternId(elementId);
                overrideGraphicSettings.SetCutForegroundPatternColor(ToColor(grafico.RellenoCorte));
                overrideGraphicSettings.SetCutForegroundPatternVisible(visible: true);
            }
            if (grafico.RellenoSuperficie != null && elementId != ElementId.InvalidElementId)
            {
                overrideGraphicSettings.SetSurfaceForegroundPatternId(elementId);
                overrideGraphicSettings.SetSurfaceForegroundPatternColor(ToColor(grafico.RellenoSuperficie));
                overrideGraphicSettings.SetSurfaceForegroundPatternVisible(visible: true);
            }
            // Runs after the cut fill, so it wins: with both RellenoCorte and SinRellenoCorte set,
            // the pattern and color are stored but cut foreground and background are not shown.
            if (grafico.SinRellenoCorte)
            {
                overrideGraphicSettings.SetCutForegroundPatternVisible(visible: false);
                overrideGraphicSettings.SetCutBackgroundPatternVisible(visible: false);
            }
            return overrideGraphicSettings;
        }

        // =========================================================
        // FILTROS
        // =========================================================

        private void ApplyFilters(View plantilla, ViewTemplate definicion)
        {
            // Holds the ids of the filters that belong to this definition, so the cleanup after
            // the loop knows which ones to keep.
            HashSet<ElementId> hashSet = new HashSet<ElementId>();
            foreach (LayerItem filtro in definicion.Filtros)
            {
                try
                {
                    ElementId elementId = _filtros.GetOrCreateFilter(filtro);
                    if (elementId == ElementId.InvalidElementId)
                    {
                        // A filter that cannot be resolved is not recorded, so an earlier copy of
                        // it on the template can be removed by the cleanup below.
                        continue;
                    }
                    hashSet.Add(elementId);
                    // The filter is added only when the template lacks it, so updating an existing
                    // template does not add it twice.
                    if (!plantilla.GetFilters().Contains(elementId))
                    {
                        plantilla.AddFilter(elementId);
                    }
                    plantilla.SetFilterVisibility(elementId, filtro.Visible);
                    // The overrides are built new each time and replace whatever the filter had on
                    // this template.
                    OverrideGraphicSettings overrideGraphicSettings = new OverrideGraphicSettings();
                    if (filtro.MedioTono)
                    {
                        overrideGraphicSettings.SetHalftone(halftone: true);
                    }
                    if (filtro.ColorLinea != null)
                    {
                        // One line color and one weight serve both projection and cut lines.
                        overrideGraphicSettings.SetProjectionLineColor(ToColor(filtro.ColorLinea));
                        overrideGraphicSettings.SetCutLineColor(ToColor(filtro.ColorLinea));
                    }
                    if (filtro.Peso > 0)
                    {
                        overrideGraphicSettings.SetProjectionLineWeight(filtro.Peso);
                        overrideGraphicSettings.SetCutLineWeight(filtro.Peso);
                    }
                    // Unlike category overrides, a dashed filter gets the pattern on both
                    // projection and cut lines.
                    if (filtro.Discontinua && GetDashedLinePattern() != ElementId.InvalidElementId)
                    {
                        overrideGraphicSettings.SetProjectionLinePatternId(GetDashedLinePattern());
                        overrideGraphicSettings.SetCutLinePatternId(GetDashedLinePattern());
                    }
                    if (filtro.RellenoCorte != null && GetSolidFill() != ElementId.InvalidElementId)
                    {
                        overrideGraphicSettings.SetCutForegroundPatternId(GetSolidFill());
                        overrideGraphicSettings.SetCutForegroundPatternColor(ToColor(filtro.RellenoCorte));
                        overrideGraphicSettings.SetCutForegroundPatternVisible(visible: true);
                    }
                    plantilla.SetFilterOverrides(elementId, overrideGraphicSettings);
                }
                catch (Exception ex)
                {
                    // A failure is logged with the filter's name and the next filter is still
                    // processed.
                    ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString476() + filtro.Nombre, ex);
                }
            }
            // The list is copied first because filters are removed from the template inside the
            // loop.
            foreach (ElementId id in plantilla.GetFilters().ToList())
            {
                if (hashSet.Contains(id))
                {
                    continue;
                }
                Element element = _doc.GetElement(id);
                // Only filters whose names start with the prefix from StringTable are removed;
                // other filters on the template are kept.
                if (element == null || !element.Name.StartsWith(StringTable.GetString477(), StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    plantilla.RemoveFilter(id);
                }
                catch (Exception ex2)
                {
                    ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString478(), ex2);
                }
            }
        }

        // =========================================================
        // PARÁMETROS CONTROLADOS
        // =========================================================

        /// <summary>
        /// Deja controlados por la plantilla solo los parámetros de <see cref="Controlados"/>;
        /// el resto de parámetros de la plantilla pasan a no controlados.
        /// </summary>
        private static void ApplyTemplateControl(View plantilla)
        {
            try
            {
                // Each BuiltInParameter value is turned into an ElementId so it can be compared
                // with the template's parameter ids.
                HashSet<ElementId> control = new HashSet<ElementId>(Controlados.Select(p => new ElementId(p)));
                // Every template parameter not in Controlados is marked non-controlled; entries of
                // Controlados the view does not have are ignored.
                plantilla.SetNonControlledTemplateParameterIds(plantilla.GetTemplateParameterIds().Where(id => !control.Contains(id)).ToList());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString479(), ex);
            }
        }

        // =========================================================
        // RECURSOS DEL DOCUMENTO
        // =========================================================

        private ElementId GetDefaultPhase()
        {
            if (_fase != null) return _fase; else
            {
                // Set before the query, so a failure leaves InvalidElementId cached and the query
                // is not run again.
                _fase = ElementId.InvalidElementId;
                try
                {
                    // Counts the phase of each printable non-template view and keeps the largest
                    // group. For example, with 5 views in one phase and 3 in another, the first
                    // phase wins; on a tie the group met first in collector order wins.
                    IGrouping<long, ElementId> grouping = (from v in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                                                           where !v.IsTemplate && v.CanBePrinted
                                                           select v.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() into id
                                                           where id != null && id != ElementId.InvalidElementId
                                                           group id by ModelExtensions.ElementIdToLong(id) into g
                                                           orderby g.Count() descending
                                                           select g).FirstOrDefault();
                    if (grouping != null) _fase = grouping.First();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString480(), ex);
                }
                return _fase;
            }
        }

        private ElementId GetSolidFill()
        {
            if (_relleno != null) return _relleno;
            // Takes the first solid fill pattern whose target is drafting; with none,
            // InvalidElementId is cached.
            _relleno = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                        .FirstOrDefault(f =>
                        {
                            FillPattern fillPattern = f.GetFillPattern();
                            return fillPattern != null && fillPattern.IsSolidFill && fillPattern.Target == FillPatternTarget.Drafting;
                        })?.Id ?? ElementId.InvalidElementId;
            return _relleno;
        }

        private ElementId GetDashedLinePattern()
        {
            if (_trazo != null) return _trazo;
            List<LinePatternElement> list = new FilteredElementCollector(_doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().ToList();
            // The roots are tried in this order, and the first root that matches any pattern
            // decides the result, even when a later root would match another pattern.
            string[] array = new string[5] { StringTable.GetString481(), StringTable.GetString482(), StringTable.GetString483(), StringTable.GetString484(), StringTable.GetString485() };
            foreach (string raiz in array)
            {
                // Pattern names have their diacritics removed first, then are searched for the
                // root with a case-sensitive Contains.
                LinePatternElement linePatternElement = list.FirstOrDefault(l => ViewTemplateCatalog.RemoveDiacritics(l.Name).Contains(raiz));
                if (linePatternElement != null)
                {
                    return _trazo = linePatternElement.Id;
                }
            }
            return _trazo = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Floor plans and structural plans count as one family, so a template of either can serve
        /// a definition of the other; ceiling plans are not included.
        /// </summary>
        internal static bool IsPlanLikeType(ViewType tipo) => tipo == ViewType.FloorPlan || tipo == ViewType.EngineeringPlan;

        private static Color ToColor(ColorRGB color) => new Color(color.R, color.G, color.B);

        /// <summary>
        /// Names that do not resolve are skipped, so the set can be smaller than the input or
        /// empty.
        /// </summary>
        private HashSet<ElementId> GetCategoryIds(IEnumerable<string> nombres)
        {
            HashSet<ElementId> hashSet = new HashSet<ElementId>();
            foreach (string nombre in nombres)
            {
                ElementId elementId = GetCategoryId(nombre);
                if (elementId != null)
                {
                    hashSet.Add(elementId);
                }
            }
            return hashSet;
        }

        private ElementId GetCategoryId(string nombre)
        {
            BuiltInCategory builtInCategory;
            // The name must parse as a BuiltInCategory member with exact case; otherwise null is
            // returned.
            if (!Enum.TryParse<BuiltInCategory>(nombre, out builtInCategory))
            {
                return null;
            }
            try
            {
                // Returns null both when the category does not exist in this document and when the
                // lookup throws, so callers only need to check for null.
                return Category.GetCategory(_doc, builtInCategory)?.Id;
            }
            catch
            {
                return null;
            }
        }
    }
}
