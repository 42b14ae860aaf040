/*
 * Generates discipline-specific view settings in the active Revit document and applies them either
 * as reusable view templates or directly to views. A configuration goes through CrearVista to make
 * a view of the right kind on a level. It then passes through ApplyAllSettings and the category,
 * subcategory, workset and color-scheme passes, and inside one transaction it is either turned
 * into a template or named as a view. The service keeps per-run caches of names, floor data and
 * the phase filter, plus a list of one-time user warnings; LimpiarAvisos resets all of them
 * between runs. Model extents measured once in the constructor decide where cameras, section boxes
 * and crop regions are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.ViewTemplates;
using ContractDocuments;
using Diagnostics2;
using ViewTemplateDefaults;

namespace DocumentCache
{
    /// <summary>
    /// Holds the state for one run: model extents, lazily built caches and the warning list. Each
    /// public operation opens its own transaction or transaction group on the document.
    /// </summary>
    public sealed class ViewTemplateService : ServiceBase
    {
        /// <summary>
        /// Exact factor 1 / 0.3048. RangoProfesional returns view-range offsets in meters while
        /// Revit stores them in feet, so 1.2 m becomes about 3.937 ft.
        /// </summary>
        private const double MetersToFeet = 3.280839895013123;

        private readonly Document _doc;
        private readonly UIDocument _uidoc;

        /// <summary>
        /// Model box extents in Revit internal units (feet), set by DetectarDimensionesDelModelo.
        /// The diagonal is horizontal only (width and depth) and scales camera distances, section
        /// margins and crop margins.
        /// </summary>
        private double _modelWidth;
        private double _modelDepth;
        private double _modelHeight;
        private double _modelDiagonal;

        /// <summary>
        /// Floor catalog built lazily through Pisos; null means it has not been built yet in this
        /// run.
        /// </summary>
        private LevelCatalog _pisos;

        // Nombres de plantillas y de vistas, leídos una sola vez por corrida.
        private HashSet<string> _nombresPlantilla;
        private HashSet<string> _nombresVista;

        // El filtro de fase más usado del documento: se busca una sola vez por corrida.
        private ElementId _filtroDeFase;

        // Una sola vez por mensaje.
        private void NotificarUnaVez(string mensaje)
        {
            // Blank messages are dropped. The ordinal set lets a given text reach _warnings only
            // the first time, so a loop over many views yields one line per distinct message.
            if (string.IsNullOrWhiteSpace(mensaje)) return;
            if (_avisados.Add(mensaje)) _warnings.Add(mensaje);
        }
        /// <summary>
        /// Ordered list exposed through Warnings; _avisados mirrors it only to detect duplicates.
        /// </summary>
        private readonly List<string> _warnings = new List<string>();
        private readonly HashSet<string> _avisados = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Marcadores de elevación creados para sembrar una vista generada. Se
        /// anotan aquí y se retiran al final del lote.
        /// </summary>
        private readonly List<ElementId> _pendingMarkerCleanup = new List<ElementId>();

        /// <summary>Unión de las cajas de cada categoría relevante del modelo.</summary>
        private BoundingBoxXYZ _modelBounds = new BoundingBoxXYZ
        {
            Min = new XYZ(-50, -50, 0),
            Max = new XYZ(50, 50, 30)
        };

        /// <summary>
        /// Center of _modelBounds; it stays at the origin while the default box is in use.
        /// </summary>
        private XYZ _modelCenter = XYZ.Zero;

        /// <summary>
        /// The model is measured once, here. Extents reflect the document as it was when the
        /// service was built, and later model edits are not picked up.
        /// </summary>
        public ViewTemplateService(UIApplication uiapp)
        {
            _uidoc = uiapp.ActiveUIDocument;
            _doc = _uidoc.Document;

            DetectarDimensionesDelModelo();
        }

        /// <summary>
        /// Messages pile up across calls until LimpiarAvisos is called.
        /// </summary>
        public IReadOnlyList<string> Warnings => _warnings;

        public void LimpiarAvisos()
        {
            // Besides the warnings, this drops every lazy cache (names, floors, phase filter) so
            // the next run reads the document again. Without it, names added by earlier runs and a
            // stale phase filter would be reused.
            _warnings.Clear(); _avisados.Clear();
            _nombresPlantilla = null; _nombresVista = null;
            _pisos = null; _filtroDeFase = null;
        }

        /// <summary>
        /// Built on first access by PlanBuilder and reused until LimpiarAvisos sets it back to
        /// null.
        /// </summary>
        private LevelCatalog Pisos => _pisos ?? (_pisos = PlanBuilder.BuildLevelData(_doc));

        private HashSet<string> NombresDe(bool plantillas)
        {
            // Template names and non-template view names are cached separately. Both sets compare
            // case-insensitively, so "Plan A" and "plan a" count as the same name.
            HashSet<string> cache = plantillas ? _nombresPlantilla : _nombresVista;
            if (cache != null) return cache;

            cache = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => v.IsTemplate == plantillas).Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            // The stored instance is the one returned, so names that AsegurarNombreUnico adds stay
            // visible to every later lookup in this run.
            if (plantillas) _nombresPlantilla = cache; else _nombresVista = cache;
            return cache;
        }

        // Los mensajes al usuario respetan el idioma activo.
        private static string T(string key, params object[] args)
        {
            // With no arguments the localized pattern is returned unformatted, so literal braces
            // in it cannot trip string.Format.
            string plantilla = Lang.Get(key);
            if (args == null || args.Length == 0) return plantilla;
            // When placeholders and arguments don't match, string.Format throws; the raw pattern
            // is shown instead, so the caller does not fail.
            try { return string.Format(plantilla, args); }
            catch { return plantilla; }
        }

        #region Inicialization

        /// <summary>
        /// Builds the union of the world-space bounding boxes of the listed model categories.
        /// Elements rejected by ElementFilter2.IsPrimaryDesignElement and elements without a box
        /// are ignored.
        /// </summary>
        private void DetectarDimensionesDelModelo()
        {
            try
            {
                // Categorías relevantes para la caja del modelo: no incluye anotaciones ni grupos.
                BuiltInCategory[] cats = new[]
                {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Roofs,
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_StructuralFoundation,
                    BuiltInCategory.OST_Columns,
                    BuiltInCategory.OST_Windows,
                    BuiltInCategory.OST_Doors
                };

                // The bounds start inverted so the first box sets all six values; hasData stops
                // these sentinels from being used when no box was found.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool hasData = false;

                foreach (BuiltInCategory cat in cats)
                {
                    List<Element> items = new FilteredElementCollector(_doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .Where(ElementFilter2.IsPrimaryDesignElement)
                        .ToList();

                    foreach (Element el in items)
                    {
                        // Passing null requests the model-space box rather than the box as seen in
                        // a particular view.
                        BoundingBoxXYZ localBbox = el.get_BoundingBox(null);
                        if (localBbox == null) continue;

                        hasData = true;
                        minX = Math.Min(minX, localBbox.Min.X);
                        minY = Math.Min(minY, localBbox.Min.Y);
                        minZ = Math.Min(minZ, localBbox.Min.Z);
                        maxX = Math.Max(maxX, localBbox.Max.X);
                        maxY = Math.Max(maxY, localBbox.Max.Y);
                        maxZ = Math.Max(maxZ, localBbox.Max.Z);
                    }
                }

                // Example: walls spanning X 0..80, Y 0..60 and Z 0..30 give width 80, depth 60,
                // height 30, center (40, 30, 15) and diagonal sqrt(80² + 60²) = 100.
                if (hasData)
                {
                    _modelBounds = new BoundingBoxXYZ
                    {
                        Min = new XYZ(minX, minY, minZ),
                        Max = new XYZ(maxX, maxY, maxZ)
                    };
                    _modelCenter = new XYZ(
                        (minX + maxX) / 2.0,
                        (minY + maxY) / 2.0,
                        (minZ + maxZ) / 2.0);

                    _modelWidth = maxX - minX;
                    _modelDepth = maxY - minY;
                    _modelHeight = maxZ - minZ;
                    _modelDiagonal = Math.Sqrt(_modelWidth * _modelWidth + _modelDepth * _modelDepth);
                }
                else
                {
                    // A model with none of these categories falls back to the fixed 100 × 100 × 30
                    // box.
                    EstablecerDimensionesPorDefecto();
                }
            }
            catch (Exception ex)
            {
                // An API failure is reported once and the defaults are used, so the constructor
                // does not throw from this step.
                NotificarUnaVez(T("warn_detect_dimensions", ex.Message));
                EstablecerDimensionesPorDefecto();
            }
        }

        private void EstablecerDimensionesPorDefecto()
        {
             // Same box as the field initializer; 141 is the rounded horizontal diagonal sqrt(100²
             // + 100²) ≈ 141.42.
             _modelBounds = new BoundingBoxXYZ { Min = new XYZ(-50, -50, 0), Max = new XYZ(50, 50, 30) };
             _modelCenter = XYZ.Zero;
             _modelWidth = 100; _modelDepth = 100; _modelHeight = 30; _modelDiagonal = 141;
        }

        /// <summary>
        /// Returns nombreBase if it is free. Otherwise it returns the first free "nombreBase (i)"
        /// for i from 2 to 100, and only when all 99 are taken does it keep the fallback name. The
        /// result is added to the shared cache, so two calls in one run never return the same name.
        /// </summary>
        private string AsegurarNombreUnico(string nombreBase, bool esPlantilla)
        {
            HashSet<string> existentes = NombresDe(esPlantilla);

            string nombreFinal = nombreBase;
            if (existentes.Contains(nombreBase))
            {
                // Fallback built from six characters of a new GUID between two table strings; it
                // is kept only if the numbered loop below finds nothing free.
                string timestamp = Guid.NewGuid().ToString().Substring(0, 6);
                nombreFinal = nombreBase + StringTable.DecodedString398() + timestamp + StringTable.DecodedString399();
                for (int i = 2; i <= 100; i++)
                {
                    // Example: "Planta" and "Planta (2)" both exist, so the loop stops at "Planta
                    // (3)".
                    string candidato = $"{nombreBase} ({i})";
                    if (!existentes.Contains(candidato)) { nombreFinal = candidato; break; }
                }
            }

            existentes.Add(nombreFinal);
            return nombreFinal;
        }

        /// <summary>
        /// Borra los marcadores de elevación que solo se crearon para sembrar la
        /// elevación de una vista generada. Debe llamarse dentro de una transacción.
        /// </summary>
        private void LimpiarMarcadoresPendientes()
        {
            // Runs inside the caller's open transaction. Each id is deleted only if it still
            // resolves to an ElevationMarker that hosts no elevation, and a failed deletion is
            // logged without stopping the others.
            foreach (ElementId id in _pendingMarkerCleanup)
            {
                try
                {
                    if (_doc.GetElement(id) is ElevationMarker marcador && !marcador.HasElevations())
                        _doc.Delete(id);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString269(), "limpieza de marcador de elevación", ex);
                }
            }

            // The list is cleared in every case, so ids never carry over into the next view or
            // template.
            _pendingMarkerCleanup.Clear();
        }

        #endregion

        /// <summary>
        /// Without forceRecreate, an existing template with the same name (case-insensitive) is
        /// reported as omitted and left alone; with it, that template is rewritten in place.
        /// Otherwise a temporary view on the lowest level is configured, turned into a template and
        /// then deleted, all in a single transaction.
        /// </summary>
        public TemplateOperationResult ApplyViewTemplate(ViewTemplateConfiguration config, bool forceRecreate = false)
        {
            TemplateOperationResult result = new TemplateOperationResult();

            try
            {
                View existingTemplate = null;
                // The cached name set is a cheap pre-check; the document is queried for the actual
                // template element only on a hit.
                if (NombresDe(true).Contains(config.Name))
                {
                    existingTemplate = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, config.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (existingTemplate != null)
                {
                    return forceRecreate ? RegenerateExistingTemplate(existingTemplate, config)
                                         : TemplateOperationResult.Omitted(T("result_omitted_template_exists", config.Name), config.Name, existingTemplate.Id);
                }

                using (Transaction t = new Transaction(_doc, T("tx_generate_template", config.Name)))
                {
                    t.Start();
                    // The shared warning handling is attached to this transaction before any
                    // element is created.
                    WarningDismisser.ApplyWarningHandling(t);

                    // Settings are first applied to a real view of the preset's kind, which
                    // CreateViewTemplate then copies into the new template.
                    View tempView = CreateTemporaryView(config);
                    if (tempView == null)
                    {
                        t.RollBack();
                        return TemplateOperationResult.Failed(T("err_create_temp_view"));
                    }

                    // These five passes run in the same order in every entry point, so a new
                    // template, a regenerated template and a directly configured view receive the
                    // same settings.
                    ApplyAllSettings(tempView, config);
                    ApplyCategoryOverrides(tempView, config);
                    ApplySubcategoryOverrides(tempView, config);
                    ApplyWorksetOverrides(tempView, config);
                    ApplyColorScheme(tempView, config);

                    // A null template becomes an exception, so the catch below reports it and the
                    // uncommitted transaction is rolled back when it is disposed.
                    View newTemplate = tempView.CreateViewTemplate() ?? throw new InvalidOperationException(T("err_create_temp_view"));

                    // If the name was taken after the pre-check (for example, by an earlier
                    // template in this run), a numbered variant is used and the user is told once.
                    string finalName = AsegurarNombreUnico(config.Name, true);
                    newTemplate.Name = finalName;
                    if (finalName != config.Name) NotificarUnaVez(T("warn_template_name_taken", config.Name, finalName));
                    // Must run on the template, after it exists, so that the listed parameters
                    // stay per-view for every view that later uses it.
                    ConfigurarPlantillaVisible(newTemplate);
                    // Once the template exists the seed view is no longer needed; deleting it
                    // leaves only the template in the model.
                    _doc.Delete(tempView.Id);

                    // Marcadores creados solo como semilla: fuera antes de cerrar la transacción.
                    LimpiarMarcadoresPendientes();

                    t.Commit();

                    result.Success = true;
                    result.TemplateId = newTemplate.Id;
                    result.TemplateName = finalName;
                    result.Message = T("result_template_created", finalName);
                }
            }
            catch (Exception ex)
            {
                // Any failure after Start leaves the transaction uncommitted, so disposing it
                // rolls everything back; only the message reaches the caller.
                result.Success = false;
                result.Message = T("result_template_error", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Reapplies all five passes to the existing template and keeps its name. The plan
        /// view-range pass does not run here, because ApplyAllSettings applies it only to
        /// non-template plans.
        /// </summary>
        private TemplateOperationResult RegenerateExistingTemplate(View existingTemplate, ViewTemplateConfiguration config)
        {
            TemplateOperationResult result = new TemplateOperationResult();
            try
            {
                using (Transaction t = new Transaction(_doc, T("tx_regen_template", config.Name)))
                {
                    t.Start();
                    WarningDismisser.ApplyWarningHandling(t);

                    ApplyAllSettings(existingTemplate, config);
                    ApplyCategoryOverrides(existingTemplate, config);
                    ApplySubcategoryOverrides(existingTemplate, config);
                    ApplyWorksetOverrides(existingTemplate, config);
                    ApplyColorScheme(existingTemplate, config);

                    t.Commit();
                }
                result.Success = true;
                result.TemplateId = existingTemplate.Id;
                result.TemplateName = existingTemplate.Name;
                result.Message = T("result_template_regenerated", existingTemplate.Name);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = T("result_template_regen_error", config.Name, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Creates one view of the preset's kind on the given level, or on the lowest level if none
        /// is given. The view is named from the level name, a table separator and the configuration
        /// name, adjusted to be unique.
        /// </summary>
        public TemplateOperationResult CreateViewOnLevel(
            ViewTemplateConfiguration config,
            Level level = null)
        {
            TemplateOperationResult result = new TemplateOperationResult();

            try
            {
                using (Transaction t = new Transaction(_doc, T("tx_generate_view", config.Name)))
                {
                    t.Start();
                    WarningDismisser.ApplyWarningHandling(t);

                    if (level == null)
                    {
                        // The lowest elevation wins; a document without levels fails with a
                        // localized message after rolling back.
                        level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
                    }

                    if (level == null)
                    {
                        t.RollBack();
                        return TemplateOperationResult.Failed(T("err_no_level"));
                    }

                    View newView = CrearVista(config, level);
                    // CrearVista returns null for unsupported cases or API failures; rolling back
                    // leaves no half-built view behind.
                    if (newView == null) { t.RollBack(); return TemplateOperationResult.Failed(T("err_create_view")); }

                    ApplyAllSettings(newView, config);
                    ApplyCategoryOverrides(newView, config);
                    ApplySubcategoryOverrides(newView, config);
                    ApplyWorksetOverrides(newView, config);
                    ApplyColorScheme(newView, config);

                    // Example: if the base name made from level "Nivel 1" and configuration "ARQ
                    // Planta" already exists, the view becomes that base name followed by " (2)".
                    string nombreBase = level.Name + StringTable.GetString1370() + config.Name;
                    string finalName = AsegurarNombreUnico(nombreBase, false);
                    newView.Name = finalName;
                    if (finalName != nombreBase) NotificarUnaVez(T("warn_template_name_taken", nombreBase, finalName));

                    // Marcadores creados solo como semilla: fuera antes de cerrar la transacción.
                    LimpiarMarcadoresPendientes();

                    t.Commit();
                    result.Success = true;
                    result.ViewId = newView.Id;
                    result.ViewName = newView.Name;
                    result.Message = T("result_view_generated", newView.Name);
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = T("result_view_error", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Marks the parameters in ParametrosPorVista as not controlled by the template, so views
        /// using it keep their own values for them. Ids that were already non-controlled stay so,
        /// and failures are only logged because the template remains usable.
        /// </summary>
        private static void ConfigurarPlantillaVisible(View tpl)
        {
            try
            {
                HashSet<ElementId> porVista = new HashSet<ElementId>(ParametrosPorVista.Select(p => new ElementId(p)));
                HashSet<ElementId> ocultos = new HashSet<ElementId>(tpl.GetNonControlledTemplateParameterIds());
                // Only ids the template actually controls are added, so the list passed back holds
                // nothing the template does not know about.
                foreach (ElementId id in tpl.GetTemplateParameterIds())
                    if (porVista.Contains(id)) ocultos.Add(id);

                tpl.SetNonControlledTemplateParameterIds(ocultos.ToList());
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), "ocultar propiedades controladas de la plantilla", ex); }
        }

        /// <summary>
        /// Los niveles que necesita la configuración, según el tipo de vista y la disciplina.
        /// </summary>
        public List<Level> GetLevelsForPreset(ViewTemplateConfiguration config)
        {
            // Levels come from the floor catalog rather than from every level in the document, so
            // only levels assigned to the right kind of floor receive a view.
            var tipo = TiposDeVista.De(config.Preset);

            IEnumerable<NivelDato> vistas;
            // Foundation-type structural plans use the foundation floors' structural level, or the
            // architectural level when there is none; other structural plans use the slab levels.
            if (config.Discipline == TemplateDiscipline.Structure && tipo == TipoVista.Planta)
            {
                // La cimentación va sobre los pisos de cimentación; el resto de la estructura, sobre las losas.
                vistas = EsPlantaDeCimentacion(config)
                    ? Pisos.Pisos.Where(p => p.Tipo == TipoPiso.Cimentacion).Select(p => p.NivelEstructura ?? p.NivelArquitectura)
                    : Pisos.Losas;
            }
            else if (tipo == TipoVista.Cielo)
            {
                // El cielo cuelga del piso terminado.
                vistas = Pisos.Pisos.Where(p => p.Tipo == TipoPiso.Piso).Select(p => p.NivelArquitectura);
            }
            else
            {
                // Default case: the architectural level of ordinary floors and roof floors.
                vistas = Pisos.Pisos
                    .Where(p => p.Tipo == TipoPiso.Piso || p.Tipo == TipoPiso.Azotea)
                    .Select(p => p.NivelArquitectura);
            }

            // Catalog entries are mapped back to Level elements by numeric id; null entries and
            // entries with no matching level are dropped.
            var cruce = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .ToDictionary(l => ModelExtensions.ElementIdToLong(l.Id), l => l);

            // Distinct removes a level reached twice, such as one level used by two floors; the
            // result is sorted bottom to top.
            return vistas.Where(n => n != null && cruce.ContainsKey(n.Id)).Select(n => cruce[n.Id])
                .Distinct().OrderBy(l => l.Elevation).ToList();
        }

        /// <summary>
        /// Verdadero para las plantas de cimentación o de anclaje, o si el rango
        /// de la configuración mira por debajo del nivel.
        /// </summary>
        private static bool EsPlantaDeCimentacion(ViewTemplateConfiguration c)
        {
            // A depth or bottom offset below -0.01 means the range looks below the level. For
            // example, BottomOffset -0.5 qualifies, while -0.005 falls within the tolerance and
            // does not.
            var p = c.ViewProperties?.ViewRange;
            return c.Preset == TemplatePreset.EST_FloorPlan_Foundation
                || c.Preset == TemplatePreset.EST_FloorPlan_Anchor
                || (p is not null && (p.DepthOffset < -0.01 || p.BottomOffset < -0.01));
        }

        /// <summary>
        /// Plantas, cielos y áreas se generan en cada nivel; el resto, en uno solo.
        /// </summary>
        public List<TemplateOperationResult> ApplyToAllLevels(ViewTemplateConfiguration config)
        {
            List<TemplateOperationResult> results = new List<TemplateOperationResult>();

            var tipo = TiposDeVista.De(config.Preset);
            // Plans, ceilings and area plans get one view per level. Sections, elevations and 3D
            // views need only one, placed on the first catalog level.
            bool porPiso = tipo == TipoVista.Planta || tipo == TipoVista.Cielo || tipo == TipoVista.Area;
            List<Level> niveles = porPiso
                ? this.GetLevelsForPreset(config)
                : GetLevelsForPreset(config).Take(1).ToList();
            // If the catalog gives no level for a single-view kind, the lowest level in the
            // document is used instead.
            if (!porPiso && niveles.Count == 0) niveles = GetAllLevels().Take(1).ToList();

            // With no level at all the method warns once and returns an empty list without opening
            // any transaction.
            if (niveles.Count == 0)
            {
                NotificarUnaVez(T("result_err_no_levels", config.Name, config.Discipline));
                return results;
            }

            // The group wraps the per-level transactions of CreateViewOnLevel. It is merged into
            // one undo step if any level succeeded, and rolled back entirely if every level
            // failed.
            using (TransactionGroup tg = new TransactionGroup(_doc, T("tg_generate_views", config.Name)))
            {
                tg.Start();
                foreach (Level lvl in niveles)
                {
                    TemplateOperationResult res = CreateViewOnLevel(config, lvl);
                    results.Add(res);
                }

                if (results.Any(r => r.Success)) tg.Assimilate(); else tg.RollBack();
            }
            return results;
        }

        /// <summary>
        /// Applies configurations to every printable view, or only to soloVista when it is given.
        /// Each configuration is matched to views of its kind; a view gets the template of the same
        /// name when one exists and is valid for it, and otherwise the settings are written
        /// directly into the view.
        /// </summary>
        public TemplateOperationResult ApplyTemplateBatch(IReadOnlyList<ViewTemplateConfiguration> plantillas, ElementId soloVista = null)
        {
            TemplateOperationResult result = new TemplateOperationResult();
            int viewsModified = 0, viewsFailed = 0, viewsSkipped = 0;

            try
            {
                // Template lookup by name, case-insensitive; if two templates differ only in case,
                // the first in name order wins.
                Dictionary<string, View> templatesByName = GetAllViews()
                    .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // If soloVista does not resolve to a View, the target list is empty, nothing is
                // modified and the transaction is rolled back.
                List<View> vistasObjetivo = soloVista != null
                    ? new View[] { _doc.GetElement(soloVista) as View }.Where(v => v != null).ToList()
                    : GetPrintableViews();

                using (Transaction t = new Transaction(_doc, T("tx_apply_templates")))
                {
                    t.Start();
                    WarningDismisser.ApplyWarningHandling(t);

                    // Una vista solo admite una plantilla de cada tipo. Si la intención trae
                    // varias de un mismo tipo, se avisa y el grupo se omite.
                    var porTipo = plantillas.GroupBy(p => TiposDeVista.De(p.Preset));

                    // Example in batch mode: two floor-plan configurations and one ceiling
                    // configuration. The floor-plan pair is reported and skipped, and only the
                    // ceiling one is applied. With soloVista set, the first configuration of each
                    // kind is used instead.
                    foreach (var grupo in porTipo)
                    {
                        if (soloVista == null && grupo.Count() > 1)
                        {
                            NotificarUnaVez(T("warn_one_template_per_kind", string.Join(", ", grupo.Select(p => p.Name))));
                            continue;
                        }
                        ViewTemplateConfiguration config = grupo.First();
                        templatesByName.TryGetValue(config.Name, out View tpl);

                        foreach (View v in vistasObjetivo)
                        {
                            // A kind mismatch is not counted as skipped. GetViewKind returns null
                            // for templates and unsupported view types, and null never equals a
                            // group key.
                            if (GetViewKind(v) != grupo.Key) continue;
                            // Discipline filtering applies only in batch mode; a view that was
                            // explicitly chosen is always processed.
                            if (soloVista == null && !CabeEnVista(v, config.Discipline)) { viewsSkipped++; continue; }
                            try
                            {
                                // IsValidViewTemplate checks that the template suits this view; if
                                // not, the configuration is applied directly so the view still
                                // gets its settings.
                                if (tpl != null && v.IsValidViewTemplate(tpl.Id))
                                {
                                    v.ViewTemplateId = tpl.Id;
                                }
                                else
                                {
                                    ApplyAllSettings(v, config);
                                    ApplyCategoryOverrides(v, config);
                                    ApplySubcategoryOverrides(v, config);
                                    ApplyWorksetOverrides(v, config);
                                    ApplyColorScheme(v, config);
                                }
                                // Counted as modified after either branch completes. A throw
                                // counts as failed, and the loop goes on with the next view.
                                viewsModified++;
                            }
                            catch (Exception exView)
                            {
                                viewsFailed++;
                                NotificarUnaVez(T("warn_apply_failed", v.Name, exView.Message));
                            }
                        }
                    }

                    // The transaction commits only when at least one view was modified; otherwise
                    // nothing is kept.
                    if (viewsModified > 0) t.Commit(); else t.RollBack();
                }

                result.Success = viewsModified > 0;
                result.ViewsModified = viewsModified;
                result.ViewsFailed = viewsFailed;
                result.ViewsSkipped = viewsSkipped;
                result.Message = T("result_apply_done", viewsModified, viewsFailed, viewsSkipped);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = T("result_error_generic", ex.Message);
            }

            return result;
        }

        #region Allowed View Selection

        /// <summary>
        /// Una vista la reclama la plantilla solo si su disciplina coincide con la de la plantilla.
        /// </summary>
        private bool CabeEnVista(View v, TemplateDiscipline d)
        {
            if (v == null) return false;
            // Presentation configurations never claim views in batch mode.
            if (d == TemplateDiscipline.Presentation) return false;

            int actual;
            try
            {
                Parameter disciplina = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                // A view with no discipline value is not claimed here, while IsViewInDiscipline
                // accepts it.
                if (disciplina == null || !disciplina.HasValue) return false;

                actual = disciplina.AsInteger();
            }
            catch { return false; }

            int esperada = GetDisciplineFlags(d);

            // Coordination (all flags, 4095 according to GetDisciplineFlags) claims only views set
            // exactly to that value, and no other discipline claims such views.
            if (d == TemplateDiscipline.Coordination) return actual == esperada;
            if (actual == 4095) return false; // Coordinación se queda para sí misma.
            if (actual == esperada) return true;

            // MEP disciplines also accept views whose flags include theirs. For example, actual 12
            // with Mechanical (4) gives 12 & 4 = 4, so the view is claimed. Architecture and
            // Structure require an exact match.
            return (d == TemplateDiscipline.Mechanical
                    || d == TemplateDiscipline.Electrical
                    || d == TemplateDiscipline.Plumbing)
                && ((actual & esperada) == esperada);
        }

        /// <summary>
        /// Returns only view templates, sorted by name; ApplyTemplateBatch uses it as its template
        /// lookup.
        /// </summary>
        public List<View> GetAllViews()
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.IsTemplate)
                .OrderBy(v => v.Name)
                .ToList();
        }

        /// <summary>
        /// Non-template views that can be printed, sorted by name: the targets of a batch without
        /// soloVista.
        /// </summary>
        public List<View> GetPrintableViews()
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .OrderBy(v => v.Name)
                .ToList();
        }

        public List<View> GetViewsForDiscipline(TemplateDiscipline discipline)
            => GetPrintableViews().Where(v => IsViewInDiscipline(v, discipline)).ToList();

        /// <summary>
        /// La disciplina como la guarda Revit en el parámetro de la vista.
        /// </summary>
        public int GetDisciplineFlags(TemplateDiscipline d) => d switch
        {
            TemplateDiscipline.Architecture => 1,
            TemplateDiscipline.Structure => 2,
            TemplateDiscipline.Mechanical => 4,
            TemplateDiscipline.Electrical => 8,
            TemplateDiscipline.Plumbing => 16,
            TemplateDiscipline.Coordination => 4095,
            TemplateDiscipline.Presentation => 1,
            _ => 1,
        };

        /// <summary>
        /// Lenient counterpart of CabeEnVista. Coordination and Presentation accept every view, a
        /// missing value or read error counts as a match, and views flagged 4095 match every
        /// discipline.
        /// </summary>
        public bool IsViewInDiscipline(View v, TemplateDiscipline d)
        {
            if (v is null) return false;
            if (d == TemplateDiscipline.Coordination || d == TemplateDiscipline.Presentation) return true;

            try
            {
                Parameter disciplina = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                if (disciplina is null || !disciplina.HasValue) return true;

                int actual = disciplina.AsInteger();
                int esperada = GetDisciplineFlags(d);

                if (actual == esperada) return true;          // coinciden tal cual
                if (actual == 4095) return true;              // la vista es «Todas»
                if ((actual & esperada) == esperada && (d == TemplateDiscipline.Mechanical
                    || d == TemplateDiscipline.Electrical || d == TemplateDiscipline.Plumbing)) return true;

                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Every level in the document, bottom to top; ApplyToAllLevels falls back to its first
        /// entry.
        /// </summary>
        public List<Level> GetAllLevels()
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
        }

        #endregion

        /// <summary>
        /// Parameter ids that ConfigurarPlantillaVisible releases from template control.
        /// </summary>
        private static readonly BuiltInParameter[] ParametrosPorVista = new[]
        {
            (BuiltInParameter)(-1005162),
            (BuiltInParameter)(-1005181),
            (BuiltInParameter)(-1005168),
        };

        #region View Creation Methods

        /// <summary>
        /// Seed view for a new template, always placed on the lowest level. It is null when the
        /// document has no levels, which ApplyViewTemplate reports as a failure.
        /// </summary>
        private View CreateTemporaryView(ViewTemplateConfiguration config)
        {
            Level level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).FirstOrDefault();
            if (level == null) return null;
            return CrearVista(config, level);
        }

        private View CrearVista(ViewTemplateConfiguration config, Level level)
        {
            // Dispatches on the preset's view kind to the matching Revit creation call. Any
            // exception becomes a one-time warning and a null result, so callers only need a null
            // check.
            View vista = null;
            string preset = config.Preset.ToString();
            TipoVista tipo = TiposDeVista.De(config.Preset);
            try
            {
                if (tipo == TipoVista.Area)
                {
                    // Area plans need an area scheme; without one, a floor plan is made instead
                    // and the user is told once.
                    ElementId esquema = AreaSchemeDe(config.Preset);
                    if (esquema != ElementId.InvalidElementId)
                    {
                        vista = ViewPlan.CreateAreaPlan(_doc, esquema, level.Id);
                    }
                    else
                    {
                        ViewFamilyType planta = BuscarFamilia(ViewFamily.FloorPlan);
                        if (planta != null)
                        {
                            vista = ViewPlan.Create(_doc, planta.Id, level.Id);
                            NotificarUnaVez(T(StringTable.CachedText7855()));
                        }
                    }
                }
                else if (tipo == TipoVista.Planta)
                {
                    // Structural configurations prefer a structural plan type and fall back to an
                    // ordinary floor plan type when the document has none.
                    ViewFamilyType familia = config.Discipline == TemplateDiscipline.Structure
                        ? BuscarFamilia(ViewFamily.StructuralPlan) : null;
                    if (familia == null) familia = BuscarFamilia(ViewFamily.FloorPlan);
                    if (familia != null) vista = ViewPlan.Create(_doc, familia.Id, level.Id);
                }
                else if (tipo == TipoVista.Cielo)
                {
                    ViewFamilyType familia = BuscarFamilia(ViewFamily.CeilingPlan);
                    if (familia != null) vista = ViewPlan.Create(_doc, familia.Id, level.Id);
                }
                else if (tipo == TipoVista.Seccion || tipo == TipoVista.Detalle)
                {
                    // Detail presets try a detail view type first and then a section type;
                    // CrearCorte picks the matching creation call from the type's family.
                    ViewFamilyType familia = tipo == TipoVista.Detalle ? BuscarFamilia(ViewFamily.Detail) : null;
                    if (familia == null) familia = BuscarFamilia(ViewFamily.Section);
                    if (familia != null) vista = CrearCorte(familia.Id, level);
                }
                else if (tipo == TipoVista.Alzado)
                {
                    ViewFamilyType familia = BuscarFamilia(ViewFamily.Elevation);
                    if (familia != null) vista = CrearAlzado(familia.Id, level, preset);
                }
                else if (tipo == TipoVista.Recorrido)
                {
                    // This branch is checked before the generic perspective branch, so a
                    // walkthrough preset never reaches it. Its orientation key comes from
                    // substrings of the preset name, with a default when none matches.
                    ViewFamilyType familia = BuscarFamilia(ViewFamily.ThreeDimensional);
                    if (familia != null)
                    {
                        vista = View3D.CreatePerspective(_doc, familia.Id);
                        string orientacion = preset.Contains(StringTable.CachedText7856()) ? StringTable.CachedText7860()
                            : preset.Contains(StringTable.CachedText7857()) ? StringTable.CachedText7859()
                            : StringTable.CachedText7858();
                        OrientarVista3D(vista as View3D, level, orientacion);
                    }
                }
                else if (TiposDeVista.EsPerspectiva(config.Preset))
                {
                    // Perspective presets that are not walkthroughs take the orientation key of
                    // the first matching substring, in the listed order.
                    ViewFamilyType familia = BuscarFamilia(ViewFamily.ThreeDimensional);
                    if (familia != null)
                    {
                        vista = View3D.CreatePerspective(_doc, familia.Id);
                        string orientacion;
                        if (preset.Contains(StringTable.CachedText7856())) orientacion = StringTable.CachedText7860();
                        else if (preset.Contains(StringTable.CachedText7861())) orientacion = StringTable.CachedText7859();
                        else if (preset.Contains(StringTable.CachedText7862())) orientacion = StringTable.CachedText7863();
                        else if (preset.Contains(StringTable.CachedText7864())) orientacion = StringTable.CachedText7865();
                        else if (preset.Contains(StringTable.CachedText7866())) orientacion = StringTable.CachedText7867();
                        else orientacion = StringTable.CachedText7868();
                        OrientarVista3D(vista as View3D, level, orientacion);
                    }
                }
                else if (tipo == TipoVista.Vista3D)
                {
                    ViewFamilyType familia = BuscarFamilia(ViewFamily.ThreeDimensional);
                    if (familia != null)
                    {
                        // Isometric view from the low-X, low-Y corner. With diagonal 100,
                        // distancia is 70, so the eye sits 35 ft back in both X and Y and half the
                        // model height above the top, looking at the center.
                        vista = View3D.CreateIsometric(_doc, familia.Id);
                        if (vista is View3D v3d)
                        {
                            try
                            {
                                double distancia = _modelDiagonal * 0.7;
                                XYZ ojo = new XYZ(_modelCenter.X - distancia * 0.5, _modelCenter.Y - distancia * 0.5, _modelBounds.Max.Z + _modelHeight * 0.5);
                                XYZ adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                                v3d.SetOrientation(new ViewOrientation3D(ojo, XYZ.BasisZ, adelante));
                                // The section box wraps the model with a margin of 10% of the
                                // diagonal on every side; a failure here is only logged and the
                                // view is kept.
                                v3d.IsSectionBoxActive = true;
                                BoundingBoxXYZ caja = v3d.GetSectionBox();
                                double margen = _modelDiagonal * 0.1;
                                caja.Min = new XYZ(_modelBounds.Min.X - margen, _modelBounds.Min.Y - margen, _modelBounds.Min.Z - margen);
                                caja.Max = new XYZ(_modelBounds.Max.X + margen, _modelBounds.Max.Y + margen, _modelBounds.Max.Z + margen);
                                v3d.SetSectionBox(caja);
                            }
                            catch (Exception ex)
                            {
                                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7869(), ex);
                            }
                        }
                    }
                }
                else
                {
                    // Any other kind falls back to an ordinary floor plan.
                    ViewFamilyType familia = BuscarFamilia(ViewFamily.FloorPlan);
                    if (familia != null) vista = ViewPlan.Create(_doc, familia.Id, level.Id);
                }
            }
            catch (Exception ex)
            {
                NotificarUnaVez(T("warn_view_create_skipped", preset, ex.Message));
                vista = null;
            }
            return vista;
        }

        /// <summary>
        /// El esquema de área: el bruto para la planta bruta; para las demás, el
        /// esquema no bruto cuyo nombre coincide, o el primero que haya.
        /// </summary>
        private ElementId AreaSchemeDe(TemplatePreset p)
        {
            try
            {
                // No scheme at all returns InvalidElementId, which makes CrearVista fall back to a
                // floor plan.
                var esquemas = new FilteredElementCollector(_doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>().ToList();
                if (esquemas.Count == 0) return ElementId.InvalidElementId;

                // The scheme flagged as gross building area is kept apart; every other scheme is a
                // candidate for the usable and rentable presets.
                var bruto = esquemas.FirstOrDefault(e => e.IsGrossBuildingArea);
                var contrato = esquemas.Where(e => !e.IsGrossBuildingArea).ToList();

                // Name roots match as case-insensitive substrings; when none matches, the first
                // non-gross scheme is taken.
                AreaScheme elegido = p switch
                {
                    TemplatePreset.ARQ_Area_Gross => bruto,
                    TemplatePreset.ARQ_Area_Usable => contrato.FirstOrDefault(e => MatchesAnyRoot(e, "usable", "útil", "util"))
                                                      ?? contrato.FirstOrDefault(),
                    _ => contrato.FirstOrDefault(e => MatchesAnyRoot(e, "leasable", "leased", "alquil"))
                         ?? contrato.FirstOrDefault(),
                };

                // Fallback chain: the chosen scheme, then the gross one, then the first scheme. A
                // valid id is therefore returned whenever any scheme exists.
                return (elegido ?? bruto ?? esquemas[0]).Id;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), "lectura de esquemas de área para generar la vista", ex);
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Verdadero si alguna de las raíces aparece en el nombre del esquema.
        /// </summary>
        internal static bool MatchesAnyRoot(AreaScheme e, params string[] raices)
        {
            // Example: "Área útil" matches the root "útil", and "Area Util" matches "util".
            return raices.Any(raiz => e.Name.IndexOf(raiz, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A phase filter "has" a status when it shows that status with any presentation other than
        /// DontShow.
        /// </summary>
        internal static bool HasPhaseStatus(PhaseFilter filtro, ElementOnPhaseStatus estado)
            => filtro.GetPhaseStatusPresentation(estado) != PhaseStatusPresentation.DontShow;

        /// <summary>
        /// Maps Revit view types to the service's kinds, with engineering plans counted as plans.
        /// Templates and other view types return null, so batch matching skips them.
        /// </summary>
        public static TipoVista? GetViewKind(View view)
        {
            if (view == null || view.IsTemplate) return null;

            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.EngineeringPlan:
                    return TipoVista.Planta;
                case ViewType.CeilingPlan:
                    return TipoVista.Cielo;
                case ViewType.AreaPlan:
                    return TipoVista.Area;
                case ViewType.Elevation:
                    return TipoVista.Alzado;
                case ViewType.Section:
                    return TipoVista.Seccion;
                case ViewType.Detail:
                    return TipoVista.Detalle;
                case ViewType.ThreeD:
                    return TipoVista.Vista3D;
                case ViewType.Walkthrough:
                    return TipoVista.Recorrido;
                default:
                    return null;
            }
        }

        public static TemplateDiscipline? GetViewDiscipline(View view)
        {
            if (view == null) return null;

            try
            {
                // Engineering plans are Structure regardless of flags. Otherwise flags are tested
                // in the order mechanical, electrical, plumbing, structural, so a view with both
                // mechanical and structural flags is Mechanical. Anything else maps to
                // Architecture, and a read failure returns null.
                if (view.ViewType == ViewType.EngineeringPlan) return TemplateDiscipline.Structure;
                ViewDiscipline disciplina = view.Discipline;
                if (disciplina == ViewDiscipline.Coordination) return TemplateDiscipline.Coordination;
                if (disciplina.HasFlag(ViewDiscipline.Mechanical)) return TemplateDiscipline.Mechanical;
                if (disciplina.HasFlag(ViewDiscipline.Electrical)) return TemplateDiscipline.Electrical;
                if (disciplina.HasFlag(ViewDiscipline.Plumbing)) return TemplateDiscipline.Plumbing;
                if (disciplina.HasFlag(ViewDiscipline.Structural)) return TemplateDiscipline.Structure;
                return TemplateDiscipline.Architecture;
            }
            catch { return null; }
        }

        #endregion

        #region View Type Resolution

        /// <summary>
        /// Returns the first view family type of that family in collector order, not a named one;
        /// null if the document has none.
        /// </summary>
        private ViewFamilyType BuscarFamilia(ViewFamily family)
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(vft => vft.ViewFamily == family);
        }

        #endregion

        #region View Creation Helpers

        /// <summary>
        /// Builds a section box centered on the model, with local X along world X, local Y pointing
        /// up and local Z along world -Y. Example: width 80, depth 60, height 30 and diagonal 100
        /// give margen 10, half width 50, height 50 and a far clip of 80, with the origin 10 ft
        /// below the lowest point.
        /// </summary>
        private View CrearCorte(ElementId tipoId, Level level)
        {
            try
            {
                double margen = _modelDiagonal * 0.1;
                double mitadAncho = _modelWidth / 2.0 + margen;
                double alto = _modelHeight + margen * 2.0;
                double mitadFondo = _modelDepth / 2.0 + margen;

                Transform transform = Transform.Identity;
                transform.Origin = new XYZ(_modelCenter.X, _modelCenter.Y, _modelBounds.Min.Z - margen);
                transform.BasisX = XYZ.BasisX;
                transform.BasisY = XYZ.BasisZ;
                transform.BasisZ = XYZ.BasisY.Negate();

                BoundingBoxXYZ caja = new BoundingBoxXYZ();
                caja.Transform = transform;
                caja.Min = new XYZ(-mitadAncho, 0, 0);
                caja.Max = new XYZ(mitadAncho, alto, mitadFondo * 2.0);

                // The type's family decides between a detail view and a section; both take the
                // same box.
                ViewFamily? familia = (_doc.GetElement(tipoId) as ViewFamilyType)?.ViewFamily;
                return familia == ViewFamily.Detail
                    ? ViewSection.CreateDetail(_doc, tipoId, caja)
                    : ViewSection.CreateSection(_doc, tipoId, caja);
            }
            catch (Exception ex)
            {
                NotificarUnaVez(T(StringTable.CachedText7872(), ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Places an elevation marker at the model center, at the level's elevation, and opens one
        /// of its four elevations hosted in the first floor plan found.
        /// </summary>
        private View CrearAlzado(ElementId tipoId, Level level, string preset)
        {
            try
            {
                XYZ origen = new XYZ(_modelCenter.X, _modelCenter.Y, level.Elevation);
                // The marker scale steps with model size: diagonal 250 gives 200, 150 gives 100
                // and 80 gives 50.
                int escala = _modelDiagonal > 200 ? 200 : _modelDiagonal > 100 ? 100 : 50;
                ElevationMarker marcador = ElevationMarker.CreateElevationMarker(_doc, tipoId, origen, escala);
                if (marcador == null)
                {
                    NotificarUnaVez(T(StringTable.CachedText7873()));
                    return null;
                }

                // The marker index is chosen from preset substrings in order; index 0 is used when
                // none matches.
                int indice = 0;
                if (preset.Contains(StringTable.CachedText7874()) || preset.Contains(StringTable.CachedText7875())) indice = 2;
                else if (preset.Contains(StringTable.CachedText7876()) || preset.Contains(StringTable.CachedText7877())) indice = 1;
                else if (preset.Contains(StringTable.CachedText7878()) || preset.Contains(StringTable.CachedText7879())) indice = 3;
                else if (preset.Contains(StringTable.CachedText7856())) indice = 0;

                // CreateElevation needs a plan view to host the marker, so a document without any
                // non-template floor plan gets no elevation.
                ViewPlan planta = BuscarPlantaDePlanta();
                if (planta == null)
                {
                    NotificarUnaVez(T(StringTable.CachedText7880()));
                    return null;
                }

                View alzado = marcador.CreateElevation(_doc, planta.Id, indice);
                if (alzado != null)
                {
                    try
                    {
                        alzado.CropBoxActive = true;
                        BoundingBoxXYZ recorte = alzado.CropBox;
                        // The crop is set in the elevation's own coordinates: half-width from the
                        // larger footprint side plus margin, height from the model's Z range,
                        // depth unchanged. Example: width 80, depth 60 and diagonal 100 give
                        // margen 8 and a half-width of 48.
                        double margen = _modelDiagonal * 0.08;
                        double mitad = Math.Max(_modelWidth, _modelDepth) / 2.0 + margen;
                        recorte.Min = new XYZ(-mitad, _modelBounds.Min.Z - margen, recorte.Min.Z);
                        recorte.Max = new XYZ(mitad, _modelBounds.Max.Z + margen, recorte.Max.Z);
                        alzado.CropBox = recorte;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7881(), ex);
                    }
                }

                // The marker is queued even when CreateElevation returned null;
                // LimpiarMarcadoresPendientes deletes it before the transaction commits once it
                // hosts no elevation.
                _pendingMarkerCleanup.Add(marcador.Id);
                return alzado;
            }
            catch (Exception ex)
            {
                NotificarUnaVez(T(StringTable.CachedText7882(), ex.Message));
                return null;
            }
        }

        /// <summary>
        /// First non-template floor plan in collector order.
        /// </summary>
        private ViewPlan BuscarPlantaDePlanta()
        {
            return new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(vp => !vp.IsTemplate && vp.ViewType == ViewType.FloorPlan);
        }

        /// <summary>
        /// Places the camera for an orientation key relative to the model box and, for most keys,
        /// wraps the model in a section box. The key is compared in lower case against string table
        /// entries.
        /// </summary>
        private void OrientarVista3D(View3D view3D, Level level, string orientacion)
        {
            if (view3D == null) return;

            try
            {
                XYZ ojo;
                XYZ arriba = XYZ.BasisZ;
                XYZ adelante;
                double distancia = _modelDiagonal * 0.8;
                double mitadAncho = _modelWidth / 2.0;
                double mitadFondo = _modelDepth / 2.0;
                double cx = _modelCenter.X;
                double cy = _modelCenter.Y;
                double zMin = _modelBounds.Min.Z;
                double zMax = _modelBounds.Max.Z;
                double cz = _modelCenter.Z;

                string clave = orientacion.ToLower();
                if (clave == StringTable.CachedText7860())
                {
                    // Eye inside the footprint, 5.5 ft above the level, looking slightly down
                    // toward the -X, -Y side.
                    ojo = new XYZ(cx + mitadAncho * 0.3, cy + mitadFondo * 0.3, level.Elevation + 5.5);
                    adelante = Direccion(new XYZ(-mitadAncho * 0.6, -mitadFondo * 0.6, -1), XYZ.BasisX.Negate());
                }
                else if (clave == StringTable.CachedText7867())
                {
                    ojo = new XYZ(cx - distancia * 0.7, cy - distancia * 0.5, zMax + _modelHeight * 0.4);
                    adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                }
                else if (clave == StringTable.CachedText7858())
                {
                    // Fixed forward vector (0, 1, 0.05), normalized: the camera looks along +Y
                    // with a slight upward tilt, from 5.5 ft above the lowest point, standing out
                    // in front of the model's -Y face.
                    ojo = new XYZ(cx, cy - mitadFondo - distancia * 0.15, zMin + 5.5);
                    adelante = new XYZ(0, 1, 0.05).Normalize();
                }
                else if (clave == StringTable.CachedText7863())
                {
                    ojo = new XYZ(cx, cy - distancia * 0.9, cz + _modelHeight * 0.3);
                    adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                }
                else if (clave == StringTable.CachedText7868())
                {
                    ojo = new XYZ(cx, cy + distancia * 0.9, cz + _modelHeight * 0.3);
                    adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                }
                else if (clave == StringTable.CachedText7865())
                {
                    // Elevated view from the +X, +Y corner, offset equally in X, Y and above the
                    // top.
                    ojo = new XYZ(cx + distancia * 0.6, cy + distancia * 0.6, zMax + distancia * 0.6);
                    adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                }
                else if (clave == StringTable.CachedText7883())
                {
                    // Low eye in front of the model, looking up toward 70% of the top elevation;
                    // if that direction has zero length, it falls back to straight up.
                    ojo = new XYZ(cx - mitadAncho * 0.5, cy - mitadFondo * 1.2, zMin + 2.0);
                    adelante = Direccion(new XYZ(cx, cy, zMax * 0.7) - ojo, XYZ.BasisZ);
                }
                else if (clave == StringTable.CachedText7859())
                {
                    ojo = new XYZ(cx + distancia * 0.8, cy - distancia * 0.5, cz + _modelHeight * 0.6);
                    adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                }
                else
                {
                    ojo = new XYZ(cx - distancia * 0.5, cy - distancia * 0.5, zMax + _modelHeight * 0.5);
                    adelante = Direccion(_modelCenter - ojo, XYZ.BasisX.Negate());
                }

                // The up vector is world Z for every key. Any rejection by SetOrientation ends in
                // the outer catch as a one-time warning.
                view3D.SetOrientation(new ViewOrientation3D(ojo, arriba, adelante));

                // Two keys get no section box. This comparison uses the key as passed in, not the
                // lower-cased copy.
                if (orientacion != StringTable.CachedText7858() && orientacion != StringTable.CachedText7859())
                {
                    try
                    {
                        view3D.IsSectionBoxActive = true;
                        BoundingBoxXYZ caja = view3D.GetSectionBox();
                        double margen = _modelDiagonal * 0.1;
                        caja.Min = new XYZ(_modelBounds.Min.X - margen, _modelBounds.Min.Y - margen, _modelBounds.Min.Z - margen);
                        caja.Max = new XYZ(_modelBounds.Max.X + margen, _modelBounds.Max.Y + margen, _modelBounds.Max.Z + margen);
                        view3D.SetSectionBox(caja);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7884(), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                NotificarUnaVez(T(StringTable.CachedText7885(), ex.Message));
            }
        }

        /// <summary>
        /// Normalizes the vector, or returns the fallback when it has zero length (eye exactly at
        /// the target).
        /// </summary>
        private static XYZ Direccion(XYZ vector, XYZ respaldo) => vector.IsZeroLength() ? respaldo : vector.Normalize();

        #endregion

        #region Overnight Settings Application

        /// <summary>
        /// Writes the view's settings in a fixed order, and each optional group runs only when its
        /// part of the configuration is present. Most failures are logged or warned once, so one
        /// bad setting does not stop the rest.
        /// </summary>
        private void ApplyAllSettings(View view, ViewTemplateConfiguration config)
        {
            // Scale is written only when it differs; views that reject a scale change throw and
            // are just logged.
            if (view.Scale != config.Scale)
            {
                try { view.Scale = config.Scale; }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7886(), ex); }
            }

            // Unknown detail levels fall back to Medium, and unknown visual styles below fall back
            // to hidden line.
            view.DetailLevel = config.DetailLevel switch
            {
                TemplateDetailLevel.Coarse => ViewDetailLevel.Coarse,
                TemplateDetailLevel.Medium => ViewDetailLevel.Medium,
                TemplateDetailLevel.Fine => ViewDetailLevel.Fine,
                _ => ViewDetailLevel.Medium
            };

            view.DisplayStyle = config.VisualStyle switch
            {
                MelmeBex.Models.ViewTemplates.VisualStyle.Wireframe => DisplayStyle.Wireframe,
                MelmeBex.Models.ViewTemplates.VisualStyle.HiddenLine => DisplayStyle.HLR,
                MelmeBex.Models.ViewTemplates.VisualStyle.Shaded => DisplayStyle.Shading,
                MelmeBex.Models.ViewTemplates.VisualStyle.ShadedWithEdges => DisplayStyle.ShadingWithEdges,
                MelmeBex.Models.ViewTemplates.VisualStyle.Consistent => DisplayStyle.FlatColors,
                MelmeBex.Models.ViewTemplates.VisualStyle.Realistic => DisplayStyle.Realistic,
                MelmeBex.Models.ViewTemplates.VisualStyle.RayTrace => DisplayStyle.Rendering,
                _ => DisplayStyle.HLR
            };

            // Sombras proyectadas: parámetro de instancia de la vista.
            if (config.Shadows != null)
            {
                try
                {
                    // This raw built-in parameter is written only if it exists, is writable and
                    // stores an integer; it is set to 1 or 0.
                    Parameter pSombrasVista = view.get_Parameter((BuiltInParameter)(-1005132));
                    if (pSombrasVista != null && !pSombrasVista.IsReadOnly && pSombrasVista.StorageType == StorageType.Integer)
                        pSombrasVista.Set(config.Shadows.CastShadows ? 1 : 0);
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), "propagación de la preferencia de sombras a la vista", ex); }
            }

            // Sun settings are touched only when shadows are cast. ShadowIntensity is written only
            // for positive values and clamped to 0..100, so 150 becomes 100 and 0 keeps the
            // current intensity.
            if (config.Shadows != null && config.Shadows.CastShadows)
            {
                try
                {
                    SunAndShadowSettings sunSettings = view.SunAndShadowSettings;
                    if (sunSettings != null)
                    {
                        try { sunSettings.SunAndShadowType = SunAndShadowType.StillImage; }
                        catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7886(), ex); }
                    }
                    if (config.Shadows.ShadowIntensity > 0)
                    {
                        try { view.ShadowIntensity = Math.Min(100, Math.Max(0, config.Shadows.ShadowIntensity)); }
                        catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7886(), ex); }
                    }
                    ApplyShadowSettings(view, config.Shadows);
                }
                catch (Exception ex) { NotificarUnaVez(T("warn_sun_config", ex.Message)); }
            }

            try
            {
                // Another raw built-in parameter, reset to 0 whenever it is present and writable.
                Parameter pHideAtts = view.get_Parameter((BuiltInParameter)(-1005333));
                if (pHideAtts != null && !pHideAtts.IsReadOnly) pHideAtts.Set(0);
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7886(), ex); }

            if (config.Crop != null)
            {
                try
                {
                    view.CropBoxActive = config.Crop.CropView;
                    view.CropBoxVisible = config.Crop.CropRegionVisible;
                    // Annotation crop is only ever switched on here, never off.
                    if (config.Crop.AnnotationCrop)
                    {
                        Parameter aCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                        if (aCrop != null && !aCrop.IsReadOnly) aCrop.Set(1);
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7886(), ex); }
            }

            try
            {
                // The view's discipline parameter gets the configuration's flag value (for example
                // 2 for Structure), which is the value CabeEnVista later compares against.
                Parameter responsabilidad = view.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                if (responsabilidad != null && !responsabilidad.IsReadOnly)
                {
                    int rev = GetDisciplineFlags(config.Discipline);
                    responsabilidad.Set(rev);
                }
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7886(), ex); }

            // The range pass needs a generating level, so it runs only on real plans, not on
            // templates.
            if (view is ViewPlan pl && !pl.IsTemplate) AplicarRangoDeVista(pl, config);

            if (config.Phase != null) ApplyPhaseSettings(view, config.Phase);

            // Underlay is a plan-only setting, so other view types skip it.
            if (view is ViewPlan planPl && config.ViewProperties?.Underlay != null)
                ApplyUnderlaySettings(planPl, config.ViewProperties.Underlay);

            if (config.Sketch != null && config.Sketch.EnableSketchLines)
            {
                try
                {
                    ViewDisplaySketchyLines srv = view.GetSketchyLines();
                    srv.EnableSketchyLines = true;
                    // Jitter and extension are clamped to 0..10, so 14 becomes 10 and -3 becomes
                    // 0.
                    srv.Jitter = (short)Math.Min(10, Math.Max(0, config.Sketch.JitterAmount));
                    srv.Extension = (short)Math.Min(10, Math.Max(0, config.Sketch.ExtensionAmount));
                    view.SetSketchyLines(srv);
                }
                catch (Exception ex) { NotificarUnaVez(T("warn_sketchy", ex.Message)); }
            }
            if (config.Lighting != null) ApplyLightingSettings(view, config.Lighting);

            // Always called; ApplyAdvancedGraphics returns early when nothing relevant is
            // configured.
            ApplyAdvancedGraphics(view, config);
            if (config.Background != null) ApplyBackgroundSettings(view, config.Background);
        }

        /// <summary>
        /// Unlinks the view's sun settings from shared ones before editing, then sets a still image
        /// with absolute azimuth and altitude converted from degrees (135° becomes about 2.356
        /// rad).
        /// </summary>
        private void ApplyShadowSettings(View view, ShadowSettings settings)
        {
            try
            {
                SunAndShadowSettings sun = view.SunAndShadowSettings;
                if (sun == null) return;

                try { sun.SharesSettings = false; } catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), "desvinculación de los ajustes del sol y la sombra", ex); }

                sun.SunAndShadowType = SunAndShadowType.StillImage;
                sun.RelativeToView = false;
                sun.Azimuth = settings.SunAzimuth * Math.PI / 180.0;
                sun.Altitude = settings.SunAltitude * Math.PI / 180.0;
            }
            catch (Exception ex) { NotificarUnaVez(T("warn_shadows", ex.Message)); }
        }

        private void ApplyLightingSettings(View view, LightingSettings settings)
        {
            try
            {
                // Sunlight intensity is clamped to 0..100 and forced to 0 when the sun is
                // disabled; lighting source and exposure apply only to 3D views.
                view.SunlightIntensity = settings.SunEnabled
                    ? Math.Min(100, Math.Max(0, settings.SunIntensity)) : 0;

                if (view is View3D v3d)
                {
                    RenderingSettings rs = v3d.GetRenderingSettings();
                    rs.LightingSource = settings.Scheme switch
                    {
                        LightingScheme.ExteriorSunAndArtificial => LightingSource.ExteriorSunAndArtificial,
                        LightingScheme.ExteriorArtificial => LightingSource.ExteriorArtificial,
                        LightingScheme.InteriorSun => LightingSource.InteriorSun,
                        LightingScheme.InteriorSunAndArtificial => LightingSource.InteriorSunAndArtificial,
                        LightingScheme.InteriorArtificial => LightingSource.InteriorArtificial,
                        _ => LightingSource.ExteriorSun
                    };

                    // Exposure is added to the current value rather than replacing it, and is
                    // skipped when effectively zero. For example, a current value of 13.5 with a
                    // setting of 1 gives 14.5.
                    if (Math.Abs(settings.Exposure) > 1e-9)
                    {
                        RenderingImageExposureSettings exposure = rs.GetRenderingImageExposureSettings();
                        exposure.ExposureValue += settings.Exposure;
                        rs.SetRenderingImageExposureSettings(exposure);
                    }

                    v3d.SetRenderingSettings(rs);
                }
            }
            catch (Exception ex) { NotificarUnaVez(T("warn_lighting", ex.Message)); }
        }

        private void ApplyAdvancedGraphics(View view, ViewTemplateConfiguration config)
        {
            // The early return leaves the view untouched when neither advanced graphics, shadow
            // silhouettes nor hidden-line display is requested.
            AdvancedGraphicsSettings avanzados = config.AdvancedGraphics;
            bool siluetasDeSombras = config.Shadows != null && config.Shadows.SilhouetteEdges;
            if (avanzados == null && !siluetasDeSombras && !config.ShowHiddenLines) return;

            try
            {
                ViewDisplayModel modelo = view.GetViewDisplayModel();
                // Silhouettes turn on if either the shadow settings or the advanced settings
                // request them.
                bool siluetas = siluetasDeSombras || avanzados != null && avanzados.SilhouetteEdges;
                if (config.ShowHiddenLines) modelo.ShowHiddenLines = ShowHiddenLinesValues.All;
                // Smooth edges follow soft edges or any anti-aliasing value other than the
                // default.
                if (avanzados != null) modelo.SmoothEdges = avanzados.SoftEdges || avanzados.AntiAliasing != default;
                if (avanzados != null || siluetas) modelo.EnableSilhouettes = siluetas;
                if (siluetas)
                {
                    // Weight defaults to 3 when only the shadows requested silhouettes, which
                    // selects the middle list of style names. When no style is found, the current
                    // silhouette style is kept.
                    ElementId estilo = BuscarEstiloDeSilueta(avanzados?.SilhouetteEdgeWeight ?? 3);
                    if (estilo != ElementId.InvalidElementId) modelo.SilhouetteEdgesGStyleId = estilo;
                }
                view.SetViewDisplayModel(modelo);
            }
            catch (Exception ex) { NotificarUnaVez(T(StringTable.CachedText7893(), ex.Message)); }

            DepthCueingSettings profundidad = avanzados?.DepthCueing;
            if (profundidad == null || !profundidad.Enabled) return;

            try
            {
                // Views that cannot use depth cueing are left as they are.
                if (!view.CanUseDepthCueing()) return;
                ViewDisplayDepthCueing cueing = view.GetDepthCueing();
                // Start is clamped to 0..99 and end to start+1..100, so start always stays below
                // end. Near 30 with far 20 gives 30 and 31; near 120 with far 50 gives 99 and 100.
                int inicio = (int)Math.Min(99.0, Math.Max(0.0, profundidad.NearDistance));
                int fin = (int)Math.Min(100.0, Math.Max(inicio + 1, profundidad.FarDistance));
                cueing.EnableDepthCueing = true;
                cueing.SetStartEndPercentages(inicio, fin);
                cueing.FadeTo = Math.Min(100, Math.Max(0, profundidad.FadingPercentage));
                view.SetDepthCueing(cueing);
            }
            catch (Exception ex) { NotificarUnaVez(T(StringTable.CachedText7893(), ex.Message)); }
        }

        /// <summary>
        /// Weight 4 and up, 2 to 3, and below 2 each select a list of candidate category names. The
        /// names are tried in order among projection graphics styles, and the first match wins;
        /// otherwise the result is InvalidElementId.
        /// </summary>
        private ElementId BuscarEstiloDeSilueta(int peso)
        {
            string[] nombres = peso >= 4
                ? new[] { StringTable.CachedText7902(), StringTable.CachedText7903(), StringTable.CachedText7904(), StringTable.CachedText7905() }
                : peso >= 2
                    ? new[] { StringTable.CachedText7898(), StringTable.CachedText7899(), StringTable.CachedText7900(), StringTable.CachedText7901() }
                    : new[] { StringTable.CachedText7894(), StringTable.CachedText7895(), StringTable.CachedText7896(), StringTable.CachedText7897() };

            try
            {
                List<GraphicsStyle> estilos = new FilteredElementCollector(_doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
                    .Where(s => s.GraphicsStyleType == GraphicsStyleType.Projection && s.GraphicsStyleCategory != null)
                    .ToList();

                foreach (string nombre in nombres)
                {
                    GraphicsStyle estilo = estilos.FirstOrDefault(s => s.GraphicsStyleCategory.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase));
                    if (estilo != null) return estilo.Id;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.CachedText7906(), ex); }

            return ElementId.InvalidElementId;
        }

        private void ApplyBackgroundSettings(View view, BackgroundSettings settings)
        {
            // The default kind means the background is not changed, and backgrounds are set only
            // on 3D views.
            if (settings.Kind == default(BackgroundKind) || !(view is View3D)) return;

            try
            {
                // Sky uses Revit's sky background; every other kind becomes a three-color gradient
                // built from the sky, horizon and ground colors.
                ViewDisplayBackground fondo = settings.Kind == BackgroundKind.Sky
                    ? ViewDisplayBackground.CreateSky()
                    : ViewDisplayBackground.CreateGradient(
                        new Autodesk.Revit.DB.Color(settings.SkyColor.R, settings.SkyColor.G, settings.SkyColor.B),
                        new Autodesk.Revit.DB.Color(settings.HorizonColor.R, settings.HorizonColor.G, settings.HorizonColor.B),
                        new Autodesk.Revit.DB.Color(settings.GroundColor.R, settings.GroundColor.G, settings.GroundColor.B));
                view.SetBackground(fondo);
            }
            catch (Exception ex) { NotificarUnaVez(T(StringTable.CachedText7907(), ex.Message)); }
        }

        /// <summary>
        /// Shows or hides the entourage and planting categories. It runs last in
        /// ApplyCategoryOverrides, so it has the final say over those two categories.
        /// </summary>
        private void ApplyEntourageSettings(View view, ViewTemplateConfiguration config)
        {
            EntourageSettings entorno = config.Entourage;
            if (entorno == null) return;

            try
            {
                OcultarCategoria(view, BuiltInCategory.OST_Entourage, !entorno.ShowRPCContent);
                OcultarCategoria(view, BuiltInCategory.OST_Planting, !entorno.ShowVegetation);
            }
            catch (Exception ex) { NotificarUnaVez(T(StringTable.CachedText7908(), ex.Message)); }
        }

        private void OcultarCategoria(View view, BuiltInCategory bic, bool ocultar)
        {
            Category cat = Category.GetCategory(_doc, bic);
            // Categories missing from the document, or not hideable in this view, are skipped
            // silently.
            if (cat == null || !view.CanCategoryBeHidden(cat.Id)) return;
            view.SetCategoryHidden(cat.Id, ocultar);
        }

        /// <summary>
        /// Ajusta el rango de la planta al nivel que la hospeda, según el propósito
        /// del plano y el piso al que pertenece el nivel.
        /// </summary>
        private void AplicarRangoDeVista(ViewPlan view, ViewTemplateConfiguration config)
        {
            try
            {
                // The plan's generating level must appear in the floor catalog; otherwise the
                // range is left unchanged.
                Level nivel = view.GenLevel;
                if (nivel == null) return;

                NivelDato dato = Pisos.FindLevelDataById(ModelExtensions.ElementIdToLong(nivel.Id));
                if (dato == null) return;

                Piso piso = Pisos.FindFloorByLevelId(dato.Id);
                PropositoPlano proposito = DeterminarPropositoPiso(config, view, piso);
                double elevacion = dato.Elevacion;
                // If the level belongs to no floor, the floor base falls back to the level's
                // elevation and the next base is searched above it.
                double baseDelPiso = piso?.Base ?? dato.Elevacion;
                double? siguiente = piso?.BaseSiguiente;
                if (!siguiente.HasValue) siguiente = Pisos.FindFloorBaseAbove(dato.Elevacion);
                bool esElMasBajo = piso?.EsElMasBajo ?? false;

                RangoPlano rango = RangoProfesional.Calcular(proposito, elevacion, baseDelPiso, siguiente, esElMasBajo, null, null);
                // A computed range that is not coherent is skipped instead of being written.
                if (!rango.EsCoherente) return;

                PlanViewRange viewRange = view.GetViewRange();
                // All four planes are tied to the host level, so the offsets below are measured
                // from it.
                foreach (PlanViewPlane plano in new[] { PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane,
                        PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane })
                    viewRange.SetLevelId(plano, nivel.Id);

                // Offsets come in meters and are converted to feet; a cut at 1.2 m becomes about
                // 3.937 ft.
                viewRange.SetOffset(PlanViewPlane.TopClipPlane, rango.Arriba * MetersToFeet);
                viewRange.SetOffset(PlanViewPlane.CutPlane, rango.Corte * MetersToFeet);
                viewRange.SetOffset(PlanViewPlane.BottomClipPlane, rango.Abajo * MetersToFeet);
                viewRange.SetOffset(PlanViewPlane.ViewDepthPlane, rango.Profundidad * MetersToFeet);
                view.SetViewRange(viewRange);

                // Records the applied purpose and range through the logger, as a diagnostic entry.
                ErrorLogger.LogException(StringTable.DecodedString269(),
                    StringTable.CachedText7909() + view.Name + StringTable.DecodedString398() + proposito + StringTable.GetString1471() + rango);
            }
            catch (Exception ex) { NotificarUnaVez(T("warn_view_range", ex.Message)); }
        }

        private static PropositoPlano DeterminarPropositoPiso(ViewTemplateConfiguration config, ViewPlan viewPlan, Piso piso)
        {
            // Ceiling plans take precedence over discipline. Other disciplines map to their own
            // purpose, and architecture-like configurations get the roof purpose only on roof
            // floors.
            if (viewPlan.ViewType == ViewType.CeilingPlan) return PropositoPlano.CieloRaso;
            switch (config.Discipline)
            {
                case TemplateDiscipline.Structure:
                    return EsPlantaDeCimentacion(config) ? PropositoPlano.Cimentacion : PropositoPlano.Losa;
                case TemplateDiscipline.Electrical:
                    return PropositoPlano.Electricas;
                case TemplateDiscipline.Plumbing:
                    return PropositoPlano.Sanitarias;
                case TemplateDiscipline.Mechanical:
                    return PropositoPlano.Mecanicas;
                default:
                    return (piso?.Tipo != TipoPiso.Azotea) ? PropositoPlano.Distribucion : PropositoPlano.Azotea;
            }
        }

        private void ApplyPhaseSettings(View view, PhaseSettings phase)
        {
            try
            {
                ElementId faseId = ResolverFase(phase.PhaseFilter);
                // Nothing is written when no filter can be resolved.
                if (faseId == ElementId.InvalidElementId) return;

                Parameter expresion = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
                if (expresion != null && !expresion.IsReadOnly) expresion.Set(faseId);
            }
            catch (Exception ex) { NotificarUnaVez(T("warn_phase_filter", ex.Message)); }
        }

        private ElementId ResolverFase(string intencion)
        {
            // Strips diacritics from the intent and checks two keyword families. The first looks
            // for a filter that shows both demolished and new elements; the second looks for one
            // that shows new elements but neither existing nor demolished ones.
            string sugiere = ViewTemplateCatalog.RemoveDiacritics(intencion);
            var filtros = new FilteredElementCollector(_doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>().ToList();

            if (sugiere.Contains(StringTable.CachedText7912()) || sugiere.Contains(StringTable.CachedText7913()))
            {
                PhaseFilter f = filtros.FirstOrDefault(x => HasPhaseStatus(x, ElementOnPhaseStatus.Demolished)
                    && HasPhaseStatus(x, ElementOnPhaseStatus.New));
                if (f != null) return f.Id;
            }
            else if (sugiere.Contains(StringTable.CachedText7914()) || sugiere.Contains(StringTable.CachedText7915()))
            {
                PhaseFilter f = filtros.FirstOrDefault(x => HasPhaseStatus(x, ElementOnPhaseStatus.New)
                    && !HasPhaseStatus(x, ElementOnPhaseStatus.Existing)
                    && !HasPhaseStatus(x, ElementOnPhaseStatus.Demolished));
                if (f != null) return f.Id;
            }

            // Sin intención reconocida: el filtro de fase más usado en las vistas,
            // resuelto una sola vez por corrida.
            if (_filtroDeFase != null) return _filtroDeFase;
            // Set before the search, so an empty result or a later failure still counts as
            // resolved; the value stays cached until LimpiarAvisos.
            _filtroDeFase = ElementId.InvalidElementId;

            // Counts phase filter ids across printable views and keeps the most frequent one. For
            // example, 12 views on one filter and 3 on another give the first; ties go to the
            // group encountered first.
            var histogramaDeFases = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .Select(v => v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.AsElementId())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .GroupBy(id => ModelExtensions.ElementIdToLong(id))
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();

            if (histogramaDeFases != null) _filtroDeFase = histogramaDeFases.First();
            return _filtroDeFase;
        }

        private void ApplyUnderlaySettings(ViewPlan view, UnderlaySettings settings)
        {
            try
            {
                // "<None>" or an empty name clears the underlay. Otherwise the first level that
                // StringMatcher accepts is used, and no match leaves the underlay unchanged.
                if (settings.Level == "<None>" || string.IsNullOrEmpty(settings.Level))
                {
                    Parameter exp = view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
                    if (exp != null && !exp.IsReadOnly) exp.Set(ElementId.InvalidElementId);
                }
                else
                {
                    Level underlayLevel = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(l => StringMatcher.Contains(l.Name, settings.Level, StringComparison.OrdinalIgnoreCase));
                    if (underlayLevel != null)
                    {
                        Parameter exp = view.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID);
                        if (exp != null && !exp.IsReadOnly) exp.Set(underlayLevel.Id);
                    }
                }
            }
            catch (Exception ex) { NotificarUnaVez(T("warn_underlay", ex.Message)); }
        }

        private void ApplySubcategoryOverrides(View view, ViewTemplateConfiguration config)
        {
            // For each rule, the parent category is found by name and the subcategory is looked up
            // first by built-in category ids, then by name. A hidden rule only hides the
            // subcategory; a visible rule sets line color and weight overrides.
            foreach (SubcategoryOverride sub in config.SubcategoryOverrides ?? Enumerable.Empty<SubcategoryOverride>())
            {
                try
                {
                    Category padre = CategoryResolver.FindCategory(_doc, sub.ParentCategory);
                    if (padre == null)
                    {
                        NotificarUnaVez(T("warn_category_not_found", sub.ParentCategory));
                        continue;
                    }

                    Category hija = null;
                    if (sub.Ids != null && sub.Ids.Count > 0)
                    {
                        // Ids are BuiltInCategory enum names; any that do not parse are ignored.
                        HashSet<long> bics = new HashSet<long>();
                        foreach (string idn in sub.Ids)
                            if (Enum.TryParse(idn, out BuiltInCategory bic)) bics.Add((long)bic);

                        foreach (Category sc in padre.SubCategories)
                        {
                            // A subcategory matches when its numeric element id equals one of the
                            // parsed built-in values.
                            if (bics.Contains((long)ModelExtensions.ElementIdToInt(sc.Id)))
                            {
                                hija = sc;
                                break;
                            }
                        }
                    }

                    if (hija == null)
                    {
                        foreach (Category sc in padre.SubCategories)
                        {
                            if (string.Equals(sc.Name, sub.SubcategoryName, StringComparison.OrdinalIgnoreCase))
                            {
                                hija = sc;
                                break;
                            }
                        }
                    }

                    if (hija == null)
                    {
                        ErrorLogger.LogWarning(StringTable.DecodedString269(), T(StringTable.CachedText7919(), sub.SubcategoryName, padre.Name));
                        continue;
                    }

                    // Hidden rules stop here, and no graphic overrides are built for them.
                    if (!sub.Visible)
                    {
                        if (view.CanCategoryBeHidden(hija.Id)) view.SetCategoryHidden(hija.Id, true);
                        continue;
                    }

                    OverrideGraphicSettings overrides = new OverrideGraphicSettings();

                    LineSettings proyeccion = sub.Projection?.Lines;
                    if (proyeccion != null)
                    {
                        // Color is applied only when the line is not set to by-category. Weight is
                        // applied only when positive, so weight 0 keeps the category's own weight.
                        if (!proyeccion.UseByCategory && proyeccion.Color != null)
                            overrides.SetProjectionLineColor(new Autodesk.Revit.DB.Color(proyeccion.Color.R, proyeccion.Color.G, proyeccion.Color.B));
                        if (proyeccion.Weight > 0) overrides.SetProjectionLineWeight(proyeccion.Weight);
                    }

                    LineSettings corte = sub.Cut?.Lines;
                    if (corte != null)
                    {
                        if (!corte.UseByCategory && corte.Color != null)
                            overrides.SetCutLineColor(new Autodesk.Revit.DB.Color(corte.Color.R, corte.Color.G, corte.Color.B));
                        if (corte.Weight > 0) overrides.SetCutLineWeight(corte.Weight);
                    }

                    // The override set is applied as a whole to the subcategory, replacing any
                    // override it had before.
                    if (view.IsCategoryOverridable(hija.Id)) view.SetCategoryOverrides(hija.Id, overrides);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogWarning(StringTable.DecodedString269(), StringTable.CachedText7920(), StringTable.CachedText7921() + sub.SubcategoryName, ex);
                }
            }
        }

        private void ApplyWorksetOverrides(View view, ViewTemplateConfiguration config)
        {
            // Workset rules apply only in workshared documents. Each rule names a user workset
            // case-insensitively, and unknown names are warned once.
            List<MelmeBex.Models.ViewTemplates.WorksetVisibility> reglas = config.WorksetOverrides;
            if (reglas == null || reglas.Count == 0) return;
            if (!_doc.IsWorkshared) return;

            try
            {
                IList<Workset> worksets = new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset).ToWorksets();
                foreach (MelmeBex.Models.ViewTemplates.WorksetVisibility regla in reglas)
                {
                    Workset workset = worksets.FirstOrDefault(w => string.Equals(w.Name, regla.WorksetName, StringComparison.OrdinalIgnoreCase));
                    if (workset == null)
                    {
                        NotificarUnaVez(T(StringTable.CachedText7922(), regla.WorksetName));
                    }
                    else
                    {
                        view.SetWorksetVisibility(workset.Id, regla.Visible
                            ? Autodesk.Revit.DB.WorksetVisibility.Visible
                            : Autodesk.Revit.DB.WorksetVisibility.Hidden);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogWarning(StringTable.DecodedString269(), StringTable.CachedText7923(), StringTable.CachedText7924(), ex);
            }
        }

        private void ApplyColorScheme(View view, ViewTemplateConfiguration config)
        {
            // Applies only to plans and sections. The color fill scheme is found by name and
            // assigned for the first category found among two string table names.
            ColorSchemeSettings esquema = config.ViewProperties?.ColorScheme;
            if (esquema == null || string.IsNullOrWhiteSpace(esquema.SchemeName)) return;

            try
            {
                if (!(view is ViewPlan) && !(view is ViewSection)) return;

                List<ColorFillScheme> esquemas = new FilteredElementCollector(_doc).OfClass(typeof(ColorFillScheme)).Cast<ColorFillScheme>().ToList();
                ColorFillScheme encontrado = esquemas.FirstOrDefault(s => string.Equals(s.Name, esquema.SchemeName, StringComparison.OrdinalIgnoreCase));
                if (encontrado == null)
                {
                    NotificarUnaVez(T(StringTable.CachedText7925(), esquema.SchemeName));
                    return;
                }

                Category cat = CategoryResolver.FindCategory(_doc, StringTable.CachedText7926())
                    ?? CategoryResolver.FindCategory(_doc, StringTable.CachedText7927());
                if (cat == null) return;

                view.SetColorFillSchemeId(cat.Id, encontrado.Id);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogWarning(StringTable.DecodedString269(), StringTable.CachedText7928(), StringTable.CachedText7929() + esquema.SchemeName, ex);
            }
        }

        #endregion

        #region Filter & Advanced Settings

        private void ApplyCategoryOverrides(View view, ViewTemplateConfiguration config)
        {
            // Every category the rules resolve goes into this set, hidden ones included, so
            // ApplyDisciplineCategories leaves them exactly as these rules set them.
            HashSet<ElementId> visibles = new HashSet<ElementId>();

            foreach (CategoryOverrideSettings svc in config.CategoryOverrides ?? Enumerable.Empty<CategoryOverrideSettings>())
            {
                try
                {
                    Category cat = CategoryResolver.FindCategory(_doc, svc.CategoryName);
                    if (cat == null) { NotificarUnaVez(T("warn_category_not_found", svc.CategoryName)); continue; }
                    visibles.Add(cat.Id);

                    // Non-hideable categories get neither a visibility change nor overrides.
                    if (!view.CanCategoryBeHidden(cat.Id))
                    {
                        NotificarUnaVez(T("warn_category_not_hideable", cat.Name));
                        continue;
                    }

                    if (!svc.Visible)
                    {
                        view.SetCategoryHidden(cat.Id, true);
                        continue;
                    }

                    // Visible rules explicitly unhide the category, so one hidden earlier becomes
                    // visible again.
                    view.SetCategoryHidden(cat.Id, false);

                    OverrideGraphicSettings overrides = new OverrideGraphicSettings();
                    bool hasChanges = false;

                    if (svc.Halftone)
                    {
                        overrides.SetHalftone(true);
                        hasChanges = true;
                    }
                    // Transparency is set only when positive and is clamped to 100.
                    if (svc.Projection?.Transparency > 0)
                    {
                        overrides.SetSurfaceTransparency(Math.Min(100, Math.Max(0, svc.Projection.Transparency)));
                        hasChanges = true;
                    }

                    // Line weight and pattern are set only inside this block, so they take effect
                    // only when a color is given and the line is not by-category.
                    if (svc.Projection?.Lines?.Color != null && !svc.Projection.Lines.UseByCategory)
                    {
                        try
                        {
                            ColorRGB rgb = svc.Projection.Lines.Color;
                            overrides.SetProjectionLineColor(new Autodesk.Revit.DB.Color(rgb.R, rgb.G, rgb.B));
                            hasChanges = true;
                            if (svc.Projection.Lines.Weight > 0) overrides.SetProjectionLineWeight(svc.Projection.Lines.Weight);
                            // Solid is the default pattern; any other type looks up a line pattern
                            // element, and the pattern is skipped when none is found.
                            if (svc.Projection.Lines.Pattern != LinePatternType.Solid)
                            {
                                ElementId pId = GetLinePatternId(svc.Projection.Lines);
                                if (pId != ElementId.InvalidElementId) { overrides.SetProjectionLinePatternId(pId); hasChanges = true; }
                            }
                        }
                        catch (Exception exLine) { NotificarUnaVez(T("warn_projection_line", cat.Name, exLine.Message)); }
                    }

                    if (svc.Cut?.Lines?.Color != null && !svc.Cut.Lines.UseByCategory)
                    {
                        try
                        {
                            ColorRGB rgb = svc.Cut.Lines.Color;
                            overrides.SetCutLineColor(new Autodesk.Revit.DB.Color(rgb.R, rgb.G, rgb.B));
                            hasChanges = true;
                            if (svc.Cut.Lines.Weight > 0) overrides.SetCutLineWeight(svc.Cut.Lines.Weight);
                            if (svc.Cut.Lines.Pattern != LinePatternType.Solid)
                            {
                                ElementId pId = GetLinePatternId(svc.Cut.Lines);
                                if (pId != ElementId.InvalidElementId) { overrides.SetCutLinePatternId(pId); hasChanges = true; }
                            }
                        }
                        catch (Exception exCut) { NotificarUnaVez(T("warn_cut_line", cat.Name, exCut.Message)); }
                    }

                    if (svc.Projection?.SurfacePattern != null && !svc.Projection.SurfacePattern.UseByCategory && svc.Projection.SurfacePattern.Visible)
                    {
                        try
                        {
                            ColorRGB rgb = svc.Projection.SurfacePattern.Color;
                            if (rgb != null) { overrides.SetSurfaceForegroundPatternColor(new Autodesk.Revit.DB.Color(rgb.R, rgb.G, rgb.B)); hasChanges = true; }
                            // Solid fill uses the first drafting fill pattern with no grid lines.
                            if (svc.Projection.SurfacePattern.IsSolidFill)
                            {
                                FillPatternElement sf = GetSolidFillPattern();
                                if (sf != null) { overrides.SetSurfaceForegroundPatternId(sf.Id); hasChanges = true; }
                            }
                        }
                        catch (Exception exPsf) { NotificarUnaVez(T("warn_projection_pattern", cat.Name, exPsf.Message)); }
                    }

                    if (svc.Cut?.CutPattern != null && !svc.Cut.CutPattern.UseByCategory && svc.Cut.CutPattern.Visible)
                    {
                        try
                        {
                            ColorRGB rgb = svc.Cut.CutPattern.Color;
                            if (rgb != null) { overrides.SetCutForegroundPatternColor(new Autodesk.Revit.DB.Color(rgb.R, rgb.G, rgb.B)); hasChanges = true; }
                            if (svc.Cut.CutPattern.IsSolidFill)
                            {
                                FillPatternElement cf = GetSolidFillPattern();
                                if (cf != null) { overrides.SetCutForegroundPatternId(cf.Id); hasChanges = true; }
                            }
                        }
                        catch (Exception exCpat) { NotificarUnaVez(T("warn_cut_pattern", cat.Name, exCpat.Message)); }
                    }

                    // Overrides are written only when something was set, so a plain visible rule
                    // leaves existing overrides in place.
                    if (hasChanges) view.SetCategoryOverrides(cat.Id, overrides);
                }
                catch (Exception ex) { NotificarUnaVez(T("warn_category_override", svc.CategoryName, ex.Message)); }
            }

            // After the category rules come filters, then discipline hiding, then entourage, and
            // each later pass can change categories touched by an earlier one.
            ApplyAdvancedFilters(view, config);
            ApplyDisciplineCategories(view, config, visibles);
            ApplyEntourageSettings(view, config);
        }

        private void ApplyAdvancedFilters(View view, ViewTemplateConfiguration config)
        {
            if (config.AdvancedFilters == null || config.AdvancedFilters.Count == 0) return;

            // Each filter is created or reused, attached once, set visible or hidden, and given
            // overrides only when visible. One failing filter is warned about and the rest
            // continue.
            foreach (AdvancedViewFilter filter in config.AdvancedFilters)
            {
                if (filter == null || string.IsNullOrWhiteSpace(filter.Name)) continue;
                try
                {
                    ElementId filterId = GetOrCreateFilter(filter);
                    if (filterId == ElementId.InvalidElementId) continue;

                    // AddFilter is skipped when the filter is already attached, as happens when a
                    // template is regenerated.
                    if (!view.GetFilters().Contains(filterId)) view.AddFilter(filterId);
                    view.SetFilterVisibility(filterId, filter.Visibility);

                    if (filter.Visibility)
                        view.SetFilterOverrides(filterId, BuildFilterOverride(filter));
                }
                catch (Exception ex) { NotificarUnaVez(T("warn_filter_failed", filter.Name, ex.Message)); }
            }
        }

        private ElementId GetOrCreateFilter(AdvancedViewFilter filter)
        {
            // An existing filter with the same name is reused as it is; its categories and rules
            // are not updated.
            ParameterFilterElement existing = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .FirstOrDefault(pfe => pfe.Name.Equals(filter.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Id;

            List<ElementId> matchingCategoryIds = GetFilterableCategory(filter.Categories);
            // A filter is not created when none of its categories is filterable.
            if (matchingCategoryIds.Count == 0) return ElementId.InvalidElementId;

            List<MelmeBex.Models.ViewTemplates.FilterRule> reglas = filter.RuleSet?.Rules ?? new List<MelmeBex.Models.ViewTemplates.FilterRule>();
            var rules = new List<Autodesk.Revit.DB.FilterRule>();
            foreach (MelmeBex.Models.ViewTemplates.FilterRule rp in reglas)
            {
                Autodesk.Revit.DB.FilterRule rule = ConvertirRegla(rp);
                if (rule != null) rules.Add(rule);
            }

            // With no rules at all, a category-only filter is created. If rules exist but all
            // failed to convert, the result is a warning and no filter.
            if (reglas.Count == 0) return ParameterFilterElement.Create(_doc, filter.Name, matchingCategoryIds).Id;
            if (rules.Count == 0)
            {
                NotificarUnaVez(T(StringTable.CachedText7937(), filter.Name, T(StringTable.CachedText7938())));
                return ElementId.InvalidElementId;
            }

            ElementFilter filtroFinal;
            // Several rules are combined with AND by default; with CualquieraBasta they become an
            // OR of single-rule filters. A single rule gives the same filter either way.
            if (!filter.RuleSet.CualquieraBasta || rules.Count <= 1)
                filtroFinal = new ElementParameterFilter(rules);
            else
                filtroFinal = new LogicalOrFilter(rules.Select<Autodesk.Revit.DB.FilterRule, ElementFilter>(r => new ElementParameterFilter(r)).ToList());

            // Each category is tested on its own, and only those Revit accepts for this filter are
            // kept, so one unsupported category does not block the rest.
            List<ElementId> validCategories = matchingCategoryIds.Where(catId =>
            {
                try
                {
                    return ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(_doc, new HashSet<ElementId> { catId }, filtroFinal);
                }
                catch { return false; }
            }).ToList();

            if (validCategories.Count == 0)
            {
                NotificarUnaVez(T(StringTable.CachedText7937(), filter.Name, T(StringTable.CachedText7939())));
                return ElementId.InvalidElementId;
            }

            return ParameterFilterElement.Create(_doc, filter.Name, validCategories, filtroFinal).Id;
        }

        /// <summary>Convierte una regla de la configuración a su regla nativa de Revit.</summary>
        private Autodesk.Revit.DB.FilterRule ConvertirRegla(MelmeBex.Models.ViewTemplates.FilterRule rp)
        {
            try
            {
                // A null value becomes an empty string and any operator not listed is treated as
                // "contains". A failed conversion returns null, and the caller drops it.
                ElementId paramId = GetParameterId(rp);
                string value = rp.Value ?? string.Empty;
                return rp.Operator switch
                {
                    FilterRuleOperator.Equals => ModelExtensions.CreateEqualsFilter(paramId, value),
                    FilterRuleOperator.NotEquals => ModelExtensions.CreateNotEqualsFilter(paramId, value),
                    FilterRuleOperator.StartsWith => ModelExtensions.CreateBeginsWithFilter(paramId, value),
                    FilterRuleOperator.EndsWith => ModelExtensions.CreateEndsWithFilter(paramId, value),
                    FilterRuleOperator.NotContains => ModelExtensions.CreateNotContainsFilter(paramId, value),
                    _ => ModelExtensions.CreateContainsFilter(paramId, value),
                };
            }
            catch { return null; }
        }

        private static ElementId GetParameterId(MelmeBex.Models.ViewTemplates.FilterRule rp)
        {
            // The name is trimmed and lower-cased before comparison with table entries; names that
            // match none fall back to a default built-in parameter.
            string name = (rp.ParameterName ?? string.Empty).Trim().ToLowerInvariant();
            BuiltInParameter bip;
            if (name == StringTable.CachedText7940() || name == StringTable.CachedText7941() || name == StringTable.CachedText7942())
                bip = BuiltInParameter.SYMBOL_NAME_PARAM;
            else if (name == StringTable.CachedText7943() || name == StringTable.CachedText7944())
                bip = BuiltInParameter.ELEM_TYPE_PARAM;
            else if (name == StringTable.CachedText7945() || name == StringTable.CachedText7946())
                bip = (BuiltInParameter)(-1010106);
            else if (name == StringTable.CachedText7947() || name == StringTable.CachedText7948())
                bip = BuiltInParameter.ALL_MODEL_MARK;
            else if (name == StringTable.CachedText7949() || name == StringTable.CachedText7950() || name == StringTable.CachedText7951())
                bip = (BuiltInParameter)(-1140325);
            else if (name == StringTable.CachedText7952() || name == StringTable.CachedText7953())
                bip = (BuiltInParameter)(-1140324);
            else
                bip = (BuiltInParameter)(-1002001);

            return new ElementId(bip);
        }

        private List<ElementId> GetFilterableCategory(List<string> categoryNames)
        {
            // Keeps only categories Revit reports as filterable, without duplicates and in input
            // order. If the filterable list cannot be read, the result is empty.
            var result = new List<ElementId>();
            if (categoryNames == null) return result;
            ICollection<ElementId> filterables;
            try { filterables = ParameterFilterUtilities.GetAllFilterableCategories(); }
            catch { filterables = new List<ElementId>(); }
            foreach (string name in categoryNames)
            {
                Category cat = CategoryResolver.FindCategory(_doc, name);
                if (cat == null) continue;
                if (filterables.Contains(cat.Id) && !result.Contains(cat.Id)) result.Add(cat.Id);
            }
            return result;
        }

        private OverrideGraphicSettings BuildFilterOverride(AdvancedViewFilter filter)
        {
            // Builds halftone, transparency (clamped to 100) and line overrides. Errors are logged
            // and whatever was already set is returned.
            var overrides = new OverrideGraphicSettings();
            try
            {
                if (filter.Halftone) overrides.SetHalftone(true);
                if (filter.Transparency > 0) overrides.SetSurfaceTransparency(Math.Min(100, Math.Max(0, filter.Transparency)));
                if (filter.ProjectionOverride?.Lines != null && !filter.ProjectionOverride.Lines.UseByCategory)
                {
                    ColorRGB rgb = filter.ProjectionOverride.Lines.Color;
                    if (rgb != null) overrides.SetProjectionLineColor(new Autodesk.Revit.DB.Color(rgb.R, rgb.G, rgb.B));
                    if (filter.ProjectionOverride.Lines.Weight > 0) overrides.SetProjectionLineWeight(filter.ProjectionOverride.Lines.Weight);
                }
                if (filter.CutOverride?.Lines != null && !filter.CutOverride.Lines.UseByCategory)
                {
                    ColorRGB rgb = filter.CutOverride.Lines.Color;
                    if (rgb != null) overrides.SetCutLineColor(new Autodesk.Revit.DB.Color(rgb.R, rgb.G, rgb.B));
                    if (filter.CutOverride.Lines.Weight > 0) overrides.SetCutLineWeight(filter.CutOverride.Lines.Weight);
                }
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), "construcción de la anulación del filtro de la vista", ex); }
            return overrides;
        }

        private void ApplyDisciplineCategories(View view, ViewTemplateConfiguration config, HashSet<ElementId> visibleCategories)
        {
            // Hides every model category that is hideable in the view, not named by the
            // configuration's own category rules, and not in the discipline list plus shared
            // context. Coordination and Presentation keep all categories.
            if (config.Discipline == TemplateDiscipline.Coordination || config.Discipline == TemplateDiscipline.Presentation) return;

            HashSet<ElementId> allowedCategoryIds = new HashSet<ElementId>(
                CategoryResolver.FindCategoryIds(_doc, GetDisciplineCategories(config.Discipline)));
            // The loop below hides every category outside the allowed set, so an empty set would
            // hide them all; the pass stops with a warning instead.
            if (allowedCategoryIds.Count == 0) { NotificarUnaVez(T("warn_no_discipline_cats", config.Name, config.Discipline)); return; }

            foreach (Category cat in _doc.Settings.Categories)
            {
                try
                {
                    if (cat.CategoryType != CategoryType.Model) continue;
                    if (visibleCategories.Contains(cat.Id)) continue;
                    if (!view.CanCategoryBeHidden(cat.Id)) continue;

                    if (!allowedCategoryIds.Contains(cat.Id))
                        view.SetCategoryHidden(cat.Id, true);
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), "ocultación de las categorías fuera del oficio", ex); }
            }
        }

        private static string[] GetDisciplineCategories(TemplateDiscipline discipline)
        {
            // MEP disciplines add the general MEP list, and every discipline adds the shared
            // context list. Unknown disciplines get only the shared context.
            string[] propias = discipline switch
            {
                TemplateDiscipline.Architecture => DisciplineCategories.Architecture,
                TemplateDiscipline.Structure => DisciplineCategories.Structure,
                TemplateDiscipline.Mechanical => DisciplineCategories.Mechanical.Concat(DisciplineCategories.MEPGeneral).ToArray(),
                TemplateDiscipline.Electrical => DisciplineCategories.Electrical.Concat(DisciplineCategories.MEPGeneral).ToArray(),
                TemplateDiscipline.Plumbing => DisciplineCategories.Plumbing.Concat(DisciplineCategories.MEPGeneral).ToArray(),
                _ => Array.Empty<string>(),
            };

            return propias.Concat(DisciplineCategories.SharedContext).ToArray();
        }

        private FillPatternElement GetSolidFillPattern()
        {
            // Returns the first drafting fill pattern with no grid lines, the form a solid fill
            // takes, or null when none exists.
            return new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(fpe =>
                {
                    FillPattern patron = fpe.GetFillPattern();
                    return patron != null && patron.Target == FillPatternTarget.Drafting && patron.GridCount == 0;
                });
        }

        private ElementId GetLinePatternId(LineSettings lineSettings)
        {
            try
            {
                // A custom pattern name wins when it exists in the document.
                if (!string.IsNullOrEmpty(lineSettings.CustomPatternName))
                {
                    LinePatternElement propio = new FilteredElementCollector(_doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                        .FirstOrDefault(lp => lp.Name.Equals(lineSettings.CustomPatternName, StringComparison.OrdinalIgnoreCase));
                    if (propio != null) return propio.Id;
                }

                // Otherwise the candidate names for the pattern type are tried in order with
                // StringMatcher. Solid or unknown types have no candidates and give
                // InvalidElementId.
                string[] candidatos = lineSettings.Pattern switch
                {
                    LinePatternType.Dash => new[] { StringTable.CachedText7957(), StringTable.CachedText7958(), StringTable.CachedText7959(), StringTable.GetCachedString1039() },
                    LinePatternType.Dot => new[] { StringTable.CachedText7960(), StringTable.CachedText7961(), StringTable.CachedText7962() },
                    LinePatternType.DashDot => new[] { StringTable.CachedText7963(), StringTable.CachedText7964(), StringTable.CachedText7965(), StringTable.GetString580() },
                    LinePatternType.DashDotDot => new[] { StringTable.CachedText7966(), StringTable.CachedText7967(), StringTable.CachedText7968() },
                    LinePatternType.Hidden => new[] { StringTable.CachedText7969(), StringTable.CachedText7970(), StringTable.CachedText7971() },
                    LinePatternType.CenterLine => new[] { StringTable.CachedText7965(), StringTable.GetString580(), StringTable.CachedText7972() },
                    LinePatternType.Demolition => new[] { StringTable.CachedText7973(), StringTable.CachedText7974(), StringTable.CachedText7975() },
                    _ => Array.Empty<string>(),
                };

                List<LinePatternElement> patrones = new FilteredElementCollector(_doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().ToList();
                foreach (string nombre in candidatos)
                {
                    LinePatternElement patron = patrones.FirstOrDefault(lp => StringMatcher.Contains(lp.Name, nombre, StringComparison.OrdinalIgnoreCase));
                    if (patron != null) return patron.Id;
                }
            }
            catch (Exception ex) { NotificarUnaVez(T(StringTable.CachedText7976(), ex.Message)); }

            return ElementId.InvalidElementId;
        }

        #endregion
    }
}
