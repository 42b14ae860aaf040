/*
 * Assembles ViewTemplateConfiguration objects for the presets. Each helper sets the name,
 * description, discipline, preset, scale, detail level and visual style in an object initializer,
 * then appends category overrides in a fixed order. Discipline helpers first hide the categories
 * listed for their discipline in DisciplineCategories, then halftone context categories, then add
 * colour or line settings, some chosen by a switch on the preset. Presentation helpers fix detail
 * at Fine, fill in default shadow and sketch settings when the caller passes null, and hide the
 * DisciplineCategories.HideInPresentation list. The category name arrays and colours at the end
 * are static, built once when the class is initialized, and shared by every call that uses them;
 * CreateAdvancedViewFilter is the one internal member and builds a single-rule filter.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults
{
    public static partial class ViewTemplateFactory
    {
        // ─── Helpers: factory methods with correct defaults ─────
        private static ViewTemplateConfiguration CreateCoordinationView(string name, string description, TemplatePreset preset, int scale)
        {
            // Coordination templates hide nothing: every discipline stays visible and is told
            // apart only by colour, at Medium detail in shaded-with-edges style, with the scale
            // chosen by the caller.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Coordination,
                Preset = preset,
                Scale = scale,
                DetailLevel = TemplateDetailLevel.Medium,
                VisualStyle = VisualStyle.ShadedWithEdges
            };

            // Each category below gets the same colour for both colour arguments of WithColors,
            // with 0 as the last argument. Across the groups that makes 4 + 3 + 1 + 1 + 2 = 11
            // overrides, appended in this order.
            foreach (var cat in new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4273(), StringTable.GetCachedString842(), StringTable.GetCachedString4274() })
                template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(cat, ColorRGB.ArchitectureGray, ColorRGB.ArchitectureGray, 0));

            // Three categories are coloured StructureRed; the StringTable entry 4283 also appears
            // in the Hormigon array and in the architecture ink list, so the same category carries
            // different settings in different templates.
            foreach (var cat in new[] { StringTable.GetCachedString4283(), StringTable.GetCachedString4301(), StringTable.GetCachedString4300() })
                template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(cat, ColorRGB.StructureRed, ColorRGB.StructureRed, 0));

            // Mechanical, plumbing and electrical each get single-category entries; electrical has
            // two, the second fetched through GetString1497 instead of a cached getter.
            template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4310(), ColorRGB.MechanicalGreen, ColorRGB.MechanicalGreen, 0));
            template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4337(), ColorRGB.PlumbingBlue, ColorRGB.PlumbingBlue, 0));
            template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4321(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));
            template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1497(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));

            // A new configuration object is built on every call, so a caller can adjust one
            // template without touching another.
            return template;
        }

        // Presentation: busca impacto visual
        private static ViewTemplateConfiguration CreatePresentationView(
            string name,
            string description,
            TemplatePreset preset,
            VisualStyle style,
            ShadowSettings shadows = null,
            LightingSettings lighting = null,
            SketchSettings sketch = null,
            AdvancedGraphicsSettings advanced = null,
            EntourageSettings entourage = null,
            BackgroundSettings background = null)
        {
            // Presentation templates here always use scale 100 and Fine detail, whatever the
            // preset; only the visual style is required. Null arguments fall back: shadows to
            // ShadowSettings.Dramatic, lighting to LightingSettings.Exterior and sketch to a new
            // SketchSettings created for this template. For example, CreatePresentationView(n, d,
            // p, style) gets Dramatic shadows and Exterior lighting.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Presentation,
                Preset = preset,
                Scale = 100,
                DetailLevel = TemplateDetailLevel.Fine,
                VisualStyle = style,
                Shadows = shadows ?? ShadowSettings.Dramatic,
                Lighting = lighting ?? LightingSettings.Exterior,
                Sketch = sketch ?? new SketchSettings()
            };

            // Advanced graphics, entourage and background are assigned only when supplied; a null
            // argument leaves the property at whatever value ViewTemplateConfiguration starts with
            // instead of writing null over it.
            if (advanced != null) template.AdvancedGraphics = advanced;
            if (entourage != null) template.Entourage = entourage;
            if (background != null) template.Background = background;

            // Ocultar anotaciones y ejes en presentación — categorías generales
            foreach (var cat in DisciplineCategories.HideInPresentation)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            return template;
        }

        private static ViewTemplateConfiguration CreateShadedPresentationView(
            string name,
            string description,
            TemplatePreset preset,
            VisualStyle style,
            ShadowSettings shadows,
            SketchSettings sketch = null,
            AdvancedGraphicsSettings advancedGraphics = null)
        {
            // Unlike CreatePresentationView, shadows is required and assigned as given with no
            // fallback, so passing null leaves Shadows null; lighting, entourage and background
            // are never set, and scale and detail are again fixed at 100 and Fine.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Presentation,
                Preset = preset,
                Scale = 100,
                DetailLevel = TemplateDetailLevel.Fine,
                VisualStyle = style,
                Shadows = shadows,
                Sketch = sketch ?? new SketchSettings()
            };
            
            // As in the other presentation helpers, a null argument keeps the initial
            // AdvancedGraphics value.
            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics;

            // Ocultar anotaciones y ejes en presentación — categorías generales
            foreach (var cat in DisciplineCategories.HideInPresentation)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            return template;
        }

        // Architecture factory: Categorías de Arquitectura
        private static ViewTemplateConfiguration CreateArchitectureView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            TemplateDetailLevel detailLevel,
            bool includeFinishes = false)
        {
            // Architecture templates start in HiddenLine style at the caller's scale and detail
            // level. Overrides are appended in three stages: hidden categories of other
            // disciplines, the Tinta colour with 5 on five fixed categories, then the
            // preset-specific additions.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Architecture,
                Preset = preset,
                Scale = scale,
                DetailLevel = detailLevel,
                VisualStyle = VisualStyle.HiddenLine
            };

            // Ocultar elementos de otras disciplinas
            foreach (var cat in DisciplineCategories.HideInArchitecture)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            // Color por defecto: tinta del proyecto
            ConcreteCategories(template, Tinta, 5, new[]
            {
                StringTable.GetCachedString839(),
                StringTable.GetCachedString4273(),
                StringTable.GetCachedString4274(),
                StringTable.GetCachedString4282(),
                StringTable.GetCachedString4283()
            });

            // Only two presets get special treatment; every other preset falls to default, where
            // includeFinishes alone decides the extras. The Finish preset adds
            // BuildCategoryOverrides(true) even when includeFinishes is false, while Assembly adds
            // subcategory overrides but not those category overrides.
            switch (preset)
            {
                // Assembly details receive the subcategory overrides plus a WoodBrown line entry
                // with arguments 2 and 3 for four categories.
                case TemplatePreset.ARQ_Detail_Assembly:
                    template.SubcategoryOverrides.AddRange(CreateSubcategoryOverrides());
                    ColorLineCategories(template, ColorRGB.WoodBrown, 2, 3, new[]
                    {
                        StringTable.GetCachedString4279(),
                        StringTable.GetCachedString4277(),
                        StringTable.GetString1484(),
                        StringTable.GetString1485()
                    });
                    break;

                case TemplatePreset.ARQ_Detail_Finish:
                    // Replaces the HiddenLine style set in the initializer with ShadedWithEdges;
                    // this is the only architecture preset that ends up shaded.
                    template.VisualStyle = VisualStyle.ShadedWithEdges;
                    template.CategoryOverrides.AddRange(BuildCategoryOverrides(true));
                    // Applies Tinta with 2 and 3 to a single category, the same one that the
                    // colour-coded discipline helper halftones.
                    ColorLineCategories(template, Tinta, 2, 3, new[] { StringTable.GetCachedString842() });
                    break;

                default:
                    // With includeFinishes true, a default preset gets both extra lists, category
                    // overrides first and subcategory overrides second; with false the template
                    // keeps only the hidden and Tinta entries.
                    if (includeFinishes)
                    {
                        template.CategoryOverrides.AddRange(BuildCategoryOverrides(true));
                        template.SubcategoryOverrides.AddRange(CreateSubcategoryOverrides());
                    }
                    break;
            }

            return template;
        }

        // Structural factory: Categorías de Estructura
        private static ViewTemplateConfiguration CreateStructureView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            TemplateDetailLevel detailLevel,
            bool includeRebar = false)
        {
            // Structure templates hide other disciplines, then mark
            // DisciplineCategories.HalftoneInStructure as halftone, so hidden entries always come
            // before halftone ones in CategoryOverrides.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Structure,
                Preset = preset,
                Scale = scale,
                DetailLevel = detailLevel,
                VisualStyle = VisualStyle.HiddenLine
            };

            // Ocultar elementos de otras disciplinas
            foreach (var cat in DisciplineCategories.HideInStructure)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            // Contexto arquitectónico a medio tono
            foreach (var cat in DisciplineCategories.HalftoneInStructure)
                template.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(cat));

            // Rebar overrides are appended before the preset switch, so for
            // EST_Detail_Reinforcement with includeRebar true the BuildCategoryOverrides(true)
            // entries sit ahead of the preset's own colour entries.
            if (includeRebar)
                template.CategoryOverrides.AddRange(BuildCategoryOverrides(true));

            // Presets without a case here have no default branch, so they keep only the hide,
            // halftone and optional rebar entries.
            switch (preset)
            {
                case TemplatePreset.EST_Detail_Connection:
                    // Connection details draw two categories in StructureBrown with arguments 4
                    // and 5, then apply the mid grey ColorRGB(90, 90, 90) with 5 to two categories
                    // that also belong to Hormigon.
                    ColorLineCategories(template, ColorRGB.StructureBrown, 4, 5, new[]
                    {
                        StringTable.GetCachedString4302(),
                        StringTable.GetCachedString4304()
                    });
                    ConcreteCategories(template, new ColorRGB(90, 90, 90), 5, new[]
                    {
                        StringTable.GetCachedString4283(),
                        StringTable.GetCachedString4301()
                    });
                    break;

                case TemplatePreset.EST_Detail_Reinforcement:
                    // Reinforcement details colour three categories StructureRed with 3 and 3,
                    // then pass the whole Hormigon array, four categories, to
                    // TransparentCategories with 50.
                    ColorLineCategories(template, ColorRGB.StructureRed, 3, 3, new[]
                    {
                        StringTable.GetCachedString4303(),
                        StringTable.GetCachedString4305(),
                        StringTable.GetCachedString4309()
                    });
                    TransparentCategories(template, 50, Hormigon);
                    break;

                case TemplatePreset.EST_Detail_Foundation:
                    // Foundation details use Tinta with 6 on one category, one above the 5 that
                    // the architecture helper uses with the same colour, and add a StructureRed
                    // entry for a category that the reinforcement preset also colours.
                    ConcreteCategories(template, Tinta, 6, new[] { StringTable.GetCachedString4300() });
                    ColorLineCategories(template, ColorRGB.StructureRed, 2, 3, new[] { StringTable.GetCachedString4303() });
                    break;

                case TemplatePreset.EST_Detail_Anchor:
                    // Anchor details colour one category StructureBrown, apply Tinta with 5 to two
                    // categories, and then pass two categories that the reinforcement preset
                    // colours to HideCategories.
                    ColorLineCategories(template, ColorRGB.StructureBrown, 4, 5, new[] { StringTable.GetCachedString4302() });
                    ConcreteCategories(template, Tinta, 5, new[]
                    {
                        StringTable.GetCachedString4300(),
                        StringTable.GetCachedString4283()
                    });
                    HideCategories(template, new[]
                    {
                        StringTable.GetCachedString4303(),
                        StringTable.GetCachedString4305()
                    });
                    break;
            }

            return template;
        }

        // Discipline factory: oculta y atenúa otras disciplinas
        private static ViewTemplateConfiguration CreateDisciplineView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            TemplateDiscipline discipline,
            ColorRGB color)
        {
            // Picks the hide and halftone lists by discipline. Only Mechanical, Electrical and
            // Plumbing have lists, so any other discipline yields a Medium-detail HiddenLine
            // template with no category overrides at all.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = discipline,
                Preset = preset,
                Scale = scale,
                DetailLevel = TemplateDetailLevel.Medium,
                VisualStyle = VisualStyle.HiddenLine
            };

            // Ocultar elementos de otras disciplinas
            string[] hideList, halftoneList;
            switch (discipline)
            {
                case TemplateDiscipline.Mechanical:
                    hideList = DisciplineCategories.HideInMechanical;
                    halftoneList = DisciplineCategories.HalftoneInMechanical;
                    break;
                case TemplateDiscipline.Electrical:
                    hideList = DisciplineCategories.HideInElectrical;
                    halftoneList = DisciplineCategories.HalftoneInElectrical;
                    break;
                case TemplateDiscipline.Plumbing:
                    hideList = DisciplineCategories.HideInPlumbing;
                    halftoneList = DisciplineCategories.HalftoneInPlumbing;
                    break;
                default:
                    hideList = Array.Empty<string>();
                    halftoneList = Array.Empty<string>();
                    break;
            }

            // Hidden entries are appended before halftone ones, the same order the structure
            // helper uses.
            foreach (var cat in hideList)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            // Contexto arquitectónico a medio tono
            foreach (var cat in halftoneList)
                template.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(cat));

            return template;
        }

        // Discipline factory sin color forzado
        private static ViewTemplateConfiguration CreateDisciplineHiddenView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            TemplateDiscipline discipline)
        {
            // Uses the same discipline switch as CreateDisciplineView but with no halftone stage
            // and Fine instead of Medium detail, so the result holds only hidden entries for
            // Mechanical, Electrical or Plumbing, and none for other disciplines.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = discipline,
                Preset = preset,
                Scale = scale,
                DetailLevel = TemplateDetailLevel.Fine,
                VisualStyle = VisualStyle.HiddenLine
            };

            // Ocultar elementos de otras disciplinas
            string[] hideList;
            switch (discipline)
            {
                case TemplateDiscipline.Mechanical:
                    hideList = DisciplineCategories.HideInMechanical;
                    break;
                case TemplateDiscipline.Electrical:
                    hideList = DisciplineCategories.HideInElectrical;
                    break;
                case TemplateDiscipline.Plumbing:
                    hideList = DisciplineCategories.HideInPlumbing;
                    break;
                default:
                    hideList = Array.Empty<string>();
                    break;
            }

            foreach (var cat in hideList)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            return template;
        }

        // Discipline factory con elementos de la disciplina en color
        private static ViewTemplateConfiguration CreateDisciplineColoredView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            TemplateDiscipline discipline,
            ColorRGB contextColor)
        {
            // Builds in three stages: hide the discipline's list, halftone one fixed category,
            // then paint the discipline's own categories in contextColor.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = discipline,
                Preset = preset,
                Scale = scale,
                DetailLevel = TemplateDetailLevel.Medium,
                VisualStyle = VisualStyle.HiddenLine
            };

            // Ocultar elementos de otras disciplinas
            string[] hideList;
            switch (discipline)
            {
                case TemplateDiscipline.Mechanical:
                    hideList = DisciplineCategories.HideInMechanical;
                    break;
                case TemplateDiscipline.Electrical:
                    hideList = DisciplineCategories.HideInElectrical;
                    break;
                case TemplateDiscipline.Plumbing:
                    hideList = DisciplineCategories.HideInPlumbing;
                    break;
                default:
                    hideList = Array.Empty<string>();
                    break;
            }

            foreach (var cat in hideList)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            // This halftone entry is added for every discipline, so even the default case returns
            // a template with exactly one override.
            template.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(StringTable.GetCachedString842()));

            // Elementos de la disciplina en color
            string[] elements;
            // This second switch covers the same three disciplines; any other discipline gets an
            // empty list and no colour entries.
            switch (discipline)
            {
                case TemplateDiscipline.Mechanical:
                    elements = DisciplineCategories.Mechanical;
                    break;
                case TemplateDiscipline.Electrical:
                    elements = DisciplineCategories.Electrical;
                    break;
                case TemplateDiscipline.Plumbing:
                    elements = DisciplineCategories.Plumbing;
                    break;
                default:
                    elements = Array.Empty<string>();
                    break;
            }

            // contextColor fills both colour arguments, with 0 last, the same WithColors pattern
            // the coordination helper uses.
            foreach (var cat in elements)
                template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(cat, contextColor, contextColor, 0));

            return template;
        }

        // Presentación arquitectónica: sombras arquitectónicas por defecto
        private static ViewTemplateConfiguration CreateArchitecturalPresentationView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            VisualStyle visualStyle,
            ShadowSettings shadows = null,
            SketchSettings sketch = null,
            AdvancedGraphicsSettings advancedGraphics = null)
        {
            // Same shape as CreatePresentationView, but with a caller-chosen scale and
            // ShadowSettings.Architectural as the shadow fallback; no lighting, entourage or
            // background is assigned.
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Presentation,
                Preset = preset,
                Scale = scale,
                DetailLevel = TemplateDetailLevel.Fine,
                VisualStyle = visualStyle,
                Shadows = shadows ?? ShadowSettings.Architectural,
                Sketch = sketch ?? new SketchSettings()
            };

            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics;

            // All presentation helpers end with this same loop, so their CategoryOverrides hold
            // exactly the HideInPresentation entries and nothing else.
            foreach (var cat in DisciplineCategories.HideInPresentation)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            return template;
        }

        /// <summary>
        /// Identical to CreateArchitecturalPresentationView except that a null shadows argument
        /// falls back to ShadowSettings.Dramatic, the same fallback CreatePresentationView uses.
        /// </summary>
        private static ViewTemplateConfiguration CreateDramaticPresentationView(
            string name,
            string description,
            TemplatePreset preset,
            int scale,
            VisualStyle visualStyle,
            ShadowSettings shadows = null,
            SketchSettings sketch = null,
            AdvancedGraphicsSettings advancedGraphics = null)
        {
            var template = new ViewTemplateConfiguration
            {
                Name = name,
                Description = description,
                Discipline = TemplateDiscipline.Presentation,
                Preset = preset,
                Scale = scale,
                DetailLevel = TemplateDetailLevel.Fine,
                VisualStyle = visualStyle,
                Shadows = shadows ?? ShadowSettings.Dramatic,
                Sketch = sketch ?? new SketchSettings()
            };

            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics;

            foreach (var cat in DisciplineCategories.HideInPresentation)
                template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));

            return template;
        }

        /// <summary>
        /// The category name arrays from here down are built from StringTable calls when the class
        /// is initialized and are then shared by every call that reads them.
        /// </summary>
        private static readonly string[] RedDeAire = new[]
        {
            StringTable.GetCachedString4310(),
            StringTable.GetCachedString4312(),
            StringTable.GetCachedString4311(),
            StringTable.GetCachedString4313(),
            StringTable.GetString1500(),
            StringTable.GetCachedString4314()
        };

        private static readonly string[] RedDeTuberia = new[]
        {
            StringTable.GetCachedString4337(),
            StringTable.GetString4339(),
            StringTable.GetString4338(),
            StringTable.GetString4340(),
            StringTable.GetString4341()
        };

        private static readonly string[] Canalizacion = new[]
        {
            StringTable.GetCachedString4321(),
            StringTable.GetCachedString4322(),
            StringTable.GetCachedString4324(),
            StringTable.GetCachedString4325()
        };

        private static readonly string[] BajaTension = new[]
        {
            StringTable.GetCachedString4329(),
            StringTable.GetCachedString4330(),
            StringTable.GetCachedString4332(),
            StringTable.GetCachedString4333(),
            StringTable.GetCachedString4334(),
            StringTable.GetCachedString4336()
        };

        /// <summary>
        /// Hormigon is the list handed to TransparentCategories in the reinforcement preset; three
        /// of its four entries are categories that other structure presets ink or colour
        /// individually.
        /// </summary>
        private static readonly string[] Hormigon = new[]
        {
            StringTable.GetCachedString4300(),
            StringTable.GetCachedString4283(),
            StringTable.GetCachedString4301(),
            StringTable.GetCachedString4273()
        };

        /// <summary>
        /// The smaller arrays that follow group two or three names each, evaluated once like the
        /// arrays above.
        /// </summary>
        private static readonly string[] AireSuministro = new[]
        {
            StringTable.GetString4680(),
            StringTable.GetString4681(),
            StringTable.GetString4682()
        };

        private static readonly string[] AireRetorno = new[]
        {
            StringTable.GetString4683(),
            StringTable.GetString4684()
        };

        private static readonly string[] AireExtraccion = new[]
        {
            StringTable.GetString4685(),
            StringTable.GetString4686(),
            StringTable.GetString4687()
        };

        private static readonly string[] AguaFria = new[]
        {
            StringTable.GetString4688(),
            StringTable.GetString4689(),
            StringTable.GetString4690()
        };

        private static readonly string[] AguaCaliente = new[]
        {
            StringTable.GetString4691(),
            StringTable.GetString4692()
        };

        private static readonly string[] Desague = new[]
        {
            StringTable.GetCachedString4240(),
            StringTable.GetString4693(),
            StringTable.GetString4694(),
            StringTable.GetString4695(),
            StringTable.GetCachedString4241()
        };

        private static readonly string[] Hidronica = new[]
        {
            StringTable.GetCachedString4212(),
            StringTable.GetString4696(),
            StringTable.GetString4697()
        };

        private static readonly string[] ContraIncendios = new[]
        {
            StringTable.GetString4698(),
            StringTable.GetString4699()
        };

        private static readonly string[] Combustible = new[]
        {
            StringTable.GetString4607(),
            StringTable.GetCachedString4217()
        };

        /// <summary>
        /// Tinta is a near-black colour, 25 on each channel, used by the architecture helper and by
        /// the foundation and anchor structure presets; Tierra and Neutro are the other fixed
        /// colours of the class.
        /// </summary>
        private static readonly ColorRGB Tinta = new ColorRGB(25, 25, 25);
        private static readonly ColorRGB Tierra = new ColorRGB(0, 140, 60);

        internal static AdvancedViewFilter CreateAdvancedViewFilter(string name, string value, string[] categories)
        {
            // Builds a filter over the given categories with one rule: a Contains test of value
            // against the key returned by GetCachedString1010. Passing several categories still
            // yields that single rule, and the new rule set replaces whatever RuleSet the
            // constructor set.
            var filter = new AdvancedViewFilter(name, categories);
            filter.RuleSet = new FilterRuleSet(new[] { FilterRule.Contains(StringTable.GetCachedString1010(), value) });
            return filter;
        }
    }
}
