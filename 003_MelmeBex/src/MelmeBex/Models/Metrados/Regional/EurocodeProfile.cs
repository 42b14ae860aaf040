/*
 * Builds the Spain/EU regional profile as one shared instance, made of private nested classes that
 * each answer one kind of lookup through the IRegionProfile interfaces. Concrete strength is
 * carried in kgf/cm² and converted to MPa only when it is read in or shown, snapping to a fixed
 * list of Eurocode classes. The masonry, waste and finishes parts are small tables searched by
 * name. When a key is unknown they return the caller's fallback or a fixed default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Perfil base de España / UE: Eurocódigo 2 (EN 1992-1-1) — hormigón en MPa
    /// sobre las clases resistentes europeas reales (C16/20, C20/25, C25/30,
    /// C30/37, C35/45, C40/50, C45/55, C50/60).
    /// </summary>
    public sealed class EurocodeProfile : IRegionProfile
    {
        /// <summary>
        /// Single shared profile: the private constructor keeps Instance the only object, so every
        /// nested part below is built once, together with Instance.
        /// </summary>
        public static readonly EurocodeProfile Instance = new EurocodeProfile();
        private EurocodeProfile() { }

        public string CountryCode => "ES";
        public string DisplayName => "España / UE — Eurocódigo 2 (EN 1992)";

        public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("es-ES");
        /// <summary>
        /// Fixed here rather than taken from Culture: the euro symbol goes after the amount, and
        /// amounts keep two decimals.
        /// </summary>
        public CurrencyInfo Currency { get; } = new CurrencyInfo
        {
            Code = "EUR", Symbol = "€", Name = "Euro", SymbolBefore = false, Decimals = 2
        };
        public IUnitSystemProfile Units { get; } = new MetricUnitSystem();
        public IConcreteStandard Concrete { get; } = new EurocodeConcrete();
        public IRebarSchedule Rebar { get; } = NormasAcero.Europa;
        public IMasonryCatalog Masonry { get; } = new EurocodeMasonry();
        public IWasteFactors Waste { get; } = new EurocodeWaste();
        public ICostCodeMapper CostCodes { get; } = CostCodeTable.LoadEurocode();
        public IFinishesCatalog Finishes { get; } = new EurocodeFinishes();
        /// <summary>
        /// IVA — tipo general 21 %.
        /// </summary>
        public ITaxStandard Tax { get; } = new TaxStandard
        {
            Name = "IVA",
            DefaultRatePct = 21.0
        };

        // ===================================================================
        // CONCRETO — Eurocódigo 2: clases C x/xx, fck y fck,cubo en MPa
        // ===================================================================

        private sealed class EurocodeConcrete : IConcreteStandard
        {
            /// <summary>Grados Eurocódigo en kg/cm2 (C16/20 .. C50/60, fck 16..50 MPa).</summary>
            private static readonly int[] CanonicalGrades =
            { 163, 204, 255, 306, 357, 408, 459, 510 };

            // fck de cada clase EC2 en MPa (1 MPa = 10,19716 kg/cm²).
            private static readonly int[] MpaGrades =
            { 16, 20, 25, 30, 35, 40, 45, 50 };
            /// <summary>
            /// MpaGrades, ClassNames and CanonicalGrades are parallel, so index i describes the
            /// same class in all three. Format finds an index in MpaGrades and reads ClassNames
            /// with it, so the arrays must keep the same length and order.
            /// </summary>
            private static readonly string[] ClassNames =
            {
                "C16/20", "C20/25", "C25/30", "C30/37", "C35/45",
                "C40/50", "C45/55", "C50/60"
            };

            public StrengthUnit DisplayUnit => StrengthUnit.MPa;
            public IReadOnlyList<int> CanonicalGradesKgfCm2 => CanonicalGrades;
            /// <summary>
            /// 255 is the C25/30 entry of CanonicalGrades, so C25/30 is the default class.
            /// </summary>
            public int DefaultStrengthKgfCm2 => 255;
            /// <summary>
            /// Every incoming strength, whatever its unit, is turned into kgf/cm² and then passed
            /// to StrengthMath.Snap with the canonical grades, so the stored value is chosen
            /// against that list.
            /// </summary>
            public int SnapKgfCm2(double v) => StrengthMath.Snap(v, CanonicalGrades);
            /// <summary>
            /// For example, 25 MPa becomes 254.929 kgf/cm² before the snap.
            /// </summary>
            public int FromMPa(double mpa) => SnapKgfCm2(mpa * 10.19716);
            /// <summary>
            /// The psi value is divided by 14.22334 to reach the kgf/cm² scale, then snapped the
            /// same way as the MPa path.
            /// </summary>
            public int FromPsi(double psi) => SnapKgfCm2(psi / 14.22334);

            public string Format(int kgfCm2)
            {
                double mpa = kgfCm2 / 10.19716;
                // Fuera del rango de clases del catálogo (±8 %) queda "fck=xx MPa";
                // dentro, se muestra la clase más cercana.
                if (mpa > MpaGrades[MpaGrades.Length - 1] * 1.08 ||
                    mpa < MpaGrades[0] * 0.92)
                {
                    // The accepted band runs from 16 × 0.92 = 14.72 MPa to 50 × 1.08 = 54 MPa. 600
                    // kgf/cm² is 58.84 MPa, above the band, so it prints as fck=59 MPa.
                    return string.Format("fck={0:0} MPa", Math.Round(mpa));
                }
                // Example: 255 kgf/cm² is 25.007 MPa, nearest to 25, which gives C25/30.
                int best = 0; double bestDiff = double.MaxValue;
                for (int i = 0; i < MpaGrades.Length; i++)
                {
                    double diff = Math.Abs(MpaGrades[i] - mpa);
                    // Strict less-than keeps the earlier, lower class on a tie: 22.5 MPa is 2.5
                    // from both 20 and 25, so it gives C20/25.
                    if (diff < bestDiff) { bestDiff = diff; best = i; }
                }
                return ClassNames[best];
            }
        }

        // ===================================================================
        // MAMPOSTERÍA — bloques cerámicos del mercado europeo
        // ===================================================================

        private sealed class EurocodeMasonry : IMasonryCatalog
        {
            /// <summary>
            /// Each unit lists only the Soga bond; these names are what Find and UnitsPerM2 look
            /// up.
            /// </summary>
            private readonly List<MasonryUnit> _units = new List<MasonryUnit>
            {
                new MasonryUnit
                {
                    Name = "Ladrillo perforado 24×11.5×7",
                    UnitsPerM2 = new Dictionary<string, double>
                    {
                        { "Soga",  52.0 }
                    },
                    MortarM3PerM2 = new Dictionary<string, double>
                    {
                        { "Soga",  0.020 }
                    }
                },
                new MasonryUnit
                {
                    Name = "Termoarcilla 30×19",
                    UnitsPerM2 = new Dictionary<string, double>
                    {
                        { "Soga",  16.5 }
                    },
                    MortarM3PerM2 = new Dictionary<string, double>
                    {
                        { "Soga",  0.010 }
                    }
                },
                new MasonryUnit
                {
                    Name = "Bloque hormigón 40×20×20",
                    UnitsPerM2 = new Dictionary<string, double>
                    {
                        { "Soga",  12.5 }
                    },
                    MortarM3PerM2 = new Dictionary<string, double>
                    {
                        { "Soga",  0.013 }
                    }
                }
            };

            public IReadOnlyList<MasonryUnit> Units => _units;

            /// <summary>
            /// Case-insensitive exact match on the unit name; null when no unit has that name.
            /// </summary>
            public MasonryUnit Find(string name) =>
                _units.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            public double UnitsPerM2(string unitName, string aparejo, double fallback)
            {
                var u = Find(unitName);
                // An unknown unit name returns the caller's fallback untouched.
                if (u == null) return fallback;
                if (u.UnitsPerM2.TryGetValue(aparejo, out double v)) return v;
                // A known unit with an unlisted aparejo gets its first listed yield instead. With
                // only Soga entries, any aparejo yields that figure, e.g. 12.5 for the concrete
                // block; an empty table would give 0.
                return u.UnitsPerM2.Values.FirstOrDefault();
            }

            public double MortarM3PerM2(string aparejo, double fallback) => fallback;
        }

        // ===================================================================
        // WASTE — EuroConstruct / CTE simplificado
        // ===================================================================

        private sealed class EurocodeWaste : IWasteFactors
        {
            /// <summary>
            /// Waste values are fractions, so 0.05 stands for the 5 % in the note.
            /// </summary>
            public double Concreto => 0.05;    // 5%
            public double Acero => 0.05;       // 5%
            public double Encofrado => 0.10;   // 10%
            public double Ladrillo => 0.05;    // 5%
            public double Mortero => 0.10;     // 10%
            public double Tarrajeo => 0.10;    // 10%
            public double Pintura => 0.10;     // 10%
            public double Ceramico => 0.10;    // 10%
            public double Porcelanato => 0.10; // 10%
            public double MaderaPiso => 0.10;  // 10%

            public double For(string key)
            {
                // The key is lower-cased with invariant rules, so Concreto and CONCRETO match. A
                // null key skips every case and reaches the default.
                switch (key?.ToLowerInvariant())
                {
                    case "concreto": return Concreto;
                    case "acero": return Acero;
                    case "encofrado": return Encofrado;
                    case "ladrillo": return Ladrillo;
                    case "mortero": return Mortero;
                    case "tarrajeo": return Tarrajeo;
                    case "pintura": return Pintura;
                    // Both spellings, with and without the accent, reach the ceramic factor.
                    // Laminado is grouped with wood flooring below.
                    case "ceramico":
                    case "cerámico": return Ceramico;
                    case "porcelanato": return Porcelanato;
                    case "maderapiso":
                    case "laminado": return MaderaPiso;
                    // Any other key, including an empty one, gets 5 %.
                    default: return 0.05;
                }
            }
        }

        // ===================================================================
        // FINISHES — catálogo base España/UE (placa yeso EN 520, gres EN 14411)
        // ===================================================================

        private sealed class EurocodeFinishes : IFinishesCatalog
        {
            /// <summary>
            /// Finish materials with their unit and yield per unit; the list is created with each
            /// catalog and exposed as IReadOnlyList.
            /// </summary>
            public IReadOnlyList<FinishMaterial> Materials { get; } = new List<FinishMaterial>
            {
                new FinishMaterial
                {
                    Name = "Placa de yeso laminado 12.5 mm", Category = "Tabiquería",
                    Unit = "m²", YieldPerUnit = 1.0, Verified = true
                },
                new FinishMaterial
                {
                    Name = "Gres cerámico", Category = "Solados", Unit = "m²",
                    YieldPerUnit = 1.0, Verified = true
                },
                new FinishMaterial
                {
                    Name = "Gres porcelánico", Category = "Solados", Unit = "m²",
                    YieldPerUnit = 1.0, Verified = true
                },
                new FinishMaterial
                {
                    Name = "Pintura plástica interior", Category = "Pintura",
                    Unit = "L", YieldPerUnit = 10.5, Verified = false
                }
            };

            /// <summary>
            /// Matching ignores case but not accents, so Látex and Latex each need an entry.
            /// Spanish and English names of the same paint share one coverage value.
            /// </summary>
            private static readonly Dictionary<string, double> Coverage =
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Látex", 40.0 }, { "Latex", 40.0 }, { "Plástica", 40.0 },
                    { "Esmalte", 45.0 }, { "Enamel", 45.0 },
                    { "Epóxica", 30.0 }, { "Epoxy", 30.0 }, { "Anticorrosiva", 38.0 },
                    { "Barniz", 45.0 }, { "Laca", 45.0 }
                };

            /// <summary>
            /// Blank or null types go straight to the fallback, which keeps a null key out of
            /// TryGetValue, where it would throw. An unlisted type also returns the fallback, while
            /// epoxy in any letter case returns 30.
            /// </summary>
            public double PaintCoverageM2PerGallon(string paintType, double fallback) =>
                !string.IsNullOrWhiteSpace(paintType) && Coverage.TryGetValue(paintType, out double v)
                    ? v : fallback;
            /// <summary>
            /// Text label for the gallon unit that PaintCoverageM2PerGallon works in.
            /// </summary>
            public string GallonLabel => "gal (3.785 L)";
        }
    }
}
