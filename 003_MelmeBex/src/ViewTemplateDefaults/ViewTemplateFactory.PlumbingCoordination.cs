/*
 * Builds two fixed lists of view template presets as ViewTemplateConfiguration values: one for
 * plumbing and one for multi-trade coordination. Each entry starts with a factory call that sets
 * two StringTable strings, a TemplatePreset key and the base settings. The result is then handed
 * outward through zero or more helpers that add filters, focus categories, detail level, view
 * range, or hidden, halftone, transparent or recoloured categories, applied innermost first.
 * Neither builder keeps any state between calls: each call makes a new list, fills it in a fixed
 * order and returns it.
 */
using App.Resources;
using MelmeBex.Models.ViewTemplates;
using System.Collections.Generic;

#nullable enable
namespace ViewTemplateDefaults;

public static partial class ViewTemplateFactory
{
  /// <summary>
  /// Returns the plumbing presets in insertion order, so moving a line changes where that preset
  /// appears for whoever reads the list. Floor plans, elevations and the general section pass 50 as
  /// the number argument. The riser and pump-room sections pass 25, and the details pass 10.
  /// </summary>
  private static List<ViewTemplateConfiguration> BuildPlumbingTemplates()
  {
    // A new list on every call, so callers never share or mutate a list from an earlier call.
    List<ViewTemplateConfiguration> templateConfigurationList = new List<ViewTemplateConfiguration>();
    // The cold-water plan is built by CreateLineColorTemplate in PlumbingBlue over the Plumbing
    // categories. AddClassifiedFilters then adds a filter built from GetString4568, RedDeTuberia
    // and AguaFria, with the same colour. The 3D cold-water preset further down repeats these
    // exact filter arguments, so the two stay consistent only if they are edited together.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateLineColorTemplate(StringTable.GetString4566(), StringTable.GetString4567(), TemplatePreset.SAN_FloorPlan_ColdWater, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue, DisciplineCategories.Plumbing), StringTable.GetString4568(), ViewTemplateFactory.RedDeTuberia, ColorRGB.PlumbingBlue, ViewTemplateFactory.AguaFria, StringTable.GetString4488()));
    // The same shape as the cold-water plan, but in PlumbingRed with AguaCaliente and
    // GetString4571. The 3D hot-water preset reuses this filter set.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateLineColorTemplate(StringTable.GetString4569(), StringTable.GetString4570(), TemplatePreset.SAN_FloorPlan_HotWater, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingRed, DisciplineCategories.Plumbing), StringTable.GetString4571(), ViewTemplateFactory.RedDeTuberia, ColorRGB.PlumbingRed, ViewTemplateFactory.AguaCaliente, StringTable.GetString4488()));
    // Drainage follows the same pattern in PlumbingBrown with Desague and GetString4574, matched
    // by the 3D drainage preset.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateLineColorTemplate(StringTable.GetString4572(), StringTable.GetString4573(), TemplatePreset.SAN_FloorPlan_Drainage, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBrown, DisciplineCategories.Plumbing), StringTable.GetString4574(), ViewTemplateFactory.RedDeTuberia, ColorRGB.PlumbingBrown, ViewTemplateFactory.Desague, StringTable.GetString4488()));
    // Fixtures get no classified filter. Instead, ApplyFocusCategories receives the Plumbing
    // categories, PlumbingBlue and a two-item string array, and works on the line-colour plan
    // built inside it.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateLineColorTemplate(StringTable.GetString4575(), StringTable.GetString4576(), TemplatePreset.SAN_FloorPlan_Fixtures, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue, DisciplineCategories.Plumbing), DisciplineCategories.Plumbing, ColorRGB.PlumbingBlue, new string[2]
    {
      StringTable.GetString1492(),
      StringTable.GetString4342()
    }));
    // The elevation presets start from CreateDisciplineView instead of a line-colour template.
    // Here RedDeTuberia fills the slot where other ApplyFocusCategories calls pass a string array.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateDisciplineView(StringTable.GetString4577(), StringTable.GetString4578(), TemplatePreset.SAN_Elevation_Riser, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue), DisciplineCategories.Plumbing, ColorRGB.PlumbingBlue, ViewTemplateFactory.RedDeTuberia));
    // The equipment elevation is the only elevation in PlumbingRed, in both the base view and the
    // focus call, with a single-item array.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateDisciplineView(StringTable.GetString4579(), StringTable.GetString4580(), TemplatePreset.SAN_Elevation_Equipment, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingRed), DisciplineCategories.Plumbing, ColorRGB.PlumbingRed, new string[1]
    {
      StringTable.GetString4342()
    }));
    // The only plumbing preset left undecorated: a plain CreateDisciplineTemplate using the number
    // overload.
    templateConfigurationList.Add(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4581(), StringTable.GetString4582(), TemplatePreset.SAN_Section_General, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue));
    // The riser section reuses the riser elevation's focus arguments but starts from
    // CreateDisciplineTemplate with 25 instead of 50.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4583(), StringTable.GetString4584(), TemplatePreset.SAN_Section_Riser, 25, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue), DisciplineCategories.Plumbing, ColorRGB.PlumbingBlue, ViewTemplateFactory.RedDeTuberia));
    // SetFineDetailLevel runs first, on the freshly created section, and ApplyFocusCategories then
    // receives its result.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.SetFineDetailLevel(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4585(), StringTable.GetString4586(), TemplatePreset.SAN_Section_PumpRoom, 25, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue)), DisciplineCategories.Plumbing, ColorRGB.PlumbingBlue, new string[2]
    {
      StringTable.GetString4342(),
      StringTable.GetString4338()
    }));
    // The detail presets use CreateDisciplineHiddenView, which takes no colour. Their only colour
    // comes from the ApplyFocusCategories call around them.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateDisciplineHiddenView(StringTable.GetString4587(), StringTable.GetString4588(), TemplatePreset.SAN_Detail_Connection, 10, TemplateDiscipline.Plumbing), DisciplineCategories.Plumbing, ColorRGB.PlumbingBlue, new string[2]
    {
      StringTable.GetString4339(),
      StringTable.GetString4338()
    }));
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateDisciplineHiddenView(StringTable.GetString4589(), StringTable.GetString4590(), TemplatePreset.SAN_Detail_Fixture, 10, TemplateDiscipline.Plumbing), DisciplineCategories.Plumbing, ColorRGB.PlumbingBlue, new string[1]
    {
      StringTable.GetString1492()
    }));
    // The pump detail is focused in PlumbingRed, unlike the blue connection and fixture details
    // above.
    templateConfigurationList.Add(ViewTemplateFactory.ApplyFocusCategories(ViewTemplateFactory.CreateDisciplineHiddenView(StringTable.GetString4591(), StringTable.GetString4592(), TemplatePreset.SAN_Detail_Pump, 10, TemplateDiscipline.Plumbing), DisciplineCategories.Plumbing, ColorRGB.PlumbingRed, new string[1]
    {
      StringTable.GetString4342()
    }));
    // This is the other CreateDisciplineTemplate overload, taking a VisualStyle and ShadowSettings
    // instead of a number. The HighQuality graphics are passed by name.
    templateConfigurationList.Add(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4593(), StringTable.GetString4594(), TemplatePreset.SAN_3D_Full, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue, advancedGraphics: AdvancedGraphicsSettings.HighQuality));
    // The shadow settings here are built inline: intensity 40, sun azimuth 315, altitude 45. The
    // hot-water 3D preset repeats these values, while drainage uses its own.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4595(), StringTable.GetString4596(), TemplatePreset.SAN_3D_ColdWater, VisualStyle.ShadedWithEdges, new ShadowSettings(){ CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 40, SunAzimuth = 315.0, SunAltitude = 45.0 }, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue), StringTable.GetString4568(), ViewTemplateFactory.RedDeTuberia, ColorRGB.PlumbingBlue, ViewTemplateFactory.AguaFria, StringTable.GetString4488()));
    // The drainage 3D preset has stronger, lower light than cold water: intensity 50, azimuth 225,
    // altitude 35. It also reuses the drainage plan's filter arguments in PlumbingBrown.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4597(), StringTable.GetString4598(), TemplatePreset.SAN_3D_Drainage, VisualStyle.ShadedWithEdges, new ShadowSettings(){ CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 50, SunAzimuth = 225.0, SunAltitude = 35.0 }, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBrown), StringTable.GetString4574(), ViewTemplateFactory.RedDeTuberia, ColorRGB.PlumbingBrown, ViewTemplateFactory.Desague, StringTable.GetString4488()));
    // CreateLightingTemplate takes LightingSettings.Interior in place of shadow settings and no
    // colour.
    templateConfigurationList.Add(ViewTemplateFactory.CreateLightingTemplate(StringTable.GetString4599(), StringTable.GetString4600(), TemplatePreset.SAN_Walkthrough_PumpRoom, VisualStyle.ShadedWithEdges, LightingSettings.Interior, TemplateDiscipline.Plumbing));
    // The ceiling fixtures preset comes from CreateDisciplineColoredView at 50 with no further
    // helper.
    templateConfigurationList.Add(ViewTemplateFactory.CreateDisciplineColoredView(StringTable.GetString4601(), StringTable.GetString4602(), TemplatePreset.SAN_Ceiling_Fixtures, 50, TemplateDiscipline.Plumbing, ColorRGB.PlumbingBlue));
    // The hot-water 3D preset sits here rather than beside the other 3D presets, so it comes after
    // the ceiling preset in the returned order.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4603(), StringTable.GetString4604(), TemplatePreset.SAN_3D_HotWater, VisualStyle.ShadedWithEdges, new ShadowSettings(){ CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 40, SunAzimuth = 315.0, SunAltitude = 45.0 }, TemplateDiscipline.Plumbing, ColorRGB.PlumbingRed), StringTable.GetString4571(), ViewTemplateFactory.RedDeTuberia, ColorRGB.PlumbingRed, ViewTemplateFactory.AguaCaliente, StringTable.GetString4488()));
    // Gas differs from the water plans in two places: GasYellow and Combustible, and GetString4608
    // in the last slot, where the other classified filters pass GetString4488.
    templateConfigurationList.Add(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateLineColorTemplate(StringTable.GetString4605(), StringTable.GetString4606(), TemplatePreset.SAN_FloorPlan_Gas, 50, TemplateDiscipline.Plumbing, ColorRGB.GasYellow, DisciplineCategories.Plumbing), StringTable.GetString4607(), ViewTemplateFactory.RedDeTuberia, ColorRGB.GasYellow, ViewTemplateFactory.Combustible, StringTable.GetString4608()));
    // Fire protection is the only plumbing preset built over DisciplineCategories.FireProtection.
    // It is wrapped three deep: line-colour template, then classified filter with ContraIncendios,
    // then ColorLineCategories. That last call applies FireProtectionRed with 3 and 4 to one more
    // category.
    templateConfigurationList.Add(ViewTemplateFactory.ColorLineCategories(ViewTemplateFactory.AddClassifiedFilters(ViewTemplateFactory.CreateLineColorTemplate(StringTable.GetString4609(), StringTable.GetString4610(), TemplatePreset.SAN_FloorPlan_FireProtection, 50, TemplateDiscipline.Plumbing, ColorRGB.FireProtectionRed, DisciplineCategories.FireProtection), StringTable.GetString4346(), ViewTemplateFactory.RedDeTuberia, ColorRGB.FireProtectionRed, ViewTemplateFactory.ContraIncendios, StringTable.GetString4488()), ColorRGB.FireProtectionRed, 3, 4, new string[1]
    {
      StringTable.GetString4343()
    }));
    // The list holds 19 presets, one for each Add above.
    return templateConfigurationList;
  }

  /// <summary>
  /// Returns the coordination presets in insertion order. Unlike the plumbing ones, most pass no
  /// colour and rely on hiding, halftoning, transparency or recolouring to separate trades.
  /// </summary>
  private static List<ViewTemplateConfiguration> BuildCoordinationTemplates()
  {
    List<ViewTemplateConfiguration> templateConfigurationList = new List<ViewTemplateConfiguration>();
    // The all-trades plan is the baseline: CreateCoordinationTemplate with false and no helpers.
    // The ceiling and underground plans pass true.
    templateConfigurationList.Add(ViewTemplateFactory.CreateCoordinationTemplate(StringTable.GetString4611(), StringTable.GetString4612(), TemplatePreset.COORD_FloorPlan_AllTrades, 50, false));
    // The view range is set before hiding, with the cut plane at 2.7 and the top at 3.5. The
    // ceiling walkthrough below hides the same three categories.
    templateConfigurationList.Add(ViewTemplateFactory.HideCategories(ViewTemplateFactory.SetViewRange(ViewTemplateFactory.CreateCoordinationTemplate(StringTable.GetString4613(), StringTable.GetString4614(), TemplatePreset.COORD_FloorPlan_Ceiling, 50, true), new ViewRangeSettings()
    {
      CutPlaneOffset = 2.7,
      TopOffset = 3.5
    }), new string[3]
    {
      StringTable.GetCachedString842(),
      StringTable.GetCachedString4277(),
      StringTable.GetCachedString4278()
    }));
    // Applied innermost first: the Foundation view range, then ColorLineCategories in StructureRed
    // with 3 and 5, then halftone on three categories. The 3D underground preset uses 3 and 4 for
    // the same recolour.
    templateConfigurationList.Add(ViewTemplateFactory.HalftoneCategories(ViewTemplateFactory.ColorLineCategories(ViewTemplateFactory.SetViewRange(ViewTemplateFactory.CreateCoordinationTemplate(StringTable.GetString4615(), StringTable.GetString4616(), TemplatePreset.COORD_FloorPlan_Underground, 50, true), ViewRangeSettings.Foundation), ColorRGB.StructureRed, 3, 5, new string[1]
    {
      StringTable.GetCachedString4300()
    }), new string[3]
    {
      StringTable.GetCachedString839(),
      StringTable.GetString1484(),
      StringTable.GetString1485()
    }));
    // The corridor section is a shaded coordination template at 50 with nothing added.
    templateConfigurationList.Add(ViewTemplateFactory.CreateShadedCoordinationTemplate(StringTable.GetString4617(), StringTable.GetString4618(), TemplatePreset.COORD_Section_Corridor, 50));
    // The shaft section, at 25, halftones four categories. The MEP walkthrough makes the same four
    // transparent instead.
    templateConfigurationList.Add(ViewTemplateFactory.HalftoneCategories(ViewTemplateFactory.CreateShadedCoordinationTemplate(StringTable.GetString4619(), StringTable.GetString4620(), TemplatePreset.COORD_Section_Shaft, 25), new string[4]
    {
      StringTable.GetCachedString839(),
      StringTable.GetCachedString4273(),
      StringTable.GetCachedString842(),
      StringTable.GetCachedString4274()
    }));
    // Fine detail level is set first. ConcreteCategories then applies 4 and a colour whose three
    // equal channels of 170 give a neutral grey to three categories.
    templateConfigurationList.Add(ViewTemplateFactory.ConcreteCategories(ViewTemplateFactory.SetFineDetailLevel(ViewTemplateFactory.CreateShadedCoordinationTemplate(StringTable.GetString4621(), StringTable.GetString4622(), TemplatePreset.COORD_Section_MechanicalRoom, 25)), new ColorRGB((byte) 170, (byte) 170, (byte) 170), 4, new string[3]
    {
      StringTable.GetString1499(),
      StringTable.GetCachedString4326(),
      StringTable.GetString4342()
    }));
    // The clash preset is the only coordination 3D view given a colour, Orange, and it uses the
    // Dramatic shadow preset.
    templateConfigurationList.Add(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4623(), StringTable.GetString4624(), TemplatePreset.COORD_3D_Clash, VisualStyle.ShadedWithEdges, ShadowSettings.Dramatic, TemplateDiscipline.Coordination, ColorRGB.Orange, advancedGraphics: AdvancedGraphicsSettings.HighQuality));
    // The all-trades 3D view passes no colour argument and uses the Architectural shadows with
    // HighQuality graphics.
    templateConfigurationList.Add(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4625(), StringTable.GetString4626(), TemplatePreset.COORD_3D_AllTrades, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, TemplateDiscipline.Coordination, advancedGraphics: AdvancedGraphicsSettings.HighQuality));
    // The MEP 3D view hides fifteen categories, so only what is left over stays visible. The array
    // size must equal its initializer count, so adding a name means changing 15 as well.
    templateConfigurationList.Add(ViewTemplateFactory.HideCategories(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4627(), StringTable.GetString4628(), TemplatePreset.COORD_3D_MEP, VisualStyle.ShadedWithEdges, new ShadowSettings(){ CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 45, SunAzimuth = 315.0, SunAltitude = 40.0 }, TemplateDiscipline.Coordination), new string[15]
    {
      StringTable.GetCachedString839(),
      StringTable.GetCachedString4273(),
      StringTable.GetCachedString842(),
      StringTable.GetCachedString4274(),
      StringTable.GetString1484(),
      StringTable.GetString1485(),
      StringTable.GetCachedString841(),
      StringTable.GetCachedString4276(),
      StringTable.GetCachedString4277(),
      StringTable.GetCachedString4282(),
      StringTable.GetCachedString4283(),
      StringTable.GetCachedString4301(),
      StringTable.GetCachedString4300(),
      StringTable.GetCachedString4288(),
      StringTable.GetCachedString4294()
    }));
    // Transparency 75 is applied to three categories first. ColorLineCategories then recolours one
    // category in StructureRed with 3 and 4, the same one the underground plan recolours.
    templateConfigurationList.Add(ViewTemplateFactory.ColorLineCategories(ViewTemplateFactory.TransparentCategories(ViewTemplateFactory.CreateDisciplineTemplate(StringTable.GetString4629(), StringTable.GetString4630(), TemplatePreset.COORD_3D_Underground, VisualStyle.ShadedWithEdges, new ShadowSettings(){ CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 55, SunAzimuth = 225.0, SunAltitude = 60.0 }, TemplateDiscipline.Coordination), 75, new string[3]
    {
      StringTable.GetCachedString4273(),
      StringTable.GetCachedString839(),
      StringTable.GetCachedString4288()
    }), ColorRGB.StructureRed, 3, 4, new string[1]
    {
      StringTable.GetCachedString4300()
    }));
    // The ceiling walkthrough starts from the interior lighting template and hides the same three
    // categories as the ceiling plan.
    templateConfigurationList.Add(ViewTemplateFactory.HideCategories(ViewTemplateFactory.CreateLightingTemplate(StringTable.GetString4631(), StringTable.GetString4632(), TemplatePreset.COORD_Walkthrough_Ceiling, VisualStyle.ShadedWithEdges, LightingSettings.Interior, TemplateDiscipline.Coordination), new string[3]
    {
      StringTable.GetCachedString842(),
      StringTable.GetCachedString4277(),
      StringTable.GetCachedString4278()
    }));
    // The MEP walkthrough applies transparency 60 to the four categories the shaft section
    // halftones.
    templateConfigurationList.Add(ViewTemplateFactory.TransparentCategories(ViewTemplateFactory.CreateLightingTemplate(StringTable.GetString4633(), StringTable.GetString4634(), TemplatePreset.COORD_Walkthrough_MEP, VisualStyle.ShadedWithEdges, LightingSettings.Interior, TemplateDiscipline.Coordination), 60, new string[4]
    {
      StringTable.GetCachedString839(),
      StringTable.GetCachedString4273(),
      StringTable.GetCachedString4274(),
      StringTable.GetCachedString842()
    }));
    // The full elevation is the only preset here that passes 100, and it is built by
    // CreateCoordinationView.
    templateConfigurationList.Add(ViewTemplateFactory.CreateCoordinationView(StringTable.GetString4635(), StringTable.GetString4636(), TemplatePreset.COORD_Elevation_Full, 100));
    // The list holds 13 presets, one for each Add above.
    return templateConfigurationList;
  }
}
