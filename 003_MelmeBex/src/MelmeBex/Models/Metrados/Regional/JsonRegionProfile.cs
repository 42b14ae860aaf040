/*
 * Builds a country profile from a deserialized JSON package, turning each section of the package
 * into a private implementation of the matching interface. The constructor fills every property
 * once, so the profile does not change afterwards. Lookups are answered by the nested classes from
 * their copies or references of the package data. Absent or invalid values quietly fall back to
 * fixed defaults or to a fallback the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Perfil regional armado a partir de un paquete JSON (<see cref="RegionProfileDto"/>).
    ///
    /// Todo lo que un paquete no declare, o declare con un valor inválido, cae en silencio a un
    /// valor de respaldo.
    /// </summary>
    internal sealed class JsonRegionProfile : IRegionProfile
    {
        public string CountryCode { get; }
        public string DisplayName { get; }
        public CultureInfo Culture { get; }
        public CurrencyInfo Currency { get; }
        public IUnitSystemProfile Units { get; }
        public IConcreteStandard Concrete { get; }
        public IRebarSchedule Rebar { get; }
        public IMasonryCatalog Masonry { get; }
        public IWasteFactors Waste { get; }
        public IFinishesCatalog Finishes { get; }
        public ICostCodeMapper CostCodes { get; }
        public ITaxStandard Tax { get; }

        public JsonRegionProfile(RegionProfileDto dto)
        {
            // CountryCode, Currency and UnitSystem are dereferenced without null checks, so the
            // package must supply them. The code is trimmed and upper-cased, so " us " becomes
            // "US".
            CountryCode = dto.CountryCode.Trim().ToUpperInvariant();
            DisplayName = string.IsNullOrWhiteSpace(dto.DisplayName) ? CountryCode : dto.DisplayName;
            Culture = SafeCulture(dto.Culture);
            Currency = new CurrencyInfo
            {
                Code = dto.Currency.Code,
                Symbol = dto.Currency.Symbol,
                Name = dto.Currency.Name,
                SymbolBefore = dto.Currency.SymbolBefore,
                Decimals = dto.Currency.Decimals
            };

            // Imperial solo si está declarado; el respaldo, como siempre, es métrico.
            Units = dto.UnitSystem.Equals("Imperial", StringComparison.OrdinalIgnoreCase)
                ? (IUnitSystemProfile)new ImperialUnitSystem()
                : new MetricUnitSystem();

            Concrete = new ConfigurableConcrete(dto.Concrete);
            Rebar = CrearNormaAcero(dto);
            Masonry = new ConfigurableMasonry(dto.Masonry);
            Waste = new ConfigurableWaste(dto.Waste);
            CostCodes = new ConfigurableCostCodes(dto.CostCodes);
            Finishes = new ConfigurableFinishes(dto.Finishes);
            // A blank tax name becomes "IVA", a missing rate becomes 0 and OnlyOnProfit becomes
            // false, so a package with no tax section still yields a usable tax standard.
            Tax = new TaxStandard
            {
                Name = string.IsNullOrWhiteSpace(dto.Tax?.Name) ? "IVA" : dto.Tax!.Name,
                DefaultRatePct = dto.Tax?.DefaultRatePct ?? 0,
                SoloSobreUtilidad = dto.Tax?.OnlyOnProfit ?? false
            };
        }

        /// <summary>
        /// A blank name gives the invariant culture, and so does one that GetCultureInfo rejects.
        /// The catch swallows every exception, so a bad culture string never stops the profile from
        /// loading.
        /// </summary>
        private static CultureInfo SafeCulture(string? name)
        {
            try { return string.IsNullOrWhiteSpace(name) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(name); }
            catch { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Si el paquete no trae calibres, largo, traslape ni grado, se usa la norma con nombre tal
        /// cual. Si trae alguno, manda el paquete y lo que falte sale de la norma con nombre (o de
        /// un respaldo fijo, si esa norma no existe).
        /// </summary>
        private static IRebarSchedule CrearNormaAcero(RegionProfileDto dto)
        {
            // PorCodigo can yield null for an unknown code, and every later use of norma goes
            // through ?. with a fixed fallback.
            var norma = NormasAcero.PorCodigo(dto.RebarStandard);

            var trae_calibres = dto.Rebar is { Count: > 0 };
            // The named table is reused unchanged only when it exists and the package overrides
            // nothing. A single override, such as RebarStockLengthM = 9, builds a new NormaAcero
            // that takes the 9 m from the package and everything else from the named table.
            if (norma != null && !trae_calibres && dto.RebarStockLengthM <= 0 && dto.RebarLapDiameters <= 0
                && string.IsNullOrWhiteSpace(dto.RebarGrade))
                return norma;

            // Package sizes replace the named list rather than merging with it. A size with
            // NominalKgPerM ≤ 0 gets its weight from PesosAcero.PesoLinealKgM of its diameter.
            // With no package sizes and no known table, the list is empty.
            var calibres = trae_calibres
                ? dto.Rebar!.Select(d => new RebarSize
                {
                    Designation = d.Designation,
                    DiameterMm = d.DiameterMm,
                    NominalKgPerM = d.NominalKgPerM > 0 ? d.NominalKgPerM : PesosAcero.PesoLinealKgM(d.DiameterMm),
                    AliasMm = d.AliasMm?.ToArray() ?? Array.Empty<double>()
                })
                : norma?.Sizes ?? Enumerable.Empty<RebarSize>();

            // Trace with a blank RebarStandard and no overrides: the code becomes the country
            // code, the norm becomes "Tabla del paquete regional", the grade "G-60", the stock
            // length 12 m and the lap 50 diameters. A non-blank but unknown standard is used,
            // trimmed, as both code and norm.
            return new NormaAcero(
                codigo: string.IsNullOrWhiteSpace(dto.RebarStandard) ? dto.CountryCode.Trim().ToUpperInvariant() : dto.RebarStandard.Trim(),
                norma: norma?.Norma ?? (string.IsNullOrWhiteSpace(dto.RebarStandard) ? "Tabla del paquete regional" : dto.RebarStandard.Trim()),
                grado: !string.IsNullOrWhiteSpace(dto.RebarGrade) ? dto.RebarGrade! : norma?.GradoPorDefecto ?? "G-60",
                longitudComercialM: dto.RebarStockLengthM > 0 ? dto.RebarStockLengthM : norma?.LongitudComercialM ?? 12d,
                traslapeDiametros: dto.RebarLapDiameters > 0 ? dto.RebarLapDiameters : norma?.TraslapeDiametros ?? 50d,
                barras: calibres);
        }

        private sealed class ConfigurableConcrete : IConcreteStandard
        {
            private readonly int[] _grados;
            private readonly int[]? _psiGrades;

            public StrengthUnit DisplayUnit { get; }
            public IReadOnlyList<int> CanonicalGradesKgfCm2 => _grados;
            public int DefaultStrengthKgfCm2 { get; }

            public ConfigurableConcrete(ConcreteDto d)
            {
                // An unparseable or missing DisplayUnit falls back to kgf/cm². An empty or absent
                // grade list uses the built-in grid from 100 to 420. _psiGrades stays null when
                // the package gives none.
                DisplayUnit = Enum.TryParse(d.DisplayUnit, ignoreCase: true, out StrengthUnit u) ? u : StrengthUnit.KgfCm2;
                _grados = (d.CanonicalGradesKgfCm2 is { Count: > 0 } g ? g : new List<int> { 100, 140, 175, 210, 245, 280, 315, 350, 420 }).ToArray();
                _psiGrades = d.PsiGrades?.ToArray();
                DefaultStrengthKgfCm2 = d.DefaultStrengthKgfCm2;
            }

            public int SnapKgfCm2(double v) => StrengthMath.Snap(v, _grados);
            /// <summary>
            /// MPa values are multiplied by 10.19716 and psi values divided by 14.22334 before
            /// snapping. For example, 4000 psi gives about 281.2 kgf/cm², which then goes through
            /// StrengthMath.Snap against _grados.
            /// </summary>
            public int FromMPa(double mpa) => SnapKgfCm2(mpa * 10.19716);
            public int FromPsi(double psi) => SnapKgfCm2(psi / 14.22334);

            /// <summary>
            /// Psi display snaps onto _psiGrades when they exist and otherwise just rounds. MPa
            /// display rounds to a whole number, e.g. 210 → 20.59 → "f'c=21 MPa". Any other unit
            /// prints the bare kgf value.
            /// </summary>
            public string Format(int kgfCm2) => DisplayUnit switch
            {
                StrengthUnit.Psi => $"f'c={Snap(kgfCm2 * 14.22334, _psiGrades)} psi",
                StrengthUnit.MPa => $"f'c={Math.Round(kgfCm2 / 10.19716):0.#} MPa",
                _ => $"f'c={kgfCm2}"
            };

            private static int Snap(double v, int[]? grid) =>
                grid is { Length: > 0 } ? StrengthMath.Snap(v, grid) : (int)Math.Round(v);
        }

        private sealed class ConfigurableMasonry : IMasonryCatalog
        {
            private readonly List<MasonryUnit> _units;
            public ConfigurableMasonry(List<MasonryDto>? dtos) =>
                _units = (dtos ?? new List<MasonryDto>()).Select(d => new MasonryUnit
                {
                    Name = d.Name,
                    UnitsPerM2 = d.UnitsPerM2 ?? new Dictionary<string, double>(),
                    MortarM3PerM2 = d.MortarM3PerM2 ?? new Dictionary<string, double>()
                }).ToList();

            public IReadOnlyList<MasonryUnit> Units => _units;
            public MasonryUnit? Find(string name) => _units.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            public double UnitsPerM2(string unitName, string aparejo, double fallback)
            {
                var u = Find(unitName);
                // A known unit without the requested bond returns the first entry of its table,
                // as the built-in profiles do; an empty table or an unknown unit name returns
                // fallback.
                if (u != null && u.UnitsPerM2.TryGetValue(aparejo, out var v)) return v;
                return u != null && u.UnitsPerM2.Count > 0 ? u.UnitsPerM2.Values.First() : fallback;
            }
            public double MortarM3PerM2(string aparejo, double fallback)
            {
                // Mortar ignores the unit and reads the bond from the first unit in the list. An
                // empty catalog or a missing bond returns fallback.
                var p = _units.FirstOrDefault();
                return p != null && p.MortarM3PerM2.TryGetValue(aparejo, out var v) ? v : fallback;
            }
        }

        private sealed class ConfigurableWaste : IWasteFactors
        {
            private readonly WasteDto _w;
            public ConfigurableWaste(WasteDto w) => _w = w;
            public double Concreto => _w.Concreto;
            public double Acero => _w.Acero;
            public double Encofrado => _w.Encofrado;
            public double Ladrillo => _w.Ladrillo;
            public double Mortero => _w.Mortero;
            public double Tarrajeo => _w.Tarrajeo;
            public double Pintura => _w.Pintura;
            public double Ceramico => _w.Ceramico;
            public double Porcelanato => _w.Porcelanato;
            public double MaderaPiso => _w.MaderaPiso;

            /// <summary>
            /// Keys are lower-cased invariantly, so "Cerámico" matches "cerámico". Both tile
            /// spellings are listed because the accent still counts. A null or unknown key returns
            /// 0.05, and "laminado" shares the wood-floor factor.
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
                "ceramico" or "cerámico"       => Ceramico,
                "porcelanato"                  => Porcelanato,
                "maderapiso" or "laminado"     => MaderaPiso,
                _ => 0.05
            };
        }

        /// <summary>
        /// Each discipline's name-to-code map is copied into a case-insensitive dictionary, so
        /// lookups ignore case and later edits to the package dictionaries are not seen. Kinds that
        /// are not listed get an empty code.
        /// </summary>
        private sealed class ConfigurableCostCodes : ICostCodeMapper
        {
            private readonly Dictionary<string, string> _concreto, _encofrado, _acero;
            public string System { get; }
            public ConfigurableCostCodes(CostCodesDto? d)
            {
                System = d?.System ?? "Custom";
                _concreto  = Norm(d?.Concreto);
                _encofrado = Norm(d?.Encofrado);
                _acero     = Norm(d?.Acero);
            }
            private static Dictionary<string, string> Norm(Dictionary<string, string>? src) =>
                new Dictionary<string, string>(src ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);

            private static string Get(Dictionary<string, string> map, ElementKind k) =>
                map.TryGetValue(ElementKindNames.ToNombre(k), out var v) ? v : "";

            public string Concreto(ElementKind k)  => Get(_concreto,  k);
            public string Encofrado(ElementKind k) => Get(_encofrado, k);
            public string Acero(ElementKind k)     => Get(_acero,     k);
            /// <summary>
            /// The subtype name is turned into an ElementKind and back into its name for the
            /// lookup. Disciplines other than Concreto, Encofrado and Acero always map to an empty
            /// string.
            /// </summary>
            public string Map(Discipline disc, string subtype) => disc switch
            {
                Discipline.Concreto  => Concreto(ElementKindNames.FromNombre(subtype)),
                Discipline.Encofrado => Encofrado(ElementKindNames.FromNombre(subtype)),
                Discipline.Acero     => Acero(ElementKindNames.FromNombre(subtype)),
                _ => ""
            };
        }

        private sealed class ConfigurableFinishes : IFinishesCatalog
        {
            private readonly Dictionary<string, double> _cov;

            /// <summary>
            /// Materials is always an empty list, since nothing in this class adds to it.
            /// </summary>
            public System.Collections.Generic.IReadOnlyList<FinishMaterial> Materials { get; } =
                new System.Collections.Generic.List<FinishMaterial>();

            public ConfigurableFinishes(FinishesDto? d)
            {
                GallonLabel = !string.IsNullOrWhiteSpace(d?.GallonLabel) ? d!.GallonLabel : "gal";
                _cov = new Dictionary<string, double>(d?.PaintCoverageM2PerGallon
                                                      ?? new Dictionary<string, double>(),
                                                      System.StringComparer.OrdinalIgnoreCase);
            }

            public string GallonLabel { get; }

            /// <summary>
            /// A blank paint type, or one the package does not list, returns fallback. The
            /// case-insensitive copy makes "latex" and "Latex" the same key.
            /// </summary>
            public double PaintCoverageM2PerGallon(string paintType, double fallback) =>
                !string.IsNullOrWhiteSpace(paintType) && _cov.TryGetValue(paintType, out var v) ? v : fallback;
        }
    }
}
