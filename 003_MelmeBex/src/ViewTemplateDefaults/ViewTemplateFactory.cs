/*
 * Turns per-discipline choices into plain configuration objects for view templates. Small helpers
 * each take a ViewTemplateConfiguration, append category overrides or advanced filters to its
 * lists, and return the same instance so calls can be chained. Every category helper first clears
 * existing entries for its categories, so the last helper called on a category decides its
 * override. Classified disciplines get neutral gray lines plus a pair of filters over the same
 * categories and values, one colored through Contains rules and one halftoned through NotContains
 * rules. GetTemplatesForDiscipline is the public entry point and picks the catalog builder by
 * discipline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Catálogo de plantillas de vista por disciplina, como
    /// configuración pura de la app (colores RGB, modelos de sombra,
    /// filtros, …).
    /// Cero dependencia de Revit en todo este grupo de clases.
    /// </summary>
    public static partial class ViewTemplateFactory
    {
        #region Constantes de parámetros de clasificador

        /// <summary>
        /// Parameter name that the classification filter rules match against; it is also the
        /// default property for AddClassifiedFilters.
        /// </summary>
        private const string Clasificacion = "Clasificación de sistema";

        /// <summary>
        /// Second parameter name, used only by the structure filter alongside the classification
        /// parameter.
        /// </summary>
        private const string NombreDeSistema = "Nombre de sistema";

        /// <summary>
        /// Line color that AddClassifiedFilters gives to every category before its filters recolor
        /// the matching elements.
        /// </summary>
        private static readonly ColorRGB Neutro = ColorRGB.LightGray;

        #endregion

        #region Utilidades de overrides

        /// <summary>
        /// Quita todo override preexistente sobre las categorías
        /// indicadas para que nunca queden dos entradas
        /// contradictorias.
        /// </summary>
        private static void ClearCategoryOverrides(
            ViewTemplateConfiguration configuracion,
            IEnumerable<string> categorias)
        {
            // The comparison ignores case, so an existing override for "walls" is removed when
            // "Walls" is passed, and duplicate names in the input collapse into one set entry.
            HashSet<string> set = new HashSet<string>(
                categorias,
                StringComparer.OrdinalIgnoreCase);

            // Removes every matching entry, not just the first, so these categories have no
            // override until the caller adds new ones.
            configuracion.CategoryOverrides.RemoveAll(
                accion => set.Contains(accion.CategoryName));
        }

        private static ViewTemplateConfiguration HideCategories(
            ViewTemplateConfiguration configuracion,
            params string[] categorias)
        {
            // Clearing first keeps one entry per category: hiding a category that was halftoned
            // earlier replaces that entry instead of adding a second, contradictory one.
            ClearCategoryOverrides(configuracion, categorias);

            foreach (string categoria in categorias)
            {
                configuracion.CategoryOverrides.Add(
                    CategoryOverrideSettings.Hidden(categoria));
            }

            // Returning the passed instance lets callers chain helpers on one configuration.
            return configuracion;
        }

        private static ViewTemplateConfiguration HalftoneCategories(
            ViewTemplateConfiguration configuracion,
            params string[] categorias)
        {
            // Same clear-then-add order as HideCategories; an empty array clears nothing and adds
            // nothing.
            ClearCategoryOverrides(configuracion, categorias);

            foreach (string categoria in categorias)
            {
                configuracion.CategoryOverrides.Add(
                    CategoryOverrideSettings.WithHalftone(categoria));
            }

            return configuracion;
        }

        private static ViewTemplateConfiguration ColorLineCategories(
            ViewTemplateConfiguration configuracion,
            ColorRGB color,
            int linePattern,
            int weight,
            params string[] categorias)
        {
            // The linePattern and weight values reach LineasColor unchanged; this method does no
            // range check on them.
            ClearCategoryOverrides(configuracion, categorias);

            foreach (string categoria in categorias)
            {
                configuracion.CategoryOverrides.Add(
                    CategoryOverrideSettings.LineasColor(
                        categoria,
                        color,
                        linePattern,
                        weight));
            }

            return configuracion;
        }

        private static ViewTemplateConfiguration ConcreteCategories(
            ViewTemplateConfiguration configuracion,
            ColorRGB color,
            int weight,
            params string[] categorias)
        {
            ClearCategoryOverrides(configuracion, categorias);

            foreach (string categoria in categorias)
            {
                configuracion.CategoryOverrides.Add(
                    CategoryOverrideSettings.Concreto(
                        categoria,
                        color,
                        weight));
            }

            return configuracion;
        }

        private static ViewTemplateConfiguration TransparentCategories(
            ViewTemplateConfiguration configuracion,
            int transparencia,
            params string[] categorias)
        {
            ClearCategoryOverrides(configuracion, categorias);

            foreach (string categoria in categorias)
            {
                // The last argument is fixed at 1 for every category; only the transparency varies
                // between calls.
                configuracion.CategoryOverrides.Add(
                    CategoryOverrideSettings.Transparente(
                        categoria,
                        transparencia,
                        1));
            }

            return configuracion;
        }

        /// <summary>
        /// Atenúa las categorías de referencia que no están en foco y
        /// resalta en color las categorías en foco.
        /// </summary>
        private static ViewTemplateConfiguration ApplyFocusCategories(
            ViewTemplateConfiguration configuracion,
            string[] categoriasReferencia,
            ColorRGB colorExcepcion,
            params string[] categoriasFoco)
        {
            // Except drops the focus categories, ignoring case, and any duplicates from the
            // reference list, so for reference {A, B, C} and focus {b} only A and C are halftoned,
            // and no category ends up both halftoned and colored.
            HalftoneCategories(configuracion, categoriasReferencia.Except(
                categoriasFoco, StringComparer.OrdinalIgnoreCase).ToArray());
            // Focus categories get pattern 4 and weight 5; their clear step also removes any
            // halftone an earlier call gave them.
            return ColorLineCategories(
                configuracion,
                colorExcepcion,
                linePattern: 4,
                weight: 5,
                categoriasFoco);
        }

        private static ViewTemplateConfiguration SetFineDetailLevel(
            ViewTemplateConfiguration configuracion)
        {
            configuracion.DetailLevel = TemplateDetailLevel.Fine;
            return configuracion;
        }

        private static ViewTemplateConfiguration SetViewRange(
            ViewTemplateConfiguration configuracion,
            ViewRangeSettings rango)
        {
            // Replaces the whole range object rather than editing its fields.
            configuracion.ViewProperties.ViewRange = rango;
            return configuracion;
        }

        /// <summary>
        /// Clasificador de una disciplina: líneas neutras + par de
        /// filtros de resalte y atenuación de la propia disciplina.
        /// </summary>
        private static ViewTemplateConfiguration AddClassifiedFilters(
            ViewTemplateConfiguration configuracion,
            string id,
            string[] todas,
            ColorRGB color,
            string[] reglas,
            string propiedadValue = Clasificacion)
        {
            // Neutral lines go on first for all categories, so anything the filters below do not
            // pick up stays light gray with pattern 1 and weight 2.
            ColorLineCategories(configuracion, Neutro, linePattern: 1, weight: 2, todas);

            // Highlight filter: one Contains rule per value of reglas on the chosen property, with
            // lines in the discipline color at weight 5 in projection and 6 in cut, and no fill.
            // For reglas {X, Y} it holds two rules.
            configuracion.AdvancedFilters.Add(
                new AdvancedViewFilter(StringTable.GetString4373() + id, todas)
                {
                    RuleSet = new FilterRuleSet(
                        reglas.Select(valor => new FilterRule(propiedadValue, FilterRuleOperator.Contains, valor)).ToArray())
                    {
                        // Set to true only on this highlight rule set; the halftone filter below
                        // leaves it unset.
                        CualquieraBasta = true,
                    },
                    ProjectionOverride = new ProjectionOverride
                    {
                        Lines = LineSettings.Custom(5, color, LinePatternType.Solid),
                        SurfacePattern = FillPatternSettings.NoFill(),
                    },
                    CutOverride = new CutOverride
                    {
                        Lines = LineSettings.Custom(6, color, LinePatternType.Solid),
                        CutPattern = FillPatternSettings.NoFill(),
                    },
                });

            // Fade filter over the same categories and values, but with NotContains rules and
            // shown in halftone; its name joins another string to id in lowercase.
            configuracion.AdvancedFilters.Add(
                new AdvancedViewFilter(
                    StringTable.GetString4374() + id.ToLowerInvariant(),
                    todas)
                {
                    RuleSet = new FilterRuleSet(
                        reglas.Select(valor => new FilterRule(propiedadValue, FilterRuleOperator.NotContains, valor)).ToArray()),
                    Halftone = true,
                });

            return configuracion;
        }

        private static ViewTemplateConfiguration ApplyStructureTemplate(
            ViewTemplateConfiguration configuracion)
        {
            string[] todas =
            {
                StringTable.GetString4375(),
                StringTable.GetString4376(),
                StringTable.GetString4377()
            };

            // Each of the three values is searched on both parameters: three classification rules
            // followed by three system-name rules, six in all.
            FilterRule[] reglas = todas
                .Select(valor => new FilterRule(Clasificacion, FilterRuleOperator.Contains, valor))
                .Concat(todas.Select(valor => new FilterRule(NombreDeSistema, FilterRuleOperator.Contains, valor)))
                .ToArray();

            // One highlight filter over three categories; unlike AddClassifiedFilters, it sets
            // only a projection override, FireRed at weight 5, and adds no halftone companion.
            configuracion.AdvancedFilters.Add(
                new AdvancedViewFilter(
                    StringTable.GetString4378(),
                    new string[]
                    {
                        StringTable.GetString1497(),
                        StringTable.GetCachedString4328(),
                        StringTable.GetCachedString4335()
                    })
                {
                    RuleSet = new FilterRuleSet(reglas)
                    {
                        CualquieraBasta = true,
                    },
                    ProjectionOverride = new ProjectionOverride
                    {
                        Lines = LineSettings.Custom(5, ColorRGB.FireRed, LinePatternType.Solid),
                        SurfacePattern = FillPatternSettings.NoFill(),
                    },
                });

            // Afterward one of the filtered categories also gets a category line override in
            // FireRed, with pattern 3 and weight 4, replacing any earlier override for it.
            return ColorLineCategories(
                configuracion,
                ColorRGB.FireRed,
                3,
                4,
                new string[]
                {
                    StringTable.GetCachedString4335()
                });
        }

        private static ViewTemplateConfiguration ApplyMechanicalTemplate(
            ViewTemplateConfiguration configuracion)
        {
            // BuildCategoryOverrides(true) is read once into a list, so the category names cleared
            // and the entries added below come from the same items.
            List<CategoryOverrideSettings> overrides =
                BuildCategoryOverrides(true).ToList();

            ClearCategoryOverrides(
                configuracion,
                overrides.Select(accion => accion.CategoryName));

            // Added after the clear, so each category in the list keeps only these new entries.
            configuracion.CategoryOverrides.AddRange(overrides);
            return configuracion;
        }

        #endregion

        #region Sombra habitual y perfil técnico

        /// <summary>
        /// Modelo de sombra de las plantillas técnicas: sombras
        /// proyectadas y ambientales activas.
        /// </summary>
        private static ShadowSettings CreateShadowSettings(
            int shadowIntensity,
            double sunAzimuth,
            double sunAltitude,
            bool silhouetteEdges = false)
        {
            // Cast and ambient shadows are always on; intensity and sun angles pass through
            // without checks, and silhouette edges stay off unless requested.
            return new ShadowSettings
            {
                CastShadows = true,
                ShowAmbientShadows = true,
                SilhouetteEdges = silhouetteEdges,
                ShadowIntensity = shadowIntensity,
                SunAzimuth = sunAzimuth,
                SunAltitude = sunAltitude,
            };
        }

        /// <summary>
        /// Perfil avanzado técnico: si no se pasa uno inicial se crea
        /// con antialias alto y bordes suaves; en ambos casos la
        /// profundidad queda sutil.
        /// </summary>
        private static AdvancedGraphicsSettings CreateAdvancedGraphics(
            AdvancedGraphicsSettings inicial = null)
        {
            // When inicial is given, that same object is changed and returned, so the caller's
            // settings also get the new depth cueing; otherwise a new profile with high
            // antialiasing and soft edges is created.
            AdvancedGraphicsSettings advanced = inicial ?? new AdvancedGraphicsSettings
            {
                AntiAliasing = AntiAliasingLevel.High,
                SoftEdges = true,
            };

            // Applied in both cases, overwriting any depth cueing the passed profile already had.
            advanced.DepthCueing = DepthCueingSettings.Subtle;
            return advanced;
        }

        #endregion

        #region Catálogo por disciplina

        /// <summary>
        /// Catálogo completo de vistas de una disciplina.
        /// </summary>
        public static List<ViewTemplateConfiguration> GetTemplatesForDiscipline(
            TemplateDiscipline disciplina)
        {
            // Each discipline maps to its own catalog builder; Presentation uses the default
            // catalog.
            switch (disciplina)
            {
                case TemplateDiscipline.Architecture:
                    return BuildArchitecturalTemplates();
                case TemplateDiscipline.Structure:
                    return BuildStructuralTemplates();
                case TemplateDiscipline.Mechanical:
                    return BuildMechanicalTemplates();
                case TemplateDiscipline.Electrical:
                    return BuildElectricalTemplates();
                case TemplateDiscipline.Plumbing:
                    return BuildPlumbingTemplates();
                case TemplateDiscipline.Coordination:
                    return BuildCoordinationTemplates();
                case TemplateDiscipline.Presentation:
                    return BuildDefaultTemplates();

                // Unknown values return a new empty list, never null, so callers can iterate the
                // result without a check.
                default:
                    return new List<ViewTemplateConfiguration>();
            }
        }
        #endregion
    }
}
