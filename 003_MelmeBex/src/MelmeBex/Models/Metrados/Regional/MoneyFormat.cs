/*
 * Derives a country's currency and number-formatting culture from its two-letter code, and wraps a
 * base regional profile so that it reports that local money. Codes are normalised first. Cultures
 * are looked up once per code and cached, while the currency is recomputed on each call from the
 * region and the Currency2 catalog. PerfilConMonedaLocal.Para calls Normalizar, Resolver and
 * CulturaDe in that order, and falls back to the base profile whenever a step gives no answer. The
 * culture search tries an explicit table, then the catalog's culture for the currency, then the
 * most widespread language among the country's specific cultures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Finishes;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Derivación determinista de la moneda local a partir de un <b>código de país
    /// ISO 3166-1 alfa-2</b> y su cultura .NET. Es la única fuente de la tripleta
    /// (código ISO 4217 · símbolo · decimales): el código se toma de
    /// <see cref="RegionInfo.ISOCurrencySymbol"/> y el resto sale del catálogo de monedas
    /// o, si este no lo conoce, de la propia región.
    /// </summary>
    public static class MonedaPorPais
    {
        /// <summary>
        /// Per-code cache filled by CulturaDe. Null results are stored too, so a code with no
        /// culture is not searched again. GetOrAdd may run BuscarCultura more than once when first
        /// calls happen concurrently, but only one result is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CultureInfo> _culturas =
            new ConcurrentDictionary<string, CultureInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A region that reports one of these codes counts as having no usable currency, and
        /// Resolver returns null for it.
        /// </summary>
        private static readonly HashSet<string> _codigosSinMoneda =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "XXX", "XTS", "XDR" };

        /// <summary>
        /// Países cuya cultura de formato se fija de forma explícita en lugar de
        /// deducirla de la moneda o del idioma.
        /// </summary>
        private static readonly Dictionary<string, string> _culturaOficial =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // UEMOA y CEMAC — francés del propio país.
                ["SN"] = "fr-SN", ["CI"] = "fr-CI", ["ML"] = "fr-ML",
                ["BF"] = "fr-BF", ["NE"] = "fr-NE", ["TG"] = "fr-TG", ["BJ"] = "fr-BJ",
                ["GN"] = "fr-GN",
                ["CM"] = "fr-CM", ["GA"] = "fr-GA", ["CG"] = "fr-CG",
                ["CF"] = "fr-CF", ["TD"] = "fr-TD", ["CD"] = "fr-CD",
                ["KE"] = "en-KE", ["UG"] = "en-UG", ["GH"] = "en-GH",
                ["ZM"] = "en-ZM", ["ZW"] = "en-ZW", ["PK"] = "ur-PK"
            };

        /// <summary>
        /// Every specific culture that .NET can map to a RegionInfo, built once on first use and
        /// shared by the culture search.
        /// </summary>
        private static readonly Lazy<List<(CultureInfo, RegionInfo)>> _especificas =
            new Lazy<List<(CultureInfo, RegionInfo)>>(CargarEspecificas);

        /// <summary>
        /// Number of specific cultures per two-letter language, built from the same list; the
        /// culture search ranks candidates with it.
        /// </summary>
        private static readonly Lazy<Dictionary<string, int>> _culturasPorIdioma =
            new Lazy<Dictionary<string, int>>(() => _especificas.Value
                .GroupBy(x => x.Item1.TwoLetterISOLanguageName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase));

        /// <summary>Código ISO 3166-1 alfa-2 normalizado (trim + mayúsculas) o null si
        /// no tiene el formato. <b>No</b> comprueba que sea un país real conocido por
        /// .NET: eso es <see cref="Resolver"/>.</summary>
        public static string Normalizar(string countryCode) =>
            countryCode == null ? null
            : (countryCode = countryCode.Trim()).Length == 2
                ? countryCode.ToUpperInvariant()
                : null;

        /// <summary>Moneda local del país: datos del catálogo de monedas si conoce el
        /// código ISO 4217 de la región; si no, los de la propia región. null si el código
        /// no es válido o el país no tiene moneda utilizable.</summary>
        public static CurrencyInfo Resolver(string countryCode)
        {
            // Only the shape is checked: " es " becomes "ES", while "ESP" and null give null here.
            // Any two characters pass on to Region.
            string cc = Normalizar(countryCode);
            if (cc == null) return null;
            // An unknown two-letter code makes Region return null, which ends the lookup.
            var regional = Region(cc);
            if (regional == null) return null;

            // The pattern rejects a null currency code. The code is then trimmed and upper-cased,
            // must be three characters long, and must not be in the no-currency set.
            if (!(regional.ISOCurrencySymbol is string iso)
                || (iso = iso.Trim().ToUpperInvariant()).Length != 3
                || _codigosSinMoneda.Contains(iso))
                return null;

            var formato = CulturaDe(cc)?.NumberFormat;
            // CurrencyPositivePattern values 0 and 2 are the layouts where the symbol precedes the
            // number. When no culture is found, the symbol is placed first.
            bool primero = formato == null
                || formato.CurrencyPositivePattern == 0
                || formato.CurrencyPositivePattern == 2;

            // 1) Catálogo de monedas: código, símbolo, nombre y decimales del catálogo.
            if (Currency2.TryGet(iso, out var catalog))
                return new CurrencyInfo
                {
                    Code = catalog.Code,
                    Symbol = catalog.Symbol,
                    Name = catalog.Name,
                    Decimals = catalog.DecimalPlaces,
                    SymbolBefore = primero
                };

            // 2) Moneda no reconocida por el catálogo: la región gobierna código y
            //    símbolo; el decimal viene de la cultura.
            string symbol = regional.CurrencySymbol;
            // A blank region symbol or name falls back to the ISO code itself, and without a
            // culture two decimals are assumed.
            string name = regional.CurrencyEnglishName;
            return new CurrencyInfo
            {
                Code = iso,
                Symbol = string.IsNullOrWhiteSpace(symbol) ? iso : symbol.Trim(),
                Name = string.IsNullOrWhiteSpace(name) ? iso : name.Trim(),
                Decimals = formato?.CurrencyDecimalDigits ?? 2,
                SymbolBefore = primero
            };
        }

        /// <summary>Cultura de formato del país: la fijada explícitamente, la de su
        /// moneda en el catálogo o, en último término, la cultura específica del país
        /// cuyo idioma está más extendido. Cacheado.</summary>
        public static CultureInfo CulturaDe(string countryCode)
        {
            string cc = Normalizar(countryCode);
            // A malformed code returns null without touching the cache.
            return cc == null ? null : _culturas.GetOrAdd(cc, BuscarCultura);
        }

        /// <summary>Nombre nativo del país; si .NET no lo conoce, devuelve el código
        /// recibido.</summary>
        public static string NombrePais(string countryCode)
        {
            // Uses the culture's name when one is found, otherwise the raw input. A null input
            // reaches Region, where the ArgumentNullException, being an ArgumentException, is
            // caught, so the final result is null.
            string cultura = CulturaDe(countryCode)?.Name ?? countryCode;
            string pais = Region(cultura)?.NativeName;
            // The fallback is the input exactly as given, not the normalised code.
            return string.IsNullOrWhiteSpace(pais) ? countryCode : pais.Trim();
        }

        private static CultureInfo BuscarCultura(string cc)
        {
            // Step one is the explicit table. A code absent from it passes null, which
            // CulturaDelPais rejects at once. A listed culture whose region is another country is
            // rejected too, so the search continues.
            var oficial = CulturaDelPais(
                _culturaOficial.TryGetValue(cc, out string key) ? key : null, cc);
            if (oficial != null) return oficial;

            var region = Region(cc);
            if (region == null) return null;

            // Step two is the culture the currency catalog lists for the region's currency. It is
            // kept only if that culture belongs to this country, since a currency shared by
            // several countries may list another country's culture.
            if (Currency2.TryGet(region.ISOCurrencySymbol, out var moneda)
                && CulturaDelPais(moneda.Culture, cc) is CultureInfo qDelMoneda)
                return qDelMoneda;

            // Step three gathers every specific culture whose region is this country.
            var porPais = _especificas.Value
                .Where(x => string.Equals(x.Item2.TwoLetterISORegionName, cc, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (porPais.Count == 0) return null;
            // Candidates whose region native name and currency native name agree with the region
            // built from the bare code are preferred; if none agree, all candidates stay.
            var conformes = porPais
                .Where(x => x.Item2.NativeName == region.NativeName
                         && x.Item2.CurrencyNativeName == region.CurrencyNativeName)
                .ToList();
            // Among those, the culture whose language has the most specific cultures wins. The
            // ordinal name breaks ties, so the choice does not depend on enumeration order.
            return (conformes.Count > 0 ? conformes : porPais)
                .Select(x => x.Item1)
                .OrderByDescending(CulturasDelIdioma)
                .ThenBy(c => c.Name, StringComparer.Ordinal)
                .First();
        }

        /// <summary>La cultura nombrada, solo si su región corresponde a ese país.</summary>
        private static CultureInfo CulturaDelPais(string nombreCultura, string cc)
        {
            if (nombreCultura == null || nombreCultura.Length == 0) return null;
            try
            {
                // GetCultureInfo throws for names .NET does not know, and the catch below turns
                // that into null.
                var c = CultureInfo.GetCultureInfo(nombreCultura);
                var regional = Region(c.Name);
                // The culture's region is compared with the country, so an explicit or catalog
                // name cannot assign another country's culture.
                return regional != null
                    && string.Equals(regional.TwoLetterISORegionName, cc, StringComparison.OrdinalIgnoreCase)
                        ? c : null;
            }
            catch (ArgumentException) { return null; }   // nombre no reconocido por .NET
        }

        /// <summary>Número de culturas específicas que comparten el idioma de la
        /// cultura; sirve para preferir la variante más extendida.</summary>
        private static int CulturasDelIdioma(CultureInfo cultura) =>
            _culturasPorIdioma.Value.TryGetValue(cultura.TwoLetterISOLanguageName, out int n) ? n : 0;

        /// <summary>RegionInfo del nombre dado, o null si .NET no lo reconoce.</summary>
        private static RegionInfo Region(string nombre)
        {
            // Neutral culture names, unknown names and null all raise ArgumentException or a
            // subclass of it, and all become null.
            try { return new RegionInfo(nombre); }
            catch (ArgumentException) { return null; }   // nombre de cultura no reconocido
        }

        private static List<(CultureInfo, RegionInfo)> CargarEspecificas()
        {
            var especificas = new List<(CultureInfo, RegionInfo)>();
            // Specific cultures without a usable region are skipped.
            foreach (var c in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                if (Region(c.Name) is RegionInfo r)
                    especificas.Add((c, r));
            return especificas;
        }
    }

    /// <summary>
    /// Decorador de perfil que sustituye la moneda regional y la cultura del formato,
    /// y toma acero, impuesto y unidades de los datos del país cuando los hay; hormigón,
    /// mampostería, rendimientos, códigos y acabados siguen siendo los del perfil base.
    /// </summary>
    public sealed class PerfilConMonedaLocal : IRegionProfile
    {
        /// <summary>
        /// Base profile that supplies every part not overridden here.
        /// </summary>
        private readonly IRegionProfile _base;

        private PerfilConMonedaLocal(IRegionProfile perfilBase, string countryCode,
                                     CultureInfo culture, CurrencyInfo currency)
        {
            _base = perfilBase;
            CountryCode = countryCode;
            Culture = culture;
            Currency = currency;

            // Country data may be absent; rebar, tax and units then come from the base profile.
            var pais = DatosPais.De(countryCode);
            Rebar = pais?.Acero ?? perfilBase.Rebar;
            Tax = pais?.Impuesto ?? perfilBase.Tax;
            // Sin datos del país, país no métrico o perfil base imperial: se conservan
            // las unidades del perfil base.
            Units = pais == null || !pais.Metrico || perfilBase.Units.System == UnitSystem.Imperial
                ? perfilBase.Units
                : new MetricUnitSystem();
            // With country data, the name pairs the native country name with its steel standard;
            // without it, the name cites the base profile as reference.
            DisplayName = pais != null
                ? $"{MonedaPorPais.NombrePais(countryCode)} — {pais.Acero.Norma}"
                : $"{MonedaPorPais.NombrePais(countryCode)} · ref. {perfilBase.DisplayName}";
        }

        /// <summary>Decorador o, si la moneda del código no se deja derivar con seguridad
        /// o el país es el del perfil base, el propio perfil base.</summary>
        public static IRegionProfile Para(string countryCode, IRegionProfile perfilBase)
        {
            var cc = MonedaPorPais.Normalizar(countryCode);
            // Malformed codes and the base's own country, in any letter case, return the base
            // profile unchanged, so Para("es", EurocodeProfile.Instance) gives that instance
            // itself.
            if (cc == null || string.Equals(cc, perfilBase.CountryCode, StringComparison.OrdinalIgnoreCase))
                return perfilBase;

            var moneda = MonedaPorPais.Resolver(cc);
            // With no usable currency, no decorator is built.
            if (moneda == null) return perfilBase;

            // Resolver succeeded, so the region exists, yet the culture search can still fail; the
            // base culture is used then.
            var cultura = MonedaPorPais.CulturaDe(cc) ?? perfilBase.Culture;
            return new PerfilConMonedaLocal(perfilBase, cc, cultura, moneda);
        }

        /// <summary>El perfil completo subyacente (p. ej. Eurocódigo).</summary>
        public IRegionProfile PerfilBase => _base;

        public string CountryCode { get; }
        public string DisplayName { get; }
        public CultureInfo Culture { get; }
        public CurrencyInfo Currency { get; }
        public IUnitSystemProfile Units { get; }
        /// <summary>
        /// These parts are read from the base profile on every access rather than stored.
        /// </summary>
        public IConcreteStandard Concrete => _base.Concrete;
        public IRebarSchedule Rebar { get; }
        public IMasonryCatalog Masonry => _base.Masonry;
        public IWasteFactors Waste => _base.Waste;
        public ICostCodeMapper CostCodes => _base.CostCodes;
        public IFinishesCatalog Finishes => _base.Finishes;
        public ITaxStandard Tax { get; }
    }
}
