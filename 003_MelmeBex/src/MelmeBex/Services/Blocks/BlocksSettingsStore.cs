/*
 * Keeps the block library's settings in %APPDATA%\Evvilin\MelmeBex\blocks.json; AddHistory puts a
 * placed family's path first in the history list (once) and saves; AlternarFavorito adds a family's
 * key to the favourites or takes it out, saves, and answers whether it is a favourite now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MelmeBex.Services.Blocks
{
    public static class BlocksSettingsStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "MelmeBex", "blocks.json");

        public static BlocksSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<BlocksSettings>(File.ReadAllText(FilePath)) ?? new BlocksSettings();
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Blocks", "BlocksSettingsStore.Load", ex); }
            return new BlocksSettings();
        }

        public static void Save(BlocksSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        public static void AddHistory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            var settings = Load();
            settings.History.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            settings.History.Insert(0, path);
            Save(settings);
        }

        public static bool AlternarFavorito(string clave)
        {
            var settings = Load();
            bool quitado = settings.Favorites.RemoveAll(p => string.Equals(p, clave, StringComparison.OrdinalIgnoreCase)) > 0;
            if (!quitado) settings.Favorites.Add(clave);
            Save(settings);
            return !quitado;
        }
    }
}
