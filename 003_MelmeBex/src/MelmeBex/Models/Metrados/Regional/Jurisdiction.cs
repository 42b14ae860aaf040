/*
 * Holds the regional settings for quantity takeoff and resolves which regional profile applies to
 * a country. RegionProfileContext keeps one active profile, starting as PeruProfile.Instance.
 * RegionProfileRegistry first looks up an exact profile for a country code, then a profile derived
 * from the mapped neighbour, and finally one derived from Peru; derived profiles are cached until
 * the next Register call. JSON packs are deserialized into the DTOs at the end of the file, and
 * the required fields are checked before a JsonRegionProfile is built and registered, which can
 * replace a built-in profile. WasteResolver, StrengthMath and the two unit systems are stateless
 * helpers that the profiles and the takeoff code call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Info de moneda. Inmutable.
    /// </summary>
    public sealed class CurrencyInfo
    {
        public string Code { get; init; } = "USD";
        public string Symbol { get; init; } = "$";
        public string Name { get; init; } = "US Dollar";

        /// <summary>true → símbolo antes del número ("$ 1,850.00"); false → después ("1,850.00 CLP").</summary>
        public bool SymbolBefore { get; init; } = true;

        /// <summary>Decimales habituales al mostrar montos.</summary>
        public int Decimals { get; init; } = 2;

        public string Format(decimal amount)
        {
            // The "N" format with the invariant culture always gives comma thousands separators
            // and a dot decimal, whatever the machine culture. For example, 1850m with Decimals 2
            // gives "1,850.00".
            string num = amount.ToString("N" + Decimals, CultureInfo.InvariantCulture);
            // A single space separates the symbol from the number in both positions, so the
            // example gives "$ 1,850.00" or "1,850.00 CLP".
            return SymbolBefore ? $"{Symbol} {num}" : $"{num} {Symbol}";
        }
    }

    /// <summary>Barra de acero: designación, sección nominal y masa metálica lineal.</summary>
    public sealed class RebarSize
    {
        public string Designation { get; init; } = "";
        /// <summary>Diámetro de la sección nominal en mm.</summary>
        public double DiameterMm { get; init; }
        /// <summary>Masa metálica nominal por metro, kg/m.</summary>
        public double NominalKgPerM { get; init; }
        /// <summary>Diámetros nominales (mm) de la misma barra en otros sistemas.</summary>
        public double[] AliasMm { get; init; } = Array.Empty<double>();
    }

    /// <summary>Unidad de albañilería: piezas y mortero por m² de pared según grado.</summary>
    public sealed class MasonryUnit
    {
        public string Name { get; init; } = "";
        /// <summary>Unidades (piezas) requeridas por m² de pared por grado/calidad.</summary>
        public Dictionary<string, double> UnitsPerM2 { get; init; } = new();
        /// <summary>m³ de mortero por m² de pared por grado.</summary>
        public Dictionary<string, double> MortarM3PerM2 { get; init; } = new();
    }

    /// <summary>
    /// Material de acabado del glosario: categoría, unidad y rendimiento opcional.
    /// </summary>
    public sealed class FinishMaterial
    {
        public string Name { get; init; } = "";
        public string Category { get; init; } = "";
        public string Unit { get; init; } = "";
        /// <summary>Rendimiento opcional por unidad.</summary>
        public double? YieldPerUnit { get; init; } = null;
        public bool Verified { get; init; } = true;
    }

    /// <summary>Una jurisdicción de impuesto (nombre + tarifa sugerida).</summary>
    public sealed class TaxStandard : ITaxStandard
    {
        public string Name { get; init; } = "IVA";
        public double DefaultRatePct { get; init; }
        public bool SoloSobreUtilidad { get; init; }
    }

    /// <summary>
    /// Punto de acceso estático al perfil regional activo.
    /// </summary>
    public static class RegionProfileContext
    {
        /// <summary>
        /// Current is never null, because it starts at the Peru instance, SetActive rejects null
        /// and ResetToPeru restores Peru.
        /// </summary>
        private static IRegionProfile _current = PeruProfile.Instance;

        public static IRegionProfile Current => _current;

        /// <summary>
        /// The throw expression runs before the assignment, so a null argument leaves the previous
        /// profile active.
        /// </summary>
        public static void SetActive(IRegionProfile profile)
            => _current = profile ?? throw new ArgumentNullException(nameof(profile));

        public static void ResetToPeru() => _current = PeruProfile.Instance;
    }

    /// <summary>
    /// Resolución uniforme del desperdicio: el valor indicado gana si se activa
    /// Calcular Desperdicio; si no, default del perfil activo.
    /// </summary>
    public static class WasteResolver
    {
        /// <summary>
        /// The override is used only when the flag is on and the value is non-negative. A negative
        /// or missing override falls back to the profile default. The default is returned
        /// unchanged, with no rescaling.
        /// </summary>
        public static double EffectiveWaste(bool calcularDesperdicio, double? overridePct, double profileDefault)
        {
            if (calcularDesperdicio && overridePct.HasValue && overridePct.Value >= 0)
            {
                double v = overridePct.Value;
                // Values above 1 are read as percentages, so 5 becomes 0.05, while 0.05 stays
                // 0.05. Exactly 1 is returned as 1, which means a 100% fraction.
                return v > 1 ? v / 100.0 : v;  // acepta 5 o 0.05
            }
            return profileDefault;
        }
    }

    /// <summary>Matemática de grados de resistencia en rejilla. Sin dependencias Revit → testeable a solas.</summary>
    internal static class StrengthMath
    {
        /// <summary>
        /// Multiplying by these constants chains the conversions, so 210 kgf/cm² × 14.22334 is
        /// about 2987 psi.
        /// </summary>
        public const double MpaToKgfCm2 = 10.19716;
        public const double KgfCm2ToPsi = 14.22334;

        /// <summary>Tolerancia de "cae en la rejilla": hasta 8% por debajo/arriba del valor → el grado de rejilla.</summary>
        public const double ToleranciaRejilla = 0.08;

        /// <summary>Ajusta al grado de rejilla más cercano; si no cae en la rejilla, el valor redondeado.</summary>
        public static int Snap(double value, IReadOnlyList<int> grades)
            => Snap(value, grades, out _);

        /// <summary>Lo mismo pero reportando si el valor cayó en la rejilla (true) o no (false → redondeo).</summary>
        public static int Snap(double value, IReadOnlyList<int> grades, out bool enRejilla)
        {
            // OrderBy is stable, so a tie keeps the grade that comes first in the list. An empty
            // grade list makes First throw InvalidOperationException.
            int nearest = grades.OrderBy(g => Math.Abs(g - value)).First();
            // The tolerance is relative to the value. With grades {175, 210, 280}, 205 is within
            // 0.08 × 205 = 16.4 of 210, so it snaps to 210. 240 is 30 from 210, which is more than
            // 19.2, so it returns 240. A zero or negative value always counts as on the grid and
            // gets the nearest grade.
            enRejilla = value <= 0 || Math.Abs(nearest - value) <= ToleranciaRejilla * value;
            // Math.Round uses banker's rounding by default, so 240.5 becomes 240 and 241.5 becomes
            // 242.
            return enRejilla ? nearest : (int)Math.Round(value);
        }
    }

    /// <summary>Sistema de unidades: factor del SISTEMA (m↔ft), ortogonal al PAÍS.</summary>
    internal sealed class MetricUnitSystem : IUnitSystemProfile
    {
        public UnitSystem System => UnitSystem.Metric;
        public string VolumeLabel => "m³";
        public string AreaLabel => "m²";
        public string LengthLabel => "ml";
        public string MassLabel => "kg";
        /// <summary>
        /// Every conversion is the identity, because the quantities passed in are already in metric
        /// units.
        /// </summary>
        public double VolumeFromM3(double m3) => m3;
        public double AreaFromM2(double m2) => m2;
        public double LengthFromM(double m) => m;
        public double MassFromKg(double kg) => kg;
    }

    /// <summary>
    /// Turns metric quantities into imperial figures for display. For example, 10 m³ becomes about
    /// 13.08 yd³ and 100 m² becomes about 1076.4 ft².
    /// </summary>
    internal sealed class ImperialUnitSystem : IUnitSystemProfile
    {
        public UnitSystem System => UnitSystem.Imperial;
        public string VolumeLabel => "yd³";
        public string AreaLabel => "ft²";
        public string LengthLabel => "ft";
        public string MassLabel => "lb";
        public double VolumeFromM3(double m3) => m3 * 1.307950619;   // 1 yd³ = 0,764555 m³
        public double AreaFromM2(double m2) => m2 * 10.76391042;     // 1 ft² = 0,09290304 m²
        public double LengthFromM(double m) => m * 3.280839895013123; // 1 ft = 0,3048 m
        public double MassFromKg(double kg) => kg * 2.204622622;     // 1 lb = 0,45359237 kg
    }

    /// <summary>
    /// Registro de perfiles regionales por país. Perú, EEUU y España vienen dentro del código;
    /// los demás se cargan desde JSON (<see cref="LoadPacksFrom"/>) o con
    /// <see cref="Register"/>. País sin perfil exacto → el más parecido en idioma y
    /// normas (fallback a PE), con su moneda local.
    /// </summary>
    public static class RegionProfileRegistry
    {
        /// <summary>
        /// The comparer ignores case, so "pe" and "PE" share one entry. Register can replace these
        /// three built-in entries as well.
        /// </summary>
        private static readonly Dictionary<string, IRegionProfile> _profiles =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["PE"] = PeruProfile.Instance,
                ["US"] = UsaProfile.Instance,
                ["ES"] = EurocodeProfile.Instance,
            };

        /// <summary>País sin perfil propio → perfil más parecido (idioma + normas). Default: PE.</summary>
        private static readonly Dictionary<string, string> _nearest =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["MX"] = "PE", ["CO"] = "PE", ["CL"] = "PE", ["EC"] = "PE", ["BO"] = "PE",
                ["AR"] = "PE", ["VE"] = "PE", ["PY"] = "PE", ["UY"] = "PE", ["CR"] = "PE",
                ["CA"] = "US", ["PR"] = "US",
                ["PT"] = "ES", ["FR"] = "ES", ["IT"] = "ES", ["DE"] = "ES", ["NL"] = "ES",
                ["BE"] = "ES", ["AT"] = "ES", ["PL"] = "ES", ["RO"] = "ES", ["GR"] = "ES",
                ["IE"] = "ES", ["GB"] = "ES", ["CH"] = "ES", ["SE"] = "ES", ["NO"] = "ES",
                ["DK"] = "ES", ["FI"] = "ES", ["CZ"] = "ES",
            };

        /// <summary>Perfiles derivados (país del catálogo → perfil fallback + moneda local), cacheados por país.</summary>
        private static readonly ConcurrentDictionary<string, IRegionProfile> _derivados =
            new(StringComparer.OrdinalIgnoreCase);

        // Opciones indulgentes para packs editados a mano (comentarios, comas finales, mayúsculas).
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>Todos los perfiles exactos registrados.</summary>
        public static IReadOnlyCollection<IRegionProfile> All =>
            _profiles.Values.ToList();

        /// <summary>Países que el usuario puede elegir: toda Jurisdicción del catálogo más los perfiles exactos, sin duplicados.</summary>
        public static IReadOnlyList<IRegionProfile> Elegibles()
        {
            // Exact codes come first, then catalog codes not already present. The check ignores
            // case, so no code appears twice in both forms. Each code goes through GetForCountry,
            // so catalog countries without a profile appear as derived ones, sorted by display
            // name in the current culture.
            var codigos = new List<string>(_profiles.Keys);
            foreach (string cc in DatosPais.Codigos)
                if (!_profiles.ContainsKey(cc)) codigos.Add(cc);
            return codigos.Select(GetForCountry).OrderBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>true si hay perfil exacto para ese país (no usa fallback).</summary>
        public static bool IsRegistered(string countryCode)
            => !string.IsNullOrWhiteSpace(countryCode) && _profiles.ContainsKey(countryCode);

        /// <summary>Registra o reemplaza un perfil exacto.</summary>
        public static void Register(IRegionProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            // The key is the profile's CountryCode as given, and a later profile with the same
            // code replaces the earlier one.
            _profiles[profile.CountryCode] = profile;
            // Without this clear, the cache key "MX|PE" would still return a profile built on the
            // old PE instance after PE was replaced.
            _derivados.Clear();
        }

        /// <summary>
        /// Perfil para un país ISO-3166: el exacto si está; si no, se deriva de su
        /// vecino-normativo (fallback a PE) con su propia moneda; sin código → PE.
        /// Los packs registrados desde JSON tienen prioridad (incluido sobreescribir).
        /// </summary>
        public static IRegionProfile GetForCountry(string? countryCode)
        {
            // A blank code returns the Peru instance itself, not a derived copy.
            if (string.IsNullOrWhiteSpace(countryCode)) return PeruProfile.Instance;
            // Trimming and uppercasing make " mx" resolve exactly as "MX".
            string cc = countryCode.Trim().ToUpperInvariant();
            if (_profiles.TryGetValue(cc, out var exact)) return exact;
            // An exact registration always wins because it is checked first. For example, "MX"
            // maps to "PE", and the registered PE profile is wrapped with Mexico's code and cached
            // under "MX|PE". GetOrAdd may call the factory more than once under contention, but it
            // stores only one result.
            if (_nearest.TryGetValue(cc, out string? vecino) && _profiles.TryGetValue(vecino, out var fallback))
                return _derivados.GetOrAdd(cc + "|" + fallback.CountryCode, _ => PerfilConMonedaLocal.Para(cc, fallback));
            // Unmapped codes such as "JP" are derived from PeruProfile.Instance itself, not from
            // whatever is registered under PE.
            return _derivados.GetOrAdd(cc + "|PE", _ => PerfilConMonedaLocal.Para(cc, PeruProfile.Instance));
        }

        /// <summary>
        /// Carga todos los *.json de perfil regional que haya en la carpeta y los registra.
        /// Devuelve cuántos quedaron registrados. Carpeta inexistente → 0 (sin error).
        /// </summary>
        public static int LoadPacksFrom(string folder)
        {
            int ok = 0;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return 0;
            // Only the top folder is scanned, and files that fail to load are skipped without
            // reporting their errors.
            foreach (string path in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly))
            {
                if (TryLoadJson(path, out IRegionProfile? p, out _) && p != null)
                {
                    // Each success goes through Register, so the cache is cleared. If two packs
                    // share a country code, the one registered last wins, and both are still
                    // counted in the result.
                    Register(p);
                    ok++;
                }
            }
            return ok;
        }

        /// <summary>
        /// Carga un perfil regional desde un archivo JSON.
        /// Schema mínimo con errores claros ANTES de construir: countryCode (ISO-3166 alpha-2),
        /// currency.code, waste, concrete.defaultStrengthKgfCm2 > 0.
        /// </summary>
        public static bool TryLoadJson(string path, out IRegionProfile? profile, out List<string> errors)
        {
            profile = null;
            errors = new List<string>();
            try
            {
                // Read failures, such as a missing file or denied access, are caught below and
                // reported with the path. Otherwise TryParseJson supplies all the out values.
                string json = File.ReadAllText(path);
                return TryParseJson(json, out profile, out errors);
            }
            catch (Exception ex) { errors.Add($"No se pudo leer '{path}': {ex.Message}"); return false; }
        }

        /// <summary>Mismo schema que <see cref="TryLoadJson"/> pero desde un string (tests y packs en memoria).</summary>
        public static bool TryParseJson(string json, out IRegionProfile? profile, out List<string> errors)
        {
            profile = null;
            errors = new List<string>();
            RegionProfileDto? dto;
            // Malformed JSON and type mismatches throw during deserialization and become a single
            // error.
            try { dto = JsonSerializer.Deserialize<RegionProfileDto>(json, JsonOpts); }
            catch (Exception ex) { errors.Add("JSON inválido: " + ex.Message); return false; }
            // A JSON document that is just null deserializes to null.
            if (dto == null) { errors.Add("JSON vacío."); return false; }

            // Every check runs before returning, so the caller sees all missing fields at once.
            // Only the trimmed length of countryCode is checked, not whether it contains letters.
            if (string.IsNullOrWhiteSpace(dto.CountryCode) || dto.CountryCode.Trim().Length != 2)
                errors.Add("countryCode requerido (ISO-3166 alpha-2, 2 letras).");
            // An object without a code still passes here, because CurrencyDto defaults Code to
            // "USD". Only a missing currency object or a blank code fails.
            if (dto.Currency == null || string.IsNullOrWhiteSpace(dto.Currency.Code))
                errors.Add("currency.code requerido.");
            if (dto.Waste == null)
                errors.Add("waste requerido (factores de desperdicio).");
            // An empty concrete object passes, because DefaultStrengthKgfCm2 defaults to 210. Only
            // an explicit value of zero or less fails.
            if (dto.Concrete == null || dto.Concrete.DefaultStrengthKgfCm2 <= 0)
                errors.Add("concrete.defaultStrengthKgfCm2 requerido (> 0).");
            if (errors.Count > 0) return false;

            try
            {
                // The constructor runs only after every check above has passed, and any exception
                // it throws is turned into an error.
                profile = new JsonRegionProfile(dto!);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add($"Error construyendo perfil: {ex.Message}");
                return false;
            }
        }
    }

    // ════════════════════════════════════════════════════════════════════════
    // PERFIL REGIONAL JSON — DTOs del schema de los packs.
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>Schema JSON de perfil regional. Los campos obligatorios se validan al cargar.</summary>
    public sealed class RegionProfileDto
    {
        /// <summary>
        /// The case-insensitive options let "countryCode" in the JSON bind to this property.
        /// </summary>
        public string? CountryCode { get; set; }
        public string? DisplayName { get; set; }
        public string? Culture { get; set; }
        /// <summary>Sistema de unidades: "Metric" (default) o "Imperial".</summary>
        public string UnitSystem { get; set; } = "Metric";
        public CurrencyDto? Currency { get; set; }
        public ConcreteDto? Concrete { get; set; }
        public List<RebarSizeDto>? Rebar { get; set; }
        public string? RebarGrade { get; set; }
        public string? RebarStandard { get; set; }
        /// <summary>
        /// A missing value stays 0, and the loader does not validate it.
        /// </summary>
        public double RebarStockLengthM { get; set; }
        public double RebarLapDiameters { get; set; }
        public List<MasonryDto>? Masonry { get; set; }
        public WasteDto? Waste { get; set; }
        public CostCodesDto? CostCodes { get; set; }
        public FinishesDto? Finishes { get; set; }
        public TaxDto? Tax { get; set; }
    }

    /// <summary>Jurisdicción de impuesto del JSON.</summary>
    public sealed class TaxDto
    {
        public string? Name { get; set; }
        public double DefaultRatePct { get; set; }
        /// <summary>
        /// This value corresponds to SoloSobreUtilidad on TaxStandard.
        /// </summary>
        public bool OnlyOnProfit { get; set; }
    }

    public sealed class FinishesDto
    {
        public string? GallonLabel { get; set; }
        public Dictionary<string, double>? PaintCoverageM2PerGallon { get; set; }
    }

    public sealed class CurrencyDto
    {
        /// <summary>
        /// This default lets a currency object without a code pass validation as USD.
        /// </summary>
        public string Code { get; set; } = "USD";
        public string Symbol { get; set; } = "$";
        public string Name { get; set; } = "";
        public bool SymbolBefore { get; set; } = true;
        public int Decimals { get; set; } = 2;
    }

    public sealed class ConcreteDto
    {
        /// <summary>
        /// This default applies whenever a pack's concrete object omits the field.
        /// </summary>
        public int DefaultStrengthKgfCm2 { get; set; } = 210;
        /// <summary>Unidad de presentación: "KgfCm2" (default) o "MPa".</summary>
        public string DisplayUnit { get; set; } = "KgfCm2";
        public List<int>? CanonicalGradesKgfCm2 { get; set; }
        public List<int>? PsiGrades { get; set; }
    }

    public sealed class RebarSizeDto
    {
        public string Designation { get; set; } = "";
        public double DiameterMm { get; set; }
        public double NominalKgPerM { get; set; }
        public List<double>? AliasMm { get; set; }
    }

    public sealed class MasonryDto
    {
        public string Name { get; set; } = "";
        public Dictionary<string, double>? UnitsPerM2 { get; set; }
        public Dictionary<string, double>? MortarM3PerM2 { get; set; }
    }

    public sealed class WasteDto
    {
        /// <summary>
        /// Values are fractions, so 0.05 means 5%. A "waste": {} object passes validation and gets
        /// all of these defaults.
        /// </summary>
        public double Concreto { get; set; } = 0.05;
        public double Acero { get; set; } = 0.05;
        public double Encofrado { get; set; } = 0.10;
        public double Ladrillo { get; set; } = 0.05;
        public double Mortero { get; set; } = 0.10;
        public double Tarrajeo { get; set; } = 0.05;
        public double Pintura { get; set; } = 0.10;
        public double Ceramico { get; set; } = 0.05;
        public double Porcelanato { get; set; } = 0.07;
        public double MaderaPiso { get; set; } = 0.10;
    }

    public sealed class CostCodesDto
    {
        /// <summary>
        /// "Custom" is the value when a pack names no cost-code system.
        /// </summary>
        public string System { get; set; } = "Custom";
        public Dictionary<string, string>? Concreto { get; set; }
        public Dictionary<string, string>? Encofrado { get; set; }
        public Dictionary<string, string>? Acero { get; set; }
    }
}
