/*
 * Drives the block library's settings page, reading and writing the owner window's shared settings
 * object. The constructor copies the settings into the controls, and the save handler copies them
 * back and persists them through BlocksSettingsStore. Cache size, cache clearing and catalog sync
 * run on worker threads via Task.Run, and their results are written to controls after each await.
 * Catalog fields are only written back when the session is an administrator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelmeBex.Localization;
using MelmeBex.Services.Blocks;

namespace MelmeBex.UI.Views.Blocks.Pages
{
    /// <summary>
    /// Configuración de Blocks: carpeta raíz, nombre de usuario, catálogo cloud
    /// y caché. El catálogo cloud queda oculto para usuarios no administradores.
    /// </summary>
    public partial class SettingsPage : Page
    {
        private const string Titulo = "Blocks BIM";
        /// <summary>
        /// Settings are read and changed in place on this owner's object, so edits are visible to
        /// the owner before and after they are persisted.
        /// </summary>
        private readonly BlocksWindow _owner;

        public SettingsPage(BlocksWindow owner)
        {
            _owner = owner;
            InitializeComponent();

            LibraryRootBox.Text = _owner.Settings.LibraryRoot;
            UserNameBox.Text = _owner.Settings.UserName;
            CatalogUrlBox.Text = _owner.Settings.CatalogUrl ?? "";
            EnableCloudCheck.IsChecked = _owner.Settings.EnableCloudCatalog;
            EnableThumbsCheck.IsChecked = _owner.Settings.EnableRealThumbnails;
            // Hiding the section only affects display, and the constructor still fills its
            // controls, so the URL box holds the saved value.
            CloudCatalogSection.Visibility = Finishes.UserSession.IsAdmin
                ? Visibility.Visible : Visibility.Collapsed;

            Loaded += async (_, _) => await RefreshCacheInfoAsync();
        }

        /// <summary>
        /// Any failure while measuring or formatting blanks the text instead of reaching the async
        /// void callers.
        /// </summary>
        private async Task RefreshCacheInfoAsync()
        {
            try
            {
                long bytes = await Task.Run(BlocksCacheManager.GetCacheSizeBytes);
                // The size goes in as megabytes as a double, for example 5,242,880 bytes divided
                // by 1024 twice gives 5.0.
                CacheInfoText.Text = string.Format(
                    Lang.Get("Blocks_Cache"), bytes / 1024.0 / 1024.0);
            }
            catch { CacheInfoText.Text = ""; }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // SelectedPath is preset only when the box holds an existing folder, otherwise the
            // dialog opens on its default location.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Lang.Get("Blocks_ElegirRaiz"),
                SelectedPath = System.IO.Directory.Exists(LibraryRootBox.Text)
                    ? LibraryRootBox.Text : ""
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                LibraryRootBox.Text = dlg.SelectedPath;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string root = (LibraryRootBox.Text ?? "").Trim();

            // An empty root skips the existence check and is saved as empty, while a non-empty
            // missing folder aborts before any setting changes.
            if (root.Length > 0 && !Directory.Exists(root))
            {
                Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_CarpetaNoExiste"),
                    Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            // The comparison ignores case, so changing C:\Lib to c:\lib does not call
            // BlocksLocalIndex.Invalidar.
            if (!string.Equals(_owner.Settings.LibraryRoot, root, StringComparison.OrdinalIgnoreCase))
                BlocksLocalIndex.Invalidar();

            _owner.Settings.LibraryRoot = root;
            _owner.Settings.UserName = (UserNameBox.Text ?? "").Trim();
            _owner.Settings.EnableRealThumbnails = EnableThumbsCheck.IsChecked == true;

            // Solo los administradores configuran el catálogo cloud.
            if (Finishes.UserSession.IsAdmin)
            {
                _owner.Settings.CatalogUrl = (CatalogUrlBox.Text ?? "").Trim();
                _owner.Settings.EnableCloudCatalog = EnableCloudCheck.IsChecked == true;
            }

            BlocksSettingsStore.Save(_owner.Settings);
            _owner.ActualizarAvatar();
            Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_ConfigGuardada"),
                Diagnostics2.Dialogs.MessageIcon.Success);
        }

        private async void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            int opcion = OpcionesWindow.Preguntar(_owner, Lang.Get("Settings_LimpiarCache"),
                Lang.Get("Blocks_LimpiarCachePregunta"),
                (Lang.Get("Settings_LimpiarCache"), Lang.Get("Blocks_LimpiarCacheDetalle")));
            // Zero is the single offered action, and any other result cancels without clearing.
            if (opcion != 0) return;

            // The busy indicator is disposed once the clear finishes, before the log entry and the
            // confirmation dialog.
            using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                await Task.Run(BlocksCacheManager.Clear);
            BlocksLog.Info("Caché limpiada por el usuario");
            Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_CacheLimpia"),
                Diagnostics2.Dialogs.MessageIcon.Success);
            // Re-reading the size after clearing updates the displayed figure.
            await RefreshCacheInfoAsync();
        }

        private async void Sync_Click(object sender, RoutedEventArgs e)
        {
            // Sync takes the URL straight from the text box, so an unsaved edit is used without
            // being stored as CatalogUrl.
            var cfg = new
            {
                url = (CatalogUrlBox.Text ?? "").Trim()
            };

            if (cfg.url.Length == 0)
            {
                Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_SinUrl"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            // This indicator stays active until the method returns, after the finally block
            // restores the button.
            using var busy = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");

            // Disabling the button keeps another click from starting a second sync while
            // LoadCatalog is awaited.
            SyncButton.IsEnabled = false;
            SyncButton.Content = Lang.Get("Blocks_Sincronizando");

            try
            {
                var cat = await Task.Run(() => BlocksCloudService.LoadCatalog(cfg.url, forceRefresh: true));

                // Null catalogs, categories or family lists count as zero, so a null catalog
                // reports 0 and 0 rather than throwing.
                int categorias = cat?.Categories?.Count ?? 0;
                int familias = cat?.Categories?.Sum(c => c?.Families?.Count ?? 0) ?? 0;

                // The timestamp is stored as a UTC round-trip string and saved right away,
                // independently of the Save button.
                _owner.Settings.LastCatalogSync = DateTime.UtcNow.ToString("o");
                BlocksSettingsStore.Save(_owner.Settings);

                Diagnostics2.Dialogs.Show(Titulo, string.Format(Lang.Get("Blocks_Sincronizado"), categorias, familias),
                    Diagnostics2.Dialogs.MessageIcon.Success);
                await RefreshCacheInfoAsync();
            }
            catch (Exception ex)
            {
                BlocksLog.Error("Sincronización del catálogo", ex);
                Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_SincronizarError") + ex.Message,
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
            finally
            {
                SyncButton.IsEnabled = true;
                SyncButton.Content = Lang.Get("Settings_SincronizarAhora");
            }
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute makes the shell open the log with its associated program, and a
                // missing file gets an info message instead.
                if (File.Exists(BlocksLog.LogFile))
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = BlocksLog.LogFile,
                        UseShellExecute = true
                    });
                else
                    Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_SinRegistro"),
                        Diagnostics2.Dialogs.MessageIcon.Info);
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.Show(Titulo, Lang.Get("Blocks_LogError") + ex.Message, Diagnostics2.Dialogs.MessageIcon.Warning);
            }
        }
    }
}
