/*
 * Exercises the block library services on temporary folders and files. BlocksLibraryService builds
 * and stores a local index of category folders and searches families within them.
 * BlocksSettingsStore keeps favourites and placement history, which the library exposes as
 * sources. BlocksCacheManager and RfaThumbnailExtractor name cache files and pull a preview out of
 * family bytes. Each test works in its own GUID-named temp folder and deletes it in finally. The
 * settings test also saves back the settings it loaded first, since Load and Save take no path.
 */
using System;
using System.IO;
using System.Linq;
using MelmeBex.Services.Blocks;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>The block library: a local folder of families indexed into categories, searched, and their preview taken into the cache.</summary>
    public class LinksBlocksTests
    {
        [Fact]
        public void A_library_folder_is_indexed_by_category_then_searched_and_a_family_preview_is_cached()
        {
            // The GUID in the folder name keeps separate runs from sharing a folder.
            string raiz = Path.Combine(Path.GetTempPath(), "blocks-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(raiz, "Muebles", "Sillas"));
                // The empty folder beside Muebles checks that a folder without families does not
                // become a category.
                Directory.CreateDirectory(Path.Combine(raiz, "Vacia"));
                byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 0x49, 0x45, 0x4E, 0x44, 9, 9, 9, 9 };
                string silla = Path.Combine(raiz, "Muebles", "Sillas", "Silla_Oficina.rfa");
                // The family file wraps the preview bytes between leading and trailing bytes, so
                // extraction has to find them inside the file.
                File.WriteAllBytes(silla, new byte[] { 0xD0, 0xCF, 7 }.Concat(png).Concat(new byte[] { 5, 5 }).ToArray());
                // Mesa.rfa sits directly in Muebles, while Silla_Oficina.rfa is in a subfolder.
                // Both are counted, giving FamilyCount 2.
                File.WriteAllBytes(Path.Combine(raiz, "Muebles", "Mesa.rfa"), new byte[] { 1 });

                // No index exists before the first read; reading the categories writes one.
                Assert.False(BlocksLibraryService.HayIndiceLocal(raiz));
                var cat = Assert.Single(BlocksLibraryService.GetCategoriesLocales(raiz));   // the empty folder is no category
                Assert.Equal("Muebles", cat.Name);
                Assert.Equal(2, cat.FamilyCount);
                Assert.Equal("\uE7C3", cat.Icon);
                Assert.True(BlocksLibraryService.HayIndiceLocal(raiz));                       // stored for the next reading

                // The search text "  silla " still matches Silla_Oficina, so the text is trimmed
                // and compared without case. The family takes the name of its immediate folder,
                // Sillas.
                var fam = Assert.Single(BlocksLibraryService.GetFamilies(cat.FolderPath, "  silla "));
                Assert.Equal("Sillas", fam.CategoryName);
                var miniatura = BlocksLibraryService.EnsureThumbnail(fam);
                // The cached preview holds exactly the embedded bytes and is written under
                // ThumbsDir.
                Assert.Equal(png, File.ReadAllBytes(miniatura));
                Assert.StartsWith(BlocksCacheManager.ThumbsDir, miniatura);
            }
            finally { Directory.Delete(raiz, true); }
        }

        [Fact]
        public void A_starred_family_is_saved_until_unstarred_and_the_last_placed_heads_the_recent()
        {
            string raiz = Path.Combine(Path.GetTempPath(), "blocks-" + Guid.NewGuid().ToString("N"));
            // The settings in place before the test are kept so that finally can restore them.
            var antes = BlocksSettingsStore.Load();
            try
            {
                Directory.CreateDirectory(raiz);
                string puerta = Path.Combine(raiz, "Puerta.rfa"), mesa = Path.Combine(raiz, "Mesa.rfa");
                File.WriteAllBytes(puerta, new byte[] { 1 });
                File.WriteAllBytes(mesa, new byte[] { 1 });
                // Starting from empty settings makes the favourites and history lists predictable.
                BlocksSettingsStore.Save(new BlocksSettings());

                // AlternarFavorito returns the new state: true when it adds the family and false
                // when it removes it.
                Assert.True(BlocksSettingsStore.AlternarFavorito(puerta));
                Assert.True(Assert.Single(BlocksLibraryService.GetFamilies(BlocksLibraryService.FavoritesSource)).IsFavorite);
                Assert.False(BlocksSettingsStore.AlternarFavorito(puerta));
                Assert.Empty(BlocksLibraryService.GetFamilies(BlocksLibraryService.FavoritesSource));

                // Placing mesa, puerta, mesa leaves Mesa first and Puerta second, so a repeated
                // placement moves to the front instead of being listed twice.
                foreach (var placed in new[] { mesa, puerta, mesa }) BlocksSettingsStore.AddHistory(placed);
                Assert.Equal(new[] { "Mesa", "Puerta" },
                    BlocksLibraryService.GetFamilies(BlocksLibraryService.HistorySource).Select(f => f.Name));
            }
            finally
            {
                BlocksSettingsStore.Save(antes);
                Directory.Delete(raiz, true);
            }
        }

        [Fact]
        public void Cache_paths_are_safe_file_names_and_a_family_file_without_preview_gives_none()
        {
            // The slash in the name becomes an underscore, and an empty name becomes a lone
            // underscore. The extension is taken with its case from the second argument when that
            // argument has one, and "door" alone gives .rfa.
            Assert.Equal(Path.Combine(BlocksCacheManager.FamiliesDir, "A_B.rfa"), BlocksCacheManager.FamilyPath("A/B", "door"));
            Assert.Equal(Path.Combine(BlocksCacheManager.FamiliesDir, "_.RFA"), BlocksCacheManager.FamilyPath("", "door.RFA"));
            Assert.Null(RfaThumbnailExtractor.ExtractPng(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 }));   // cut before IEND
        }
    }
}
