/*
 * Lets the user pick a 3D model file, reads it on a worker thread to preview its size and triangle
 * count, and queues a job that builds a family from it in a chosen category. On load, the window
 * checks whether the reader SDK is available and keeps Browse and Create disabled when it is not.
 * A successful read is kept in _current and handed to the job as preloaded data. When the job
 * succeeds, the result is registered in the catalogue and the window closes, then either the
 * processed-families view opens or a placement request is queued first. ProcessedFamilyCardVm
 * feeds the cards of that view, each with a thumbnail loaded from disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelmeBex.Services.Blocks;
using MelmeBex.Services.Skp;
using MelmeBex.Localization;
using MelmeBex.Models.Skp;
using ContractDocuments;
using Finishes;
using Microsoft.Win32;

namespace MelmeBex.UI.Views.Skp
{
    /// <summary>Item de la grilla de "Familias procesadas" (con su miniatura).</summary>
    public class ProcessedFamilyCardVm : INotifyPropertyChanged
    {
        public string FamilyName { get; set; } = "";
        public string RfaPath { get; set; } = "";
        public string Category { get; set; } = "";
        public ProcessedFamilyItem Source { get; set; } = new ProcessedFamilyItem();
        private ImageSource _thumbImage;
        public ImageSource ThumbImage
        {
            get => _thumbImage;
            set
            {
                // Assigning the same instance again raises no notifications.
                if (ReferenceEquals(_thumbImage, value)) return;
                _thumbImage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbImage)));
                // NoThumbVisibility is derived from ThumbImage and has no setter, so it needs its
                // own notification here or the placeholder would stay visible after a thumbnail
                // arrives.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoThumbVisibility)));
            }
        }
        /// <summary>
        /// Read from UserSession on every get and never raised through PropertyChanged, so a
        /// binding only sees the value it read first.
        /// </summary>
        public Visibility AdminVisibility => UserSession.IsAdmin
            ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoThumbVisibility => ThumbImage == null
            ? Visibility.Visible : Visibility.Collapsed;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A blank or whitespace category is shown as the localized generic label, while Source
        /// keeps the item as it came.
        /// </summary>
        public static ProcessedFamilyCardVm From(ProcessedFamilyItem it)
        {
            var vm = new ProcessedFamilyCardVm
            {
                FamilyName = it.FamilyName,
                RfaPath = it.RfaPath,
                Category = string.IsNullOrWhiteSpace(it.Category) ? Lang.Get("Skp_Cat_Generico") : it.Category,
                Source = it,
            };
            vm.ThumbImage = LoadBitmap(it.ThumbPath);
            return vm;
        }

        /// <summary>
        /// Returns null for a blank path, a missing file or any decode failure, and the card then
        /// shows the no-thumbnail placeholder.
        /// </summary>
        public static ImageSource LoadBitmap(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open after
                // this method returns.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(path, UriKind.Absolute);
                // Only the width is given, so the image is decoded 256 pixels wide and its height
                // scales to keep the aspect ratio.
                bi.DecodePixelWidth = 256;
                bi.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }
    }

    public partial class SkpToFamilyWindow : Window
    {
        /// <summary>
        /// The last model read successfully. It is null while nothing is loaded or after a failed
        /// read, and it is passed to the job as Preloaded.
        /// </summary>
        private SkpFile _current;
        private string _currentPath;

        public SkpToFamilyWindow()
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            CategoryCombo.ItemsSource = SkpFamilyCategoryItem.All();
            // Preselects the first category so Create always has one.
            CategoryCombo.SelectedIndex = 0;

            // Detección del SDK en segundo plano con el overlay global.
            InfoSdk.Text = "…";
            InfoSdk.SetResourceReference(TextBlock.ForegroundProperty, "MacOSTextTertiary");
            bool sdkOk;
            // The SDK check runs on a worker thread behind the busy overlay, and the overlay ends
            // when the using block disposes it, before the result is shown.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                sdkOk = await Task.Run(() => new SkpReaderService().SdkAvailable);
            InfoSdk.Text = Lang.Get(sdkOk ? "Skp_Sdk_Detected" : "Skp_Sdk_NotDetected");
            InfoSdk.SetResourceReference(TextBlock.ForegroundProperty,
                sdkOk ? "MacOSGreen" : "MacOSOrange");
            // Both buttons stay disabled when the SDK is missing, so no read or job can start
            // without it.
            CreateButton.IsEnabled = sdkOk;
            BrowseButton.IsEnabled = sdkOk;

            if (!sdkOk)
            {
                // The hint names the folder where the SDK is expected, taken from the directory
                // part of ExpectedSdkPath.
                HintText.Text = string.Format(Lang.Get("Skp_Sdk_NotDetected_Hint"),
                    Path.GetDirectoryName(new SkpReaderService().ExpectedSdkPath));
                HintBorder.Visibility = Visibility.Visible;
            }
        }

        private void LimpiarVistaPrevia()
        {
            PreviewTitle.Text = Lang.Get("Skp_Preview_NoFile");
            InfoWidth.Text = InfoDepth.Text = InfoHeight.Text = InfoTris.Text = "-";
        }

        private void UpdatePreview()
        {
            if (_current == null) return;
            PreviewTitle.Text = _current.Name;
            // F0 rounds to whole millimetres, so 1234.6 shows as "1235 mm". N0 adds the current
            // culture's group separators, so 12345 triangles show as "12,345" under an English
            // culture.
            InfoWidth.Text = $"{_current.WidthMm:F0} mm";
            InfoDepth.Text = $"{_current.DepthMm:F0} mm";
            InfoHeight.Text = $"{_current.HeightMm:F0} mm";
            InfoTris.Text = _current.TotalTriangles.ToString("N0");
        }

        private async void Browse_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Title = Lang.Get("Skp_FileDialog_Title"),
                Filter = Lang.Get("Skp_FileDialog_Filter")
            };
            // Cancelling the dialog leaves the path, the preview and _current as they were.
            if (ofd.ShowDialog(this) != true) return;

            SkpPathBox.Text = ofd.FileName;
            // Cleared before the read, so a failed read leaves no preview or preloaded data from
            // an earlier file.
            _current = null;
            LimpiarVistaPrevia();
            try
            {
                var ruta = ofd.FileName;
                SkpFile file;
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), Path.GetFileName(ruta)))
                    file = await Task.Run(() => new SkpReaderService().Read(ruta));
                _current = file;
                _currentPath = ruta;
                UpdatePreview();
                // A name the user already typed is kept, and only an empty box gets the file name
                // without its extension.
                if (string.IsNullOrWhiteSpace(FamilyNameBox.Text))
                    FamilyNameBox.Text = Path.GetFileNameWithoutExtension(ruta);
            }
            catch (Exception ex)
            {
                // The error is logged and shown, and _current stays null.
                Diagnostics2.ErrorLogger.LogError("Skp", $"Lectura de {ofd.FileName}", ex);
                Diagnostics2.Dialogs.Show(Lang.Get("Skp_WindowTitle"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            var ruta = SkpPathBox.Text;
            // Checks the path box text, which the user can edit by hand, rather than the last
            // browsed file.
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Skp_WindowTitle"), Lang.Get("Skp_ArchivoInvalido"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }
            // Falls back to the first category when the combo has no selection.
            var category = CategoryCombo.SelectedItem as SkpFamilyCategoryItem
                           ?? SkpFamilyCategoryItem.All().First();
            var colocar = LoadIntoProjectChk.IsChecked == true;
            var familyName = string.IsNullOrWhiteSpace(FamilyNameBox.Text)
                ? Path.GetFileNameWithoutExtension(ruta)
                : FamilyNameBox.Text.Trim();

            // Disabled so the same job is not queued twice. Only the job's error callback or a
            // failed registration enable it again.
            CreateButton.IsEnabled = false;
            // Callbacks run through Dispatcher.Invoke on this window's UI thread. The category
            // display text and the placement flag are captured now, so later edits to the form do
            // not change them.
            SkpFamilyLauncher.Queue(new SkpJob
            {
                SkpPath = ruta,
                FamilyName = familyName,
                Category = category,
                Preloaded = string.Equals(_currentPath, ruta, StringComparison.OrdinalIgnoreCase) ? _current : null,
                OnSuccess = rfa => Dispatcher.Invoke(() => AlCrear(rfa, category.Display, ruta, colocar)),
                OnError = (_, ex) => Dispatcher.Invoke(() =>
                {
                    CreateButton.IsEnabled = true;
                    Diagnostics2.Dialogs.Show(Lang.Get("Skp_Err_Titulo"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
                })
            });
        }

        /// <summary>Registra la familia creada + la cola de colocación.</summary>
        private void AlCrear(string rfa, string categoria, string skp, bool colocar)
        {
            ProcessedFamilyItem item;
            try
            {
                // If registration fails, the window stays open with Create enabled again, and no
                // placement is queued.
                item = ProcessedFamiliesService.Register(rfa, categoria, skp);
            }
            catch (Exception ex)
            {
                CreateButton.IsEnabled = true;
                Diagnostics2.Dialogs.Show(Lang.Get("Skp_WindowTitle"), Lang.Get("Skp_CatalogoError") + ex.Message, Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            // The window closes before the follow-up view or placement starts, and a failure to
            // close is logged without stopping the flow.
            try { Close(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Skp", "SkpToFamilyWindow.AlCrear", ex); }

            if (!colocar)
            {
                new SkpProcessedWindow(item.FamilyName).Show();
                return;
            }
            // With placement requested, the processed view opens only once placement reports back,
            // whether it succeeded or failed.
            FamilyPlacementLauncher.Queue(new PlacementRequest
            {
                RfaPath = item.RfaPath,
                FamilyName = item.FamilyName,
                OnSuccess = _ => Dispatcher.Invoke(() =>
                {
                    // Only successful placements are added to the history.
                    BlocksSettingsStore.AddHistory(item.RfaPath);
                    new SkpProcessedWindow(item.FamilyName).Show();
                }),
                OnError = msg => Dispatcher.Invoke(() =>
                {
                    Diagnostics2.Dialogs.Show(Lang.Get("Skp_Colocacion"), msg, Diagnostics2.Dialogs.MessageIcon.Warning);
                    new SkpProcessedWindow(item.FamilyName).Show();
                })
            });
        }

        // ============================================================
        // Barra de título
        // ============================================================

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, and that error is logged
            // instead of propagated.
            if (e.ChangedButton == MouseButton.Left) { try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Skp", "SkpToFamilyWindow.TitleBar_MouseDown", ex); } }
        }

        private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Also wired to the Cancel button.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
