/*
 * Holds, as plain settable objects, the graphics choices a view template can carry: per-category
 * line and fill overrides, shadows, background, sketch lines, lighting, crop, phase, view range,
 * underlay and color scheme. Each class starts from default values and offers static factories or
 * properties that build a new preset on every call, so a caller can change the result without
 * affecting anyone else. CategoryOverrideSettings combines a ProjectionOverride and a CutOverride,
 * each made of LineSettings and FillPatternSettings. Its named profiles replace only the parts
 * they need, and the remaining parts keep the by-category defaults. The values are only held here;
 * nothing in these classes applies them.
 */
namespace MelmeBex.Models.ViewTemplates
{
    /// <summary>
    /// Line weight, color, and pattern settings for graphics overrides
    /// </summary>
    public sealed class LineSettings
    {
        /// <summary>
        /// A new LineSettings is black, solid, weight -1 and UseByCategory true; ByCategory returns
        /// exactly those values, so the two are interchangeable.
        /// </summary>
        public int Weight { get; set; } = -1; // -1 means use category default
        public ColorRGB Color { get; set; } = new ColorRGB(0, 0, 0);
        public bool UseByCategory { get; set; } = true;
        public LinePatternType Pattern { get; set; } = LinePatternType.Solid;
        public string CustomPatternName { get; set; } = "";

        public static LineSettings ByCategory()
        {
            return new LineSettings { UseByCategory = true };
        }

        /// <summary>
        /// Sets UseByCategory to false so that the given weight, color and pattern are the ones
        /// meant to apply. The weight is stored without a range check, and CustomPatternName keeps
        /// its empty default.
        /// </summary>
        public static LineSettings Custom(int weight, ColorRGB color, LinePatternType pattern = LinePatternType.Solid)
        {
            if (color == null) throw new System.ArgumentNullException(nameof(color));

            return new LineSettings
            {
                Weight = weight,
                Color = color,
                UseByCategory = false,
                Pattern = pattern
            };
        }
    }

    /// <summary>
    /// Fill pattern settings for surface and cut patterns
    /// </summary>
    public sealed class FillPatternSettings
    {
        /// <summary>
        /// A new instance is a visible gray solid fill that still defers to the category;
        /// ByCategory returns the same values.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool UseByCategory { get; set; } = true;
        public string PatternName { get; set; } = "Relleno sólido"; // Default Revit solid fill
        public ColorRGB Color { get; set; } = new ColorRGB(128, 128, 128);
        public bool IsSolidFill { get; set; } = true;

        public static FillPatternSettings ByCategory()
        {
            return new FillPatternSettings { UseByCategory = true };
        }

        /// <summary>
        /// An explicit solid fill in the given color with UseByCategory false; a null color throws
        /// before anything is built.
        /// </summary>
        public static FillPatternSettings Solid(ColorRGB color)
        {
            if (color == null) throw new System.ArgumentNullException(nameof(color));

            return new FillPatternSettings
            {
                Visible = true,
                UseByCategory = false,
                PatternName = "Relleno sólido",
                Color = color,
                IsSolidFill = true
            };
        }

        /// <summary>
        /// Only Visible changes; UseByCategory, PatternName, Color and IsSolidFill keep their
        /// defaults, so Visible is the one field that marks the fill as hidden.
        /// </summary>
        public static FillPatternSettings NoFill()
        {
            return new FillPatternSettings { Visible = false };
        }
    }

    /// <summary>
    /// Projection (plan/elevation) graphics overrides
    /// </summary>
    public sealed class ProjectionOverride
    {
        public LineSettings Lines { get; set; } = new LineSettings();
        public FillPatternSettings SurfacePattern { get; set; } = new FillPatternSettings();
        public int Transparency { get; set; } = 0; // 0-100 percentage

        /// <summary>
        /// Equal to a new ProjectionOverride: by-category lines, the default fill and a
        /// transparency of 0.
        /// </summary>
        public static ProjectionOverride ByCategory()
        {
            return new ProjectionOverride();
        }

        /// <summary>
        /// Builds a weight-2 line in lineColor with the surface fill hidden. Transparency is copied
        /// as given without clamping, and only lineColor is checked for null.
        /// </summary>
        public static ProjectionOverride WithColor(ColorRGB lineColor, ColorRGB fillColor, int transparency = 0)
        {
            if (lineColor == null) throw new System.ArgumentNullException(nameof(lineColor));

            return new ProjectionOverride
            {
                Lines = LineSettings.Custom(2, lineColor),
                SurfacePattern = FillPatternSettings.NoFill(),
                Transparency = transparency
            };
        }
    }

    /// <summary>
    /// Cut section graphics overrides
    /// </summary>
    public sealed class CutOverride
    {
        public LineSettings Lines { get; set; } = new LineSettings();
        public FillPatternSettings CutPattern { get; set; } = new FillPatternSettings();

        public static CutOverride ByCategory()
        {
            return new CutOverride();
        }

        /// <summary>
        /// Same shape as ProjectionOverride.WithColor, but the cut line is weight 4, heavier than
        /// the projection line's 2, and the cut fill is hidden.
        /// </summary>
        public static CutOverride WithColor(ColorRGB lineColor, ColorRGB fillColor)
        {
            if (lineColor == null) throw new System.ArgumentNullException(nameof(lineColor));

            return new CutOverride
            {
                Lines = LineSettings.Custom(4, lineColor),
                CutPattern = FillPatternSettings.NoFill()
            };
        }
    }

    /// <summary>
    /// Complete category graphics overrides
    /// </summary>
    public sealed class CategoryOverrideSettings
    {
        public string CategoryName { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool Halftone { get; set; } = false;
        public ProjectionOverride Projection { get; set; } = new ProjectionOverride();
        public CutOverride Cut { get; set; } = new CutOverride();

        public CategoryOverrideSettings()
        {
        }

        /// <summary>
        /// Requires a non-null name. The profiles below, which use object initializers, reach the
        /// same check through a throw expression on CategoryName; the parameterless constructor
        /// leaves the name empty.
        /// </summary>
        public CategoryOverrideSettings(string categoryName, bool visible = true, bool halftone = false)
        {
            CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName));
            Visible = visible;
            Halftone = halftone;
        }

        /// <summary>
        /// Hidden and WithHalftone keep the default by-category Projection and Cut, so only
        /// visibility or halftone differs from the category's own appearance.
        /// </summary>
        public static CategoryOverrideSettings Hidden(string categoryName)
        {
            return new CategoryOverrideSettings(categoryName, visible: false);
        }

        public static CategoryOverrideSettings WithHalftone(string categoryName)
        {
            return new CategoryOverrideSettings(categoryName, visible: true, halftone: true);
        }

        /// <summary>
        /// Both colors are checked before the name. The result has weight-2 projection lines and
        /// weight-4 cut lines, with both fills hidden.
        /// </summary>
        public static CategoryOverrideSettings WithColors(string categoryName, ColorRGB projectionColor, ColorRGB cutColor, int transparency = 0)
        {
            if (projectionColor == null) throw new System.ArgumentNullException(nameof(projectionColor));
            if (cutColor == null) throw new System.ArgumentNullException(nameof(cutColor));

            return new CategoryOverrideSettings
            {
                CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName)),
                Visible = true,
                Projection = ProjectionOverride.WithColor(projectionColor, projectionColor, transparency),
                Cut = CutOverride.WithColor(cutColor, cutColor)
            };
        }

        /// <summary>
        /// Graphic override profile for CONCRETE elements —
        /// cut section with dark gray solid fill and BLACK, heavy cut outline; gray line in
        /// plan/elevation (no surface fill). Use `pocheColor` to vary the gray intensity
        /// between categories.
        /// </summary>
        /// <param name="categoryName">Category to override.</param>
        /// <param name="pocheColor">Cut fill color (default #4B4B4B); <c>null</c> = default.</param>
        /// <param name="cutWeight">Cut section outline weight (default 5).</param>
        public static CategoryOverrideSettings Concreto(string categoryName, ColorRGB? pocheColor = null, int cutWeight = 5)
        {
            // A null pocheColor falls back to the dark gray shown. The projection line uses a
            // slightly lighter fixed gray at weight 2, and cutWeight affects only the black cut
            // outline.
            var pocheGris = pocheColor ?? new ColorRGB(0x4B, 0x4B, 0x4B); // #4B4B4B
            return new CategoryOverrideSettings
            {
                CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName)),
                Visible = true,
                Projection = new ProjectionOverride
                {                       // PLANTA / alzado: trazo gris
                    Lines = LineSettings.Custom(2, new ColorRGB(0x5A, 0x5A, 0x5A)),
                    SurfacePattern = FillPatternSettings.NoFill()
                },
                Cut = new CutOverride
                {                       // CORTE: trazo negro grueso y relleno sólido gris
                    Lines = LineSettings.Custom(cutWeight, new ColorRGB(0, 0, 0)),
                    CutPattern = FillPatternSettings.Solid(pocheGris)
                }
            };
        }

        /// <summary>
        /// Projection and cut lines in one custom color, with no fill;
        /// by default the cut line is heavier than the projection line.
        /// </summary>
        public static CategoryOverrideSettings LineasColor(string categoryName, ColorRGB color, int projWeight = 4, int cutWeight = 5)
        {
            // Unlike Concreto, neither side gets a fill. With the defaults the cut line is one
            // step heavier than the projection line (5 against 4), but any pair of weights is
            // accepted.
            if (color == null) throw new System.ArgumentNullException(nameof(color));

            return new CategoryOverrideSettings
            {
                CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName)),
                Visible = true,
                Projection = new ProjectionOverride
                {
                    Lines = LineSettings.Custom(projWeight, color),
                    SurfacePattern = FillPatternSettings.NoFill()
                },
                Cut = new CutOverride
                {
                    Lines = LineSettings.Custom(cutWeight, color),
                    CutPattern = FillPatternSettings.NoFill()
                }
            };
        }

        /// <summary>
        /// Hidden element in projection: dashed black lines, no surface fill.
        /// </summary>
        public static CategoryOverrideSettings ProyeccionOculta(string categoryName, int weight = 2)
        {
            // Only Projection is replaced, using a dashed black line; Cut stays the default
            // by-category CutOverride.
            return new CategoryOverrideSettings
            {
                CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName)),
                Visible = true,
                Projection = new ProjectionOverride
                {
                    Lines = LineSettings.Custom(weight, new ColorRGB(0, 0, 0), LinePatternType.Dash),
                    SurfacePattern = FillPatternSettings.NoFill()
                }
            };
        }

        /// <summary>
        /// Cut lines only: black, with no cut fill.
        /// </summary>
        public static CategoryOverrideSettings CorteFino(string categoryName, int weight = 4)
        {
            // The mirror of ProyeccionOculta: Cut becomes a solid black line with no fill, and
            // Projection stays by category.
            return new CategoryOverrideSettings
            {
                CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName)),
                Visible = true,
                Cut = new CutOverride
                {
                    Lines = LineSettings.Custom(weight, new ColorRGB(0, 0, 0)),
                    CutPattern = FillPatternSettings.NoFill()
                }
            };
        }

        /// <summary>
        /// Transparent element: gray projection line and transparency, with no surface fill.
        /// </summary>
        public static CategoryOverrideSettings Transparente(string categoryName, int transparency = 70, int weight = 1)
        {
            // With the defaults the element is drawn at 70 percent transparency with a weight-1
            // gray line; Cut is left by category and nothing clamps transparency.
            return new CategoryOverrideSettings
            {
                CategoryName = categoryName ?? throw new System.ArgumentNullException(nameof(categoryName)),
                Visible = true,
                Projection = new ProjectionOverride
                {
                    Lines = LineSettings.Custom(weight, new ColorRGB(0x5A, 0x5A, 0x5A)),
                    SurfacePattern = FillPatternSettings.NoFill(),
                    Transparency = transparency
                }
            };
        }
    }

    /// <summary>
    /// Shadow and lighting settings for 3D rendering
    /// </summary>
    public sealed class ShadowSettings
    {
        public bool CastShadows { get; set; } = false;
        public bool ShowAmbientShadows { get; set; } = false;
        public bool SilhouetteEdges { get; set; } = false;
        public int ShadowIntensity { get; set; } = 50; // 0-100

        // Sun position for shadows
        public double SunAzimuth { get; set; } = 315.0; // Northwest direction (0-360)
        public double SunAltitude { get; set; } = 45.0;  // Above horizon (0-90)

        /// <summary>
        /// None returns the defaults: no cast, ambient or silhouette shadows, intensity 50 and the
        /// default sun. Architectural turns on cast and ambient shadows at intensity 40 and keeps
        /// the default sun angles.
        /// </summary>
        public static ShadowSettings None => new ShadowSettings();

        public static ShadowSettings Architectural
        {
            get
            {
                return new ShadowSettings
                {
                    CastShadows = true,
                    ShowAmbientShadows = true,
                    ShadowIntensity = 40,
                    SunAzimuth = 315.0,
                    SunAltitude = 45.0
                };
            }
        }

        /// <summary>
        /// Dramatic adds silhouette edges, raises the intensity to 70, moves the azimuth from 315
        /// to 225 and lowers the altitude from 45 to 30.
        /// </summary>
        public static ShadowSettings Dramatic
        {
            get
            {
                return new ShadowSettings
                {
                    CastShadows = true,
                    ShowAmbientShadows = true,
                    SilhouetteEdges = true,
                    ShadowIntensity = 70,
                    SunAzimuth = 225.0, // Southwest
                    SunAltitude = 30.0
                };
            }
        }
    }

    /// <summary>
    /// Background settings for 3D views
    /// </summary>
    public sealed class BackgroundSettings
    {
        /// <summary>
        /// A new instance has Kind None but still carries sky, horizon and ground colors. Sky
        /// changes only Kind and so uses those same colors, while Night switches to Gradient with
        /// three dark colors.
        /// </summary>
        public BackgroundKind Kind { get; set; } = BackgroundKind.None;
        public ColorRGB SkyColor { get; set; } = new ColorRGB(120, 170, 230);
        public ColorRGB HorizonColor { get; set; } = new ColorRGB(210, 225, 240);
        public ColorRGB GroundColor { get; set; } = new ColorRGB(140, 140, 130);

        public static BackgroundSettings Sky
        {
            get { return new BackgroundSettings { Kind = BackgroundKind.Sky }; }
        }

        public static BackgroundSettings Night
        {
            get
            {
                return new BackgroundSettings
                {
                    Kind = BackgroundKind.Gradient,
                    SkyColor = new ColorRGB(8, 12, 40),
                    HorizonColor = new ColorRGB(40, 45, 90),
                    GroundColor = new ColorRGB(15, 15, 20)
                };
            }
        }
    }

    /// <summary>
    /// Sketch lines settings for hand-drawn appearance
    /// </summary>
    public sealed class SketchSettings
    {
        public bool EnableSketchLines { get; set; } = false;
        public int JitterAmount { get; set; } = 3; // Line wobble amount
        public int ExtensionAmount { get; set; } = 2; // Lines extended beyond intersections

        public static SketchSettings None => new SketchSettings();

        /// <summary>
        /// HandDrawn turns sketch lines on and raises jitter from 3 to 5 and extension from 2 to 3;
        /// None keeps them off with the default amounts.
        /// </summary>
        public static SketchSettings HandDrawn
        {
            get
            {
                return new SketchSettings
                {
                    EnableSketchLines = true,
                    JitterAmount = 5,
                    ExtensionAmount = 3
                };
            }
        }
    }

    /// <summary>
    /// Lighting settings for architectural views
    /// </summary>
    public sealed class LightingSettings
    {
        public LightingScheme Scheme { get; set; } = LightingScheme.ExteriorSun;
        public double Exposure { get; set; } = 0.0; // EV adjustment
        public bool SunEnabled { get; set; } = true;
        public int SunIntensity { get; set; } = 30; // 0-100

        /// <summary>
        /// Exterior sets values a new instance already has. Interior changes only the scheme and
        /// keeps the sun on at intensity 30, while Night both disables the sun and sets its
        /// intensity to 0.
        /// </summary>
        public static LightingSettings Exterior
        {
            get
            {
                return new LightingSettings
                {
                    Scheme = LightingScheme.ExteriorSun,
                    SunEnabled = true
                };
            }
        }

        public static LightingSettings Interior
        {
            get
            {
                return new LightingSettings
                {
                    Scheme = LightingScheme.InteriorSunAndArtificial,
                    SunEnabled = true
                };
            }
        }

        public static LightingSettings Night
        {
            get
            {
                return new LightingSettings
                {
                    Scheme = LightingScheme.InteriorArtificial,
                    SunEnabled = false,
                    SunIntensity = 0
                };
            }
        }
    }

    /// <summary>
    /// Crop box settings for view boundaries
    /// </summary>
    public sealed class CropSettings
    {
        /// <summary>
        /// By default the view is cropped, the crop region is hidden and annotation crop is off.
        /// </summary>
        public bool CropView { get; set; } = true;
        public bool CropRegionVisible { get; set; } = false;
        public bool AnnotationCrop { get; set; } = false;
    }

    /// <summary>
    /// Phase settings for construction staging
    /// </summary>
    public sealed class PhaseSettings
    {
        public string PhaseFilter { get; set; } = "Mostrar completo"; // Show Complete
        public string Phase { get; set; } = "Nueva construcción"; // New Construction

        /// <summary>
        /// ShowAll repeats the default filter, and none of the presets changes Phase, so all three
        /// keep the default phase. Both values are display names stored as strings.
        /// </summary>
        public static PhaseSettings ShowAll
        {
            get { return new PhaseSettings { PhaseFilter = "Mostrar completo" }; }
        }

        public static PhaseSettings NewOnly
        {
            get { return new PhaseSettings { PhaseFilter = "Mostrar nuevo" }; }
        }

        public static PhaseSettings Demolition
        {
            get { return new PhaseSettings { PhaseFilter = "Mostrar demolición y nuevo" }; }
        }
    }

    /// <summary>
    /// View range settings for plan views
    /// </summary>
    public sealed class ViewRangeSettings
    {
        /// <summary>
        /// All four planes name the associated level and differ only by offset. Each preset keeps
        /// top ≥ cut ≥ bottom ≥ depth (Standard: 3.0, 1.2, 0.0, 0.0), though nothing here enforces
        /// that order.
        /// </summary>
        public string TopLevel { get; set; } = "Nivel asociado";
        public double TopOffset { get; set; } = 3.0;
        public string CutPlaneLevel { get; set; } = "Nivel asociado";
        public double CutPlaneOffset { get; set; } = 1.2;
        public string BottomLevel { get; set; } = "Nivel asociado";
        public double BottomOffset { get; set; } = 0.0;
        public string DepthLevel { get; set; } = "Nivel asociado";
        public double DepthOffset { get; set; } = 0.0;

        public static ViewRangeSettings Standard
        {
            get { return new ViewRangeSettings(); }
        }

        /// <summary>
        /// Ceiling moves only the cut plane, up to 2.5, which stays below the 3.0 top.
        /// </summary>
        public static ViewRangeSettings Ceiling
        {
            get
            {
                return new ViewRangeSettings
                {
                    CutPlaneOffset = 2.5,
                    TopOffset = 3.0
                };
            }
        }

        /// <summary>
        /// Foundation lowers every plane to 0.3, 0.0, -1.0 and -2.0 from top to depth, so bottom
        /// and depth lie below the associated level.
        /// </summary>
        public static ViewRangeSettings Foundation
        {
            get
            {
                return new ViewRangeSettings
                {
                    TopOffset = 0.3,
                    CutPlaneOffset = 0.0,
                    BottomOffset = -1.0,
                    DepthOffset = -2.0
                };
            }
        }
    }

    /// <summary>
    /// Underlay settings for context display
    /// </summary>
    public sealed class UnderlaySettings
    {
        /// <summary>
        /// Defaults to the underlay level named "Ninguno", looking down.
        /// </summary>
        public string Level { get; set; } = "Ninguno";
        public UnderlyingOrientation Orientation { get; set; } = UnderlyingOrientation.LookingDown;
    }

    /// <summary>
    /// Color scheme settings for room/space visualization
    /// </summary>
    public sealed class ColorSchemeSettings
    {
        /// <summary>
        /// Defaults to the background location with an empty scheme name.
        /// </summary>
        public ColorSchemeLocation Location { get; set; } = ColorSchemeLocation.Background;
        public string SchemeName { get; set; } = "";
    }
}
