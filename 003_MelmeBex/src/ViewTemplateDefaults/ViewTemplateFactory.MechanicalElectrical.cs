/*
 * Assembles two ordered lists of view-template configurations, one for mechanical work (air ducts,
 * equipment, plumbing) and one for electrical work, by nesting calls to the factory's helpers.
 * Each entry starts from a base creator such as CreateLineColorTemplate or
 * CreateDisciplineHiddenView. Its result is passed outward through wrappers like
 * AddClassifiedFilters, ApplyFocusCategories or HalftoneCategories, so the innermost call runs
 * first and the outermost last. The shared category arrays are indexed directly, so their lengths
 * are a precondition of both methods. Each method builds a new list whose order is the order of
 * its Add calls.
 */
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.ViewTemplates;

namespace ViewTemplateDefaults
{
    public static partial class ViewTemplateFactory
    {
        /// <summary>
        /// Genera todas las plantillas MEC configuradas.
        /// </summary>
        private static List<ViewTemplateConfiguration> BuildMechanicalTemplates()
        {
            // A new list is created on every call, so no two callers share a list instance, and
            // the sequence of Add calls below fixes the order of the returned mechanical
            // templates. AireSuministro needs at least three entries and RedDeAire at least five.
            // An index past the end of either array throws IndexOutOfRangeException before any
            // list is returned.
            var list = new List<ViewTemplateConfiguration>();

            // ═══ FILTROS POR SISTEMA ═══

            // DUCTOS DE SUMINISTRO (Impulsión)
            list.Add(
                HalftoneCategories(
                    AddClassifiedFilters(
                        CreateLineColorTemplate(
                            "DUCTOS SUMINISTRO",
                            "CLIMA AUX_FILTRO_SUMINISTRO",
                            TemplatePreset.MEC_FloorPlan_Supply,
                            50,
                            TemplateDiscipline.Mechanical,
                            ColorRGB.MechanicalGreen,
                            DisciplineCategories.Mechanical),
                        CommonWorkSets.InstalacionesSuministro,
                        RedDeAire,
                        ColorRGB.MechanicalGreen,
                        AireSuministro,
                        CommonWorkSets.InstalacionesSuministro),
                    new[] { AireSuministro[0] }));

            // DUCTOS DE RETORNO (Retorno/Extracción simple)
            list.Add(
                HalftoneCategories(
                    AddClassifiedFilters(
                        CreateLineColorTemplate(
                            "DUCTOS RETORNO",
                            "CLIMA AUX_FILTRO_RETORNO",
                            TemplatePreset.MEC_FloorPlan_Return,
                            50,
                            TemplateDiscipline.Mechanical,
                            ColorRGB.MechanicalCyan,
                            DisciplineCategories.Mechanical),
                        CommonWorkSets.InstalacionesRetorno,
                        RedDeAire,
                        ColorRGB.MechanicalCyan,
                        AireRetorno,
                        CommonWorkSets.InstalacionesSuministro),
                    new[] { AireSuministro[0] }));

            // DUCTOS DE EXTRACCIÓN (Baños/Cocinas)
            list.Add(
                HalftoneCategories(
                    AddClassifiedFilters(
                        CreateLineColorTemplate(
                            "DUCTOS EXTRACCIÓN",
                            "CLIMA AUX_FILTRO_EXTRACCIÓN",
                            TemplatePreset.MEC_FloorPlan_Exhaust,
                            50,
                            TemplateDiscipline.Mechanical,
                            ColorRGB.MechanicalOrange,
                            DisciplineCategories.Mechanical),
                        CommonWorkSets.InstalacionesExtraccion,
                        RedDeAire,
                        ColorRGB.MechanicalOrange,
                        AireExtraccion,
                        CommonWorkSets.InstalacionesSuministro),
                    new[] { AireSuministro[0] }));

            // EQUIPOS
            list.Add(
                ApplyFocusCategories(
                    CreateLineColorTemplate(
                        "EQUIPOS",
                        "CLIMA AUX_EQUIPOS",
                        TemplatePreset.MEC_FloorPlan_Equipment,
                        50,
                        TemplateDiscipline.Mechanical,
                        ColorRGB.MechanicalGreen,
                        DisciplineCategories.Mechanical),
                    DisciplineCategories.Mechanical,
                    ColorRGB.MechanicalGreen,
                    new[] { AireSuministro[0], AireSuministro[1] }));

            // ═══ ALZADOS ═══
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineView(
                        "ALZADO EQUIPOS",
                        "CLIMA_ELEVACION",
                        TemplatePreset.MEC_Elevation_Equipment,
                        50,
                        TemplateDiscipline.Mechanical,
                        ColorRGB.MechanicalGreen),
                    DisciplineCategories.Mechanical,
                    ColorRGB.MechanicalGreen,
                    new[] { AireSuministro[0], AireSuministro[1] }));

            // Unlike the equipment elevation above, the focus set is the whole RedDeAire array
            // rather than picked entries. The cyan colour is passed both to the base view and
            // again to ApplyFocusCategories, so the base and focus colours agree.
            list.Add(
                ApplyFocusCategories(CreateDisciplineView(
                    "ALZADO DUCTOS",
                    "CLIMA_ELEVACION_DUCTOS",
                    TemplatePreset.MEC_Elevation_Duct,
                    50,
                    TemplateDiscipline.Mechanical,
                    ColorRGB.MechanicalCyan),
                        DisciplineCategories.Mechanical,
                        ColorRGB.MechanicalCyan,
                        RedDeAire));

            // ═══ SECCIONES ═══
            list.Add(CreateDisciplineTemplate(
                "SECCION GENERAL",
                "CLIMA_SEC_GENERAL",
                TemplatePreset.MEC_Section_General,
                50,
                TemplateDiscipline.Mechanical,
                ColorRGB.MechanicalGreen));

            // The fourth argument drops to 25 from the 50 of the general section above. This
            // section also passes through ApplyFocusCategories with the full RedDeAire array,
            // while the general section keeps only its base template.
            list.Add(
                ApplyFocusCategories(CreateDisciplineTemplate(
                    "SECCION PATINILLO",
                    "CLIMA_SEC_PATINILLO",
                    TemplatePreset.MEC_Section_Riser,
                    25,
                    TemplateDiscipline.Mechanical,
                    ColorRGB.MechanicalGreen),
                        DisciplineCategories.Mechanical,
                        ColorRGB.MechanicalCyan,
                        RedDeAire));

            // Three layers run in order: CreateDisciplineTemplate builds the base,
            // SetFineDetailLevel receives that result, and ApplyFocusCategories receives what
            // SetFineDetailLevel returns. Swapping the two wrappers changes which one works on the
            // other's output. The focus set is the first two AireSuministro entries.
            list.Add(
                ApplyFocusCategories(
                    SetFineDetailLevel(
                        CreateDisciplineTemplate(
                            "SECCION CUARTO MECÁNICO",
                            "CLIMA_SEC_CUARTO_MECANICO",
                            TemplatePreset.MEC_Section_Mechanical_Room,
                            25,
                            TemplateDiscipline.Mechanical,
                            ColorRGB.MechanicalGreen)),
                        DisciplineCategories.Mechanical,
                        ColorRGB.MechanicalGreen,
                        new[] { AireSuministro[0], AireSuministro[1] }));

            // ═══ DETALLES ═══
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineHiddenView(
                        "DETALLE CONEXIÓN",
                        "CLIMA AUX_DETALLE_CONEXION",
                        TemplatePreset.MEC_Detail_Connection,
                        10,
                        TemplateDiscipline.Mechanical),
                    DisciplineCategories.Mechanical,
                    ColorRGB.MechanicalGreen,
                    new[] { RedDeAire[0], RedDeAire[1] }));

            // CreateDisciplineHiddenView takes no colour argument, so colour reaches detail
            // templates only through ApplyFocusCategories. Here only the first AireSuministro
            // entry is in focus, while the connection detail above focuses the first two RedDeAire
            // entries.
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineHiddenView(
                        "DETALLE EQUIPO",
                        "CLIMA AUX_DETALLE_EQUIPOS",
                        TemplatePreset.MEC_Detail_Equipment,
                        10,
                        TemplateDiscipline.Mechanical),
                    DisciplineCategories.Mechanical,
                    ColorRGB.MechanicalGreen,
                    new[] { AireSuministro[0] }));

            // HalftoneCategories wraps the already focused template, so it runs after the focus
            // step. Its array names OST_Ceilings, Revit's built-in ceilings category. The fourth
            // argument is 5, the smallest value used in the mechanical list.
            list.Add(
                HalftoneCategories(
                    ApplyFocusCategories(
                        CreateDisciplineHiddenView(
                            "DETALLE DIFUSOR",
                            "CLIMA AUX_DETALLE_DIFUSOR",
                            TemplatePreset.MEC_Detail_Diffuser,
                            5,
                            TemplateDiscipline.Mechanical),
                        DisciplineCategories.Mechanical,
                        ColorRGB.MechanicalGreen,
                        new[] { AireSuministro[2] }),
                    new[] { "OST_Ceilings" }));

            // ═══ SISTEMAS — PLANOS DE CIELORRASO ═══
            list.Add(
                ColorLineCategories(
                    HideCategories(
                        CreateDisciplineColoredView("SPD IMPULSIÓN", "CLIMA_SPD_IMPULSION", TemplatePreset.MEC_Ceiling_Diffusers, 50, TemplateDiscipline.Mechanical, ColorRGB.MechanicalGreen),
                        new[] { RedDeAire[2], RedDeAire[0], RedDeAire[1], RedDeAire[4] }),
                    ColorRGB.MechanicalGreen,
                    3,
                    4,
                    new[] { AireSuministro[2] }));
            // SPD IMPULSIÓN above first passes through HideCategories with RedDeAire entries 2, 0,
            // 1 and 4, which is why RedDeAire needs five entries. This view skips that step and
            // goes straight to ColorLineCategories, with the same pair 3 and 4 and the same single
            // category AireSuministro[2].
            list.Add(
                ColorLineCategories(
                    CreateDisciplineColoredView("SPD RETORNO", "CLIMA_SPD_RETORNO", TemplatePreset.MEC_Ceiling_Distribution, 50, TemplateDiscipline.Mechanical, ColorRGB.MechanicalCyan),
                    ColorRGB.MechanicalCyan,
                    3,
                    4,
                    new[] { AireSuministro[2] }));

            // ═══ VISTAS 3D ═══
            list.Add(CreateDisciplineTemplate("3D GENERAL", "CLIMA 3D_MEC_GENERAL", TemplatePreset.MEC_3D_Full, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, TemplateDiscipline.Mechanical, ColorRGB.MechanicalGreen, null, AdvancedGraphicsSettings.HighQuality, null, null));
            // 3D templates use an eleven-argument overload of CreateDisciplineTemplate that takes
            // a visual style and a ShadowSettings object instead of the numeric fourth argument.
            // Here the settings are built inline (silhouette edges on, intensity 40, azimuth 315,
            // altitude 45) rather than taken from the shared ShadowSettings.Architectural preset
            // used by 3D GENERAL. TransparentCategories then applies 60 to the first
            // AireSuministro entry.
            list.Add(
                TransparentCategories(
                    CreateDisciplineTemplate("3D DUCTOS", "CLIMA 3D_DUCTOS", TemplatePreset.MEC_3D_Ducts, VisualStyle.ShadedWithEdges,
                        new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 40, SunAzimuth = 315, SunAltitude = 45 },
                        TemplateDiscipline.Mechanical, ColorRGB.MechanicalCyan, null, null, null, null),
                    60,
                    new[] { AireSuministro[0] }));

            // Same pattern as 3D DUCTOS, but with silhouette edges off, intensity 50, azimuth 225
            // and altitude 35. The value 60 is applied to the whole RedDeAire array instead of one
            // entry.
            list.Add(
                TransparentCategories(
                    CreateDisciplineTemplate("3D EQUIPOS", "CLIMA 3D_EQUIPOS", TemplatePreset.MEC_3D_Equipment, VisualStyle.ShadedWithEdges,
                        new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = false, ShadowIntensity = 50, SunAzimuth = 225, SunAltitude = 35 },
                        TemplateDiscipline.Mechanical, ColorRGB.MechanicalGreen, null, null, null, null),
                    60,
                    RedDeAire));

            // The walkthrough comes from CreateLightingTemplate with the shared
            // LightingSettings.Interior preset and four nulls. No wrapper is applied to its
            // result, so this entry sets no focus, halftone or transparent categories.
            list.Add(
                CreateLightingTemplate("3D CUARTO MECÁNICO", "CLIMA 3D_JUEGO_CUARTO_MECANICO", TemplatePreset.MEC_Walkthrough_MechanicalRoom, VisualStyle.ShadedWithEdges,
                    LightingSettings.Interior, TemplateDiscipline.Mechanical, null, null, null, null));

            // ═══ PLOMERÍA / FONTANERÍA ═══
            list.Add(
                AddClassifiedFilters(
                    CreateLineColorTemplate(
                        "SISTEMA FONTANERÍA",
                        "FONTANERIA AUX_TUBERIA_ALIMENTACION",
                        TemplatePreset.MEC_FloorPlan_Piping,
                        50,
                        TemplateDiscipline.Mechanical,
                        ColorRGB.MechanicalCyan,
                        DisciplineCategories.Plumbing),
                    CommonWorkSets.InstalacionesFontaneria,
                    RedDeTuberia,
                    ColorRGB.MechanicalCyan,
                    Hidronica,
                    CommonWorkSets.InstalacionesSuministro));

            // The list comes back in insertion order, with the plumbing plan last. That plan
            // reuses the classified-filter path of the air plans, with
            // DisciplineCategories.Plumbing as base categories and RedDeTuberia and Hidronica as
            // the filter sets. Unlike the air plans, it has no HalftoneCategories step.
            return list;
        }

        /// <summary>
        /// Genera todas las plantillas ELE configuradas.
        /// </summary>
        private static List<ViewTemplateConfiguration> BuildElectricalTemplates()
        {
            // As in the mechanical builder, a fresh list collects the electrical templates in Add
            // order. Most electrical focus sets are literal category names such as EL_Luminarias
            // or EL_Tableros, passed as plain strings with no check in this method.
            var list = new List<ViewTemplateConfiguration>();

            // ═══ VISTAS EN PLANTA ═══
            list.Add(
                ApplyFocusCategories(
                    CreateLineColorTemplate(
                        "ILUMINACIÓN",
                        "ELE AUX_ILUMINACION",
                        TemplatePreset.ELE_FloorPlan_Lighting,
                        50,
                        TemplateDiscipline.Electrical,
                        ColorRGB.ElectricalYellow,
                        DisciplineCategories.Electrical),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalYellow,
                    new[] { "EL_Luminarias", "EL_Interruptores" }));

            // The power plan has the same shape as the lighting plan, with ElectricalOrange in
            // both colour positions and EL_TomasCorriente and EL_Tableros as the focus set.
            list.Add(
                ApplyFocusCategories(
                    CreateLineColorTemplate(
                        "TOMACORRIENTES",
                        "ELE AUX_TOMACORRIENTES",
                        TemplatePreset.ELE_FloorPlan_Power,
                        50,
                        TemplateDiscipline.Electrical,
                        ColorRGB.ElectricalOrange,
                        DisciplineCategories.Electrical),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalOrange,
                    new[] { "EL_TomasCorriente", "EL_Tableros" }));

            // The focus set here is the shared BajaTension array instead of a literal list, so
            // editing that array also changes every other entry that uses it.
            list.Add(
                ApplyFocusCategories(
                    CreateLineColorTemplate(
                        "BAJA TENSIÓN",
                        "ELE AUX_COMUNICACIONES",
                        TemplatePreset.ELE_FloorPlan_LowVoltage,
                        50,
                        TemplateDiscipline.Electrical,
                        ColorRGB.ElectricalPurple,
                        DisciplineCategories.Electrical),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalPurple,
                    BajaTension));

            // ColorRGB.FireRed fills both colour positions, and the focus set holds a single name,
            // EL_DetectorHumos.
            list.Add(
                ApplyFocusCategories(
                    CreateLineColorTemplate(
                        "DETECCIÓN Y ALARMA",
                        "ELE AUX_DETECCION_INCENDIOS",
                        TemplatePreset.ELE_FloorPlan_FireAlarm,
                        50,
                        TemplateDiscipline.Electrical,
                        ColorRGB.FireRed,
                        DisciplineCategories.Electrical),
                    DisciplineCategories.Electrical,
                    ColorRGB.FireRed,
                    new[] { "EL_DetectorHumos" }));

            // ═══ ALZADOS ═══
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineView(
                        "ALZADO TABLEROS",
                        "ELE AUX_ELEVACION_TABLEROS",
                        TemplatePreset.ELE_Elevation_Panel,
                        25,
                        TemplateDiscipline.Electrical,
                        ColorRGB.ElectricalYellow),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalYellow,
                    new[] { "EL_Tableros" }));

            // This follows the duct elevation's pattern, with the whole Canalizacion array as the
            // focus set. The same array is reused by CARTELERA DE MEDIDORES and subtracted in 3D
            // CANALIZACIONES.
            list.Add(
                ApplyFocusCategories(CreateDisciplineView(
                    "ALZADO ACOMETIDAS",
                    "ELE AUX_ELEVACION_ACOMETIDAS",
                    TemplatePreset.ELE_Elevation_TrayRouting,
                    50,
                    TemplateDiscipline.Electrical,
                    ColorRGB.ElectricalOrange),
                        DisciplineCategories.Electrical,
                        ColorRGB.ElectricalOrange,
                        Canalizacion));

            // ═══ SECCIONES ═══
            list.Add(CreateDisciplineTemplate(
                "SECCIÓN DE CARGAS",
                "ELE_SEC_GENERAL",
                TemplatePreset.ELE_Section_General,
                50,
                TemplateDiscipline.Electrical,
                ColorRGB.ElectricalYellow));

            // This is built like the mechanical SECCION PATINILLO: a base template with 25 as its
            // fourth argument, passed straight to ApplyFocusCategories with a whole shared array,
            // here Canalizacion.
            list.Add(
                ApplyFocusCategories(
                CreateDisciplineTemplate(
                    "CARTELERA DE MEDIDORES",
                    "ELE AUX_SEC_CARTELERA_MEDIDORES",
                    TemplatePreset.ELE_Section_Riser,
                    25,
                    TemplateDiscipline.Electrical,
                    ColorRGB.ElectricalYellow),
                        DisciplineCategories.Electrical,
                        ColorRGB.ElectricalOrange,
                        Canalizacion));

            // Detail level is set before focus, as in SECCION CUARTO MECÁNICO, but the focus
            // narrows to EL_Tableros alone.
            list.Add(
                ApplyFocusCategories(
                    SetFineDetailLevel(
                    CreateDisciplineTemplate(
                        "SALA DE MÁQUINAS ELE",
                        "ELE AUX_SEC_SALA_MAQUINAS",
                        TemplatePreset.ELE_Section_ElectricalRoom,
                        25,
                        TemplateDiscipline.Electrical,
                        ColorRGB.ElectricalYellow)),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalYellow,
                    new[] { "EL_Tableros" }));

            // ═══ DETALLES ═══
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineHiddenView(
                        "DETALLE DE TABLERO",
                        "ELE AUX_DETALLE_TABLERO",
                        TemplatePreset.ELE_Detail_Panel,
                        10,
                        TemplateDiscipline.Electrical),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalYellow,
                    new[] { "EL_Tableros" }));

            // This four-name set is the widest literal focus list in the electrical builder.
            // EL_TomasCorriente is also in the power plan's focus set, so it is in focus in both
            // templates.
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineHiddenView(
                        "DETALLE DE CANALIZACIÓN",
                        "ELE AUX_DETALLE_CONDUCTO",
                        TemplatePreset.ELE_Detail_Connection,
                        5,
                        TemplateDiscipline.Electrical),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalOrange,
                    new[] { "EL_EnlacesEquipotencial", "EL_Terminales", "EL_Empalmes", "EL_TomasCorriente" }));

            // As in DETALLE DIFUSOR, halftone is applied last and targets only OST_Ceilings, after
            // EL_Luminarias has been put in focus.
            list.Add(
                HalftoneCategories(
                    ApplyFocusCategories(
                        CreateDisciplineHiddenView(
                            "DETALLE DE LUMINARIA Y TOMA",
                            "ELE AUX_DETALLE_ARTEFACTO",
                            TemplatePreset.ELE_Detail_Fixture,
                            5,
                            TemplateDiscipline.Electrical),
                        DisciplineCategories.Electrical,
                        ColorRGB.ElectricalYellow,
                        new[] { "EL_Luminarias" }),
                    new[] { "OST_Ceilings" }));

            // ═══ SISTEMAS — PLANOS DE CIELORRASO (RCP) ═══
            list.Add(
                ApplyFocusCategories(
                    CreateDisciplineColoredView("RCP ILUMINACIÓN", "ELE_RCP_ILUMINACION", TemplatePreset.ELE_Ceiling_Lighting, 50, TemplateDiscipline.Electrical, ColorRGB.ElectricalYellow),
                    DisciplineCategories.Electrical,
                    ColorRGB.ElectricalYellow,
                    new[] { "EL_Luminarias", "EL_Interruptores" }));
            // This is the only entry passed through ApplyStructureTemplate, which takes the
            // halftoned template as its sole argument. HalftoneCategories here targets
            // EL_Luminarias and EL_Interruptores, the two names that RCP ILUMINACIÓN above puts in
            // focus.
            list.Add(
                ApplyStructureTemplate(
                    HalftoneCategories(
                        CreateDisciplineColoredView(
                            "RCP DE EMERGENCIA",
                            "ELE_SPC_EMERGENCIA",
                            TemplatePreset.ELE_Ceiling_Emergency,
                            50,
                            TemplateDiscipline.Electrical,
                            ColorRGB.FireRed),
                        new[] { "EL_Luminarias", "EL_Interruptores" })));

            // ═══ VISTAS 3D ═══
            list.Add(CreateDisciplineTemplate("3D GENERAL ELÉCTRICO", "3D_ELE_GENERAL", TemplatePreset.ELE_3D_Full, VisualStyle.ShadedWithEdges, ShadowSettings.Architectural, TemplateDiscipline.Electrical, ColorRGB.ElectricalYellow, null, AdvancedGraphicsSettings.HighQuality, null, null));
            // Except removes the listed names from DisciplineCategories.Electrical, and ToArray
            // evaluates the query at once, so 60 goes to every electrical category except
            // EL_Luminarias and EL_Interruptores. For example, {EL_Luminarias, EL_Tableros,
            // EL_Tableros, EL_Terminales} becomes {EL_Tableros, EL_Terminales}, because Except
            // also drops duplicates.
            list.Add(
                TransparentCategories(
                    CreateDisciplineTemplate("3D LUMINARIAS", "3D_ELE_LUMINARIAS", TemplatePreset.ELE_3D_Lighting, VisualStyle.ShadedWithEdges,
                        new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = false, ShadowIntensity = 35, SunAzimuth = 315, SunAltitude = 50 },
                        TemplateDiscipline.Electrical, ColorRGB.ElectricalYellow, null, null, null, null),
                    60,
                    DisciplineCategories.Electrical.Except(new[] { "EL_Luminarias", "EL_Interruptores" }).ToArray()));

            // The same subtraction removes the whole Canalizacion array instead of two literals,
            // so those categories are the ones left out of the array passed to
            // TransparentCategories. A name in Canalizacion that is not in Electrical has no
            // effect.
            list.Add(
                TransparentCategories(
                    CreateDisciplineTemplate("3D CANALIZACIONES", "3D_ELE_CANALIZACION", TemplatePreset.ELE_3D_CableTrays, VisualStyle.ShadedWithEdges,
                        new ShadowSettings { CastShadows = true, ShowAmbientShadows = true, SilhouetteEdges = true, ShadowIntensity = 45, SunAzimuth = 225, SunAltitude = 40 },
                        TemplateDiscipline.Electrical, ColorRGB.ElectricalOrange, null, null, null, null),
                    60,
                    DisciplineCategories.Electrical.Except(Canalizacion).ToArray()));

            // This mirrors the mechanical walkthrough: CreateLightingTemplate with
            // LightingSettings.Interior and four nulls, and no wrapper on the result.
            list.Add(
                CreateLightingTemplate("3D SALA DE MÁQUINAS ELE", "3D_ELE_CUARTO_ELECTRICO", TemplatePreset.ELE_Walkthrough_ElectricalRoom, VisualStyle.ShadedWithEdges,
                    LightingSettings.Interior, TemplateDiscipline.Electrical, null, null, null, null));

            // ═══ PUESTA A TIERRA ═══
            list.Add(
                ApplyFocusCategories(
                    CreateLineColorTemplate(
                        "PUESTA A TIERRA",
                        "ELE AUX_TIERRA",
                        TemplatePreset.ELE_FloorPlan_Grounding,
                        50,
                        TemplateDiscipline.Electrical,
                        Tierra,
                        DisciplineCategories.Electrical),
                    DisciplineCategories.Electrical,
                    Tierra,
                    new[] { "EL_Terminales", "EL_Empalmes", "EL_Tableros" }));

            // The electrical entries are returned in insertion order, with the grounding plan
            // last. That plan passes Tierra in both colour positions and focuses EL_Terminales,
            // EL_Empalmes and EL_Tableros.
            return list;
        }
    }
}
