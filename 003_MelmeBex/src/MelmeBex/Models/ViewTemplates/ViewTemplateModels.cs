/*
 * Enums for building view templates: discipline, detail level, proposal state, background, colour
 * scheme placement, filter rule operators, drawing purpose, view intent, level signals, lighting,
 * line patterns and render quality.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum TemplateDiscipline
    {
        Architecture,
        Structure,
        Mechanical,
        Electrical,
        Plumbing,
        Coordination,
        Presentation
    }

    public enum TemplateDetailLevel
    {
        Coarse,
        Medium,
        Fine
    }

    public enum EstadoPropuesta
    {
        Nueva,
        Existe
    }

    public enum BackgroundKind
    {
        None,
        Sky,
        Gradient
    }

    public enum ColorSchemeLocation
    {
        Background,
        Foreground
    }

    /// <summary>
    /// The operators run from text and numeric comparisons through to flag and presence tests.
    /// </summary>
    public enum FilterRuleOperator
    {
        Equals,
        NotEquals,
        Contains,
        NotContains,
        StartsWith,
        EndsWith,
        GreaterThan,
        GreaterOrEqual,
        LessThan,
        LessOrEqual,
        IsTrue,
        IsFalse,
        HasValue,
        HasNoValue
    }

    public enum PropositoPlano
    {
        Distribucion,
        Azotea,
        CieloRaso,
        Cimentacion,
        Losa,
        Electricas,
        Sanitarias,
        Mecanicas
    }

    /// <summary>
    /// IntencionDeVista has three view intents while PropositoPlano has eight purposes. Cimentacion
    /// and CieloRaso appear in both, but each enum is a separate type.
    /// </summary>
    public enum IntencionDeVista
    {
        Planta,
        Cimentacion,
        CieloRaso
    }

    public enum SenalNivel
    {
        Habitaciones,
        Puertas,
        MurosArquitectura,
        SuelosArquitectura,
        Cielos,
        Cimentacion,
        Vigas,
        LosasEstructurales
    }

    public enum LightingScheme
    {
        ExteriorSun,
        ExteriorSunAndArtificial,
        ExteriorArtificial,
        InteriorSun,
        InteriorSunAndArtificial,
        InteriorArtificial
    }

    public enum LinePatternType
    {
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot,
        Hidden,
        CenterLine,
        Demolition
    }

    /// <summary>
    /// Both quality enums rise from low to high, but AntiAliasingLevel starts at None, so their
    /// numeric values are offset by one: Low is 0 in EntourageQuality and 1 in AntiAliasingLevel.
    /// </summary>
    public enum EntourageQuality
    {
        Low,
        Medium,
        High,
        Ultra
    }

    public enum AntiAliasingLevel
    {
        None,
        Low,
        Medium,
        High,
        Ultra
    }
}
