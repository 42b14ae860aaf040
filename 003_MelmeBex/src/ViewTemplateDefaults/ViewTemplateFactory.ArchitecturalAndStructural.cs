/*
 * Builds the two preset lists of the ViewTemplateFactory partial class, one for each discipline.
 * Each entry comes from a helper picked for the kind of view, which takes a pair of StringTable
 * strings, a TemplatePreset and, where the helper has room for them, a scale value, a
 * TemplateDetailLevel, a VisualStyle and shadow, sketch, graphics, lighting, phase or colour
 * settings. Some entries then pass the built configuration to ColorLineCategories, HideCategories
 * or TransparentCategories, and whatever that call returns is what goes into the list. Both
 * methods are private and static and keep no state. Every call builds a new list and new inline
 * settings objects.
 */
using System.Collections.Generic;
using App.Resources;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults
{
public static partial class ViewTemplateFactory
{
    // ================================================================
    // 8.2: CONFIGURACIONES PREDEFINIDAS
    // ================================================================
    
    private static List<ViewTemplateConfiguration> BuildArchitecturalTemplates()
    {
        // Entries keep the order written here: six floor plans, six elevations, four sections,
        // three details, three area plans, three ceiling plans, five 3D views and three
        // walkthroughs, 33 in all. Where an entry supplies nothing for a helper slot, it passes
        // null. In nested entries the inner call runs first: the furniture plan's
        // CreateFullTemplate result becomes the first argument of ColorLineCategories, followed by
        // ColorRGB.WoodBrown, 2, 3 and three category strings. Scale and detail move together,
        // from 100 with Coarse down to 5 with Fine. If any call inside the initializer throws, the
        // method returns no list.
        return new List<ViewTemplateConfiguration>
        {
            // Planta esquemática
            CreateFullTemplate(StringTable.GetString4379(), StringTable.GetString4380(), 
                TemplatePreset.ARQ_FloorPlan_Schematic, 100, TemplateDetailLevel.Coarse,
                VisualStyle.HiddenLine, new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, 
                    SilhouetteEdges = false, ShadowIntensity = 25, SunAzimuth = 315, SunAltitude = 55 },
                SketchSettings.HandDrawn, null,
                new[] { 
                    StringTable.GetCachedString4277(), StringTable.GetString1492(), 
                    StringTable.GetString1499(), StringTable.GetString1497() },
                null, null, false),
                    
            // Planta esquemática color
            CreateFullTemplate(StringTable.GetString4381(), StringTable.GetString4382(), 
                TemplatePreset.ARQ_FloorPlan_SchematicColor, 100, TemplateDetailLevel.Medium,
                VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, null, null, null,
                new[] { StringTable.GetCachedString4277(), StringTable.GetCachedString4278() },
                null, false),
                
            // Planta realista (3D render)
            CreateFullTemplate(StringTable.GetString4383(), StringTable.GetString4384(), 
                TemplatePreset.ARQ_FloorPlan_Realistic, 100, TemplateDetailLevel.Fine,
                VisualStyle.Realistic, ShadowSettings.Dramatic, null,
                AdvancedGraphicsSettings.HighQuality, null, null, null, true),
                
            // Planta construcción
            CreateFullTemplate(StringTable.GetString4385(), StringTable.GetString4386(), 
                TemplatePreset.ARQ_FloorPlan_Construction, 50, TemplateDetailLevel.Medium,
                VisualStyle.HiddenLine, null, null, null, DisciplineCategories.HideInConstruction,
                null, PhaseSettings.NewOnly, true),
                
            // Planta mobiliario
            ColorLineCategories(CreateFullTemplate(StringTable.GetString4387(), StringTable.GetString4388(), 
                TemplatePreset.ARQ_FloorPlan_Furniture, 50, TemplateDetailLevel.Medium,
                VisualStyle.HiddenLine, new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, 
                    SilhouetteEdges = false, ShadowIntensity = 30, SunAzimuth = 270, SunAltitude = 60 },
                null, null, null, null, null, false),
                ColorRGB.WoodBrown, 2, 3,
                new[] { StringTable.GetCachedString4277(), StringTable.GetCachedString4278(), StringTable.GetCachedString4279() }),
                
            // Plantas acabados
            CreateFullTemplate(StringTable.GetString4389(), StringTable.GetString4390(), 
                TemplatePreset.ARQ_FloorPlan_Finishes, 50, TemplateDetailLevel.Fine,
                VisualStyle.ShadedWithEdges, new ShadowSettings { CastShadows = false, ShowAmbientShadows = true,
                    SilhouetteEdges = false, ShadowIntensity = 20, SunAzimuth = 315, SunAltitude = 45 },
                null, null, null, null, null, true),
                
            // Alzados esquema exterior
            CreateGraphicsTemplate(StringTable.GetString4391(), StringTable.GetString4392(), 
                TemplatePreset.ARQ_Elevation_Exterior_Schematic, 100, TemplateDetailLevel.Coarse,
                VisualStyle.HiddenLine, new ShadowSettings { CastShadows = true, ShowAmbientShadows = true,
                    SilhouetteEdges = true, ShadowIntensity = 35, SunAzimuth = 315, SunAltitude = 45 },
                CreateAdvancedGraphics(null), false),
                
            // Alzados materiales exterior
            CreateGraphicsTemplate(StringTable.GetString4393(), StringTable.GetString4394(), 
                TemplatePreset.ARQ_Elevation_Exterior_Materials, 50, TemplateDetailLevel.Medium,
                VisualStyle.ShadedWithEdges, ShadowSettings.Architectural,
                CreateAdvancedGraphics(AdvancedGraphicsSettings.HighQuality), true),
                
            // Alzados render exterior
            CreateGraphicsTemplate(StringTable.GetString4395(), StringTable.GetString4396(), 
                TemplatePreset.ARQ_Elevation_Exterior_Realistic, 100, TemplateDetailLevel.Fine,
                VisualStyle.Realistic, ShadowSettings.Dramatic,
                AdvancedGraphicsSettings.Presentation, true),
                
            // Alzados interior técnica
            HideCategories(CreateGraphicsTemplate(StringTable.GetString4397(), StringTable.GetString4398(), 
                TemplatePreset.ARQ_Elevation_Interior_Technical, 50, TemplateDetailLevel.Medium,
                VisualStyle.HiddenLine, null, null, false),
                new[] { StringTable.GetCachedString4277(), StringTable.GetCachedString4278(), StringTable.GetCachedString4280() }),
                
            // Alzados interior mobiliario
            ColorLineCategories(CreateGraphicsTemplate(StringTable.GetString4399(), StringTable.GetString4400(), 
                TemplatePreset.ARQ_Elevation_Interior_Furniture, 50, TemplateDetailLevel.Fine,
                VisualStyle.HiddenLine, new ShadowSettings { CastShadows = false, ShowAmbientShadows = true,
                    SilhouetteEdges = false, ShadowIntensity = 25, SunAzimuth = 180, SunAltitude = 50 },
                null, false),
                ColorRGB.WoodBrown, 2, 3,
                new[] { StringTable.GetCachedString4277(), StringTable.GetCachedString4278(), StringTable.GetCachedString4279() }),
                
            // Alzados interior acabados
            CreateGraphicsTemplate(StringTable.GetString4401(), StringTable.GetString4402(), 
                TemplatePreset.ARQ_Elevation_Interior_Finishes, 25, TemplateDetailLevel.Fine,
                VisualStyle.ShadedWithEdges, new ShadowSettings { CastShadows = false, ShowAmbientShadows = true,
                    SilhouetteEdges = false, ShadowIntensity = 15, SunAzimuth = 315, SunAltitude = 45 },
                null, true),
                
            // Secciones esquema
            CreateArchitecturalTemplate(StringTable.GetString4403(), StringTable.GetString4404(), 
                TemplatePreset.ARQ_Section_Schematic, 100, TemplateDetailLevel.Coarse,
                VisualStyle.ShadedWithEdges, ShadowSettings.Architectural,
                SketchSettings.HandDrawn, null, false),
                
            // Secciones arquitectónicas
            CreateArchitecturalTemplate(StringTable.GetString4405(), StringTable.GetString4406(), 
                TemplatePreset.ARQ_Section_Architectural, 50, TemplateDetailLevel.Medium,
                VisualStyle.HiddenLine, null, null, null, false),
                
            // Secciones construcción
            CreateArchitecturalTemplate(StringTable.GetString4407(), StringTable.GetString4408(), 
                TemplatePreset.ARQ_Section_Construction, 50, TemplateDetailLevel.Medium,
                VisualStyle.HiddenLine, null, null, PhaseSettings.NewOnly, true),
                
            // Secciones detalle constructivo
            CreateArchitecturalTemplate(StringTable.GetString4409(), StringTable.GetString4410(), 
                TemplatePreset.ARQ_Section_Detailed, 20, TemplateDetailLevel.Fine,
                VisualStyle.HiddenLine, null, null, null, true),
                
            // Detalle constructivo
            CreateArchitectureView(StringTable.GetString4411(), StringTable.GetString4412(), 
                TemplatePreset.ARQ_Detail_Constructive, 10, TemplateDetailLevel.Fine, true),
                
            // Detalle montaje
            CreateArchitectureView(StringTable.GetString4413(), StringTable.GetString4414(), 
                TemplatePreset.ARQ_Detail_Assembly, 5, TemplateDetailLevel.Fine, true),
                
            // Detalle acabado
            CreateArchitectureView(StringTable.GetString4415(), StringTable.GetString4416(), 
                TemplatePreset.ARQ_Detail_Finish, 5, TemplateDetailLevel.Fine, true),
                
            // Planos de área - superficie útil
            CreateAreaTemplate(StringTable.GetString4417(), StringTable.GetString4418(), 
                TemplatePreset.ARQ_Area_Usable, 100, TemplateDetailLevel.Coarse),
                
            // Planos de área - superficie construida
            CreateAreaTemplate(StringTable.GetString4419(), StringTable.GetString4420(), 
                TemplatePreset.ARQ_Area_Gross, 100, TemplateDetailLevel.Coarse),
                
            // Planos de área - superficie alquilable
            CreateAreaTemplate(StringTable.GetString4421(), StringTable.GetString4422(), 
                TemplatePreset.ARQ_Area_Rental, 100, TemplateDetailLevel.Coarse),
                
            // Planos techo - reflejado
            CreatePlanTemplate(StringTable.GetString4423(), StringTable.GetString4424(), 
                TemplatePreset.ARQ_Ceiling_Reflected, 50, TemplateDetailLevel.Medium),
                
            // Planos techo - iluminación
            CreatePlanTemplate(StringTable.GetString4425(), StringTable.GetString4426(), 
                TemplatePreset.ARQ_Ceiling_Lighting, 50, TemplateDetailLevel.Medium),
                
            // Planos techo - instalaciones
            CreatePlanTemplate(StringTable.GetString4427(), StringTable.GetString4428(), 
                TemplatePreset.ARQ_Ceiling_HVAC, 50, TemplateDetailLevel.Medium),
                
            // 3D Isométrico ligero
            CreateDisciplineTemplate(StringTable.GetString4429(), StringTable.GetString4430(), 
                TemplatePreset.ARQ_3D_Isometric, VisualStyle.ShadedWithEdges, 
                ShadowSettings.Architectural, TemplateDiscipline.Architecture,
                null, null, AdvancedGraphicsSettings.HighQuality, null, null),
                
            // 3D Perspectiva render
            CreateDisciplineTemplate(StringTable.GetString4431(), StringTable.GetString4432(), 
                TemplatePreset.ARQ_3D_Perspective, VisualStyle.Realistic, 
                ShadowSettings.Dramatic, TemplateDiscipline.Architecture,
                null, null, AdvancedGraphicsSettings.Presentation,
                EntourageSettings.Full,
                BackgroundSettings.Sky),
                
            // 3D Interior
            CreateDisciplineTemplate(StringTable.GetString4433(), StringTable.GetString4434(), 
                TemplatePreset.ARQ_3D_Interior, VisualStyle.Realistic, 
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true,
                    SilhouetteEdges = false, ShadowIntensity = 55, SunAzimuth = 180, SunAltitude = 30 },
                TemplateDiscipline.Architecture,
                null, LightingSettings.Interior,
                AdvancedGraphicsSettings.HighQuality, null, null),
                
            // 3D Exterior
            CreateDisciplineTemplate(StringTable.GetString4435(), StringTable.GetString4436(), 
                TemplatePreset.ARQ_3D_Exterior, VisualStyle.Realistic, 
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true,
                    SilhouetteEdges = true, ShadowIntensity = 60, SunAzimuth = 225, SunAltitude = 25 },
                TemplateDiscipline.Architecture,
                null, LightingSettings.Exterior,
                AdvancedGraphicsSettings.Presentation,
                EntourageSettings.Full,
                BackgroundSettings.Sky),
                
            // 3D Section Box
            CreateDisciplineTemplate(StringTable.GetString4437(), StringTable.GetString4438(), 
                TemplatePreset.ARQ_3D_SectionBox, VisualStyle.ShadedWithEdges, 
                ShadowSettings.Architectural, TemplateDiscipline.Architecture,
                null, null, null, null, null),
                
            // Recorrido virtual exterior
            CreateLightingTemplate(StringTable.GetString4439(), StringTable.GetString4440(), 
                TemplatePreset.ARQ_Walkthrough_Exterior, VisualStyle.Realistic, 
                LightingSettings.Exterior, TemplateDiscipline.Architecture,
                EntourageSettings.Full, BackgroundSettings.Sky,
                CreateShadowSettings(45, 180, 60, false),
                AdvancedGraphicsSettings.HighQuality),
                
            // Recorrido virtual interior
            CreateLightingTemplate(StringTable.GetString4441(), StringTable.GetString4442(), 
                TemplatePreset.ARQ_Walkthrough_Interior, VisualStyle.Realistic, 
                LightingSettings.Interior, TemplateDiscipline.Architecture,
                null, null,
                CreateShadowSettings(40, 180, 35, false),
                null),
                
            // Recorrido marketing
            CreateLightingTemplate(StringTable.GetString4443(), StringTable.GetString4444(), 
                TemplatePreset.ARQ_Walkthrough_Marketing, VisualStyle.Realistic, 
                new LightingSettings { Scheme = LightingScheme.ExteriorSun, SunEnabled = true, Exposure = 2.0 }, 
                TemplateDiscipline.Architecture,
                EntourageSettings.Full, BackgroundSettings.Sky,
                CreateShadowSettings(75, 250, 12, true),
                AdvancedGraphicsSettings.Presentation)
        };
    }
    
    /// <summary>
    /// Produces the structure list in the same way as BuildArchitecturalTemplates: four floor
    /// plans, three elevations, four sections, four details, four 3D views and one walkthrough, 20
    /// entries in that order. The plan entries go through CreateStructuralTemplate with a ColorRGB
    /// structure colour. Only the foundation and anchor plans pass ViewRangeSettings.Foundation;
    /// the framing and reinforcement plans pass null in that slot. The 3D entries pass
    /// TemplateDiscipline.Structure followed by a ColorRGB value, in the same argument position
    /// where the architectural 3D entries pass null.
    /// </summary>
    private static List<ViewTemplateConfiguration> BuildStructuralTemplates()
    {
        // The 3D reinforcement entry nests two wrappers. CreateDisciplineTemplate builds the
        // configuration, and TransparentCategories receives it with 65 and Hormigon.
        // ColorLineCategories then receives that result with ColorRGB.StructureRed, 3, 3 and two
        // category strings, so the transparency call always runs before the colour call. The 3D
        // foundation entry uses TransparentCategories alone, with 70 and three category strings.
        // The framing entry uses HideCategories with three category strings. Detail scales are 5
        // or 10 and section scales run from 50 down to 20, each entry with its own bool. The
        // closing walkthrough passes null for its last four arguments.
        return new List<ViewTemplateConfiguration>
        {
            // Cimentación planta
            CreateStructuralTemplate(StringTable.GetString4445(), StringTable.GetString4446(), 
                TemplatePreset.EST_FloorPlan_Foundation, 50, TemplateDetailLevel.Medium,
                ColorRGB.StructureRed, ViewRangeSettings.Foundation, false),
                
            // Estructura entramado
            CreateStructuralTemplate(StringTable.GetString4447(), StringTable.GetString4448(), 
                TemplatePreset.EST_FloorPlan_Framing, 50, TemplateDetailLevel.Medium,
                ColorRGB.StructureBrown, null, false),
                
            // Estructura armado
            CreateStructuralTemplate(StringTable.GetString4449(), StringTable.GetString4450(), 
                TemplatePreset.EST_FloorPlan_Reinforcement, 25, TemplateDetailLevel.Fine,
                ColorRGB.StructureRed, null, false),
                
            // Estructura anclajes
            CreateStructuralTemplate(StringTable.GetString4451(), StringTable.GetString4452(), 
                TemplatePreset.EST_FloorPlan_Anchor, 25, TemplateDetailLevel.Fine,
                ColorRGB.StructureBrown, ViewRangeSettings.Foundation, false),
                
            // Alzados estructura entramado
            CreateElevationTemplate(StringTable.GetString4453(), StringTable.GetString4454(), 
                TemplatePreset.EST_Elevation_Frame, 50, TemplateDetailLevel.Medium),
                
            // Alzados estructura arriostramientos
            CreateElevationTemplate(StringTable.GetString4455(), StringTable.GetString4456(), 
                TemplatePreset.EST_Elevation_Brace, 50, TemplateDetailLevel.Medium),
                
            // Alzados estructura armado
            CreateElevationTemplate(StringTable.GetString4457(), StringTable.GetString4458(), 
                TemplatePreset.EST_Elevation_Reinforcement, 25, TemplateDetailLevel.Fine),
                
            // Secciones estructura general
            CreateSectionTemplate(StringTable.GetString4459(), StringTable.GetString4460(), 
                TemplatePreset.EST_Section_General, 50, TemplateDetailLevel.Medium, false),
                
            // Secciones cimentación
            CreateSectionTemplate(StringTable.GetString4461(), StringTable.GetString4462(), 
                TemplatePreset.EST_Section_Foundation, 25, TemplateDetailLevel.Fine, true),
                
            // Secciones viga
            CreateSectionTemplate(StringTable.GetString4463(), StringTable.GetString4464(), 
                TemplatePreset.EST_Section_Beam, 20, TemplateDetailLevel.Fine, true),
                
            // Secciones pilar
            CreateSectionTemplate(StringTable.GetString4465(), StringTable.GetString4466(), 
                TemplatePreset.EST_Section_Column, 20, TemplateDetailLevel.Fine, true),
                
            // Detalle uniones
            CreateStructureView(StringTable.GetString4467(), StringTable.GetString4468(), 
                TemplatePreset.EST_Detail_Connection, 5, TemplateDetailLevel.Fine, true),
                
            // Detalle armado
            CreateStructureView(StringTable.GetString4469(), StringTable.GetString4470(), 
                TemplatePreset.EST_Detail_Reinforcement, 5, TemplateDetailLevel.Fine, false),
                
            // Detalle cimentación
            CreateStructureView(StringTable.GetString4471(), StringTable.GetString4472(), 
                TemplatePreset.EST_Detail_Foundation, 10, TemplateDetailLevel.Fine, true),
                
            // Detalle anclajes
            CreateStructureView(StringTable.GetString4473(), StringTable.GetString4474(), 
                TemplatePreset.EST_Detail_Anchor, 5, TemplateDetailLevel.Fine, false),
                
            // 3D Total
            CreateDisciplineTemplate(StringTable.GetString4475(), StringTable.GetString4476(), 
                TemplatePreset.EST_3D_Full, VisualStyle.ShadedWithEdges, 
                ShadowSettings.Architectural, TemplateDiscipline.Structure, ColorRGB.StructureRed,
                null, AdvancedGraphicsSettings.HighQuality, null, null),
                
            // 3D Estructura entramado
            HideCategories(CreateDisciplineTemplate(StringTable.GetString4477(), StringTable.GetString4478(), 
                TemplatePreset.EST_3D_Framing, VisualStyle.ShadedWithEdges, 
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true,
                    SilhouetteEdges = true, ShadowIntensity = 45, SunAzimuth = 315, SunAltitude = 40 },
                TemplateDiscipline.Structure, ColorRGB.StructureBrown,
                null, null, null, null),
                new[] { StringTable.GetCachedString4300(), StringTable.GetCachedString4303(), StringTable.GetCachedString4305() }),
                
            // 3D Cimentación
            TransparentCategories(CreateDisciplineTemplate(StringTable.GetString4479(), StringTable.GetString4480(), 
                TemplatePreset.EST_3D_Foundation, VisualStyle.ShadedWithEdges, 
                ShadowSettings.Dramatic, TemplateDiscipline.Structure, ColorRGB.StructureRed,
                null, null, null, null),
                70, new[] { StringTable.GetCachedString4283(), StringTable.GetCachedString4301(), StringTable.GetCachedString4306() }),
                
            // 3D Reinforcement
            ColorLineCategories(TransparentCategories(CreateDisciplineTemplate(StringTable.GetString4481(), StringTable.GetString4482(), 
                TemplatePreset.EST_3D_Reinforcement, VisualStyle.ShadedWithEdges, 
                new ShadowSettings { CastShadows = true, ShowAmbientShadows = true,
                    SilhouetteEdges = true, ShadowIntensity = 50, SunAzimuth = 270, SunAltitude = 35 },
                TemplateDiscipline.Structure, ColorRGB.StructureRed,
                null, null, null, null),
                65, Hormigon),
                ColorRGB.StructureRed, 3, 3,
                new[] { StringTable.GetCachedString4303(), StringTable.GetCachedString4305() }),
                
            // Recorrido estructura
            CreateLightingTemplate(StringTable.GetString4483(), StringTable.GetString4484(), 
                TemplatePreset.EST_Walkthrough_Structure, VisualStyle.ShadedWithEdges, 
                LightingSettings.Exterior, TemplateDiscipline.Structure,
                null, null, null, null)
        };
    }
}
}
