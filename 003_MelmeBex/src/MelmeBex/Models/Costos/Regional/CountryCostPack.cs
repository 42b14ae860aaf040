/*
 * Defines reference price seeds and a per-country cost pack read from JSON, plus a registry that
 * finds, validates and writes pack files. The registry stores packs under the roaming
 * application-data folder, one file per uppercase country code. LoadForCountry goes through
 * TryParse, so a pack that fails validation is treated like a missing file. Every load failure
 * becomes null rather than an exception. ActivePack rereads the file on every access, using the
 * country from RegionProfileContext.Current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelmeBex.Models.Metrados.Regional;

namespace MelmeBex.Models.Costos.Regional
{
    /// <summary>
    /// Insumo de referencia de un pack: código + unidad + precio de referencia en la moneda
    /// del país. <see cref="Verified"/>=false marca el insumo como no verificado.
    /// </summary>
    public sealed class InsumoSeed
    {
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        /// <summary>
        /// This is free text defaulting to "Material", not the TipoInsumo enum used by RecursoAPU.
        /// </summary>
        public string Tipo { get; set; } = "Material";
        public string Categoria { get; set; } = "";
        public decimal PrecioReferencia { get; set; }
        /// <summary>
        /// Defaults to false, so a seed whose JSON omits the field counts as unverified in
        /// UnverifiedCount.
        /// </summary>
        public bool Verified { get; set; }
    }

    /// <summary>
    /// Partida de referencia de un pack: código + unidad + precio unitario de referencia.
    /// </summary>
    public sealed class PartidaSeed
    {
        public string Codigo { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public string Unidad { get; set; } = "";
        public decimal PrecioReferencia { get; set; }
        public bool Verified { get; set; }
    }

    /// <summary>
    /// Pack de costos externalizado por país. Carga desde
    /// <c>%AppData%\EVVILIN\Costos\costpacks\{countryCode}.json</c>.
    /// El JSON se deserializa a esta clase con System.Text.Json.
    /// </summary>
    public sealed class CountryCostPack
    {
        public string CountryCode { get; set; } = "";
        public string CurrencyCode { get; set; } = "";
        public string Source { get; set; } = "";
        public string Version { get; set; } = "";
        public string AsOf { get; set; } = "";
        public List<InsumoSeed> Insumos { get; set; } = new List<InsumoSeed>();
        public List<PartidaSeed> Partidas { get; set; } = new List<PartidaSeed>();

        /// <summary>
        /// With Source empty and CountryCode "PE" this yields "Pack PE". Otherwise Source, Version
        /// and AsOf are joined even when Version or AsOf is empty.
        /// </summary>
        public string Procedencia => string.IsNullOrWhiteSpace(Source)
            ? "Pack " + CountryCode
            : Source + " · v" + Version + " · vigencia " + AsOf;

        /// <summary>Partidas/insumos sin Verified=true visibles como no verificados.</summary>
        public int UnverifiedCount()
            => Insumos.Count(i => !i.Verified) + Partidas.Count(p => !p.Verified);
    }

    /// <summary>Carga y parseo del pack del país.</summary>
    public static class CostPackRegistry
    {
        /// <summary>
        /// Case-insensitive names let "countryCode" or "insumos" in the file bind to these
        /// properties. Comments and trailing commas are accepted so hand-edited packs still parse.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Recomputed on each access from the current user's roaming application-data folder.
        /// </summary>
        public static string PacksFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EVVILIN", "Costos", "costpacks");

        /// <summary>Pack del país activo. Null si no hay pack.</summary>
        public static CountryCostPack ActivePack => LoadForCountry(RegionProfileContext.Current.CountryCode);

        /// <summary>Carga el pack del país. Null si falta o es inválido.</summary>
        public static CountryCostPack LoadForCountry(string countryCode)
        {
            // A blank code returns null without touching the disk.
            if (string.IsNullOrWhiteSpace(countryCode)) return null;
            // Any I/O or other exception while locating or reading the file also yields null.
            try
            {
                // Trimming and uppercasing map " pe " to PE.json, so callers need not normalise
                // the code.
                var path = Path.Combine(PacksFolder, countryCode.Trim().ToUpperInvariant() + ".json");
                if (!File.Exists(path)) return null;
                // Validation messages are discarded here; an invalid pack is indistinguishable
                // from a missing one.
                return TryParse(File.ReadAllText(path), out var p, out _) ? p : null;
            }
            catch { return null; }
        }

        /// <summary>Parsea y valida un pack; false con mensajes si falta countryCode/insumos.</summary>
        public static bool TryParse(string json, out CountryCostPack pack, out List<string> errors)
        {
            // pack stays null on every failure path, so callers may rely on the bool alone.
            pack = null;
            errors = new List<string>();
            CountryCostPack p;
            // Malformed JSON becomes an error message instead of propagating the exception.
            try { p = JsonSerializer.Deserialize<CountryCostPack>(json, JsonOpts); }
            catch (Exception ex) { errors.Add("JSON inválido: " + ex.Message); return false; }
            // Deserialize returns null for a JSON literal null.
            if (p == null) { errors.Add("JSON vacío."); return false; }
            // Both checks run before returning, so errors can hold two messages. The code must be
            // exactly two characters after trimming.
            if (string.IsNullOrWhiteSpace(p.CountryCode) || p.CountryCode.Trim().Length != 2) errors.Add("countryCode requerido (ISO-3166 alpha-2).");
            if (p.Insumos == null || p.Insumos.Count == 0) errors.Add("insumos requerido (al menos un precio de referencia).");
            if (errors.Count > 0) return false;
            // The country code is normalised only after validation succeeds.
            p.CountryCode = p.CountryCode.Trim().ToUpperInvariant();
            if (p.Partidas == null) p.Partidas = new List<PartidaSeed>();
            pack = p; return true;
        }

        /// <summary>Persiste un pack en el folder de datos del usuario.</summary>
        public static void Save(CountryCostPack pack)
        {
            // A null pack or a blank code is ignored silently, with nothing written.
            if (pack == null || string.IsNullOrWhiteSpace(pack.CountryCode)) return;
            Directory.CreateDirectory(PacksFolder);
            var path = Path.Combine(PacksFolder, pack.CountryCode.ToUpperInvariant() + ".json");
            // The default serializer options write PascalCase names. That still loads back because
            // reading is case-insensitive. An existing file for the same code is overwritten.
            File.WriteAllText(path, JsonSerializer.Serialize(pack, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
