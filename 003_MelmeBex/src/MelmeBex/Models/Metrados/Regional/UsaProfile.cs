/*
 * Provides the built-in United States profile as one shared instance whose parts are fixed in
 * code: en-US culture, US dollars, imperial units, psi display for concrete, the ASTM rebar table,
 * CMU masonry, fixed waste fractions, cost codes from CostCodeTable.LoadUsa and paint coverage by
 * name. Every property value is created once, when Instance is initialized, so all callers share
 * the same objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>Estados Unidos — ACI 318, f'c en psi, sistema Imperial, códigos MasterFormat.</summary>
    public sealed class UsaProfile : IRegionProfile
    {
        /// <summary>
        /// The private constructor keeps Instance the only object. Its property initializers,
        /// including CostCodeTable.LoadUsa, run once when this static field is set.
        /// </summary>
        public static readonly UsaProfile Instance = new();
        private UsaProfile() { }

        public string CountryCode => "US";
        public string DisplayName => "United States — ACI 318 / MasterFormat";
        public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("en-US");

        public CurrencyInfo Currency { get; } = new()
        {
            Code = "USD", Symbol = "$", Name = "US Dollar", SymbolBefore = true, Decimals = 2
        };

        public IUnitSystemProfile Units { get; } = new ImperialUnitSystem();
        public IConcreteStandard Concrete { get; } = new UsaConcrete();
        public IRebarSchedule Rebar { get; } = NormasAcero.Astm;
        public IMasonryCatalog Masonry { get; } = new UsaMasonry();
        public IWasteFactors Waste { get; } = new UsaWaste();
        public ICostCodeMapper CostCodes { get; } = CostCodeTable.LoadUsa();
        public IFinishesCatalog Finishes { get; } = new UsaFinishes();
        /// <summary>
        /// Sales tax has a name but starts at a 0 % default rate.
        /// </summary>
        public ITaxStandard Tax { get; } = new TaxStandard { Name = "Sales Tax", DefaultRatePct = 0 };

        private sealed class UsaConcrete : IConcreteStandard
        {
            /// <summary>
            /// Strength is stored in kgf/cm² on CanonicalGrades, and PsiGrades serves only as the
            /// display grid. Each kgf grade times 14.22334 lands near the psi entry in the same
            /// position, e.g. 210 → about 2987, next to 3000.
            /// </summary>
            private static readonly int[] CanonicalGrades = { 175, 210, 245, 280, 315, 350, 420, 490 };
            private static readonly int[] PsiGrades = { 2500, 3000, 3500, 4000, 4500, 5000, 6000, 7000 };

            public StrengthUnit DisplayUnit => StrengthUnit.Psi;
            public IReadOnlyList<int> CanonicalGradesKgfCm2 => CanonicalGrades;

            /// <summary>≈4000 psi.</summary>
            public int DefaultStrengthKgfCm2 => 281;
            public int SnapKgfCm2(double v) => StrengthMath.Snap(v, CanonicalGrades);
            /// <summary>
            /// FromPsi(4000) gives about 281.2 before it snaps onto CanonicalGrades.
            /// </summary>
            public int FromMPa(double mpa) => SnapKgfCm2(mpa * 10.19716);
            public int FromPsi(double psi) => SnapKgfCm2(psi / 14.22334);
            public string Format(int kgfCm2)
            {
                // La grilla se reexpresa en psi para la MOSTRADA; el valor guardado sigue siendo kgf.
                var psiTeorico = kgfCm2 * 14.22334;
                // The out flag decides the result. An exact grid match is used as is; otherwise
                // the value is rounded to the nearest 100 psi, e.g. 281 × 14.22334 ≈ 3996.8 →
                // 39.97 → 40 → 4000 psi.
                var psi = StrengthMath.Snap(psiTeorico, PsiGrades, out var exacto);
                if (!exacto) psi = (int)(Math.Round(psiTeorico / 100.0) * 100); // redondeo a 100 psi
                return $"f'c={psi} psi";
            }
        }

        /// <summary>
        /// All three CMU sizes give 12.1 units per m² for "Running", the only bond listed. They
        /// differ only in mortar, which MortarM3PerM2 never reads.
        /// </summary>
        private sealed class UsaMasonry : IMasonryCatalog
        {
            private readonly List<MasonryUnit> _units = new()
            {
                new MasonryUnit { Name = "CMU 6\"", UnitsPerM2 = new() { ["Running"] = 12.1 }, MortarM3PerM2 = new() { ["Running"] = 0.011 } },
                new MasonryUnit { Name = "CMU 8\"", UnitsPerM2 = new() { ["Running"] = 12.1 }, MortarM3PerM2 = new() { ["Running"] = 0.013 } },
                new MasonryUnit { Name = "CMU 12\"", UnitsPerM2 = new() { ["Running"] = 12.1 }, MortarM3PerM2 = new() { ["Running"] = 0.018 } },
            };
            public IReadOnlyList<MasonryUnit> Units => _units;
            public MasonryUnit? Find(string name) => _units.FirstOrDefault(u => u.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
            public double UnitsPerM2(string unitName, string aparejo, double fallback)
            {
                var u = Find(unitName);
                // A known unit asked for another bond, such as "Stack", still gets 12.1 from its
                // only table entry. Only an unknown unit name returns fallback.
                if (u != null && u.UnitsPerM2.TryGetValue(aparejo, out var v)) return v;
                return u?.UnitsPerM2.Values.FirstOrDefault() ?? fallback;
            }
            /// <summary>
            /// Always returns the caller's fallback, whatever bond is asked for.
            /// </summary>
            public double MortarM3PerM2(string aparejo, double fallback) => fallback;
        }

        /// <summary>
        /// Waste factors are fixed fractions: 0.05 for concrete, steel and brick and 0.10 for all
        /// the others.
        /// </summary>
        private sealed class UsaWaste : IWasteFactors
        {
            public double Concreto      => 0.05;
            public double Acero         => 0.05;
            public double Encofrado     => 0.10;
            public double Ladrillo      => 0.05;
            public double Mortero       => 0.10;
            public double Tarrajeo      => 0.10;
            public double Pintura       => 0.10;
            public double Ceramico      => 0.10;
            public double Porcelanato   => 0.10;
            public double MaderaPiso    => 0.10;

            /// <summary>
            /// Uses the same key mapping as the JSON profile: the key is lower-cased, both tile
            /// spellings are accepted, "laminado" maps to wood floor, and a null or unknown key
            /// gives 0.05.
            /// </summary>
            public double For(string key) => (key?.ToLowerInvariant()) switch
            {
                "concreto"   => Concreto,
                "acero"      => Acero,
                "encofrado"  => Encofrado,
                "ladrillo"   => Ladrillo,
                "mortero"    => Mortero,
                "tarrajeo"   => Tarrajeo,
                "pintura"    => Pintura,
                "ceramico" or "cerámico"              => Ceramico,
                "porcelanato"                         => Porcelanato,
                "maderapiso" or "laminado"            => MaderaPiso,
                _            => 0.05
            };
        }

        private sealed class UsaFinishes : IFinishesCatalog
        {
            /// <summary>
            /// An ordinal ignore-case comparison still treats accented letters as different, so the
            /// accented Spanish names and their unaccented or English forms are listed separately
            /// with equal coverage.
            /// </summary>
            private static readonly Dictionary<string, double> Coverage =
                new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Látex"] = 32.5, ["Latex"] = 32.5,
                    ["Esmalte"] = 37.2, ["Enamel"] = 37.2,
                    ["Epóxica"] = 27.9, ["Epoxy"] = 27.9,
                    ["Anticorrosiva"] = 32.5, ["Barniz"] = 37.2, ["Laca"] = 37.2,
                };

            public string GallonLabel => "gal (US)";

            /// <summary>
            /// Only the paint entry is unverified. Its yield of 32.5 per gallon equals the latex
            /// coverage in the table above.
            /// </summary>
            public IReadOnlyList<FinishMaterial> Materials { get; } = new List<FinishMaterial>
            {
                new()
                {
                    Name          = "Gypsum board 1/2\"",
                    Category      = "Drywall",
                    Unit          = "sq ft",
                    YieldPerUnit  = 1.0,
                    Verified      = true,
                },
                new()
                {
                    Name          = "Gypsum board 5/8\" Type X",
                    Category      = "Drywall",
                    Unit          = "sq ft",
                    YieldPerUnit  = 1.0,
                    Verified      = true,
                },
                new()
                {
                    Name          = "Ceramic tile",
                    Category      = "Tile",
                    Unit          = "sq ft",
                    YieldPerUnit  = 1.0,
                    Verified      = true,
                },
                new()
                {
                    Name          = "Interior latex paint",
                    Category      = "Paint",
                    Unit          = "gal (US)",
                    YieldPerUnit  = 32.5,
                    Verified      = false,
                }
            };

            /// <summary>
            /// A blank or unlisted paint type returns fallback.
            /// </summary>
            public double PaintCoverageM2PerGallon(string paintType, double fallback) =>
                !string.IsNullOrWhiteSpace(paintType) && Coverage.TryGetValue(paintType, out var v) ? v : fallback;
        }
    }
}
