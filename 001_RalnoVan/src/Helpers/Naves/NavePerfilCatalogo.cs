using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Catálogo de perfiles para naves industriales: dimensiones (mm) y
    /// peso por metro de cada sección, con su nombre de nomenclatura
    /// (perfil C, perfil Z, tubo TUB, HSS, perfil W, IPE, HEB…).
    ///
    /// Secciones principales: doble T laminadas (familia W EE.UU. + IPE/HEB),
    /// tubos HSS y de conducción. Correas: perfil C y perfil Z. Arriostres:
    /// ángulos y tubos. Tirantes y pernos: barras redondas.
    /// </summary>
    public static class NavePerfilCatalogo
    {
        /// <summary>Densidad del acero (kg/m³).</summary>
        public const double DensidadAceroKgM3 = 7850.0;

        /// <summary>
        /// Builds a rolled double-T section: h is overall depth, b is flange width, tf and tw are
        /// the separate flange and web thicknesses, and kg is the tabulated weight per metre.
        /// Unlike the other factories it takes the family code as an argument, so one factory
        /// serves W, IPE and HEB, e.g. I("IPE 200","IPE",200,100,8.5,5.6,22.4).
        /// </summary>
        private static NavePerfil I(string n, string fam,
            double h, double b, double tf, double tw, double kg)
            => new NavePerfil { Nombre = n, Familia = fam,
                Forma = PerfilForma.DobleT,
                HMm = h, BMm = b, TfMm = tf, TwMm = tw, KgPorMetro = kg };

        /// <summary>
        /// Rectangular hollow section with a single wall thickness, so t is written to both TfMm
        /// and TwMm; the family is always "HSS" whatever the name passed in says.
        /// </summary>
        private static NavePerfil TubRect(string n, double h, double b, double t, double kg)
            => new NavePerfil { Nombre = n, Familia = "HSS",
                Forma = PerfilForma.TubularRect,
                HMm = h, BMm = b, TfMm = t, TwMm = t, KgPorMetro = kg };

        /// <summary>
        /// Round tube: the outside diameter fills both HMm and BMm, so depth and width read the
        /// same, e.g. 114.3 mm for "TUB Ø4\" x 3mm"; t fills both thickness fields.
        /// </summary>
        private static NavePerfil TubCirc(string n, double d, double t, double kg)
            => new NavePerfil { Nombre = n, Familia = "TUB",
                Forma = PerfilForma.TubularCirc,
                HMm = d, BMm = d, TfMm = t, TwMm = t, KgPorMetro = kg };

        /// <summary>
        /// Lipped C purlin; CanalC and ZetaZ are the only factories that set LabioMm. In "C
        /// 200x50x20x2.5" the name lists h, b, lip and t in the same order as the arguments.
        /// </summary>
        private static NavePerfil CanalC(string n, double h, double b,
            double labio, double t, double kg)
            => new NavePerfil { Nombre = n, Familia = "C",
                Forma = PerfilForma.CanalC,
                HMm = h, BMm = b, TfMm = t, TwMm = t, LabioMm = labio, KgPorMetro = kg };

        /// <summary>
        /// Same field layout as CanalC, differing only in family "Z" and shape.
        /// </summary>
        private static NavePerfil ZetaZ(string n, double h, double b,
            double labio, double t, double kg)
            => new NavePerfil { Nombre = n, Familia = "Z",
                Forma = PerfilForma.ZetaZ,
                HMm = h, BMm = b, TfMm = t, TwMm = t, LabioMm = labio, KgPorMetro = kg };

        /// <summary>
        /// Angle with legs a and b stored in HMm and BMm and one thickness t in both thickness
        /// fields; the listed sizes are inches turned into millimetres, e.g. 2" gives 50.8 and
        /// 3/16" gives 4.76.
        /// </summary>
        private static NavePerfil AnguloL(string n, double a, double b, double t, double kg)
            => new NavePerfil { Nombre = n, Familia = "L", Forma = PerfilForma.AnguloL,
                HMm = a, BMm = b, TfMm = t, TwMm = t, KgPorMetro = kg };

        /// <summary>
        /// Solid round bar: the diameter fills all four dimension fields, so code that reads a
        /// thickness from TfMm or TwMm gets the full diameter, e.g. 12.7 mm for "Ø 1/2\"". The
        /// weight is passed in, not derived from DensidadAceroKgM3, though it matches area times
        /// density: π·(0.00635 m)²·7850 ≈ 0.994 kg/m.
        /// </summary>
        private static NavePerfil Barra(string n, double d, double kg)
            => new NavePerfil { Nombre = n, Familia = "Ø", Forma = PerfilForma.BarraRedonda,
                HMm = d, BMm = d, TfMm = d, TwMm = d, KgPorMetro = kg };

        /// <summary>Busca un perfil por nombre nomenclatura (null si no está).</summary>
        public static NavePerfil PorNombre(string nombre)
        {
            // Null, empty or blank names return null at once, without scanning the lists.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            return Todos().FirstOrDefault(p =>
                string.Equals(p.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a lazy concatenation built anew on every call rather than a stored list.
        /// Duplicate names stay in the result, and PorNombre relies on the order Estructurales,
        /// Correas, Arriostres, Tirantes, Pernos to choose between them.
        /// </summary>
        public static IEnumerable<NavePerfil> Todos()
            => Estructurales.Concat(Correas).Concat(Arriostres).Concat(Tirantes).Concat(Pernos);

        /// <summary>Predeterminado: el preferido o, si no, el primero de la lista.</summary>
        public static NavePerfil Predeterminado(IReadOnlyList<NavePerfil> lista, string preferido)
            => lista.FirstOrDefault(p => string.Equals(p.Nombre, preferido,
                   StringComparison.OrdinalIgnoreCase)) ?? lista[0];

        // ── Catálogo: secciones estructurales principales ──
        public static IReadOnlyList<NavePerfil> Estructurales { get; } = new List<NavePerfil>
        {
            // Doble T laminadas — familia W (EE.UU.)
            I("W6x9",  "W", 150, 100, 6.9, 4.3, 13.4),
            I("W8x10", "W", 200, 100, 5.2, 4.3, 14.9),
            I("W8x15", "W", 206, 136, 8.0, 6.2, 22.3),
            I("W10x22","W", 258, 146, 9.1, 6.1, 32.7),
            I("W12x26","W", 310, 165, 9.7, 5.8, 38.7),
            I("W14x30","W", 352, 171, 10.7, 6.9, 44.6),
            I("W16x36","W", 403, 177, 10.9, 7.5, 53.6),
            I("W18x40","W", 455, 153, 10.7, 8.0, 59.5),
            I("W21x44","W", 525, 165, 11.4, 8.9, 65.5),
            // IPE (europea)
            I("IPE 200","IPE", 200, 100, 8.5, 5.6, 22.4),
            I("IPE 240","IPE", 240, 120, 9.8, 6.2, 30.7),
            I("IPE 300","IPE", 300, 150, 10.7, 7.1, 42.2),
            // HEB
            I("HEB 160","HEB", 160, 160, 13.0, 8.0, 42.6),
            I("HEB 200","HEB", 200, 200, 15.0, 9.0, 61.3),
            // HSS estructural (tubos rectangulares, espesor = muro)
            TubRect("HSS 100x50x3",  100,  50, 3, 6.71),
            TubRect("HSS 150x100x4", 150, 100, 4, 15.1),
            TubRect("HSS 150x150x5", 150, 150, 5, 22.3),
            TubRect("HSS 200x100x5", 200, 100, 5, 22.3),
            // Tubos de conducción
            TubCirc("TUB Ø4\" x 3mm", 114.3, 3, 8.23),
            TubCirc("TUB Ø6\" x 4mm", 168.3, 4, 16.20),
        };

        // ── Correas: perfil C con labios, perfil Z y tubo HSS ──
        public static IReadOnlyList<NavePerfil> Correas { get; } = new List<NavePerfil>
        {
            CanalC("C 100x50x15x2.0",  100,  50, 15, 2.0, 3.24),
            CanalC("C 150x50x15x2.0",  150,  50, 15, 2.0, 4.42),
            CanalC("C 200x50x20x2.5",  200,  50, 20, 2.5, 6.60),
            ZetaZ ("Z 150x50x20x2.0",  150,  50, 20, 2.0, 4.60),
            ZetaZ ("Z 200x60x20x2.5",  200,  60, 20, 2.5, 7.10),
            TubRect("HSS 100x50x3",    100,  50,  3,    6.71),
        };

        // ── Arriostres: ángulos y tubos ──
        public static IReadOnlyList<NavePerfil> Arriostres { get; } = new List<NavePerfil>
        {
            AnguloL("L 2\"x2\"x3/16\"",     50.8,  50.8, 4.76, 3.63),
            AnguloL("L 2 1/2\"x2 1/2\"x1/4\"", 63.5, 63.5, 6.35, 5.80),
            AnguloL("L 3\"x3\"x1/4\"",      76.2,  76.2, 6.35, 7.09),
            AnguloL("L 4\"x4\"x3/8\"",      101.6, 101.6,9.53, 14.6),
            TubCirc("TUB Ø3\" x 3mm",       88.9,  3,  6.36),
        };

        // ── Tirantes: barras redondas ──
        public static IReadOnlyList<NavePerfil> Tirantes { get; } = new List<NavePerfil>
        {
            Barra("Ø 3/8\"",  9.5,  0.560),
            Barra("Ø 1/2\"",  12.7, 0.994),
            Barra("Ø 5/8\"",  15.9, 1.552),
            Barra("Ø 3/4\"",  19.1, 2.235),
            Barra("Ø 1\"",    25.4, 3.973),
        };

        // ── Pernos de anclaje: barras redondas ──
        public static IReadOnlyList<NavePerfil> Pernos { get; } = new List<NavePerfil>
        {
            Barra("Ø 1/2\"", 12.7, 0.994),
            Barra("Ø 5/8\"", 15.9, 1.552),
            Barra("Ø 3/4\"", 19.1, 2.235),
            Barra("Ø 7/8\"", 22.2, 3.042),
            Barra("Ø 1\"",   25.4, 3.973),
        };
    }
}
