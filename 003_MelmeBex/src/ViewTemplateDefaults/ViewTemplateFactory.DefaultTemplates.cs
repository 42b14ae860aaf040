/*
 * Builds the default set of presentation view templates and the helpers that create them.
 * BuildDefaultTemplates makes one entry per preset. Each entry comes from a Create* helper that
 * starts a new ViewTemplateConfiguration, fills in defaults for null arguments, and then adds
 * hidden, halftone, concrete or coloured category overrides. Some entries are then passed to
 * helpers such as ApplyMechanicalTemplate, ConcreteCategories or ColorLineCategories, which take
 * the template and return it, so calls can be nested. Override entries go into a template's lists
 * in the order its helper adds them.
 */
using System.Collections.Generic;
using App.Resources;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults
{
    public static partial class ViewTemplateFactory
    {
        /// <summary>
        /// Returns a new list on every call, with entries in the same order as the Add calls. Floor
        /// plans, elevations and sections pass an explicit scale to their creators; the 3D and
        /// walkthrough creators take no scale argument.
        /// </summary>
        private static List<ViewTemplateConfiguration> BuildDefaultTemplates()
        {
            var demFav = new List<ViewTemplateConfiguration>();
            // Passing null for sketch means the creator gets no sketch settings for this realistic
            // plan, while the Presentation advanced graphics preset is applied.
            demFav.Add(CreateArchitecturalPresentationView(StringTable.GetString4637(), StringTable.GetString4638(), TemplatePreset.PRES_FloorPlan_Marketing, 100, VisualStyle.Realistic, ShadowSettings.Dramatic, null, AdvancedGraphicsSettings.Presentation));
            // These shadow settings are built inline rather than taken from a shared preset
            // (intensity 20, azimuth 315, altitude 55), so changes to ShadowSettings.Dramatic or
            // Architectural do not affect this diagram.
            demFav.Add(CreateArchitecturalPresentationView(StringTable.GetString4639(), StringTable.GetString4640(), TemplatePreset.PRES_FloorPlan_Diagram, 100, VisualStyle.HiddenLine,
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 20, SunAzimuth = 315, SunAltitude = 55 },
                SketchSettings.HandDrawn, null));
            // The plan built by CreateArchitecturalPresentationView is passed through
            // ApplyMechanicalTemplate, and the result of that call is what goes into the list.
            demFav.Add(ApplyMechanicalTemplate(CreateArchitecturalPresentationView(StringTable.GetString4641(), StringTable.GetString4642(), TemplatePreset.PRES_FloorPlan_Colored, 100, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, null, null)));
            demFav.Add(CreateDramaticPresentationView(StringTable.GetString4643(), StringTable.GetString4644(), TemplatePreset.PRES_Elevation_Artistic, 100, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, SketchSettings.HandDrawn, null));
            demFav.Add(CreateDramaticPresentationView(StringTable.GetString4645(), StringTable.GetString4646(), TemplatePreset.PRES_Elevation_Realistic, 100, VisualStyle.Realistic, ShadowSettings.Dramatic, null, AdvancedGraphicsSettings.Presentation));
            // CreateShadedPresentationView takes no scale argument, unlike the plan and elevation
            // creators above, so the three section presets set none here.
            demFav.Add(CreateShadedPresentationView(StringTable.GetString4647(), StringTable.GetString4648(), TemplatePreset.PRES_Section_Conceptual, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, null, null));
            demFav.Add(CreateShadedPresentationView(StringTable.GetString4649(), StringTable.GetString4650(), TemplatePreset.PRES_Section_Artistic, VisualStyle.ShadedWithEdges, ShadowSettings.Dramatic, SketchSettings.HandDrawn, null));
            demFav.Add(CreateShadedPresentationView(StringTable.GetString4651(), StringTable.GetString4652(), TemplatePreset.PRES_Section_Cutaway, VisualStyle.Realistic, ShadowSettings.Dramatic, null, AdvancedGraphicsSettings.Presentation));
            // This exterior render combines inline shadows (intensity 80, azimuth 225, altitude
            // 20) with inline lighting at exposure 2.5. It also uses full entourage and the sky
            // background.
            demFav.Add(CreatePresentationView(StringTable.GetString4653(), StringTable.GetString4654(), TemplatePreset.PRES_3D_Render, VisualStyle.Realistic,
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 80, SunAzimuth = 225, SunAltitude = 20 },
                new LightingSettings { Scheme = LightingScheme.ExteriorSun, SunEnabled = true, Exposure = 2.5 },
                null, AdvancedGraphicsSettings.Presentation, EntourageSettings.Full, BackgroundSettings.Sky));
            // For this 3D diagram, lighting, advanced graphics, entourage and background are all
            // null, so only the hidden-line style, the inline shadows and the hand-drawn sketch
            // are set.
            demFav.Add(CreatePresentationView(StringTable.GetString4655(), StringTable.GetString4656(), TemplatePreset.PRES_3D_Diagram, VisualStyle.HiddenLine,
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 30, SunAzimuth = 315, SunAltitude = 50 },
                null, SketchSettings.HandDrawn, null, null, null));
            demFav.Add(CreatePresentationView(StringTable.GetString4657(), StringTable.GetString4658(), TemplatePreset.PRES_3D_Exploded, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, null, null, AdvancedGraphicsSettings.HighQuality, null, null));
            // The night view sets its sun with azimuth 0 and altitude 5 and pairs it with
            // LightingSettings.Night and the night background.
            demFav.Add(CreatePresentationView(StringTable.GetString4659(), StringTable.GetString4660(), TemplatePreset.PRES_3D_NightView, VisualStyle.Realistic,
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 90, SunAzimuth = 0, SunAltitude = 5 },
                LightingSettings.Night, null, AdvancedGraphicsSettings.Presentation, EntourageSettings.Full, BackgroundSettings.Night));
            // The values 80, 250, 10 and true are passed through CreateShadowSettings. The result
            // takes the place of the Dramatic default that CreateLightingTemplate would otherwise
            // use.
            demFav.Add(CreateLightingTemplate(StringTable.GetString4661(), StringTable.GetString4662(), TemplatePreset.PRES_Walkthrough_Cinematic, VisualStyle.Realistic,
                new LightingSettings { Scheme = LightingScheme.ExteriorSun, SunEnabled = true, Exposure = 2.0 }, TemplateDiscipline.Presentation,
                EntourageSettings.Full, BackgroundSettings.Sky, CreateShadowSettings(80, 250, 10, true), AdvancedGraphicsSettings.Presentation));
            // Only the lighting is given here, so the shadows fall back to ShadowSettings.Dramatic
            // inside CreateLightingTemplate. Entourage, background and advanced graphics keep
            // whatever the configuration sets by default.
            demFav.Add(CreateLightingTemplate(StringTable.GetString4663(), StringTable.GetString4664(), TemplatePreset.PRES_Walkthrough_VR, VisualStyle.Realistic,
                LightingSettings.Interior, TemplateDiscipline.Presentation, null, null, null, null));
            demFav.Add(CreateLightingTemplate(StringTable.GetString4665(), StringTable.GetString4666(), TemplatePreset.PRES_Walkthrough_Marketing, VisualStyle.Realistic,
                LightingSettings.Exterior, TemplateDiscipline.Presentation, EntourageSettings.Full, BackgroundSettings.Sky,
                CreateShadowSettings(45, 180, 55, false), AdvancedGraphicsSettings.HighQuality));
            // A hidden-line elevation that gets its effect from inline shadows (intensity 60,
            // azimuth 225, altitude 30), with no sketch or advanced graphics.
            demFav.Add(CreateDramaticPresentationView(StringTable.GetString4667(), StringTable.GetString4668(), TemplatePreset.PRES_Elevation_Silhouette, 100, VisualStyle.HiddenLine,
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 60, SunAzimuth = 225, SunAltitude = 30 }, null, null));
            // The calls run from the inside out. First a 1:50 hidden-line plan is built with no
            // shadows, sketch or graphics. ConcreteCategories then gives four categories black
            // overrides with the value 6. ColorLineCategories then gives six other categories
            // black line overrides with the values 1 and 2. The two category sets do not overlap.
            demFav.Add(ColorLineCategories(ConcreteCategories(CreateArchitecturalPresentationView(StringTable.GetString4669(), StringTable.GetString4670(), TemplatePreset.PRES_FloorPlan_BlackWhite, 50, VisualStyle.HiddenLine, null, null, null), 
            new ColorRGB(0, 0, 0), 6, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4282(), StringTable.GetCachedString4283(), StringTable.GetCachedString4273() }), 
            new ColorRGB(0, 0, 0), 1, 2, new[] { StringTable.GetString1484(), StringTable.GetString1485(), StringTable.GetCachedString4277(), StringTable.GetCachedString4279(), StringTable.GetCachedString841(), StringTable.GetCachedString4276() }));
            return demFav;
        }
        /// <summary>
        /// Replaces the whole Projection and Cut overrides on the given subcategory, not just their
        /// line fields, and returns the same instance so the call can be chained. The cut line
        /// weight is always one more than the projection weight: a weight of 3 gives projection 3
        /// and cut 4.
        /// </summary>
        private static SubcategoryOverride ApplyLineOverrides(SubcategoryOverride subcategory, ColorRGB color, int weight)
        { subcategory.Projection = new ProjectionOverride { Lines = new LineSettings { Color = color, Weight = weight, UseByCategory = false } }; subcategory.Cut = new CutOverride { Lines = new LineSettings { Color = color, Weight = weight + 1, UseByCategory = false } }; return subcategory; }
        /// <summary>
        /// Creates the most complete architecture template. Null shadows and sketch become new
        /// empty settings objects, and a null phase becomes PhaseSettings.ShowAll. Overrides are
        /// added in a fixed order: architecture-hidden categories, the caller's hidden categories,
        /// halftone categories, three concrete categories, the optional overrides when
        /// includeOverrides is true, and finally the advanced filters.
        /// </summary>
        private static ViewTemplateConfiguration CreateFullTemplate(string name, string description, TemplatePreset preset, int scale, TemplateDetailLevel detailLevel, VisualStyle visualStyle, ShadowSettings shadows = null, SketchSettings sketch = null, AdvancedGraphicsSettings advancedGraphics = null, string[] hideCategories = null, string[] halftoneCategories = null, PhaseSettings phase = null, bool includeOverrides = false)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = TemplateDiscipline.Architecture, Preset = preset, Scale = scale, DetailLevel = detailLevel, VisualStyle = visualStyle, Shadows = shadows ?? new ShadowSettings(), Sketch = sketch ?? new SketchSettings(), Phase = phase ?? PhaseSettings.ShowAll };
            // Assigned only when given, so a null argument leaves the configuration's own
            // AdvancedGraphics value in place instead of overwriting it with null.
            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics;
            foreach (var hidden in DisciplineCategories.HideInArchitecture) template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(hidden));
            if (hideCategories != null) { foreach (var category in hideCategories) template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(category)); }
            if (halftoneCategories != null) { foreach (var category in halftoneCategories) template.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(category)); }
            // These three concrete categories are added in every template this method makes, with
            // a null second argument and the value 5, whatever hideCategories or
            // halftoneCategories contain.
            foreach (var concrete in new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4282(), StringTable.GetCachedString4283() }) template.CategoryOverrides.Add(CategoryOverrideSettings.Concreto(concrete, null, 5));
            // Both lists are extended only when includeOverrides is true; the shared category
            // overrides are built with the argument true.
            if (includeOverrides) { template.CategoryOverrides.AddRange(BuildCategoryOverrides(true)); template.SubcategoryOverrides.AddRange(CreateSubcategoryOverrides()); }
            template.AdvancedFilters.AddRange(BuildAdvancedFilters());return template;
        }
        /// <summary>
        /// Creates an architecture template like CreateFullTemplate, but without advanced graphics,
        /// caller-supplied hidden or halftone lists, or advanced filters. Its concrete colouring
        /// depends on scale.
        /// </summary>
        private static ViewTemplateConfiguration CreateArchitecturalTemplate(string name, string description, TemplatePreset preset, int scale, TemplateDetailLevel detailLevel, VisualStyle visualStyle, ShadowSettings shadows = null, SketchSettings sketch = null, PhaseSettings phase = null, bool includeOverrides = false)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = TemplateDiscipline.Architecture, Preset = preset, Scale = scale, DetailLevel = detailLevel, VisualStyle = visualStyle, Shadows = shadows ?? new ShadowSettings(), Sketch = sketch ?? new SketchSettings(), Phase = phase ?? PhaseSettings.ShowAll };
            foreach (var hidden in DisciplineCategories.HideInArchitecture) template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(hidden));
            // Scale picks the line colour and the value passed to ConcreteCategories. At 100 or
            // above (for example 100 or 200) the colour is grey (120, 120, 120) and the value is
            // 4. Below 100 (for example 50) the colour is Tinta and the value is 5.
            ColorRGB lineColor;            lineColor = scale >= 100 ? new ColorRGB(120, 120, 120) : Tinta;
            ConcreteCategories(template, lineColor, scale >= 100 ? 4 : 5, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4273(), StringTable.GetCachedString4274(), StringTable.GetCachedString4282(), StringTable.GetCachedString4283(), StringTable.GetCachedString4301(), StringTable.GetCachedString4300() });
            if (includeOverrides) { template.CategoryOverrides.AddRange(BuildCategoryOverrides(true)); template.SubcategoryOverrides.AddRange(CreateSubcategoryOverrides()); }
            return template;
        }
        /// <summary>
        /// Creates an architecture template that leaves Sketch and Phase unset and adds only the
        /// architecture-hidden categories plus the optional shared overrides.
        /// </summary>
        private static ViewTemplateConfiguration CreateGraphicsTemplate(string name, string description, TemplatePreset preset, int scale, TemplateDetailLevel detailLevel, VisualStyle visualStyle, ShadowSettings shadows = null, AdvancedGraphicsSettings advancedGraphics = null, bool includeOverrides = false)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = TemplateDiscipline.Architecture, Preset = preset, Scale = scale, DetailLevel = detailLevel, VisualStyle = visualStyle, Shadows = shadows ?? new ShadowSettings() };
            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics;
            foreach (var hidden in DisciplineCategories.HideInArchitecture) template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(hidden));
            if (includeOverrides) { template.CategoryOverrides.AddRange(BuildCategoryOverrides(true)); template.SubcategoryOverrides.AddRange(CreateSubcategoryOverrides()); }
            return template;
        }
        /// <summary>
        /// Creates a hidden-line ceiling plan. The common steps run first: hiding, line colouring,
        /// concrete colouring and the Ceiling view range. The switch then adds preset-specific
        /// overrides after them.
        /// </summary>
        private static ViewTemplateConfiguration CreatePlanTemplate(string name, string description, TemplatePreset preset, int scale, TemplateDetailLevel detailLevel)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = TemplateDiscipline.Architecture, Preset = preset, Scale = scale, DetailLevel = detailLevel, VisualStyle = VisualStyle.HiddenLine };
            foreach (var hidden in DisciplineCategories.HideInArchitecture) template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(hidden));
            HideCategories(template, new[] { StringTable.GetCachedString4277(), StringTable.GetCachedString4278(), StringTable.GetString1492(), StringTable.GetCachedString4280() });
            ColorLineCategories(template, Tinta, 1, 3, new[] { StringTable.GetCachedString842() });
            ConcreteCategories(template, Tinta, 4, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4282(), StringTable.GetCachedString4283() });
            SetViewRange(template, ViewRangeSettings.Ceiling);
            switch (preset)
            {
                // The lighting ceiling preset and the HVAC preset treat the same two categories in
                // opposite ways. Under lighting, the first is coloured with Tinta (3, 3) and the
                // second is hidden. Under HVAC, the second is coloured MechanicalGreen and the
                // first is shown in halftone. Any other preset shows both in halftone.
                case TemplatePreset.ARQ_Ceiling_Lighting: ColorLineCategories(template, Tinta, 3, 3, new[] { StringTable.GetString1497(), StringTable.GetCachedString4328() }); HideCategories(template, new[] { StringTable.GetString1500() }); break;
                case TemplatePreset.ARQ_Ceiling_HVAC: ColorLineCategories(template, ColorRGB.MechanicalGreen, 3, 3, new[] { StringTable.GetString1500() }); HalftoneCategories(template, new[] { StringTable.GetString1497() }); break;
                default: HalftoneCategories(template, new[] { StringTable.GetString1497(), StringTable.GetString1500() }); break;
            }
            return template;
        }
        /// <summary>
        /// Creates a hidden-line area plan. Every area plan hides three categories, and the switch
        /// then chooses the concrete colouring, line colouring, halftone and extra hiding for the
        /// preset.
        /// </summary>
        private static ViewTemplateConfiguration CreateAreaTemplate(string name, string description, TemplatePreset preset, int scale, TemplateDetailLevel detailLevel)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = TemplateDiscipline.Architecture, Preset = preset, Scale = scale, DetailLevel = detailLevel, VisualStyle = VisualStyle.HiddenLine };
            foreach (var hidden in DisciplineCategories.HideInArchitecture) template.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(hidden));
            HideCategories(template, new[] { StringTable.GetCachedString4277(), StringTable.GetCachedString4278(), StringTable.GetString1492() });
            switch (preset)
            {
                // The gross-area preset uses the value 6 across four categories and also hides
                // three more. That is more than the default branch, which greys three categories
                // with (150, 150, 150) at value 4.
                case TemplatePreset.ARQ_Area_Gross: ConcreteCategories(template, Tinta, 6, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4282(), StringTable.GetCachedString4283(), StringTable.GetCachedString4286() }); HalftoneCategories(template, new[] { StringTable.GetString1484(), StringTable.GetString1485() }); HideCategories(template, new[] { StringTable.GetCachedString4279(), StringTable.GetCachedString4280(), StringTable.GetCachedString4276() }); break;
                // The rental preset skips ConcreteCategories. It colours two categories with Tinta
                // lines (2, 3) and shows three others in halftone.
                case TemplatePreset.ARQ_Area_Rental: ColorLineCategories(template, Tinta, 2, 3, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4286() }); HalftoneCategories(template, new[] { StringTable.GetCachedString841(), StringTable.GetCachedString4296(), StringTable.GetCachedString4295() }); break;
                default: ConcreteCategories(template, new ColorRGB(150, 150, 150), 4, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4282(), StringTable.GetCachedString4283() }); HalftoneCategories(template, new[] { StringTable.GetString1484(), StringTable.GetString1485(), StringTable.GetCachedString4279() }); break;
            }
            return template;
        }
        /// <summary>
        /// Creates a 1:100 template at medium detail for any discipline. Null shadows become
        /// ShadowSettings.Architectural and null lighting becomes LightingSettings.Exterior.
        /// Advanced graphics, entourage and background are only assigned when given.
        /// </summary>
        private static ViewTemplateConfiguration CreateDisciplineTemplate(string name, string description, TemplatePreset preset, VisualStyle visualStyle, ShadowSettings shadows = null, TemplateDiscipline discipline = TemplateDiscipline.Architecture, ColorRGB disciplineColor = null, LightingSettings lighting = null, AdvancedGraphicsSettings advancedGraphics = null, EntourageSettings entourage = null, BackgroundSettings background = null)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = discipline, Preset = preset, Scale = 100, DetailLevel = TemplateDetailLevel.Medium, VisualStyle = visualStyle, Shadows = shadows ?? ShadowSettings.Architectural, Lighting = lighting ?? LightingSettings.Exterior };
            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics; if (entourage != null) template.Entourage = entourage; if (background != null) template.Background = background;
            ApplyDisciplineOverrides(template, discipline);
            // This runs only when disciplineColor is set. Structure, Mechanical, Electrical and
            // Plumbing each select their own category list; any other discipline gets an empty
            // array, so nothing is cleared or added. For the chosen list, ClearCategoryOverrides
            // runs first, and then each category is added with disciplineColor for both colour
            // arguments and 0 as the last argument.
            if (disciplineColor != null) { string[] categories; switch (discipline) { case TemplateDiscipline.Structure: categories = DisciplineCategories.Structure; break; case TemplateDiscipline.Mechanical: categories = DisciplineCategories.Mechanical; break; case TemplateDiscipline.Electrical: categories = DisciplineCategories.Electrical; break; case TemplateDiscipline.Plumbing: categories = DisciplineCategories.Plumbing; break; default: categories = System.Array.Empty<string>(); break; } ClearCategoryOverrides(template, categories); foreach (var category in categories) template.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(category, disciplineColor, disciplineColor, 0)); }
            return template;
        }
        /// <summary>
        /// Creates a fine-detail 1:100 template. Null shadows become ShadowSettings.Dramatic.
        /// Lighting has no fallback and is stored exactly as passed, so a null argument stays null.
        /// </summary>
        private static ViewTemplateConfiguration CreateLightingTemplate(string name, string description, TemplatePreset preset, VisualStyle visualStyle, LightingSettings lighting, TemplateDiscipline discipline = TemplateDiscipline.Architecture, EntourageSettings entourage = null, BackgroundSettings background = null, ShadowSettings shadows = null, AdvancedGraphicsSettings advancedGraphics = null)
        {
            var template = new ViewTemplateConfiguration { Name = name, Description = description, Discipline = discipline, Preset = preset, Scale = 100, DetailLevel = TemplateDetailLevel.Fine, VisualStyle = visualStyle, Shadows = shadows ?? ShadowSettings.Dramatic, Lighting = lighting };
            if (advancedGraphics != null) template.AdvancedGraphics = advancedGraphics;
            if (entourage != null) template.Entourage = entourage;
            if (background != null) template.Background = background;
            // Discipline overrides are applied last, after every optional setting has been
            // assigned, and receive the same discipline value that was stored on the template.
            ApplyDisciplineOverrides(template, discipline);
            return template;
        }
    }
}
