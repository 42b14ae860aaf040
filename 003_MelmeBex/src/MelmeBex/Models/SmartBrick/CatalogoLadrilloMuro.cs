/*
 * Provides a fixed, process-wide catalogue of masonry unit types, looked up by their key, with one
 * designated default. Four private factories (perforated, horizontally perforated, solid and
 * concrete block) fill in the geometry and the defaults shared by each family. The With helper
 * then applies per-entry overrides such as colour, material, appearance list, joint or density to
 * the object a factory just built. Crear builds the whole list once, in region order. Tipos
 * exposes it read-only, and PorDefecto and Buscar search it in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Catálogo mundial de unidades de mampostería.
/// Las apariencias son nombres de recursos de apariencia de Revit.
/// </summary>
public static class CatalogoLadrilloMuro
{
    /// <summary>
    /// Key of the catalogue entry used as the default. Crear passes this same constant as the key
    /// of its first entry, so PorDefecto always finds a match.
    /// </summary>
    public const string ClavePorDefecto = "PE_KK18";

    /// <summary>
    /// Scans Tipos on every access and does not cache the result. First throws if no entry carries
    /// ClavePorDefecto, so the default entry must stay in the list that Crear returns.
    /// </summary>
    public static TipoLadrilloMuro PorDefecto => Tipos.First(t => t.Clave == ClavePorDefecto);

    /// <summary>
    /// Compares keys with ordinal, case-sensitive string equality and returns the first match in
    /// list order, or null when no key matches. If two entries shared a key, only the earlier one
    /// could ever be found.
    /// </summary>
    public static TipoLadrilloMuro? Buscar(string clave) => Tipos.FirstOrDefault(t => t.Clave == clave);

    // ── Apariencias de referencia de Revit ──
    private static readonly string[] ArcillaRoja = ["Prism-888", "Prism-886", "Masonry-012"];
    /// <summary>
    /// Appearance names given to face-brick overrides such as PE_KK_CARAVISTA, ES_MACIZO_CV and the
    /// US and UK entries.
    /// </summary>
    private static readonly string[] ArcillaOscura = ["Prism-887", "Prism-888", "Masonry-011"];
    /// <summary>
    /// Appearance names used by many overrides for darker or handmade clay, from PE_KK_MACIZO to
    /// AU_ESTANDAR.
    /// </summary>
    private static readonly string[] ArcillaMarron = ["Prism-890", "Prism-887", "Masonry-011"];
    /// <summary>
    /// Default appearance list for every unit that Bloque builds.
    /// </summary>
    private static readonly string[] Concreto = ["Prism-894", "Prism-889", "MasonryCMU"];
    /// <summary>
    /// Appearance names used by the sand-lime entries PE_KK_SILICO and DE_KS_2DF.
    /// </summary>
    private static readonly string[] Claro = ["Prism-891", "Prism-889", "Masonry-009"];
    /// <summary>
    /// Has only two names, unlike the other lists. It is used by PE_ADOBE and INT_BTC.
    /// </summary>
    private static readonly string[] Tierra = ["Prism-885", "Prism-891"];

    /// <summary>
    /// Static initializers run in the order they appear in the text, so the appearance arrays above
    /// are set before Crear runs. If this property were moved above them, every Apariencias
    /// reference captured during Crear would be null. Crear runs only once, the first time the
    /// class is used.
    /// </summary>
    public static IReadOnlyList<TipoLadrilloMuro> Tipos { get; } = Crear();

    /// <summary>Perforado vertical (huecos redondos por defecto).</summary>
    private static TipoLadrilloMuro Perforado(string clave, string nombre, string region, string uso,
        double l, double a, double h, int n, int m, double piel, double tabique, bool redondos = false) => new()
    {
        Clave = clave, Nombre = nombre, Region = region, Uso = uso,
        LargoM = l, AnchoM = a, AltoM = h, Perforacion = PerforacionLadrillo.Vertical,
        HuecosRedondos = redondos, HuecosLargo = n, HuecosAncho = m, PielM = piel, TabiqueM = tabique,
        Apariencias = ArcillaRoja
    };

    /// <summary>Perforado horizontal (pandereta).</summary>
    private static TipoLadrilloMuro Pandereta(string clave, string nombre, string region, string uso,
        double l, double a, double h, int n, int m, double piel, double tabique, int rayas, bool cuatroCaras) => new()
    {
        Clave = clave, Nombre = nombre, Region = region, Uso = uso,
        LargoM = l, AnchoM = a, AltoM = h, Perforacion = PerforacionLadrillo.Horizontal,
        HuecosLargo = n, HuecosAncho = m, PielM = piel, TabiqueM = tabique,
        RayasPorCara = rayas, RayasEnCuatroCaras = cuatroCaras,
        RadioHuecoM = 0.0025,
        Apariencias = ArcillaRoja, DensidadKgM3 = 1650
    };

    /// <summary>Macizo.</summary>
    private static TipoLadrilloMuro Macizo(string clave, string nombre, string region, string uso,
        double l, double a, double h, double arista = 0.003) => new()
    {
        Clave = clave, Nombre = nombre, Region = region, Uso = uso,
        LargoM = l, AnchoM = a, AltoM = h, Perforacion = PerforacionLadrillo.Macizo,
        RadioAristaM = arista, Apariencias = ArcillaRoja, DensidadKgM3 = 1750
    };

    /// <summary>Bloque de concreto (celdas).</summary>
    private static TipoLadrilloMuro Bloque(string clave, string nombre, string region, string uso,
        double l, double a, double h, int celdas, double piel, double tabique) => new()
    {
        Clave = clave, Nombre = nombre, Region = region, Uso = uso,
        LargoM = l, AnchoM = a, AltoM = h, Perforacion = PerforacionLadrillo.Celdas,
        HuecosLargo = celdas, HuecosAncho = 1, PielM = piel, TabiqueM = tabique,
        RadioHuecoM = 0.012, RadioAristaM = 0.002,
        R = 150, G = 150, B = 146, Material = "Concreto vibrado",
        Apariencias = Concreto, JuntaM = 0.010, DensidadKgM3 = 2100
    };

    /// <summary>Aplica ajustes a un tipo recién creado y lo devuelve.</summary>
    private static TipoLadrilloMuro With(TipoLadrilloMuro t, Action<TipoLadrilloMuro> cambiar)
    {
        // Mutates the instance the factory just returned and returns that same instance. The
        // factories build a new object on every call, so an override never reaches another entry.
        // The lambda runs after the object initializer, so its values replace factory defaults:
        // PE_ADOBE sets DensidadKgM3 to 1600 over Macizo's 1750.
        cambiar(t);
        // Returns the same reference, which lets With be nested directly inside the list
        // initializer.
        return t;
    }

    /// <summary>
    /// Keys must stay unique for Buscar to reach every entry. Worked example for the first entry:
    /// 0.24 × 0.13 × 0.09 m with 6 × 3 holes gives the 18 perforations in its name, with a 0.014 m
    /// shell and 0.009 m web. Bloque sets HuecosAncho to 1, so its celdas count lies entirely along
    /// the length. Perforado sets no density or joint width, so those keep whatever values
    /// TipoLadrilloMuro itself starts with unless an override assigns them.
    /// </summary>
    private static List<TipoLadrilloMuro> Crear() => new()
    {
        // ── Perú ──
        Perforado(ClavePorDefecto, "King Kong 18 huecos", "Perú", "Muro portante", 0.24, 0.13, 0.09, 6, 3, 0.014, 0.009, redondos: true),
        Perforado("PE_KK18_RECT", "King Kong 18 huecos rectangulares", "Perú", "Muro portante", 0.24, 0.13, 0.09, 6, 3, 0.020, 0.012),
        With(Macizo("PE_KK_MACIZO", "King Kong macizo artesanal", "Perú", "Muro portante", 0.24, 0.13, 0.09, 0.005),
            t => { t.R = 170; t.G = 90; t.B = 60; t.Material = "Arcilla artesanal"; t.Apariencias = ArcillaMarron; }),
        With(Perforado("PE_KK_CARAVISTA", "King Kong caravista 18 huecos", "Perú", "Cara vista", 0.24, 0.125, 0.09, 6, 3, 0.022, 0.012),
            t => { t.RadioAristaM = 0.004; t.R = 150; t.G = 62; t.B = 42; t.Material = "Arcilla cara vista"; t.Apariencias = ArcillaOscura; }),
        With(Perforado("PE_KK_SILICO", "King Kong sílico calcáreo", "Perú", "Muro portante", 0.24, 0.13, 0.09, 6, 3, 0.020, 0.012, redondos: true),
            t => { t.R = 214; t.G = 210; t.B = 200; t.Material = "Sílico calcáreo"; t.Apariencias = Claro; t.DensidadKgM3 = 1900; }),
        With(Pandereta("PE_PANDERETA_RAYA", "Pandereta raya", "Perú", "Tabiquería", 0.23, 0.11, 0.09, 3, 2, 0.010, 0.008, 0, true),
            t => { t.RayaPasoM = 0.0045; t.BandaLisaM = 0.025; t.RayaAnchoM = 0.002; t.RayaProfundidadM = 0.0012; t.RadioHuecoM = 0.004; }),
        With(Pandereta("PE_PANDERETA_LISA", "Pandereta lisa", "Perú", "Tabiquería", 0.23, 0.11, 0.09, 3, 2, 0.010, 0.008, 0, false),
            t => t.RadioHuecoM = 0.004),
        Bloque("PE_BLOQUE_09", "Bloqueta de concreto 9 cm", "Perú", "Tabiquería", 0.390, 0.09, 0.19, 3, 0.020, 0.020),
        Bloque("PE_BLOQUE_14", "Bloque de concreto 14 cm", "Perú", "Albañilería armada", 0.390, 0.14, 0.19, 2, 0.025, 0.025),
        Bloque("PE_BLOQUE_19", "Bloque de concreto 19 cm", "Perú", "Albañilería armada", 0.390, 0.19, 0.19, 2, 0.030, 0.025),
        With(Macizo("PE_ADOBE", "Adobe", "Perú", "Muro portante", 0.40, 0.20, 0.10, 0.008),
            t => { t.R = 176; t.G = 148; t.B = 110; t.Material = "Tierra (adobe)"; t.Apariencias = Tierra; t.JuntaM = 0.020; t.DensidadKgM3 = 1600; }),

        // ── Argentina ──
        With(Macizo("AR_COMUN", "Ladrillo común macizo", "Argentina", "Muro portante", 0.25, 0.12, 0.055, 0.004),
            t => { t.R = 196; t.G = 106; t.B = 62; t.Material = "Arcilla cocida (común)"; t.Apariencias = ArcillaMarron; }),
        Pandereta("AR_HUECO_12", "Ladrillo hueco 12×18×33 (9 tubos)", "Argentina", "Tabiquería", 0.33, 0.12, 0.18, 3, 3, 0.009, 0.007, 6, true),
        Pandereta("AR_HUECO_08", "Ladrillo hueco 8×18×33 (6 tubos)", "Argentina", "Tabiquería", 0.33, 0.08, 0.18, 2, 3, 0.009, 0.007, 6, true),
        Perforado("AR_PORTANTE", "Ladrillo cerámico portante 18×19×33", "Argentina", "Muro portante", 0.33, 0.18, 0.19, 6, 4, 0.012, 0.012),

        // ── Chile ──
        With(Macizo("CL_FISCAL", "Ladrillo fiscal", "Chile", "Muro portante", 0.29, 0.14, 0.07, 0.005),
            t => { t.R = 184; t.G = 98; t.B = 64; t.Apariencias = ArcillaMarron; }),
        Perforado("CL_PRINCESA", "Ladrillo princesa perforado", "Chile", "Muro portante", 0.29, 0.14, 0.071, 7, 3, 0.020, 0.012),

        // ── México ──
        With(Macizo("MX_TABIQUE", "Tabique rojo recocido", "México", "Muro portante", 0.28, 0.14, 0.07, 0.005),
            t => { t.R = 176; t.G = 84; t.B = 54; t.Apariencias = ArcillaMarron; }),
        Bloque("MX_BLOCK_12", "Block hueco de concreto 12×20×40", "México", "Tabiquería", 0.40, 0.12, 0.20, 2, 0.022, 0.025),
        Bloque("MX_BLOCK_15", "Block hueco de concreto 15×20×40", "México", "Albañilería armada", 0.40, 0.15, 0.20, 2, 0.025, 0.025),

        // ── Brasil ──
        Pandereta("BR_BAIANO", "Tijolo baiano 8 furos", "Brasil", "Tabiquería", 0.19, 0.09, 0.19, 2, 4, 0.008, 0.007, 6, true),
        Perforado("BR_ESTRUTURAL", "Bloco cerâmico estrutural 14×19×29", "Brasil", "Albañilería armada", 0.29, 0.14, 0.19, 4, 2, 0.018, 0.015),

        // ── España ──
        Perforado("ES_PERFORADO", "Ladrillo perforado tosco", "España", "Muro portante", 0.24, 0.115, 0.07, 6, 3, 0.018, 0.010),
        With(Macizo("ES_MACIZO_CV", "Ladrillo macizo cara vista", "España", "Cara vista", 0.24, 0.115, 0.05, 0.003),
            t => { t.R = 168; t.G = 70; t.B = 46; t.Material = "Arcilla cara vista"; t.Apariencias = ArcillaOscura; t.JuntaM = 0.010; }),
        Pandereta("ES_HUECO_DOBLE", "Ladrillo hueco doble", "España", "Tabiquería", 0.24, 0.115, 0.07, 3, 2, 0.008, 0.006, 4, false),
        With(Perforado("ES_TERMOARCILLA", "Bloque termoarcilla 30×19×19", "España", "Muro portante", 0.30, 0.19, 0.19, 10, 6, 0.012, 0.008),
            t => { t.RadioHuecoM = 0.0015; t.R = 186; t.G = 112; t.B = 72; t.Material = "Arcilla aligerada"; t.Apariencias = ArcillaMarron; t.DensidadKgM3 = 1450; t.JuntaM = 0.010; }),

        // ── Estados Unidos ──
        With(Perforado("US_MODULAR", "Ladrillo modular ASTM (3 huecos)", "EE.UU.", "Cara vista", 0.194, 0.092, 0.057, 3, 1, 0.020, 0.022, redondos: true),
            t => { t.JuntaM = 0.010; t.Apariencias = ArcillaOscura; }),
        With(Perforado("US_UTILITY", "Ladrillo utility ASTM (3 huecos)", "EE.UU.", "Cara vista", 0.295, 0.092, 0.092, 3, 1, 0.025, 0.030, redondos: true),
            t => { t.JuntaM = 0.010; t.Apariencias = ArcillaOscura; }),
        Bloque("US_CMU_8", "Bloque CMU 8×8×16 in", "EE.UU.", "Albañilería armada", 0.397, 0.194, 0.194, 2, 0.032, 0.026),
        Bloque("US_CMU_6", "Bloque CMU 6×8×16 in", "EE.UU.", "Albañilería armada", 0.397, 0.143, 0.194, 2, 0.028, 0.026),

        // ── Reino Unido ──
        With(Macizo("UK_FROG", "Ladrillo estándar con rebaje (frog)", "Reino Unido", "Cara vista", 0.215, 0.1025, 0.065, 0.003),
            t => { t.RebajeM = 0.010; t.R = 160; t.G = 72; t.B = 48; t.Apariencias = ArcillaOscura; t.JuntaM = 0.010; }),
        With(Perforado("UK_PERFORADO", "Ladrillo estándar perforado (3 huecos)", "Reino Unido", "Cara vista", 0.215, 0.1025, 0.065, 3, 1, 0.022, 0.030, redondos: true),
            t => { t.JuntaM = 0.010; t.Apariencias = ArcillaOscura; }),

        // ── Alemania ──
        With(Macizo("DE_NF", "Vollziegel NF (macizo)", "Alemania", "Cara vista", 0.24, 0.115, 0.071, 0.002),
            t => { t.R = 170; t.G = 80; t.B = 52; t.JuntaM = 0.012; }),
        With(Perforado("DE_HLZ_2DF", "Hochlochziegel 2DF (perforado)", "Alemania", "Muro portante", 0.24, 0.115, 0.113, 10, 5, 0.010, 0.006),
            t => { t.RadioHuecoM = 0.0015; t.JuntaM = 0.012; t.Apariencias = ArcillaMarron; t.DensidadKgM3 = 1500; }),
        With(Macizo("DE_KS_2DF", "Kalksandstein KS 2DF", "Alemania", "Muro portante", 0.24, 0.115, 0.113, 0.002),
            t => { t.R = 226; t.G = 224; t.B = 218; t.Material = "Sílico calcáreo"; t.Apariencias = Claro; t.JuntaM = 0.012; t.DensidadKgM3 = 1800; }),

        // ── China ──
        With(Macizo("CN_ESTANDAR", "Ladrillo estándar GB 5101", "China", "Muro portante", 0.24, 0.115, 0.053, 0.003),
            t => { t.R = 176; t.G = 86; t.B = 58; t.JuntaM = 0.010; }),

        // ── India ──
        With(Macizo("IN_MODULAR", "Ladrillo modular IS 1077", "India", "Muro portante", 0.19, 0.09, 0.09, 0.003),
            t => { t.R = 182; t.G = 92; t.B = 60; t.JuntaM = 0.010; t.Apariencias = ArcillaMarron; }),
        With(Macizo("IN_TRADICIONAL", "Ladrillo tradicional con rebaje", "India", "Muro portante", 0.23, 0.11, 0.07, 0.003),
            t => { t.RebajeM = 0.010; t.RebajeBordeLargoM = 0.030; t.RebajeBordeAnchoM = 0.020; t.R = 180; t.G = 88; t.B = 58; t.JuntaM = 0.010; t.Apariencias = ArcillaMarron; }),

        // ── Australia ──
        With(Perforado("AU_ESTANDAR", "Ladrillo estándar (3 huecos)", "Australia", "Cara vista", 0.23, 0.11, 0.076, 3, 1, 0.025, 0.035, redondos: true),
            t => { t.JuntaM = 0.010; t.R = 168; t.G = 96; t.B = 70; t.Apariencias = ArcillaMarron; }),

        // ── Internacional ──
        With(Macizo("INT_AAC", "Bloque de concreto celular (AAC)", "Internacional", "Tabiquería", 0.60, 0.15, 0.20, 0.002),
            t => { t.R = 232; t.G = 232; t.B = 226; t.Material = "Concreto celular"; t.Apariencias = ["Prism-889", "Prism-891"]; t.JuntaM = 0.003; t.DensidadKgM3 = 500; }),
        With(Macizo("INT_BTC", "Bloque de tierra comprimida (BTC)", "Internacional", "Muro portante", 0.295, 0.14, 0.09, 0.003),
            t => { t.R = 170; t.G = 128; t.B = 92; t.Material = "Tierra comprimida"; t.Apariencias = Tierra; t.JuntaM = 0.010; t.DensidadKgM3 = 1900; }),
    };
}
