/*
 * Estimates a unit price for a measured item key in a country's local currency as a USD base price
 * times a country cost index times an exchange rate, then rounds it by magnitude. The item keys
 * are the same StringTable keys ContractModelBuilder uses, so prices line up with measured rows.
 * User prices live in one indented JSON file per currency under the roaming application data
 * folder. LoadRates and SaveRates read and write that file, and ConvertWithCache prefers a
 * positive user price over the estimate. Unknown keys or countries give 0 rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using App.Resources;
using Diagnostics2;

namespace ContractDocuments
{
    /// <summary>
    /// Estimación de Precio Unitario (PU) por partida, a partir de una base en USD
    /// convertida al país seleccionado por índice de costo de construcción × tipo de cambio.
    /// Los precios propios del usuario se guardan por moneda y tienen prioridad.
    /// No es un presupuesto exacto: es un estimado de orden de magnitud (obra civil).
    /// </summary>
    public sealed class CurrencyConverter
    {
        // USD por unidad de medida de partida (orden de magnitud).
        private static readonly Dictionary<string, double> BaseUsd =
            new Dictionary<string, double>
            {
            [StringTable.GetCachedString3629()] = 24.0,
            [StringTable.GetCachedString3630()] = 65.0,
            [StringTable.GetCachedString3631()] = 70.0,
            [StringTable.GetCachedString3611()] = 55.0,
            [StringTable.GetCachedString3613()] = 60.0,
            [StringTable.GetCachedString3615()] = 0.50,
            [StringTable.GetCachedString3614()] = 12.0,
            [StringTable.GetString1291()] = 5.0,
            [StringTable.GetCachedString3612()] = 7.0,
            [StringTable.GetCachedString3616()] = 6.5,
            [StringTable.GetCachedString3617()] = 40.0,
            [StringTable.GetCachedString3618()] = 35.0,
            [StringTable.GetCachedString3619()] = 32.0,
            [StringTable.GetCachedString3620()] = 3.0,
            [StringTable.GetCachedString3621()] = 18.0,
            [StringTable.GetCachedString3622()] = 2.0,
            [StringTable.GetCachedString3623()] = 8.0,
            };

        // País -> (índice de costo de construcción relativo, tipo de cambio USD->moneda local aprox.).
        // Valores de orden de magnitud.
        private static readonly Dictionary<string, CountryFactor> Paises =
            new Dictionary<string, CountryFactor>(StringComparer.OrdinalIgnoreCase)
            {
            { StringTable.GetString436(), new CountryFactor(1.00, 3.7) },
            { StringTable.GetString2451(), new CountryFactor(6.0, 1.0) },
            { StringTable.GetCachedString3632(), new CountryFactor(4.5, 1.0) },
            { StringTable.GetString2438(), new CountryFactor(1.3, 18.0) },
            { StringTable.GetString2439(), new CountryFactor(1.05, 4100.0) },
            { StringTable.GetString2446(), new CountryFactor(1.8, 950.0) },
            { StringTable.GetString2445(), new CountryFactor(1.0, 1300.0) },
            { StringTable.GetString2452(), new CountryFactor(1.3, 5.4) },
            { StringTable.GetString2437(), new CountryFactor(1.1, 1.0) },
            { StringTable.GetString2440(), new CountryFactor(0.9, 6.9) },
            { StringTable.GetString2448(), new CountryFactor(0.95, 7500.0) },
            { StringTable.GetString2447(), new CountryFactor(2.2, 41.0) },
            { StringTable.GetString2449(), new CountryFactor(0.8, 40.0) },
            { StringTable.GetCachedString3633(), new CountryFactor(1.6, 1.0) },
            { StringTable.GetCachedString3634(), new CountryFactor(1.9, 520.0) },
            { StringTable.GetString2441(), new CountryFactor(1.0, 7.8) },
            { StringTable.GetString2442(), new CountryFactor(1.05, 1.0) },
            { StringTable.GetString2443(), new CountryFactor(0.9, 25.0) },
            { StringTable.GetString2444(), new CountryFactor(0.85, 37.0) },
            { StringTable.GetCachedString3635(), new CountryFactor(1.1, 60.0) },
            { StringTable.GetString2450(), new CountryFactor(3.2, 0.92) },
            { StringTable.GetCachedString3636(), new CountryFactor(4.5, 0.92) },
            { StringTable.GetCachedString3637(), new CountryFactor(4.2, 0.92) },
            { StringTable.GetCachedString3638(), new CountryFactor(3.6, 0.92) },
            { StringTable.GetCachedString3639(), new CountryFactor(2.8, 0.92) },
            { StringTable.GetCachedString3640(), new CountryFactor(4.8, 0.78) },
            { StringTable.GetCachedString3641(), new CountryFactor(5.2, 1.37) },
            { StringTable.GetCachedString3642(), new CountryFactor(5.5, 1.52) },
            { StringTable.GetCachedString3643(), new CountryFactor(4.0, 150.0) },
            { StringTable.GetCachedString3644(), new CountryFactor(3.5, 1350.0) },
            { StringTable.GetCachedString3645(), new CountryFactor(1.8, 7.2) },
            { StringTable.GetCachedString3646(), new CountryFactor(0.7, 84.0) },
            { StringTable.GetCachedString3647(), new CountryFactor(1.5, 95.0) }
            };

        /// <summary>
        /// The currency code is upper-cased, so different casings of one currency share one file. A
        /// null moneda throws here, inside the try blocks of LoadRates and SaveRates.
        /// </summary>
        private static string CachePath(string moneda) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.DecodedString210(), StringTable.GetString428(),
                StringTable.GetCachedString3627() + moneda.ToUpperInvariant() + StringTable.GetString1468());

        /// <summary>Precio unitario estimado en la moneda local del país.</summary>
        public double Convert(string key, string iso)
        {
            // With a base of 55 USD, index 1.3 and rate 18.0, the product is 1287, which Redondear
            // keeps as is.
            if (!BaseUsd.TryGetValue(key, out var usd)) return 0.0;
            // A null iso is swapped for the fallback string because TryGetValue throws on a null
            // key. The country lookup ignores case.
            if (!Paises.TryGetValue(iso ?? StringTable.DecodedString195(), out var p)) return 0.0;
            return Redondear(usd * p.Index * p.Fx);
        }

        /// <summary>
        /// Uses the same case-insensitive lookup as Convert but rejects blank input first.
        /// </summary>
        public bool IsKnownCountry(string iso) => !string.IsNullOrWhiteSpace(iso) && Paises.ContainsKey(iso);

        public Dictionary<string, double> LoadRates(string moneda)
        {
            try
            {
                string p = CachePath(moneda);
                // A missing file, unreadable JSON or a JSON null all yield an empty map, so
                // callers always get a dictionary.
                if (!File.Exists(p)) return new Dictionary<string, double>();
                return JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(p)) ?? new Dictionary<string, double>();
            }
            catch { return new Dictionary<string, double>(); }
        }

        public void SaveRates(string moneda, Dictionary<string, double> map)
        {
            try
            {
                string p = CachePath(moneda);
                // The folder tree is created on first save. Failures are logged and swallowed, so
                // SaveRates never throws to its caller.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString265(), StringTable.GetCachedString3628(), ex); }
        }

        public (double Precio, bool Custom) ConvertWithCache(string key, string iso, IReadOnlyDictionary<string, double> custom)
        {
            // A user price wins only when it is above zero. A stored 0 or negative value falls
            // back to the estimate with Custom set to false.
            if (custom != null && custom.TryGetValue(key, out var c) && c > 0.0) return (c, true);
            return (Convert(key, iso), false);
        }

        /// <summary>
        /// Rounds by magnitude. Below 100 it rounds to cents (71.456 gives 71.46), below 10,000 to
        /// whole units (1287.4 gives 1287), and otherwise to the nearest hundred (12,345 gives
        /// 12,300). Non-positive input gives 0.
        /// </summary>
        private static double Redondear(double usd)
        {
            if (usd <= 0.0) return 0.0;
            if (usd < 100.0) return Math.Round(usd, 2);
            if (usd < 10000.0) return Math.Round(usd);
            return Math.Round(usd / 100.0) * 100.0;
        }

        /// <summary>
        /// Index scales the USD base for local construction cost, and Fx converts USD into local
        /// currency units.
        /// </summary>
        private sealed record CountryFactor(double Index, double Fx);
    }
}
