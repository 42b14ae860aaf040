/*
 * Fills budget item prices from two JSON price maps stored under the user's application-data
 * folder: one keyed by described items and one keyed by raw-material category. ApplyPrices loads
 * both, normalizes the described keys, then walks every item of every title and subtitle. It skips
 * items that already have an APU price or a price typed by hand. Each remaining item is matched
 * first by description tokens and then by keyword category, and a positive match overwrites the
 * price and tags its source. Missing or unreadable files simply yield no prices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Resources;
using MelmeBex.Models.Costos;

namespace ContractDocuments
{
    /// <summary>
    /// Precios desde la plantilla Excel, exportados como archivos JSON en la carpeta
    /// de datos de la aplicación. Si la plantilla no esta instalada (o no se puede
    /// leer), no hay precios y las partidas siguen el fallback existente.
    /// </summary>
    public static class BudgetPriceUpdater
    {
        public const string FuenteExcel = "Plantilla Excel";

        /// <summary>
        /// Both price files are read from this subfolder of the roaming application-data directory.
        /// </summary>
        private static string Carpeta => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.DecodedString210());

        /// <summary>
        /// A missing file, an unreadable file or malformed JSON all give an empty map instead of an
        /// exception, and a JSON null does too, so ApplyPrices treats every failure as having no
        /// prices.
        /// </summary>
        private static Dictionary<string, double> Cargar(string nombre)
        {
            try
            {
                var ruta = Path.Combine(Carpeta, nombre);
                if (!File.Exists(ruta))
                    return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                return JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(ruta))
                    ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Aplica los precios de la plantilla a TODAS las partidas (raiz y sub)
        /// que necesitan costo — nunca pisa precios que el usuario ya escribio a
        /// mano. Primero busca en los costos verificados por descripcion y, si no
        /// hay coincidencia, en los precios de materia prima por palabra clave.
        /// Devuelve el numero de partidas actualizadas.
        /// </summary>
        public static int ApplyPrices(Presupuesto ppto)
        {
            if (ppto == null) return 0;

            var verificados = Cargar(StringTable.CachedText3213());
            var mp = Cargar(StringTable.CachedText3216());
            // With both maps empty there is nothing to match, so the budget and its modification
            // date stay untouched.
            if (verificados.Count == 0 && mp.Count == 0) return 0;

            // Las claves verificadas se normalizan para buscar por descripcion.
            var porDesc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in verificados)
            {
                // Keys that normalize to the same text keep the first value seen, and keys made
                // only of empty or filler parts are dropped.
                var clave = ClaveFlexible(kv.Key);
                if (clave.Length > 0 && !porDesc.ContainsKey(clave))
                    porDesc[clave] = kv.Value;
            }

            var aplicadas = 0;
            foreach (var p in TodasLasPartidas(ppto.Titulos))
            {
                if (!NecesitaCosto(p)) continue;
                // The described-item match takes precedence; the category map is consulted only
                // when no described key matches.
                double? cu = ConsultarVerificadoOficial(p.Descripcion, porDesc);
                if (cu == null)
                    cu = ConsultarMateriaPrima(p.Descripcion, mp);
                // Zero or negative prices are ignored, leaving the item as it was.
                if (cu.HasValue && cu.Value > 0)
                {
                    p.PrecioUnitario = (decimal)cu.Value;
                    // NecesitaCosto accepts this tag as replaceable, so running ApplyPrices again
                    // refreshes template prices instead of freezing them.
                    p.FuentePrecio = StringTable.CachedText3217();
                    aplicadas++;
                }
            }
            // The modification date changes only when at least one item was actually updated.
            if (aplicadas > 0) ppto.FechaModificacion = DateTime.Now;
            return aplicadas;
        }

        /// <summary>Partida de costo vacio o proveniente de un fallback basico.</summary>
        private static bool NecesitaCosto(Partida p)
        {
            var apu = p.APU;
            // Si el APU ya tiene precio, manda el APU.
            if (apu != null && apu.PrecioUnitarioTotal > 0) return false;
            // A non-positive price always needs a cost. A positive one is replaced only when its
            // source is empty, the template tag, or starts with the pending label from
            // PriceSource.ResolvePrice, which keeps hand-typed prices untouched.
            if (p.PrecioUnitario <= 0) return true;
            var fp = p.FuentePrecio;
            return fp == "" || fp == StringTable.CachedText3217() ||
                   fp.StartsWith(StringTable.CachedText3214(), StringComparison.Ordinal);
        }

        private static IEnumerable<Partida> TodasLasPartidas(IEnumerable<Titulo> titulos)
        {
            // Depth-first and lazy: a title's own items come before those of its subtitles at any
            // depth, and items are produced only as the caller iterates.
            foreach (var t in titulos)
            {
                foreach (var p in t.Partidas) yield return p;
                foreach (var p in TodasLasPartidas(t.SubTitulos)) yield return p;
            }
        }

        /// <summary>
        /// Clave normalizada de una entrada de la plantilla: une sus partes
        /// separadas por '~', descartando las vacias y las de relleno.
        /// </summary>
        private static string ClaveFlexible(string clavePlantilla)
        {
            // For the key A~~B the empty middle piece is dropped, and A and B are joined with the
            // separator and normalized; a key whose parts are all empty or filler gives an empty
            // string, which ApplyPrices skips.
            var partes = clavePlantilla.Split('~')
                .Where(s => s.Length > 0 && s != StringTable.DecodedString168())
                .ToArray();
            return partes.Length == 0
                ? string.Empty
                : NormalizarFlexible(string.Join(StringTable.DecodedString199(), partes));
        }

        /// <summary>
        /// Busqueda FLEXIBLE en los costos verificados: casa la primera clave cuyos
        /// tokens de 3+ letras esten todos contenidos en la descripcion normalizada.
        /// </summary>
        private static double? ConsultarVerificadoOficial(
            string descripcion, Dictionary<string, double> porDesc)
        {
            if (porDesc.Count == 0) return null;

            // Both sides go through NormalizarFlexible, so case, the folded accents and extra
            // whitespace do not affect matching.
            var desc = NormalizarFlexible(descripcion);
            if (desc.Length == 0) return null;

            foreach (var kv in porDesc)
            {
                // Pieces of two characters or fewer are ignored, so a key made only of such pieces
                // has no tokens and can never match.
                var tokens = kv.Key.Split(' ')
                    .Where(t => t.Length > 2)
                    .ToArray();
                // Contains is substring matching, so a token also matches inside a longer word;
                // the first key in the dictionary's enumeration order whose tokens all appear
                // wins.
                if (tokens.Length != 0 && tokens.All(desc.Contains))
                    return kv.Value;
            }
            return null;
        }

        /// <summary>
        /// Precio de materia prima: la descripcion se clasifica por palabras clave
        /// y se toma el precio de esa categoria si es mayor que 0.
        /// </summary>
        private static double? ConsultarMateriaPrima(
            string descripcion, Dictionary<string, double> mp)
        {
            var c = NormalizarFlexible(descripcion);
            // Categories are tested in this order and the first keyword hit decides; a later
            // category is never tried, even when the chosen one has no price.
            string clave =
                c.Contains(StringTable.GetStringSlot2832()) || c.Contains(StringTable.GetStringSlot2836())
                    ? StringTable.CachedText3237()
                : c.Contains(StringTable.GetStringSlot2827())
                    ? StringTable.CachedText3236()
                : c.Contains(StringTable.GetStringSlot3057())
                    ? StringTable.CachedText3235()
                : c.Contains(StringTable.GetString1240()) || c.Contains(StringTable.CachedText3218()) ||
                  c.Contains(StringTable.CachedText3219())
                    ? StringTable.CachedText3234()
                : c.Contains(StringTable.CachedText3220()) || c.Contains(StringTable.GetString1419()) ||
                  c.Contains(StringTable.GetString1239())
                    ? StringTable.CachedText3233()
                : c.Contains(StringTable.CachedText3221()) || c.Contains(StringTable.CachedText3222()) ||
                  c.Contains(StringTable.CachedText3223())
                    ? StringTable.CachedText3232()
                : c.Contains(StringTable.CachedText3224()) || c.Contains(StringTable.CachedText3225()) ||
                  c.Contains(StringTable.CachedText3226())
                    ? StringTable.CachedText3231()
                : c.Contains(StringTable.CachedText3227()) || c.Contains(StringTable.CachedText3228()) ||
                  c.Contains(StringTable.CachedText3229())
                    ? StringTable.CachedText3230()
                : null;

            // An unknown category, a category missing from the map or a price of 0 or less all
            // give null.
            if (clave != null && mp.TryGetValue(clave, out var precio) && precio > 0)
                return precio;
            return null;
        }

        private static string NormalizarFlexible(string a)
        {
            if (string.IsNullOrWhiteSpace(a)) return string.Empty;
            // Upper-casing first means lower-case accented vowels and ñ are also folded by these
            // replacements; other marks such as Ü are left as they are.
            var s = a.ToUpperInvariant()
                .Replace('Á', 'A').Replace('É', 'E').Replace('Í', 'I')
                .Replace('Ó', 'O').Replace('Ú', 'U').Replace('Ñ', 'N');
            // Runs of spaces and tabs collapse to a single separator and leading or trailing ones
            // disappear, while other whitespace such as line breaks stays inside tokens.
            return string.Join(StringTable.DecodedString199(), s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
