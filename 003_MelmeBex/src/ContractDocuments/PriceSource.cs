/*
 * Resolves reference unit prices for budget items from the active country's cost pack, caching the
 * pack's items by code for the current country. ResolvePrice looks a code up in that cache. When
 * no usable price is found, it returns either zero (no pack, and a country other than the one from
 * StringTable.GetString436) or the caller's current price marked as pending. ProcedenciaPrecios
 * and UsandoFallbackPeru read the same pack and country state. ClearCache must be called when the
 * pack changes but the country does not, because the cache is keyed only on country.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using MelmeBex.Models.Costos.Regional;
using MelmeBex.Models.Metrados.Regional;

namespace ContractDocuments
{
    /// <summary>
    /// Precios unitarios de referencia del pack de costos del país activo, expuestos
    /// de forma estática para que Presupuesto, APU y Programación puedan usarlos.
    ///
    /// Sin pack cargado, Perú conserva sus precios de catálogo y los demás países
    /// quedan sin precio.
    /// </summary>
    public static class PriceSource
    {
        public const string FuenteReferenciaPeru = "Referencia PE";
        public const string FuentePendiente = "PENDIENTE - precio real requerido";
        public const string FuentePack = "Pack";

        /// <summary>
        /// The cached code-to-item map and the country code it was built for; only
        /// PartidasCosteablesPrecio fills them, and ClearCache resets both.
        /// </summary>
        private static Dictionary<string, PartidaSeed> _cachePartidas;
        private static string _cachePais;

        /// <summary>Pack del país activo, o null si no hay pack cargado.</summary>
        public static CountryCostPack PackActivo => CostPackRegistry.ActivePack;

        /// <summary>
        /// Procedencia legible de los precios del país activo, con fallback útil.
        /// </summary>
        public static string ProcedenciaPrecios
        {
            get
            {
                var pack = PackActivo;
                // A loaded pack supplies its own provenance text; otherwise the text depends on
                // whether the country matches the code from StringTable.GetString436, and any
                // other country code is embedded between two fixed fragments.
                if (pack != null) return pack.Procedencia;

                var pais = RegionProfileContext.Current.CountryCode;
                return string.Equals(
                    pais,
                    StringTable.GetString436(),
                    StringComparison.OrdinalIgnoreCase)
                        ? StringTable.CachedText3211()
                        : StringTable.CachedText3209() + pais + StringTable.CachedText3210();
            }
        }

        /// <summary>
        /// True cuando no hay pack cargado y el país activo no es Perú.
        /// </summary>
        public static bool UsandoFallbackPeru
        {
            get
            {
                // Both conditions are needed: with a pack loaded every country uses pack prices,
                // and the matching country keeps its catalogue prices even without a pack.
                return PackActivo == null &&
                    !string.Equals(
                        RegionProfileContext.Current.CountryCode,
                        StringTable.GetString436(),
                        StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Precio unitario de referencia para una partida, por su código estándar
        /// (mismos códigos que PartidaSeed del pack). Devuelve el precio del catálogo
        /// y su fuente. Si el código no existe o el precio está sin poblar, devuelve 0
        /// cuando no hay pack fuera de Perú, o el precio efectivo actual como pendiente.
        /// </summary>
        public static (decimal precio, string fuente) ResolvePrice(
            string codigo, decimal precioEfectivo)
        {
            // A hit needs a loaded pack, a code present in it and a reference price above zero, so
            // a seeded price of 0 counts as unpopulated.
            var partidas = PartidasCosteablesPrecio();
            if (partidas != null && partidas.TryGetValue(codigo, out var p) &&
                p.PrecioReferencia > 0m)
            {
                var pack = PackActivo;
                // Unverified pack prices get an extra suffix on the same pack-plus-country label,
                // so callers can tell them apart from verified ones.
                var fuente = p.Verified
                    ? StringTable.CachedText3212() + pack?.CountryCode
                    : StringTable.CachedText3212() + pack?.CountryCode +
                      StringTable.CachedText3213();
                return (p.PrecioReferencia, fuente);
            }

            // Outside the matching country and without a pack, the item gets no price at all
            // rather than the caller's value.
            if (UsandoFallbackPeru)
                return (0m, StringTable.GetCachedString1053());

            // Otherwise the caller's current price is kept under the pending label;
            // BudgetPriceUpdater.NecesitaCosto treats sources starting with this text as
            // replaceable.
            return (precioEfectivo, StringTable.CachedText3214());
        }

        /// <summary>
        /// En Perú usa el catálogo embebido. Fuera de Perú, sin pack = 0.
        /// </summary>
        public static decimal ApplyPeruFallback(decimal precioPeru) =>
            UsandoFallbackPeru ? 0m : precioPeru;

        /// <summary>Invalida la caché (tras cambiar de país o importar un pack).</summary>
        public static void ClearCache()
        {
            _cachePartidas = null;
            _cachePais = null;
        }

        private static Dictionary<string, PartidaSeed> PartidasCosteablesPrecio()
        {
            // A null country code is replaced so the cache comparison still works; since the key
            // is only the country, a new pack for the same country is not seen until ClearCache
            // runs.
            var pais = RegionProfileContext.Current.CountryCode ?? StringTable.DecodedString195();
            if (_cachePartidas != null && _cachePais == pais)
                return _cachePartidas;

            var pack = PackActivo;
            // With no pack the map is stored as null, which fails the cache test above, so every
            // call checks again for a pack instead of caching its absence.
            _cachePais = pais;
            // Una entrada por código: la primera partida con ese código.
            _cachePartidas = pack == null
                ? null
                : pack.Partidas
                    .Where(p => !string.IsNullOrWhiteSpace(p.Codigo))
                    .GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return _cachePartidas;
        }
    }
}
