/*
 * Builds ViewTemplateConfiguration objects in a fixed order. Each one first gets its name,
 * discipline, preset, scale, detail level and visual style. Then category overrides from the
 * DisciplineCategories lists are appended, followed by any preset-specific overrides and, for
 * structural plans and sections, the shared advanced filters. The structural builders switch on
 * the preset to add further colour, halftone, hide or transparency steps. The MEP builders pick
 * hide and halftone lists by discipline and recolour one set of categories, while the coordination
 * builders give fixed colours to hard-coded categories. Overrides are only appended in call order,
 * and nothing here removes or checks an entry already in the list.
 */
using System.Collections.Generic;
using App.Resources;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults;

/// <summary>
/// Catálogo de presets de plantillas por disciplina.
/// </summary>
public static partial class ViewTemplateFactory
{
    /// <summary>
    /// Appends overrides to t for one discipline: the hide list first, then the halftone list.
    /// Architecture has only a hide list, Coordination and Presentation add nothing, and a value
    /// with no case also adds nothing because the switch has no default. t must not be null, since
    /// every branch that adds dereferences it.
    /// </summary>
    private static void ApplyDisciplineOverrides(ViewTemplateConfiguration t, TemplateDiscipline discipline)
    {
        switch (discipline)
        {
            case TemplateDiscipline.Architecture:
                foreach (var cat in DisciplineCategories.HideInArchitecture)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));
                break;

            case TemplateDiscipline.Structure:
                foreach (var cat in DisciplineCategories.HideInStructure)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));
                foreach (var cat in DisciplineCategories.HalftoneInStructure)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(cat));
                break;

            case TemplateDiscipline.Mechanical:
                foreach (var cat in DisciplineCategories.HideInMechanical)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));
                foreach (var cat in DisciplineCategories.HalftoneInMechanical)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(cat));
                break;

            case TemplateDiscipline.Electrical:
                foreach (var cat in DisciplineCategories.HideInElectrical)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));
                foreach (var cat in DisciplineCategories.HalftoneInElectrical)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(cat));
                break;

            case TemplateDiscipline.Plumbing:
                foreach (var cat in DisciplineCategories.HideInPlumbing)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));
                foreach (var cat in DisciplineCategories.HalftoneInPlumbing)
                    t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(cat));
                break;

            case TemplateDiscipline.Coordination:
                // The Coordination-discipline template branch is a no-op for the
                // category/filter pass; coordination templates use bespoke code.
                break;

            case TemplateDiscipline.Presentation:
                // The Presentation-discipline template branch is a no-op for the
                // category/filter pass; presentation templates use bespoke code.
                break;
        }
    }

    /// <summary>
    /// Builds a new list of seven filters on each call, so every template that calls it gets its
    /// own list. Each filter comes from CreateAdvancedViewFilter with two strings and an array of
    /// category keys, followed by exactly one display change. The order they are added is the order
    /// callers receive.
    /// </summary>
    private static List<AdvancedViewFilter> BuildAdvancedFilters()
    {
        var filters = new List<AdvancedViewFilter>();

        // The same string is passed as both of the first two arguments, and the filter covers two
        // category keys. Setting Visibility to false hides what it matches instead of restyling
        // it.
        var partialRebarText = CreateAdvancedViewFilter(
            StringTable.GetString4671(), StringTable.GetString4671(),
            new[] { StringTable.GetCachedString4287(), StringTable.GetCachedString4335() });
        partialRebarText.Visibility = false;
        filters.Add(partialRebarText);

        // Unlike the first filter, this one passes two different strings and targets one category
        // key. It is also hidden through Visibility false.
        var completeRebarText = CreateAdvancedViewFilter(
            StringTable.GetString4672(), StringTable.GetString4673(),
            new[] { StringTable.GetCachedString4326() });
        completeRebarText.Visibility = false;
        filters.Add(completeRebarText);

        // Third hidden filter, again reusing one string for both leading arguments.
        var rebarMDR = CreateAdvancedViewFilter(
            StringTable.CachedText3228(), StringTable.CachedText3228(),
            new[] { StringTable.GetCachedString4327() });
        rebarMDR.Visibility = false;
        filters.Add(rebarMDR);

        // This filter and the next two share the category key GetCachedString839. This one greys
        // matches through Halftone and leaves them visible.
        var rebarHalftone = CreateAdvancedViewFilter(
            StringTable.GetString4674(), StringTable.GetString4674(),
            new[] { StringTable.GetCachedString839() });
        rebarHalftone.Halftone = true;
        filters.Add(rebarHalftone);

        // Shares its second argument, GetString4676, with the next filter. It only changes the cut
        // style, with both colour arguments black (0, 0, 0).
        var rebarColor = CreateAdvancedViewFilter(
            StringTable.GetString4675(), StringTable.GetString4676(),
            new[] { StringTable.GetCachedString839() });
        rebarColor.CutOverride = CutOverride.WithColor(new ColorRGB(0, 0, 0), new ColorRGB(0, 0, 0));
        filters.Add(rebarColor);

        // Covers two category keys and sets a projection colour rather than a cut colour, black
        // for both colour arguments.
        var rebarHormColor = CreateAdvancedViewFilter(
            StringTable.GetString4677(), StringTable.GetString4676(),
            new[] { StringTable.GetCachedString842(), StringTable.GetCachedString839() });
        rebarHormColor.ProjectionOverride = ProjectionOverride.WithColor(new ColorRGB(0, 0, 0), new ColorRGB(0, 0, 0));
        filters.Add(rebarHormColor);

        // Last filter: one category key with a black projection override, the same settings as the
        // previous filter.
        var trasversalHormColor = CreateAdvancedViewFilter(
            StringTable.GetString4678(), StringTable.GetString4679(),
            new[] { StringTable.GetCachedString4283() });
        trasversalHormColor.ProjectionOverride = ProjectionOverride.WithColor(new ColorRGB(0, 0, 0), new ColorRGB(0, 0, 0));
        filters.Add(trasversalHormColor);

        // Callers AddRange this list after their category overrides, so filters always follow
        // category entries in a template.
        return filters;
    }

    // ------------------------------------------------------------------
    // ESTRUCTURA
    // ------------------------------------------------------------------

    private static ViewTemplateConfiguration CreateStructuralTemplate(string name, string description, TemplatePreset preset, int scale,
        TemplateDetailLevel detail, ColorRGB concreteSurface, ViewRangeSettings viewRange = null, bool schedulesVisible = false)
    {
        // Structural plan template; Discipline is always Structure whatever preset is passed. The
        // steps are: hide list, then either the partial-depth set or the full-depth set, optional
        // schedule overrides, the seven shared filters, the optional view range, and finally
        // preset-specific steps. concreteSurface is read only by the three plan presets in the
        // final switch.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description,
            Discipline = TemplateDiscipline.Structure,
            Preset = preset,
            Scale = scale, DetailLevel = detail,
            VisualStyle = VisualStyle.HiddenLine
        };
        // Runs before the depth check, so the structural hide list applies in both modes.
        foreach (var c in DisciplineCategories.HideInStructure)
            t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(c));

        // Modo "partial depth": DepthOffset < 0.
        bool isPartialDepth = viewRange is not null && viewRange.DepthOffset < 0;
        // Example: a viewRange whose DepthOffset is -300 takes this branch. A DepthOffset of 0 or
        // more, or a null viewRange, takes the else branch.
        if (isPartialDepth)
        {
            // Partial-depth mode hides these five category keys outright. It then gives four more
            // keys their own styles: ProyeccionOculta with lineweight 2, CorteFino with lineweight
            // 4, and Transparente with 70 and 1 for the last two.
            foreach (var cat in new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4273(),
                                         StringTable.GetCachedString842(), StringTable.GetCachedString4274(),
                                         StringTable.GetCachedString4282() })
                t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(cat));
            t.CategoryOverrides.Add(CategoryOverrideSettings.ProyeccionOculta(StringTable.GetCachedString4300(), weight: 2));
            t.CategoryOverrides.Add(CategoryOverrideSettings.CorteFino(StringTable.GetCachedString4283(), weight: 4));
            t.CategoryOverrides.Add(CategoryOverrideSettings.Transparente(StringTable.GetCachedString4301(), 70, 1));
            t.CategoryOverrides.Add(CategoryOverrideSettings.Transparente(StringTable.GetCachedString4306(), 70, 1));
        }
        else
        {
            // Full-depth mode only: the structural halftone list, then Concreto at lineweight 5
            // for every entry in DisciplineCategories.Structure. Partial-depth templates get
            // neither.
            foreach (var c in DisciplineCategories.HalftoneInStructure)
                t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(c));
            foreach (var c in DisciplineCategories.Structure)
                t.CategoryOverrides.Add(CategoryOverrideSettings.Concreto(c, cutWeight: 5));
        }

        // BuildCategoryOverrides(true) is appended only when schedulesVisible is true. With the
        // default false, it adds nothing.
        if (schedulesVisible) t.CategoryOverrides.AddRange(BuildCategoryOverrides(true));

        // The shared filters are added in both depth modes.
        t.AdvancedFilters.AddRange(BuildAdvancedFilters());

        // ViewProperties.ViewRange is assigned only when a range is given. With null, it keeps
        // whatever ViewTemplateConfiguration sets by default.
        if (viewRange is not null) t.ViewProperties.ViewRange = viewRange;
        // t.Preset equals the preset argument. Presets without a case get no further overrides
        // here.
        switch (t.Preset)
        {
            case TemplatePreset.EST_FloorPlan_Framing:
                // Framing: the two category keys are coloured with concreteSurface and the numbers
                // 4 and 5, and four other keys are hidden.
                ColorLineCategories(t, concreteSurface, 4, 5, new[] { StringTable.GetCachedString4301(), StringTable.GetCachedString4306() });
                HideCategories(t, new[] { StringTable.GetCachedString4303(), StringTable.GetCachedString4305(), StringTable.GetCachedString4307(), StringTable.GetCachedString4308() });
                break;
            case TemplatePreset.EST_FloorPlan_Reinforcement:
                // Reinforcement colours the same four keys that framing hides, using 2 and 3, and
                // makes Hormigon transparent at 60.
                ColorLineCategories(t, concreteSurface, 2, 3, new[] { StringTable.GetCachedString4303(), StringTable.GetCachedString4305(), StringTable.GetCachedString4307(), StringTable.GetCachedString4308() });
                TransparentCategories(t, 60, Hormigon);
                break;
            case TemplatePreset.EST_FloorPlan_Anchor:
                // Anchor colours a different pair with 4 and 5 and hides only two of the four keys
                // that framing hides.
                ColorLineCategories(t, concreteSurface, 4, 5, new[] { StringTable.GetCachedString4302(), StringTable.GetCachedString4304() });
                HideCategories(t, new[] { StringTable.GetCachedString4303(), StringTable.GetCachedString4305() });
                break;
        }
        return t;
    }

    private static ViewTemplateConfiguration CreateSectionTemplate(string name, string description, TemplatePreset preset, int scale,
        TemplateDetailLevel detail, bool schedulesVisible = false)
    {
        // Section template: Discipline is always Structure. Unlike the plan builder, it has no
        // view range or partial-depth branch, so the halftone list and Concreto at lineweight 5
        // are always applied before the preset switch.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description,
            Discipline = TemplateDiscipline.Structure,
            Preset = preset, Scale = scale, DetailLevel = detail,
            VisualStyle = VisualStyle.HiddenLine
        };
        foreach (var c in DisciplineCategories.HideInStructure)
            t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(c));
        foreach (var c in DisciplineCategories.HalftoneInStructure)
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(c));
        foreach (var c in DisciplineCategories.Structure)
            t.CategoryOverrides.Add(CategoryOverrideSettings.Concreto(c, cutWeight: 5));
        if (schedulesVisible) t.CategoryOverrides.AddRange(BuildCategoryOverrides(true));
        t.AdvancedFilters.AddRange(BuildAdvancedFilters());
        // Both keys are shared by the preset branches. The three named presets colour them with
        // StructureRed at 2 and 3, and any other preset hides them.
        var secondary = new[] { StringTable.GetCachedString4303(), StringTable.GetCachedString4305() };
        switch (preset)
        {
            case TemplatePreset.EST_Section_Foundation:
                // Foundation gives one key ConcreteCategories with Tinta at 6. It halftones
                // nothing extra.
                ConcreteCategories(t, Tinta, 6, new[] { StringTable.GetCachedString4300() });
                ColorLineCategories(t, ColorRGB.StructureRed, 2, 3, secondary);
                break;
            case TemplatePreset.EST_Section_Beam:
                // Beam and column swap roles. Beam applies ConcreteCategories to the 4301 and 4306
                // keys and halftones the 4283 key, and Column does the reverse.
                ConcreteCategories(t, Tinta, 6, new[] { StringTable.GetCachedString4301(), StringTable.GetCachedString4306() });
                HalftoneCategories(t, new[] { StringTable.GetCachedString4283() });
                ColorLineCategories(t, ColorRGB.StructureRed, 2, 3, secondary);
                break;
            case TemplatePreset.EST_Section_Column:
                ConcreteCategories(t, Tinta, 6, new[] { StringTable.GetCachedString4283() });
                HalftoneCategories(t, new[] { StringTable.GetCachedString4301(), StringTable.GetCachedString4306() });
                ColorLineCategories(t, ColorRGB.StructureRed, 2, 3, secondary);
                break;
            // Any preset not named above, including non-section presets, only hides the secondary
            // pair.
            default:
                HideCategories(t, secondary);
                break;
        }
        return t;
    }

    private static ViewTemplateConfiguration CreateElevationTemplate(string name, string description, TemplatePreset preset, int scale,
        TemplateDetailLevel detail)
    {
        // Elevation template: Discipline is always Structure. It adds only the hide and halftone
        // lists before the preset switch. There is no Concreto pass, no shared filters and no
        // schedule option here.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description,
            Discipline = TemplateDiscipline.Structure,
            Preset = preset,
            Scale = scale, DetailLevel = detail,
            VisualStyle = VisualStyle.HiddenLine
        };
        foreach (var c in DisciplineCategories.HideInStructure)
            t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(c));
        foreach (var c in DisciplineCategories.HalftoneInStructure)
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(c));
        switch (preset)
        {
            // Brace colours two keys in StructureRed at 5 and 6, halftones one key and hides two
            // keys that the partial-depth plan also hides.
            case TemplatePreset.EST_Elevation_Brace:
                ColorLineCategories(t, ColorRGB.StructureRed, 5, 6, new[] { StringTable.GetCachedString4301(), StringTable.GetCachedString4306() });
                HalftoneCategories(t, new[] { StringTable.GetCachedString4283() });
                HideCategories(t, new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4273() });
                break;
            // Reinforcement matches the plan reinforcement preset for its first two keys, but uses
            // StructureRed instead of a caller-given colour. Hormigon is made transparent at 60.
            case TemplatePreset.EST_Elevation_Reinforcement:
                ColorLineCategories(t, ColorRGB.StructureRed, 2, 3, new[] { StringTable.GetCachedString4303(), StringTable.GetCachedString4305() });
                TransparentCategories(t, 60, Hormigon);
                break;
            // Default: ConcreteCategories in grey (90, 90, 90) at 5 for three keys, then one key
            // in StructureBrown at 3 and 4.
            default:
                ConcreteCategories(t, new ColorRGB(90, 90, 90), 5, new[] { StringTable.GetCachedString4283(), StringTable.GetCachedString4301(), StringTable.GetCachedString4300() });
                ColorLineCategories(t, ColorRGB.StructureBrown, 3, 4, new[] { StringTable.GetCachedString4302() });
                break;
        }
        return t;
    }

    // ------------------------------------------------------------------
    // MECÁNICA / PLOMERÍA / ELÉCTRICA
    // ------------------------------------------------------------------

    /// <summary>
    /// Discipline template whose own categories are taken from
    /// <see cref="GetDisciplineCategories(TemplateDiscipline)"/> and
    /// recoloured with the given colour.
    /// </summary>
    private static ViewTemplateConfiguration CreateDisciplineTemplate(string name, string description, TemplatePreset preset, int scale,
        TemplateDiscipline discipline, ColorRGB color)
    {
        // MEP template with detail level fixed at Medium. It adds the discipline's hide list, then
        // its halftone list, then LineasColor in color with cut 3 and projection 4 for the
        // categories from GetDisciplineCategories. For a discipline other than the three MEP ones,
        // all three lists are empty, so only the base properties are set.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description,
            Discipline = discipline, Preset = preset, Scale = scale,
            DetailLevel = TemplateDetailLevel.Medium,
            VisualStyle = VisualStyle.HiddenLine
        };
        // These are the same hide and halftone lists that ApplyDisciplineOverrides uses for
        // Mechanical, Electrical and Plumbing.
        string[] hide, halftone;
        switch (discipline)
        {
            case TemplateDiscipline.Mechanical:
                hide = DisciplineCategories.HideInMechanical;
                halftone = DisciplineCategories.HalftoneInMechanical;
                break;
            case TemplateDiscipline.Electrical:
                hide = DisciplineCategories.HideInElectrical;
                halftone = DisciplineCategories.HalftoneInElectrical;
                break;
            case TemplateDiscipline.Plumbing:
                hide = DisciplineCategories.HideInPlumbing;
                halftone = DisciplineCategories.HalftoneInPlumbing;
                break;
            // Architecture, Structure, Coordination and Presentation fall here, and both arrays
            // are empty.
            default:
                hide = System.Array.Empty<string>();
                halftone = System.Array.Empty<string>();
                break;
        }
        foreach (var c in hide)
            t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(c));
        foreach (var c in halftone)
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(c));
        // The colour pass runs after hide and halftone, so coloured entries come last in the list.
        foreach (var c in GetDisciplineCategories(discipline))
            t.CategoryOverrides.Add(CategoryOverrideSettings.LineasColor(c, color, cutWeight: 3, projWeight: 4));
        return t;
    }

    /// <summary>
    /// Maps only the three MEP disciplines to their category arrays. Every other value yields an
    /// empty array, never null.
    /// </summary>
    private static string[] GetDisciplineCategories(TemplateDiscipline d) => d switch
    {
        TemplateDiscipline.Mechanical => DisciplineCategories.Mechanical,
        TemplateDiscipline.Electrical => DisciplineCategories.Electrical,
        TemplateDiscipline.Plumbing => DisciplineCategories.Plumbing,
        _ => System.Array.Empty<string>()
    };

    private static ViewTemplateConfiguration CreateLineColorTemplate(string name, string description, TemplatePreset preset, int scale,
        TemplateDiscipline discipline, ColorRGB color,
        string[] disciplineCategories)
    {
        // Same construction as CreateDisciplineTemplate, except the caller supplies the categories
        // to colour and the line weights are 4 and 5 instead of 3 and 4. disciplineCategories must
        // not be null, because the foreach over it would throw.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description,
            Discipline = discipline, Preset = preset, Scale = scale,
            DetailLevel = TemplateDetailLevel.Medium,
            VisualStyle = VisualStyle.HiddenLine
        };
        string[] hide, halftone;
        switch (discipline)
        {
            case TemplateDiscipline.Mechanical:
                hide = DisciplineCategories.HideInMechanical;
                halftone = DisciplineCategories.HalftoneInMechanical;
                break;
            case TemplateDiscipline.Electrical:
                hide = DisciplineCategories.HideInElectrical;
                halftone = DisciplineCategories.HalftoneInElectrical;
                break;
            case TemplateDiscipline.Plumbing:
                hide = DisciplineCategories.HideInPlumbing;
                halftone = DisciplineCategories.HalftoneInPlumbing;
                break;
            default:
                hide = System.Array.Empty<string>();
                halftone = System.Array.Empty<string>();
                break;
        }
        foreach (var c in hide)
            t.CategoryOverrides.Add(CategoryOverrideSettings.Hidden(c));
        foreach (var c in halftone)
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithHalftone(c));
        // Exactly the caller's categories are coloured, so an empty array leaves only the hide and
        // halftone entries.
        foreach (var c in disciplineCategories)
            t.CategoryOverrides.Add(CategoryOverrideSettings.LineasColor(c, color, cutWeight: 4, projWeight: 5));
        return t;
    }

    // ------------------------------------------------------------------
    // COORDINACIÓN Y PRESENTACIÓN
    // ------------------------------------------------------------------

    private static ViewTemplateConfiguration CreateCoordinationTemplate(string name, string description, TemplatePreset preset, int scale, bool shaded)
    {
        // shaded picks ShadedWithEdges or HiddenLine. It adds no hide lists, halftone lists or
        // filters, only the fixed colour entries below.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description, Discipline = TemplateDiscipline.Coordination,
            Preset = preset, Scale = scale, DetailLevel = TemplateDetailLevel.Medium,
            VisualStyle = shaded ? VisualStyle.ShadedWithEdges : VisualStyle.HiddenLine
        };
        // These four keys get ArchitectureGray, passed as both colour arguments, with a trailing
        // 0.
        foreach (var c in new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4273(), StringTable.GetCachedString842(), StringTable.GetCachedString4274() })
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(c, ColorRGB.ArchitectureGray, ColorRGB.ArchitectureGray, 0));
        // These three keys get StructureRed in the same way.
        foreach (var c in new[] { StringTable.GetCachedString4283(), StringTable.GetCachedString4301(), StringTable.GetCachedString4300() })
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(c, ColorRGB.StructureRed, ColorRGB.StructureRed, 0));
        // Each MEP colour covers two keys: green for mechanical, blue for plumbing and yellow for
        // electrical.
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4310(), ColorRGB.MechanicalGreen, ColorRGB.MechanicalGreen, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1499(), ColorRGB.MechanicalGreen, ColorRGB.MechanicalGreen, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4337(), ColorRGB.PlumbingBlue, ColorRGB.PlumbingBlue, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1492(), ColorRGB.PlumbingBlue, ColorRGB.PlumbingBlue, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4321(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1497(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));
        // A third yellow key. It is the only entry that CreateShadedCoordinationTemplate does not
        // add.
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4326(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));
        if (shaded) t.VisualStyle = VisualStyle.ShadedWithEdges;
        return t;
    }

    /// <summary>
    /// Coordination template: gray architecture, red structure and
    /// green/blue/yellow MEP, shaded with edges.
    /// </summary>
    private static ViewTemplateConfiguration CreateShadedCoordinationTemplate(string name, string description, TemplatePreset preset, int scale)
    {
        // Gives the same entries as CreateCoordinationTemplate with shaded true, except the
        // GetCachedString4326 yellow entry. The style is always ShadedWithEdges, with no flag.
        var t = new ViewTemplateConfiguration
        {
            Name = name, Description = description, Discipline = TemplateDiscipline.Coordination,
            Preset = preset, Scale = scale, DetailLevel = TemplateDetailLevel.Medium,
            VisualStyle = VisualStyle.ShadedWithEdges
        };
        // Same gray and red groups, in the same order as the unshaded builder.
        foreach (var c in new[] { StringTable.GetCachedString839(), StringTable.GetCachedString4273(), StringTable.GetCachedString842(), StringTable.GetCachedString4274() })
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(c, ColorRGB.ArchitectureGray, ColorRGB.ArchitectureGray, 0));
        foreach (var c in new[] { StringTable.GetCachedString4283(), StringTable.GetCachedString4301(), StringTable.GetCachedString4300() })
            t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(c, ColorRGB.StructureRed, ColorRGB.StructureRed, 0));
        // The MEP pairs are added in the same order as in CreateCoordinationTemplate, ending after
        // the second yellow key.
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4310(), ColorRGB.MechanicalGreen, ColorRGB.MechanicalGreen, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1499(), ColorRGB.MechanicalGreen, ColorRGB.MechanicalGreen, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4337(), ColorRGB.PlumbingBlue, ColorRGB.PlumbingBlue, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1492(), ColorRGB.PlumbingBlue, ColorRGB.PlumbingBlue, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetCachedString4321(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));
        t.CategoryOverrides.Add(CategoryOverrideSettings.WithColors(StringTable.GetString1497(), ColorRGB.ElectricalYellow, ColorRGB.ElectricalYellow, 0));
        return t;
    }
}
