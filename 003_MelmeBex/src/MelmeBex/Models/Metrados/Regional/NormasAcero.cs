/*
 * Builds one NormaAcero bar catalogue per national standard from three factories. B takes a
 * designation, diameter and weight as given. M derives the designation and weight from a metric
 * diameter. BPeru prefers the weight in PesosAcero.PorDiametro and computes one only when the
 * table has none. Todas gathers the catalogues, and PorCodigo picks one by its code. PeruProfile
 * is a singleton that joins the Peruvian catalogue with private nested classes for concrete
 * grades, masonry yields, waste fractions, paint coverage and S10 cost codes, and its cost-code
 * mapper reads element names through ElementKindNames.FromNombre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.Metrados.Regional
{
    public static class NormasAcero
    {
        /// <summary>
        /// Every catalogue below passes this same value, so changing it changes all standards at
        /// once.
        /// </summary>
        public const double TraslapePorDefecto = 50.0;

        /// <summary>
        /// Extra diameters given after the weight are stored as AliasMm, so one entry can carry
        /// both a nominal and an exact inch-fraction diameter.
        /// </summary>
        private static RebarSize B(
            string designacion,
            double mm,
            double kgM,
            params double[] alias) => new RebarSize
        {
            Designation = designacion,
            DiameterMm = mm,
            NominalKgPerM = kgM,
            AliasMm = alias
        };

        /// <summary>
        /// The "0.#" invariant format keeps at most one decimal with a dot: 8.0 becomes "Ø8", 6.30
        /// becomes "Ø6.3" and 12.50 becomes "Ø12.5". The weight is the PesosAcero value rounded to
        /// three decimals.
        /// </summary>
        private static RebarSize M(double mm, string prefijo = "Ø", string sufijo = "") => new RebarSize
        {
            Designation = prefijo + mm.ToString("0.#", CultureInfo.InvariantCulture) + sufijo,
            DiameterMm = mm,
            NominalKgPerM = Math.Round(PesosAcero.PesoLinealKgM(mm), 3)
        };

        /// <summary>
        /// Calls M with the default "Ø" prefix and no suffix for each diameter, in the order given.
        /// </summary>
        private static IEnumerable<RebarSize> Metricas(params double[] mm) => mm.Select(d => M(d));

        /// <summary>
        /// The callback receives the bar number and the inch label. Every caller here ignores the
        /// label and builds "#n". Where an alias is given it is the exact inch value: 1 1/8" × 25.4
        /// = 28.575 mm, next to the 28.650 mm nominal diameter.
        /// </summary>
        private static RebarSize[] BarrasAstm(Func<int, string, string> nombre) => new[]
        {
            B(nombre(3, "3/8\""),   9.525,  0.560),
            B(nombre(4, "1/2\""),   12.700, 0.994),
            B(nombre(5, "5/8\""),   15.875, 1.552),
            B(nombre(6, "3/4\""),   19.050, 2.235),
            B(nombre(7, "7/8\""),   22.225, 3.042),
            B(nombre(8, "1\""),     25.400, 3.973),
            B(nombre(9, "1 1/8\""), 28.650, 5.060, 28.575),
            B(nombre(10,"1 1/4\""), 32.260, 6.404, 31.750),
            B(nombre(11,"1 3/8\""), 35.810, 7.907, 34.925),
            B(nombre(14,"1 3/4\""), 43.000, 11.380, 44.450),
            B(nombre(18,"2 1/4\""), 57.330, 20.240, 57.150),
        };

        /// <summary>
        /// Used only for the Peruvian list, so that table weights take priority over computed ones.
        /// </summary>
        private static RebarSize BPeru(string designacion, double mm, params double[] alias)
        {
            // The lookup key is the designation string itself ("3/8\"", "6mm"), not the diameter.
            // A designation the table lacks falls back to the weight computed from mm.
            var kg = PesosAcero.PorDiametro.TryGetValue(designacion, out var k)
                ? k : PesosAcero.PesoLinealKgM(mm);
            return B(designacion, mm, kg, alias);
        }

        public static readonly NormaAcero Astm = new NormaAcero(
            "ASTM", "ASTM A615 / A706", "Grade 60",
            18.288,
            TraslapePorDefecto,
            BarrasAstm((n, _) => "#" + n));

        public static readonly NormaAcero Peru = new NormaAcero(
            "NTP", "NTP 341.031 / ASTM A615", "G-60",
            9.0,
            TraslapePorDefecto,
            new[]
            {
                BPeru("1/4\"",   6.350),
                BPeru("6mm",     6.0),
                BPeru("8mm",     8.0),
                BPeru("3/8\"",   9.525),
                BPeru("10mm",    10.0),
                BPeru("12mm",    12.0),
                BPeru("1/2\"",   12.700),
                BPeru("5/8\"",   15.875),
                BPeru("16mm",    16.0),
                BPeru("19mm",    19.0),
                BPeru("3/4\"",   19.050),
                BPeru("7/8\"",   22.225),
                BPeru("25mm",    25.0),
                BPeru("1\"",     25.400),
                BPeru("1 1/8\"", 28.650, 28.575),
                BPeru("1 1/4\"", 32.260, 31.750),
                BPeru("1 3/8\"", 35.810, 34.925),
            });

        public static readonly NormaAcero Europa = new NormaAcero(
            "EN", "EN 10080 / Eurocódigo 2", "B500S",
            12.0,
            TraslapePorDefecto,
            Metricas(6.0, 8.0, 10.0, 12.0, 14.0, 16.0, 20.0, 25.0, 28.0, 32.0, 40.0));

        /// <summary>
        /// Prefix "H" with no suffix gives designations such as "H16".
        /// </summary>
        public static readonly NormaAcero ReinoUnido = new NormaAcero(
            "BS", "BS 4449", "B500B",
            12.0,
            TraslapePorDefecto,
            new double[] { 8, 10, 12, 16, 20, 25, 32, 40 }.Select(d => M(d, "H")));

        public static readonly NormaAcero Chile = new NormaAcero(
            "NCh", "NCh 204", "A630-420H",
            12.0,
            TraslapePorDefecto,
            Metricas(8.0, 10.0, 12.0, 16.0, 18.0, 22.0, 25.0, 28.0, 32.0, 36.0));

        public static readonly NormaAcero Argentina = new NormaAcero(
            "IRAM", "IRAM-IAS U500-528", "ADN 420",
            12.0,
            TraslapePorDefecto,
            Metricas(6.0, 8.0, 10.0, 12.0, 16.0, 20.0, 25.0, 32.0, 40.0));

        public static readonly NormaAcero Brasil = new NormaAcero(
            "NBR", "ABNT NBR 7480", "CA-50",
            12.0,
            TraslapePorDefecto,
            Metricas(6.30, 8.0, 10.0, 12.50, 16.0, 20.0, 22.0, 25.0, 32.0, 40.0));

        public static readonly NormaAcero Ecuador = new NormaAcero(
            "INEN", "NTE INEN 2167", "A706 G42",
            12.0,
            TraslapePorDefecto,
            Metricas(8.0, 10.0, 12.0, 14.0, 16.0, 18.0, 20.0, 22.0, 25.0, 28.0, 32.0));

        public static readonly NormaAcero Bolivia = new NormaAcero(
            "NB", "NB 732", "AH 500",
            12.0,
            TraslapePorDefecto,
            Metricas(6.0, 8.0, 10.0, 12.0, 16.0, 20.0, 25.0, 32.0));

        /// <summary>
        /// Several entries carry two aliases, for example #9 with 28.575 and 28.650, so both ASTM
        /// diameters sit on one Mexican bar.
        /// </summary>
        public static readonly NormaAcero Mexico = new NormaAcero(
            "NMX", "NMX-B-506-CANACERO", "Grado 42",
            12.0,
            TraslapePorDefecto,
            new[]
            {
                B("#2.5", 7.900, 0.384),
                B("#3",   9.500, 0.560, 9.525),
                B("#4",   12.700, 0.994),
                B("#5",   15.900, 1.552, 15.875),
                B("#6",   19.100, 2.235, 19.050),
                B("#7",   22.200, 3.042, 22.225),
                B("#8",   25.400, 3.973),
                B("#9",   28.600, 5.033, 28.575, 28.650),
                B("#10",  31.800, 6.225, 31.750, 32.260),
                B("#11",  34.900, 7.503, 34.925, 35.810),
                B("#12",  38.100, 8.938),
            });

        /// <summary>
        /// Take(9) keeps #3 through #11 and drops #14 and #18. AstmLatino below does the same.
        /// </summary>
        public static readonly NormaAcero Colombia = new NormaAcero(
            "NTC", "NTC 2289", "Grado 60 (420 MPa)",
            12.0,
            TraslapePorDefecto,
            BarrasAstm((n, _) => "#" + n).Take(9));

        public static readonly NormaAcero AstmLatino = new NormaAcero(
            "ASTM-12", "ASTM A615 / A706", "Grado 60",
            12.0,
            TraslapePorDefecto,
            BarrasAstm((n, _) => "#" + n).Take(9));

        public static readonly NormaAcero Canada = new NormaAcero(
            "CSA", "CSA G30.18", "400W",
            12.0,
            TraslapePorDefecto,
            new[]
            {
                B("10M", 11.30, 0.785),
                B("15M", 16.00, 1.570),
                B("20M", 19.50, 2.355),
                B("25M", 25.20, 3.925),
                B("30M", 29.90, 5.495),
                B("35M", 35.70, 7.850),
                B("45M", 43.70, 11.775),
                B("55M", 56.40, 19.625),
            });

        /// <summary>
        /// Static initializers run in textual order, so this list must stay below every catalogue
        /// field. Moved above them, it would capture nulls.
        /// </summary>
        public static IReadOnlyList<NormaAcero> Todas { get; } = new[]
        {
            Peru, Astm, AstmLatino, Europa, ReinoUnido,
            Chile, Argentina, Brasil, Ecuador, Bolivia, Mexico, Colombia, Canada
        };

        /// <summary>
        /// Blank input returns null. Otherwise the input is trimmed and compared without case
        /// against each Codigo, and the first match in Todas order wins: " nbr " gives Brasil, and
        /// an unknown code gives null.
        /// </summary>
        public static NormaAcero PorCodigo(string codigo) =>
            string.IsNullOrWhiteSpace(codigo)
                ? null
                : Todas.FirstOrDefault(n =>
                    n.Codigo.Equals(codigo.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A singleton through the private constructor. Every property is created once per instance and
    /// shared by all callers.
    /// </summary>
    public sealed class PeruProfile : IRegionProfile
    {
        public static readonly PeruProfile Instance = new PeruProfile();
        private PeruProfile() { }

        public string CountryCode => "PE";
        public string DisplayName => "Perú — E.060 / S10";

        public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("es-PE");

        /// <summary>
        /// Two decimals with the symbol before the amount, as in "S/ 12.50".
        /// </summary>
        public CurrencyInfo Currency { get; } = new CurrencyInfo
        {
            Code = "PEN",
            Symbol = "S/",
            Name = "Sol peruano",
            SymbolBefore = true,
            Decimals = 2
        };

        public IUnitSystemProfile Units { get; } = new MetricUnitSystem();
        public IConcreteStandard Concrete { get; } = new PeruConcrete();
        public IRebarSchedule Rebar { get; } = NormasAcero.Peru;
        public IMasonryCatalog Masonry { get; } = new PeruMasonry();
        public IWasteFactors Waste { get; } = new PeruWaste();
        public ICostCodeMapper CostCodes { get; } = new PeruCostCodes();
        public IFinishesCatalog Finishes { get; } = new PeruFinishes();
        /// <summary>
        /// DefaultRatePct is a percentage (18.0), unlike the fractions used in PeruWaste.
        /// </summary>
        public ITaxStandard Tax { get; } = new TaxStandard { Name = "IGV", DefaultRatePct = 18.0 };

        private sealed class PeruFinishes : IFinishesCatalog
        {
            public IReadOnlyList<MelmeBex.Models.Metrados.Regional.FinishMaterial> Materials { get; }
                = new List<MelmeBex.Models.Metrados.Regional.FinishMaterial>();

            public string GallonLabel => "gal";

            /// <summary>
            /// Returns the coverage from RendimientoPintura.PorTipo only when paintType is
            /// non-blank and present in the table. Otherwise it returns fallback. The blank check
            /// keeps null and empty keys out of the lookup.
            /// </summary>
            public double PaintCoverageM2PerGallon(string paintType, double fallback)
            {
                double r;
                return string.IsNullOrWhiteSpace(paintType) == false
                       && RendimientoPintura.PorTipo.TryGetValue(paintType, out r) ? r : fallback;
            }
        }

        /// <summary>
        /// Grades are kept in kgf/cm², and every conversion lands on one of them through
        /// StrengthMath.Snap.
        /// </summary>
        private sealed class PeruConcrete : IConcreteStandard
        {
            private static readonly int[] Grades =
                { 100, 140, 175, 210, 245, 280, 315, 350, 420 };

            public StrengthUnit DisplayUnit => StrengthUnit.KgfCm2;
            public IReadOnlyList<int> CanonicalGradesKgfCm2 => Grades;
            public int DefaultStrengthKgfCm2 => 210;

            public int SnapKgfCm2(double v) => StrengthMath.Snap(v, Grades);
            /// <summary>
            /// 1 MPa is about 10.19716 kgf/cm², so 21 MPa gives 214.14 before snapping to a grade.
            /// </summary>
            public int FromMPa(double mpa) => SnapKgfCm2(mpa * 10.19716);
            /// <summary>
            /// 1 kgf/cm² is about 14.22334 psi, so 3000 psi gives 210.92 before snapping.
            /// </summary>
            public int FromPsi(double psi) => SnapKgfCm2(psi / 14.22334);
            /// <summary>
            /// Gives only the number, with no unit: 210 becomes "f'c=210".
            /// </summary>
            public string Format(int kgfCm2) => $"f'c={kgfCm2}";
        }

        private sealed class PeruMasonry : IMasonryCatalog
        {
            /// <summary>
            /// Each unit gets new dictionaries copied from the static tables, so later edits to a
            /// unit do not reach the shared tables. The copies use the default comparer of the
            /// Dictionary copy constructor, and every unit receives the same mortar entries.
            /// </summary>
            private readonly List<MasonryUnit> _units = RendimientoLadrillos.PorTipoYAparejo.Select(kv =>
                new MasonryUnit
                {
                    Name = kv.Key,
                    UnitsPerM2 = new Dictionary<string, double>(kv.Value),
                    MortarM3PerM2 = new Dictionary<string, double>(RendimientoLadrillos.MorteroPorM2)
                }).ToList();

            public IReadOnlyList<MasonryUnit> Units => _units;

            /// <summary>
            /// Case-insensitive match on Name. Returns null when no unit matches.
            /// </summary>
            public MasonryUnit Find(string name) =>
                _units.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// Reads the static table, not _units, so edits made to the copied units do not change
            /// this result. Both the unit name and the bond must be found, or fallback is returned.
            /// </summary>
            public double UnitsPerM2(string unitName, string aparejo, double fallback)
            {
                Dictionary<string, double> byAparejo;
                double v;
                if (RendimientoLadrillos.PorTipoYAparejo.TryGetValue(unitName, out byAparejo)
                    && byAparejo.TryGetValue(aparejo, out v))
                    return v;
                return fallback;
            }

            /// <summary>
            /// Mortar depends only on the bond, not on the brick type.
            /// </summary>
            public double MortarM3PerM2(string aparejo, double fallback)
            {
                double v;
                return RendimientoLadrillos.MorteroPorM2.TryGetValue(aparejo, out v) ? v : fallback;
            }
        }

        /// <summary>
        /// Values are fractions of the net quantity: 0.10 means 10% extra.
        /// </summary>
        private sealed class PeruWaste : IWasteFactors
        {
            public double Concreto => 0.05;
            public double Acero => 0.05;
            public double Encofrado => 0.10;
            public double Ladrillo => 0.05;
            public double Mortero => 0.10;
            public double Tarrajeo => 0.05;
            public double Pintura => 0.10;
            public double Ceramico => 0.05;
            public double Porcelanato => 0.07;
            public double MaderaPiso => 0.10;

            public double For(string key)
            {
                // A null key becomes "" and falls to the default. Lowercasing lets "Concreto" and
                // "CONCRETO" match.
                switch ((key ?? "").ToLowerInvariant())
                {
                    case "concreto":   return Concreto;
                    case "acero":      return Acero;
                    case "encofrado":  return Encofrado;
                    case "ladrillo":   return Ladrillo;
                    case "mortero":    return Mortero;
                    case "tarrajeo":   return Tarrajeo;
                    case "pintura":    return Pintura;
                    // Both the unaccented and the accented spelling map to the same factor.
                    case "ceramico":
                    case "cerámico":   return Ceramico;
                    case "porcelanato":return Porcelanato;
                    // "laminado" shares the wood-floor factor.
                    case "maderapiso":
                    case "laminado":   return MaderaPiso;
                    // Unknown keys get 5%, the same as concrete and steel.
                    default:           return 0.05;
                }
            }
        }

        /// <summary>
        /// Codes follow one pattern: 05.01 for concrete, 05.02 for steel and 05.03 for formwork,
        /// with the last group set by the element. An empty string means no code.
        /// </summary>
        private sealed class PeruCostCodes : ICostCodeMapper
        {
            public string System => "S10";

            public string Concreto(ElementKind k)
            {
                switch (k)
                {
                    case ElementKind.Columna:  return "05.01.01";
                    case ElementKind.Viga:     return "05.01.02";
                    case ElementKind.Losa:     return "05.01.03";
                    case ElementKind.Placa:    return "05.01.04";
                    case ElementKind.Zapata:   return "05.01.05";
                    case ElementKind.Escalera: return "05.01.06";
                    default:                   return "";
                }
            }

            public string Encofrado(ElementKind k)
            {
                switch (k)
                {
                    case ElementKind.Columna:  return "05.03.01";
                    case ElementKind.Viga:     return "05.03.02";
                    case ElementKind.Losa:     return "05.03.03";
                    case ElementKind.Placa:    return "05.03.04";
                    case ElementKind.Zapata:   return "05.03.05";
                    case ElementKind.Escalera: return "05.03.06";
                    default:                   return "";
                }
            }

            /// <summary>
            /// Unlike Concreto and Encofrado, this has no Escalera case, so stairs get "" for
            /// steel. Cimentacion and Desconocido get "" in all three methods.
            /// </summary>
            public string Acero(ElementKind k)
            {
                switch (k)
                {
                    case ElementKind.Columna:  return "05.02.01";
                    case ElementKind.Viga:     return "05.02.02";
                    case ElementKind.Losa:     return "05.02.03";
                    case ElementKind.Placa:    return "05.02.04";
                    case ElementKind.Zapata:   return "05.02.05";
                    default:                   return "";
                }
            }

            /// <summary>
            /// Structural disciplines parse subtype into an ElementKind, while finishes and
            /// installations match it as a keyword. Example: Map(Concreto, "Losa aligerada") goes
            /// through FromNombre's "Losa" prefix to Losa and returns "05.01.03".
            /// </summary>
            public string Map(Discipline d, string subtype)
            {
                switch (d)
                {
                    case Discipline.Concreto:
                        return Concreto(ElementKindNames.FromNombre(subtype));
                    case Discipline.Encofrado:
                        return Encofrado(ElementKindNames.FromNombre(subtype));
                    case Discipline.Acero:
                        return Acero(ElementKindNames.FromNombre(subtype));
                    // Masonry ignores subtype and always gets the same code.
                    case Discipline.Albanileria:
                        return "06.01.01";
                    case Discipline.Acabados:
                        return Acabado(subtype);
                    case Discipline.Instalaciones:
                        return Instalacion(subtype);
                    default:
                        return "";
                }
            }

            private static string Acabado(string subtype)
            {
                // The comparison runs in uppercase. Each item accepts both the underscored and the
                // joined spelling where both are listed, so "tarrajeo_interior" and
                // "TarrajeoInterior" both give "07.01.01".
                switch ((subtype ?? "").ToUpperInvariant())
                {
                    case "TARRAJEO_INTERIOR": case "TARRAJEOINTERIOR": return "07.01.01";
                    case "TARRAJEO_EXTERIOR": case "TARRAJEOEXTERIOR": return "07.01.02";
                    case "CIELORASO": case "TARRAJEOCIELORASO":        return "07.01.03";
                    case "PINTURA": case "PINTURALATEX":               return "07.02.01";
                    case "PINTURAESMALTE":                             return "07.02.02";
                    case "PISOCERAMICO":                               return "07.03.01";
                    case "PISOPORCELANATO":                            return "07.03.02";
                    case "ZOCALO":                                     return "07.01.05";
                    case "CONTRAZOCALO":                               return "07.01.04";
                    default:                                           return "";
                }
            }

            private static string Instalacion(string subtype)
            {
                // Codes under 09 cover piping, fixtures, outlets, valves and registers. Codes
                // under 10 cover conduit, cable and electrical outlets. Anything else, including
                // null, gives "".
                switch ((subtype ?? "").ToUpperInvariant())
                {
                    case "TUBERIA_PVC": case "TUBERIAPVC":     return "09.01.01";
                    case "TUBERIACPVC":                        return "09.01.02";
                    case "TUBERIADESAGUE": case "DESAGUE":     return "09.02.01";
                    case "APARATO": case "APARATOSANITARIO":   return "09.05.01";
                    case "SALIDAAGUA":                         return "09.06.01";
                    case "SALIDADESAGUE":                      return "09.06.02";
                    case "VALVULA":                            return "09.06.03";
                    case "REGISTRO":                           return "09.06.04";
                    case "CONDUIT":                            return "10.01.01";
                    case "CABLE":                              return "10.02.01";
                    case "SALIDA_ELECTRICA": case "SALIDAELECTRICA": return "10.03.01";
                    default:                                   return "";
                }
            }
        }
    }

    /// <summary>
    /// ToNombre and FromNombre round-trip for the seven named kinds, including the accented
    /// "Cimentación".
    /// </summary>
    public static class ElementKindNames
    {
        public static string ToNombre(ElementKind k)
        {
            switch (k)
            {
                case ElementKind.Columna:     return "Columna";
                case ElementKind.Viga:        return "Viga";
                case ElementKind.Losa:        return "Losa";
                case ElementKind.Placa:       return "Placa";
                case ElementKind.Zapata:      return "Zapata";
                case ElementKind.Escalera:    return "Escalera";
                case ElementKind.Cimentacion: return "Cimentación";
                default:                      return "";
            }
        }

        /// <summary>
        /// Null, empty or whitespace gives Desconocido. Other names are trimmed before matching.
        /// </summary>
        public static ElementKind FromNombre(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return ElementKind.Desconocido;
            var s = nombre.Trim();

            // Checked before the switch, so any name starting with "Losa", such as "LosaMaciza" or
            // "losa aligerada", is treated as a slab, case-insensitively.
            if (s.StartsWith("Losa", StringComparison.OrdinalIgnoreCase)) return ElementKind.Losa;

            // The remaining kinds need an exact match after lowercasing, so "Viga principal"
            // returns Desconocido.
            switch (s.ToLowerInvariant())
            {
                case "columna":               return ElementKind.Columna;
                case "viga":                  return ElementKind.Viga;
                case "placa":                 return ElementKind.Placa;
                case "zapata":                return ElementKind.Zapata;
                case "escalera":              return ElementKind.Escalera;
                case "cimentación":
                case "cimentacion":           return ElementKind.Cimentacion;
                default:                      return ElementKind.Desconocido;
            }
        }
    }
}
