/*
 * Plain settings objects describe one view template: filter rules grouped into rule sets,
 * rule-based filters with graphic overrides, subcategory and workset overrides, and graphics,
 * entourage and view options, all gathered under ViewPropertiesSettings. Constructors reject null
 * required names and copy params arrays into fresh lists. Static factories and static preset
 * properties return new instances with common values filled in. DisciplineCategories supplies
 * fixed arrays of category display names per discipline, for showing, hiding or halftoning. Beyond
 * those checks and copies nothing here acts on a model; the objects only carry values.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.ViewTemplates
{
    #region Filter Rules

    /// <summary>
    /// One comparison between a named parameter and a text value. The value stays a string whatever
    /// the operator, so GreaterThan and LessThan also carry their operand as text.
    /// </summary>
    public sealed class FilterRule
    {
        /// <summary>
        /// Starts empty, so an instance made with the parameterless constructor never holds null
        /// here. Only the three-argument constructor checks the name.
        /// </summary>
        public string ParameterName { get; set; } = "";
        /// <summary>
        /// Equals is the operator when none is given.
        /// </summary>
        public FilterRuleOperator Operator { get; set; } = FilterRuleOperator.Equals;

        /// <summary>
        /// The HasValue and HasNoValue factories pass null here, and the constructor turns that
        /// null into an empty string.
        /// </summary>
        public string Value { get; set; } = "";

        /// <summary>
        /// Keeps the empty defaults; nothing checks the parameter name on this path.
        /// </summary>
        public FilterRule() { }
        /// <summary>
        /// The parameter name is required, but a null value is accepted and stored as empty, so the
        /// value-less operators can share this constructor.
        /// </summary>
        public FilterRule(string parameterName, FilterRuleOperator op, string value)
        {
            // A null name throws ArgumentNullException at once; an empty name passes.
            ParameterName = parameterName ?? throw new ArgumentNullException(nameof(parameterName));
            Operator = op;
            Value = value ?? "";
        }

        /// <summary>
        /// There is one shorthand factory per operator. Each goes through the checking constructor,
        /// so a null param throws here too.
        /// </summary>
        public static FilterRule Equals(string param, string value) => new FilterRule(param, FilterRuleOperator.Equals, value);
        public static FilterRule Contains(string param, string value) => new FilterRule(param, FilterRuleOperator.Contains, value);
        public static FilterRule GreaterThan(string param, string value) => new FilterRule(param, FilterRuleOperator.GreaterThan, value);
        public static FilterRule LessThan(string param, string value) => new FilterRule(param, FilterRuleOperator.LessThan, value);
        /// <summary>
        /// Example: HasValue("Mark") yields ParameterName "Mark", Operator HasValue and an empty
        /// Value, because the null passed here is coerced by the constructor.
        /// </summary>
        public static FilterRule HasValue(string param) => new FilterRule(param, FilterRuleOperator.HasValue, null);
        public static FilterRule HasNoValue(string param) => new FilterRule(param, FilterRuleOperator.HasNoValue, null);
    }

    /// <summary>
    /// Groups the rules of one filter; both constructors keep the initialized list, so Rules is
    /// non-null right after construction.
    /// </summary>
    public sealed class FilterRuleSet
    {
        /// <summary>
        /// Stays false unless set after construction; neither constructor touches it.
        /// </summary>
        public bool CualquieraBasta { get; set; }
        /// <summary>
        /// The params constructor appends into this list rather than keeping the caller's array, so
        /// later writes to that array do not reach Rules.
        /// </summary>
        public List<FilterRule> Rules { get; set; } = new List<FilterRule>();

        public FilterRuleSet() { }
        public FilterRuleSet(params FilterRule[] rules)
        {
            // An explicit null array throws. Calling with no arguments passes an empty array and
            // gives an empty set. Null elements inside the array are copied as they are.
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            Rules.AddRange(rules);
        }
    }

    #endregion

    #region Advanced View Filters

    /// <summary>Filtro avanzado basado en reglas por parámetro (Categorías + FilterRuleSet + overrides)</summary>
    public sealed class AdvancedViewFilter
    {
        /// <summary>
        /// Required by the named constructor; the parameterless one leaves it empty.
        /// </summary>
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Category display names the filter covers; an empty list is allowed.
        /// </summary>
        public List<string> Categories { get; set; } = new List<string>();
        /// <summary>
        /// Starts as an empty rule set rather than null.
        /// </summary>
        public FilterRuleSet RuleSet { get; set; } = new FilterRuleSet();
        /// <summary>
        /// Defaults: Enabled and Visibility true, Halftone false, Transparency 0. Hide changes only
        /// Visibility.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool Visibility { get; set; } = true;
        public bool Halftone { get; set; } = false;
        /// <summary>
        /// A plain int; no range is enforced here.
        /// </summary>
        public int Transparency { get; set; } = 0;
        /// <summary>
        /// Neither override has an initializer, so both stay null unless WithColor or a caller sets
        /// them. Code reading them must treat null as "no override given".
        /// </summary>
        public ProjectionOverride ProjectionOverride { get; set; }
        public CutOverride CutOverride { get; set; }

        public AdvancedViewFilter() { }
        /// <summary>
        /// Name is required, but a null categories array is tolerated and leaves the list empty,
        /// whereas the FilterRuleSet constructor throws on a null array.
        /// </summary>
        public AdvancedViewFilter(string name, params string[] categories)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            if (categories != null) Categories.AddRange(categories);
        }

        /// <summary>
        /// Same as the named constructor but with Visibility false. Enabled stays true, so the
        /// result is an enabled filter with visibility off.
        /// </summary>
        public static AdvancedViewFilter Hide(string name, params string[] categories) =>
            new AdvancedViewFilter(name, categories) { Visibility = false };

        /// <summary>
        /// One color feeds both overrides: ProjectionOverride.WithColor receives it twice plus 0,
        /// and CutOverride.WithColor receives it twice. The color is checked first, so a null color
        /// throws before the name is checked.
        /// </summary>
        public static AdvancedViewFilter WithColor(string name, ColorRGB color, params string[] categories)
        {
            if (color == null) throw new ArgumentNullException(nameof(color));
            return new AdvancedViewFilter(name, categories)
            {
                ProjectionOverride = ProjectionOverride.WithColor(color, color, 0),
                CutOverride = CutOverride.WithColor(color, color)
            };
        }
    }

    #endregion

    #region Subcategory Overrides

    /// <summary>Override para subcategorías específicas (ej: marco/vidrio de puertas/ventanas)</summary>
    public sealed class SubcategoryOverride
    {
        /// <summary>
        /// Parent and subcategory are display text. Ids separately holds one or more string
        /// identifiers for the same subcategory.
        /// </summary>
        public string ParentCategory { get; set; } = "";
        public string SubcategoryName { get; set; } = "";
        /// <summary>
        /// Visible defaults to true.
        /// </summary>
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Projection and Cut have no initializer, and none of the factories below sets them, so
        /// they are null on every preset.
        /// </summary>
        public ProjectionOverride Projection { get; set; }
        public CutOverride Cut { get; set; }
        /// <summary>
        /// Filled by the params constructor. The factories pass one id for sweeps, reveals and
        /// riser lines, and two for doors, windows, treads and stringers.
        /// </summary>
        public List<string> Ids { get; set; } = new List<string>();

        public SubcategoryOverride() { }
        /// <summary>
        /// Both names are required, and visible defaults to true, so the two-argument call makes a
        /// visible override.
        /// </summary>
        public SubcategoryOverride(string parent, string subcategory, bool visible = true)
        {
            ParentCategory = parent ?? throw new ArgumentNullException(nameof(parent));
            SubcategoryName = subcategory ?? throw new ArgumentNullException(nameof(subcategory));
            Visible = visible;
        }
        /// <summary>
        /// Chains to the three-argument constructor first, so both name checks run before any id is
        /// added. A null ids array leaves Ids empty.
        /// </summary>
        public SubcategoryOverride(string parent, string subcategory, bool visible, params string[] ids) : this(parent, subcategory, visible)
        {
            if (ids != null) Ids.AddRange(ids);
        }

        // Helpers comunes
        public static SubcategoryOverride DoorFrame(bool visible = true) =>
            new SubcategoryOverride("Puertas", "Marco/Montante", visible, "OST_DoorsFrameMullionProjection", "OST_DoorsFrameMullionCut");
        /// <summary>
        /// Each helper fixes the parent text, the subcategory text and the ids; only visibility
        /// varies. Example: DoorPanel(false) gives "Puertas", "Panel", Visible false and two ids,
        /// one ending in Projection and one in Cut.
        /// </summary>
        public static SubcategoryOverride DoorPanel(bool visible = true) =>
            new SubcategoryOverride("Puertas", "Panel", visible, "OST_DoorsPanelProjection", "OST_DoorsPanelCut");
        public static SubcategoryOverride DoorGlass(bool visible = true) =>
            new SubcategoryOverride("Puertas", "Vidrio", visible, "OST_DoorsGlassProjection", "OST_DoorsGlassCut");
        /// <summary>
        /// The window helpers follow the door pattern: each pairs a Projection id with a Cut id.
        /// </summary>
        public static SubcategoryOverride WindowFrame(bool visible = true) =>
            new SubcategoryOverride("Ventanas", "Marco/Montante", visible, "OST_WindowsFrameMullionProjection", "OST_WindowsFrameMullionCut");
        public static SubcategoryOverride WindowGlass(bool visible = true) =>
            new SubcategoryOverride("Ventanas", "Vidrio", visible, "OST_WindowsGlassProjection", "OST_WindowsGlassCut");
        public static SubcategoryOverride WindowSill(bool visible = true) =>
            new SubcategoryOverride("Ventanas", "Alfeizar/Dintel", visible, "OST_WindowsSillHeadProjection", "OST_WindowsSillHeadCut");
        /// <summary>
        /// Wall sweep and reveal carry a single id each, with no projection/cut pair.
        /// </summary>
        public static SubcategoryOverride WallSweep(bool visible = true) =>
            new SubcategoryOverride("Muros", "Molduras de muro", visible, "OST_Cornices");
        public static SubcategoryOverride WallReveal(bool visible = true) =>
            new SubcategoryOverride("Muros", "Telares", visible, "OST_Reveals");
        public static SubcategoryOverride StairRiser(bool visible = true) =>
            new SubcategoryOverride("Escaleras", "Lineas de contrahuella", visible, "OST_StairsRiserLines");
        /// <summary>
        /// Treads pair a nosing-lines id with a runs id, so one override spans two ids that do not
        /// share a suffix.
        /// </summary>
        public static SubcategoryOverride StairTread(bool visible = true) =>
            new SubcategoryOverride("Escaleras", "Lineas de bocel", visible, "OST_StairsNosingLines", "OST_StairsRuns");
        /// <summary>
        /// Stringers likewise carry two ids: supports and stringer/carriage.
        /// </summary>
        public static SubcategoryOverride StairStringer(bool visible = true) =>
            new SubcategoryOverride("Escaleras", "Soportes", visible, "OST_StairsSupports", "OST_StairsStringerCarriage");
    }

    #endregion

    #region Workset & Graphics

    /// <summary>
    /// Visibility and halftone for one workset, identified only by its name text.
    /// </summary>
    public sealed class WorksetVisibility
    {
        public string WorksetName { get; set; } = "";
        public bool Visible { get; set; } = true;
        /// <summary>
        /// False by default; only WithHalftone sets it.
        /// </summary>
        public bool Halftone { get; set; } = false;

        public WorksetVisibility() { }
        /// <summary>
        /// The name is required, and visible defaults to true.
        /// </summary>
        public WorksetVisibility(string name, bool visible = true)
        {
            WorksetName = name ?? throw new ArgumentNullException(nameof(name));
            Visible = visible;
        }

        /// <summary>
        /// Hide gives Visible false with Halftone false, and WithHalftone gives Visible true with
        /// Halftone true, so neither factory produces a hidden halftone entry.
        /// </summary>
        public static WorksetVisibility Hide(string name) => new WorksetVisibility(name, false);
        public static WorksetVisibility WithHalftone(string name) => new WorksetVisibility(name, true) { Halftone = true };
    }

    /// <summary>
    /// Depth fading values. NearDistance and FarDistance are doubles with no unit or order enforced
    /// here, and FadingPercentage is an int not clamped to 0–100.
    /// </summary>
    public sealed class DepthCueingSettings
    {
        /// <summary>
        /// Off by default, so a fresh instance carries 0, 100 and 60 with Enabled false.
        /// </summary>
        public bool Enabled { get; set; } = false;
        public double NearDistance { get; set; } = 0d;
        public double FarDistance { get; set; } = 100d;
        public int FadingPercentage { get; set; } = 60;

        /// <summary>
        /// Each preset property builds a new instance on every read, so changing a returned preset
        /// never alters the next read. None equals a fresh default.
        /// </summary>
        public static DepthCueingSettings None => new DepthCueingSettings();
        /// <summary>
        /// Subtle spans 10 to 50 (40 apart) at 30 percent, and Dramatic spans 5 to 30 (25 apart) at
        /// 70 percent.
        /// </summary>
        public static DepthCueingSettings Subtle => new DepthCueingSettings
        {
            Enabled = true,
            NearDistance = 10d,
            FarDistance = 50d,
            FadingPercentage = 30
        };
        public static DepthCueingSettings Dramatic => new DepthCueingSettings
        {
            Enabled = true,
            NearDistance = 5d,
            FarDistance = 30d,
            FadingPercentage = 70
        };
    }

    /// <summary>
    /// Same pattern as depth cueing: off by default, with presets built fresh on every read.
    /// </summary>
    public sealed class AmbientOcclusionSettings
    {
        public bool Enabled { get; set; } = false;
        /// <summary>
        /// Intensity 50 and Radius 0.5 are set even while disabled, and nothing here limits them.
        /// </summary>
        public int Intensity { get; set; } = 50;
        public double Radius { get; set; } = 0.5;

        public static AmbientOcclusionSettings None => new AmbientOcclusionSettings();
        /// <summary>
        /// Subtle uses 30 and 0.3 and Strong uses 70 and 0.8; both are enabled.
        /// </summary>
        public static AmbientOcclusionSettings Subtle => new AmbientOcclusionSettings
        {
            Enabled = true,
            Intensity = 30,
            Radius = 0.3
        };
        public static AmbientOcclusionSettings Strong => new AmbientOcclusionSettings
        {
            Enabled = true,
            Intensity = 70,
            Radius = 0.8
        };
    }

    /// <summary>
    /// Combines anti-aliasing, depth cueing, ambient occlusion and edge options. The nested
    /// settings start as fresh disabled instances, never null.
    /// </summary>
    public sealed class AdvancedGraphicsSettings
    {
        public AntiAliasingLevel AntiAliasing { get; set; } = AntiAliasingLevel.Medium;
        public DepthCueingSettings DepthCueing { get; set; } = new DepthCueingSettings();
        public AmbientOcclusionSettings AmbientOcclusion { get; set; } = new AmbientOcclusionSettings();
        public bool SoftEdges { get; set; } = false;
        public bool SilhouetteEdges { get; set; } = false;
        /// <summary>
        /// Weight 3 is the default and is kept by Default and HighQuality; only Presentation sets
        /// 4.
        /// </summary>
        public int SilhouetteEdgeWeight { get; set; } = 3;

        public static AdvancedGraphicsSettings Default => new AdvancedGraphicsSettings();
        /// <summary>
        /// HighQuality differs from Default in three values: High anti-aliasing, the Subtle
        /// occlusion preset (enabled, 30, 0.3) and SoftEdges true. Depth cueing stays the disabled
        /// default.
        /// </summary>
        public static AdvancedGraphicsSettings HighQuality => new AdvancedGraphicsSettings
        {
            AntiAliasing = AntiAliasingLevel.High,
            AmbientOcclusion = AmbientOcclusionSettings.Subtle,
            SoftEdges = true
        };
        /// <summary>
        /// Presentation sets Ultra anti-aliasing, Subtle depth cueing (10 to 50, 30 percent),
        /// Strong occlusion (70, 0.8), both edge options, and weight 4. The nested presets are also
        /// rebuilt on each read, so no two calls share sub-objects.
        /// </summary>
        public static AdvancedGraphicsSettings Presentation => new AdvancedGraphicsSettings
        {
            AntiAliasing = AntiAliasingLevel.Ultra,
            DepthCueing = DepthCueingSettings.Subtle,
            AmbientOcclusion = AmbientOcclusionSettings.Strong,
            SoftEdges = true,
            SilhouetteEdges = true,
            SilhouetteEdgeWeight = 4
        };
    }

    #endregion

    #region Entourage & Settings

    /// <summary>
    /// Entourage display options. The defaults show people, vegetation and vehicles at Medium
    /// quality.
    /// </summary>
    public sealed class EntourageSettings
    {
        public bool ShowRPCContent { get; set; } = true;
        public EntourageQuality Quality { get; set; } = EntourageQuality.Medium;
        public bool ShowPeople { get; set; } = true;
        public bool ShowVegetation { get; set; } = true;
        public bool ShowVehicles { get; set; } = true;
        /// <summary>
        /// An int with no range enforced here; the defaults and Technical use 3, and Full uses 5.
        /// </summary>
        public int VegetationDetail { get; set; } = 3;

        /// <summary>
        /// Hidden changes only ShowRPCContent, leaving people, vegetation and vehicles true.
        /// Technical sets all four flags false and keeps Medium quality.
        /// </summary>
        public static EntourageSettings Hidden => new EntourageSettings { ShowRPCContent = false };
        /// <summary>
        /// Full differs from a fresh instance only in High quality and VegetationDetail 5, since
        /// every flag already defaults to true.
        /// </summary>
        public static EntourageSettings Full => new EntourageSettings
        {
            ShowRPCContent = true,
            Quality = EntourageQuality.High,
            ShowPeople = true,
            ShowVegetation = true,
            ShowVehicles = true,
            VegetationDetail = 5
        };
        public static EntourageSettings Technical => new EntourageSettings
        {
            ShowRPCContent = false,
            ShowPeople = false,
            ShowVegetation = false,
            ShowVehicles = false
        };
    }

    /// <summary>
    /// Configuración maestra de visibilidad de vista.
    /// Nivel 1: Disciplina (base de todo)
    /// Nivel 2: Filtros (overrides por parámetro)
    /// Nivel 3: Detalle (opcionales)
    /// </summary>
    public sealed class ViewPropertiesSettings
    {
        // ── Básicos ──
        public int Scale { get; set; } = 100;
        /// <summary>
        /// Together with Scale 100 above, a fresh instance starts at Medium detail and Architecture
        /// discipline.
        /// </summary>
        public TemplateDetailLevel DetailLevel { get; set; } = TemplateDetailLevel.Medium;

        // ── Disciplina ──
        public TemplateDiscipline Discipline { get; set; } = TemplateDiscipline.Architecture;

        // ── Categorías (overrides a nivel de modelo) ──
        public List<CategoryOverrideSettings> ModelOverrides { get; set; } = new List<CategoryOverrideSettings>();

        // ── Filtros avanzados (reglas por parámetro) ──
        public List<AdvancedViewFilter> AdvancedFilters { get; set; } = new List<AdvancedViewFilter>();

        // ── Subcategorías ──
        public List<SubcategoryOverride> SubcategoryOverrides { get; set; } = new List<SubcategoryOverride>();

        // ── Visibilidad ──
        public VisualStyle VisualStyle { get; set; } = VisualStyle.HiddenLine;
        /// <summary>
        /// A plain list, so the same workset name can appear twice; nothing here merges or rejects
        /// duplicates.
        /// </summary>
        public List<WorksetVisibility> WorksetOverrides { get; set; } = new List<WorksetVisibility>();
        /// <summary>
        /// Shadows, sketch lines and underlay start as fresh instances, so they are non-null from
        /// construction.
        /// </summary>
        public ShadowSettings Shadows { get; set; } = new ShadowSettings();
        public SketchSettings SketchLines { get; set; } = new SketchSettings();
        public UnderlaySettings Underlay { get; set; } = new UnderlaySettings();

        // ── Gráficos ──
        public EntourageSettings Entourage { get; set; }
        /// <summary>
        /// Entourage, AdvancedGraphics, Lighting and Background have no initializer and stay null
        /// until assigned, while every other member starts non-null. Code reading these four must
        /// handle null.
        /// </summary>
        public AdvancedGraphicsSettings AdvancedGraphics { get; set; }
        public LightingSettings Lighting { get; set; }
        public BackgroundSettings Background { get; set; }

        // ── Rango de vista (planos) ──
        public ViewRangeSettings ViewRange { get; set; } = new ViewRangeSettings();

        // ── Fases ──
        public PhaseSettings Phase { get; set; } = new PhaseSettings();

        // ── Paleta de color (arquitectura de colores) ──
        public ColorSchemeSettings ColorScheme { get; set; } = new ColorSchemeSettings();

        // ── Recorte de vista (offsets de corte) ──
        public CropSettings Crop { get; set; } = new CropSettings();

    }

    #endregion

    #region Discipline Presets

    /// <summary>
    /// Fixed arrays of category display names, one group per discipline plus show, hide and
    /// halftone presets. The arrays overlap: "Pilares estructurales" appears in Architecture,
    /// Structure and Coordination.
    /// </summary>
    public static class DisciplineCategories
    {
        /// <summary>
        /// static readonly fixes only the array reference, not its elements. A write to an element
        /// would change the preset for every reader, so the arrays must be treated as read-only.
        /// </summary>
        public static readonly string[] Architecture = new[]
        {
            "Muros", "Puertas", "Ventanas", "Suelos", "Techos", "Cubiertas",
            "Escaleras", "Rampas", "Barandillas", "Mobiliario", "Sistemas de mobiliario",
            "Muebles de obra", "Equipos especializados", "Aparatos sanitarios", "Habitaciones",
            "Pilares", "Pilares estructurales", "Montantes de muro cortina", "Paneles de muro cortina",
            "Sistemas de muro cortina", "Modelos genéricos", "Entorno", "Emplazamiento",
            "Topografía", "Sólido topográfico", "Carreteras", "Masa", "Vegetación",
            "Circulación vertical", "Pavimento", "Aberturas de agujero"
        };

        /// <summary>
        /// Every Structure name except "Pilares estructurales" also appears in HideInArchitecture.
        /// </summary>
        public static readonly string[] Structure = new[]
        {
            "Cimentación estructural", "Pilares estructurales", "Armazón estructural",
            "Conexiones estructurales", "Armadura estructural", "Rigidizadores estructurales",
            "Mallazo de refuerzo estructural", "Sistemas de vigas estructurales",
            "Refuerzo de área estructural", "Refuerzo estructural por camino",
            "Acopladores de armadura estructural"
        };

        /// <summary>
        /// Every Mechanical name is also in HideInArchitecture, HideInStructure, HideInElectrical
        /// and HideInPlumbing.
        /// </summary>
        public static readonly string[] Mechanical = new[]
        {
            "Conductos", "Accesorios de conductos", "Uniones de conducto",
            "Conductos flexibles", "Terminales de aire", "Equipos mecánicos",
            "Aislamientos de conducto", "Aislamientos interiores de conducto",
            "Rigidizadores de red de conductos", "Red de conductos de fabricación",
            "Marcadores de posición de conducto", "Dispositivos de control mecánico"
        };

        /// <summary>
        /// All sixteen Electrical names appear in HideInMechanical and HideInPlumbing.
        /// </summary>
        public static readonly string[] Electrical = new[]
        {
            "Bandejas de cables", "Cables", "Tubos", "Equipos eléctricos",
            "Aparatos eléctricos", "Luminarias", "Dispositivos de comunicación",
            "Dispositivos de datos", "Dispositivos de alarma de incendios",
            "Dispositivos telefónicos", "Dispositivos de iluminación",
            "Dispositivos de seguridad", "Dispositivos audiovisuales", "Señalización",
            "Uniones de bandeja de cables", "Timbres de enfermería"
        };

        /// <summary>
        /// Shares "Aparatos sanitarios" with Architecture, and shares "Rociadores" and "Protección
        /// contra incendios" with FireProtection.
        /// </summary>
        public static readonly string[] Plumbing = new[]
        {
            "Tuberías", "Accesorios de tuberías", "Uniones de tubería", "Uniones de tubo",
            "Tuberías flexibles", "Aislamientos de tubería", "Aparatos sanitarios",
            "Equipo de fontanería", "Rociadores", "Tuberías de fabricación MEP",
            "Marcadores de posición de tubería", "Protección contra incendios"
        };

        /// <summary>
        /// Built only from names found in other lists: sprinklers, pipes and fittings from
        /// Plumbing, fire alarm devices from Electrical, and mechanical equipment from Mechanical.
        /// </summary>
        public static readonly string[] FireProtection = new[]
        {
            "Rociadores", "Tuberías", "Accesorios de tuberías", "Protección contra incendios",
            "Dispositivos de alarma de incendios", "Equipos mecánicos"
        };

        /// <summary>
        /// These names are in no discipline list. Among the hide arrays, only HideInArchitecture
        /// and HideInStructure contain them.
        /// </summary>
        public static readonly string[] MEPGeneral = new[]
        {
            "Armazón auxiliar MEP", "Canalización de fabricación MEP",
            "Soportes de fabricación MEP", "Espacios"
        };

        /// <summary>
        /// A single entry, which is also the first name in HideInPresentation.
        /// </summary>
        public static readonly string[] SharedContext = new[]
        {
            "Rejillas"
        };

        /// <summary>
        /// Mixes four Structure names, the main MEP run and equipment names, "Aparatos sanitarios",
        /// and the architectural walls, floors and ceilings.
        /// </summary>
        public static readonly string[] Coordination = new[]
        {
            "Cimentación estructural", "Pilares estructurales", "Armazón estructural",
            "Conexiones estructurales", "Conductos", "Tuberías", "Bandejas de cables",
            "Tubos", "Equipos mecánicos", "Equipos eléctricos", "Aparatos sanitarios",
            "Muros", "Suelos", "Techos"
        };

        /// <summary>
        /// None of these names is in a discipline list, except "Espacios" from MEPGeneral and
        /// "Rejillas" from SharedContext.
        /// </summary>
        public static readonly string[] HideInPresentation = new[]
        {
            "Rejillas", "Niveles", "Ejes de referencia", "Planos de referencia",
            "Espacios", "Secciones", "Llamadas", "Cotas", "Notas de texto",
            "Etiquetas de puerta", "Etiquetas de ventana", "Etiquetas de habitación",
            "Etiquetas de muro"
        };

        /// <summary>
        /// All six names are members of Architecture.
        /// </summary>
        public static readonly string[] HideInConstruction = new[]
        {
            "Mobiliario", "Sistemas de mobiliario", "Muebles de obra",
            "Equipos especializados", "Entorno", "Vegetación"
        };

        // ── Remove lists per discipline ──
        public static readonly string[] HideInArchitecture = new[]
        {
            "Cimentación estructural", "Armazón estructural", "Conexiones estructurales",
            "Armadura estructural", "Rigidizadores estructurales",
            "Mallazo de refuerzo estructural", "Sistemas de vigas estructurales",
            "Refuerzo de área estructural", "Refuerzo estructural por camino",
            "Acopladores de armadura estructural",
            "Conductos", "Accesorios de conductos", "Uniones de conducto",
            "Conductos flexibles", "Terminales de aire", "Equipos mecánicos",
            "Aislamientos de conducto", "Aislamientos interiores de conducto",
            "Rigidizadores de red de conductos", "Red de conductos de fabricación",
            "Marcadores de posición de conducto", "Dispositivos de control mecánico",
            "Bandejas de cables", "Cables", "Tubos", "Equipos eléctricos",
            "Aparatos eléctricos", "Luminarias", "Dispositivos de comunicación",
            "Dispositivos de datos", "Dispositivos de alarma de incendios",
            "Dispositivos telefónicos", "Dispositivos de iluminación",
            "Dispositivos de seguridad", "Dispositivos audiovisuales", "Señalización",
            "Uniones de bandeja de cables", "Timbres de enfermería",
            "Tuberías", "Accesorios de tuberías", "Uniones de tubería", "Uniones de tubo",
            "Tuberías flexibles", "Aislamientos de tubería", "Equipo de fontanería",
            "Rociadores", "Tuberías de fabricación MEP", "Marcadores de posición de tubería",
            "Protección contra incendios", "Armazón auxiliar MEP",
            "Canalización de fabricación MEP", "Soportes de fabricación MEP", "Espacios"
        };

        /// <summary>
        /// Hides architectural and all MEP names, including "Aparatos sanitarios" and "Luminarias".
        /// It leaves out Muros and Suelos, which go to HalftoneInStructure, and it also leaves out
        /// "Pilares estructurales" and the site names such as "Topografía" and "Carreteras".
        /// </summary>
        public static readonly string[] HideInStructure = new[]
        {
            "Puertas", "Ventanas", "Techos", "Cubiertas", "Escaleras", "Rampas",
            "Barandillas", "Mobiliario", "Sistemas de mobiliario", "Muebles de obra",
            "Equipos especializados", "Aparatos sanitarios", "Habitaciones", "Pilares",
            "Montantes de muro cortina", "Paneles de muro cortina", "Sistemas de muro cortina",
            "Modelos genéricos", "Entorno", "Masa", "Vegetación", "Circulación vertical",
            "Pavimento", "Aberturas de agujero", "Luminarias",
            "Conductos", "Accesorios de conductos", "Uniones de conducto", "Conductos flexibles",
            "Terminales de aire", "Equipos mecánicos", "Aislamientos de conducto",
            "Aislamientos interiores de conducto", "Rigidizadores de red de conductos",
            "Red de conductos de fabricación", "Marcadores de posición de conducto",
            "Dispositivos de control mecánico", "Bandejas de cables", "Cables", "Tubos",
            "Equipos eléctricos", "Aparatos eléctricos", "Dispositivos de comunicación",
            "Dispositivos de datos", "Dispositivos de alarma de incendios",
            "Dispositivos telefónicos", "Dispositivos de iluminación", "Dispositivos de seguridad",
            "Dispositivos audiovisuales", "Señalización", "Uniones de bandeja de cables",
            "Timbres de enfermería", "Tuberías", "Accesorios de tuberías", "Uniones de tubería",
            "Uniones de tubo", "Tuberías flexibles", "Aislamientos de tubería", "Equipo de fontanería",
            "Rociadores", "Tuberías de fabricación MEP", "Marcadores de posición de tubería",
            "Protección contra incendios", "Armazón auxiliar MEP", "Canalización de fabricación MEP",
            "Soportes de fabricación MEP", "Espacios"
        };

        /// <summary>
        /// These two names are absent from HideInStructure, so no name is both hidden and halftoned
        /// for structure.
        /// </summary>
        public static readonly string[] HalftoneInStructure = new[]
        {
            "Muros", "Suelos"
        };

        /// <summary>
        /// Keeps the Mechanical and MEPGeneral names and leaves Muros, Suelos, Techos and Cubiertas
        /// to the halftone list. It hides all structural, electrical and plumbing names, including
        /// "Aparatos sanitarios".
        /// </summary>
        public static readonly string[] HideInMechanical = new[]
        {
            "Puertas", "Ventanas", "Escaleras", "Rampas", "Barandillas",
            "Mobiliario", "Sistemas de mobiliario", "Muebles de obra",
            "Equipos especializados", "Habitaciones", "Pilares",
            "Montantes de muro cortina", "Paneles de muro cortina", "Sistemas de muro cortina",
            "Modelos genéricos", "Entorno", "Masa", "Vegetación", "Circulación vertical",
            "Pavimento", "Aberturas de agujero",
            "Cimentación estructural", "Pilares estructurales", "Armazón estructural",
            "Conexiones estructurales", "Armadura estructural", "Rigidizadores estructurales",
            "Mallazo de refuerzo estructural", "Sistemas de vigas estructurales",
            "Refuerzo de área estructural", "Refuerzo estructural por camino",
            "Acopladores de armadura estructural",
            "Bandejas de cables", "Cables", "Tubos", "Equipos eléctricos",
            "Aparatos eléctricos", "Luminarias", "Dispositivos de comunicación",
            "Dispositivos de datos", "Dispositivos de alarma de incendios",
            "Dispositivos telefónicos", "Dispositivos de iluminación", "Dispositivos de seguridad",
            "Dispositivos audiovisuales", "Señalización", "Uniones de bandeja de cables",
            "Timbres de enfermería", "Tuberías", "Accesorios de tuberías", "Uniones de tubería",
            "Uniones de tubo", "Tuberías flexibles", "Aislamientos de tubería", "Aparatos sanitarios",
            "Equipo de fontanería", "Rociadores", "Tuberías de fabricación MEP",
            "Marcadores de posición de tubería", "Protección contra incendios"
        };

        /// <summary>
        /// The same four names appear in all three MEP halftone arrays, and none of them is in the
        /// matching hide array.
        /// </summary>
        public static readonly string[] HalftoneInMechanical = new[]
        {
            "Muros", "Suelos", "Techos", "Cubiertas"
        };

        /// <summary>
        /// Same pattern as mechanical: the Electrical names are kept, and the Mechanical and
        /// Plumbing names, among them "Equipos mecánicos", are hidden.
        /// </summary>
        public static readonly string[] HideInElectrical = new[]
        {
            "Puertas", "Ventanas", "Escaleras", "Rampas", "Barandillas",
            "Mobiliario", "Sistemas de mobiliario", "Muebles de obra",
            "Equipos especializados", "Habitaciones", "Pilares",
            "Montantes de muro cortina", "Paneles de muro cortina", "Sistemas de muro cortina",
            "Modelos genéricos", "Entorno", "Masa", "Vegetación", "Circulación vertical",
            "Pavimento", "Aberturas de agujero",
            "Cimentación estructural", "Pilares estructurales", "Armazón estructural",
            "Conexiones estructurales", "Armadura estructural", "Rigidizadores estructurales",
            "Mallazo de refuerzo estructural", "Sistemas de vigas estructurales",
            "Refuerzo de área estructural", "Refuerzo estructural por camino",
            "Acopladores de armadura estructural",
            "Conductos", "Accesorios de conductos", "Uniones de conducto",
            "Conductos flexibles", "Terminales de aire", "Equipos mecánicos",
            "Aislamientos de conducto", "Aislamientos interiores de conducto",
            "Rigidizadores de red de conductos", "Red de conductos de fabricación",
            "Marcadores de posición de conducto", "Dispositivos de control mecánico",
            "Tuberías", "Accesorios de tuberías", "Uniones de tubería", "Uniones de tubo",
            "Tuberías flexibles", "Aislamientos de tubería", "Aparatos sanitarios",
            "Equipo de fontanería", "Rociadores", "Tuberías de fabricación MEP",
            "Marcadores de posición de tubería", "Protección contra incendios"
        };

        public static readonly string[] HalftoneInElectrical = new[]
        {
            "Muros", "Suelos", "Techos", "Cubiertas"
        };

        /// <summary>
        /// Keeps the Plumbing names, so "Aparatos sanitarios" and "Rociadores" are absent here.
        /// Mechanical and electrical names, including "Luminarias", are hidden.
        /// </summary>
        public static readonly string[] HideInPlumbing = new[]
        {
            "Puertas", "Ventanas", "Escaleras", "Rampas", "Barandillas",
            "Mobiliario", "Sistemas de mobiliario", "Muebles de obra",
            "Equipos especializados", "Habitaciones", "Pilares",
            "Montantes de muro cortina", "Paneles de muro cortina", "Sistemas de muro cortina",
            "Modelos genéricos", "Entorno", "Masa", "Vegetación", "Circulación vertical",
            "Pavimento", "Aberturas de agujero",
            "Cimentación estructural", "Pilares estructurales", "Armazón estructural",
            "Conexiones estructurales", "Armadura estructural", "Rigidizadores estructurales",
            "Mallazo de refuerzo estructural", "Sistemas de vigas estructurales",
            "Refuerzo de área estructural", "Refuerzo estructural por camino",
            "Acopladores de armadura estructural",
            "Conductos", "Accesorios de conductos", "Uniones de conducto",
            "Conductos flexibles", "Terminales de aire", "Equipos mecánicos",
            "Aislamientos de conducto", "Aislamientos interiores de conducto",
            "Rigidizadores de red de conductos", "Red de conductos de fabricación",
            "Marcadores de posición de conducto", "Dispositivos de control mecánico",
            "Bandejas de cables", "Cables", "Tubos", "Equipos eléctricos",
            "Aparatos eléctricos", "Luminarias", "Dispositivos de comunicación",
            "Dispositivos de datos", "Dispositivos de alarma de incendios",
            "Dispositivos telefónicos", "Dispositivos de iluminación", "Dispositivos de seguridad",
            "Dispositivos audiovisuales", "Señalización", "Uniones de bandeja de cables",
            "Timbres de enfermería"
        };

        /// <summary>
        /// Holds the same values as the mechanical and electrical halftone arrays but is a separate
        /// array, so a write to one leaves the others unchanged.
        /// </summary>
        public static readonly string[] HalftoneInPlumbing = new[]
        {
            "Muros", "Suelos", "Techos", "Cubiertas"
        };
    }

    #endregion
}
