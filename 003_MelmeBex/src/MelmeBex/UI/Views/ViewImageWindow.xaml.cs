/*
 * Collects the options for exporting a view as an image and exposes them as read-only properties
 * for the caller to read after ShowDialog returns true. The constructor fills the resolution,
 * format and direction lists, whose ComboBoxItem tags carry the values. ExportButton_Click reads
 * those tags, validates a custom size and stores the results. Checking the crop option disables
 * every size-related control through AplicarRecorte. Until an export succeeds, the properties keep
 * their initializer defaults.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using MelmeBex.Localization;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class ViewImageWindow : Window
    {
        /// <summary>
        /// Longest side of the image in pixels: a preset, or a custom value between 256 and 15360.
        /// </summary>
        public int PixelSize { get; private set; } = 7680;

        public FitDirectionType Direction { get; private set; } = FitDirectionType.Horizontal;

        public ImageFileType FileType { get; private set; } = ImageFileType.PNG;

        /// <summary>
        /// Extension without the dot, kept in step with FileType by ExportButton_Click.
        /// </summary>
        private string _extension = "png";
        public string Extension { get => _extension; private set => _extension = value; }

        public bool HighDpi { get; private set; } = true;

        public bool FineDetail { get; private set; } = true;

        /// <summary>
        /// True cuando el usuario ha marcado recortar al cuadro de recorte de la
        /// vista. Entonces no hay resolución que pedir: el bitmap toma el tamaño
        /// del propio cuadro, que es lo que muestra el recuadro discontinuo en
        /// pantalla.
        /// </summary>
        public bool Recortar { get; private set; }

        public ViewImageWindow()
        {
            InitializeComponent();
            // A failure to attach persistence is logged, and the dialog still opens.
            try { ControlStatePersistence.AttachPersistence(this); } catch (Exception ex) { ErrorLogger.LogException("Views", "ViewImageWindow.ViewImageWindow", ex); }

            // Each preset's Tag holds its pixel count. The custom entry's Tag of -1 is what
            // SelectedPreset and ResolvePixels treat as "read the text box".
            AddRes("2K · 2560 px", 2560);
            AddRes("4K · 3840 px", 3840);
            AddRes("8K · 7680 px", 7680);
            CmbResolution.Items.Add(new ComboBoxItem { Content = Lang.Get("VI_Custom"), Tag = -1 });
            // Index 2 is the 8K entry, matching the PixelSize default. Selecting it raises
            // CmbResolution_SelectionChanged, which keeps the custom panel collapsed.
            CmbResolution.SelectedIndex = 2;

            // These tags are the extensions that ExportButton_Click maps to ImageFileType.
            CmbFormat.Items.Add(new ComboBoxItem { Content = "PNG", Tag = "png" });
            CmbFormat.Items.Add(new ComboBoxItem { Content = "JPEG", Tag = "jpg" });
            CmbFormat.Items.Add(new ComboBoxItem { Content = "TIFF", Tag = "tif" });
            CmbFormat.SelectedIndex = 0;

            CmbDirection.Items.Add(new ComboBoxItem { Content = Lang.Get("VI_DirH"), Tag = "H" });
            CmbDirection.Items.Add(new ComboBoxItem { Content = Lang.Get("VI_DirV"), Tag = "V" });
            CmbDirection.SelectedIndex = 0;

            // Aplicar el estado del recorte al cargar.
            this.Loaded += (_, _) => AplicarRecorte();
        }

        /// <summary>
        /// Recortar a la vista va por su propia ruta: el bitmap toma el tamaño que
        /// el cuadro de recorte pinta en el editor, y de ahí salen sus proporciones.
        /// Las resoluciones predefinidas no aplican: rellenarían el cuadro y lo
        /// estirarían, que es justo lo que esto viene a evitar.
        /// </summary>
        private void Recorte_Changed(object sender, RoutedEventArgs e) => AplicarRecorte();

        /// <summary>
        /// Unchecking enables the controls again. The warning is cleared because an invalid custom
        /// size does not block export while cropping.
        /// </summary>
        private void AplicarRecorte()
        {
            bool normal = !(ChkRecorte?.IsChecked ?? false);
            if (CmbResolution != null) CmbResolution.IsEnabled = normal;
            if (CmbDirection != null) CmbDirection.IsEnabled = normal;
            if (ChkFineDetail != null) ChkFineDetail.IsEnabled = normal;
            if (ChkHighDpi != null) ChkHighDpi.IsEnabled = normal;
            if (CustomPanel != null) CustomPanel.IsEnabled = normal;
            if (TxtAvisoPx != null && !normal) TxtAvisoPx.Text = string.Empty;
        }

        private void AddRes(string label, int px)
            => CmbResolution.Items.Add(new ComboBoxItem { Content = label, Tag = px });

        /// <summary>
        /// Returns the selected entry's Tag: -1 for custom, or 7680 when nothing is selected or the
        /// tag is not an int.
        /// </summary>
        private int SelectedPreset()
            => (CmbResolution.SelectedItem as ComboBoxItem)?.Tag is int t ? t : 7680;

        /// <summary>
        /// Shows the custom size box only for the custom entry, and clears any earlier warning so
        /// it doesn't outlive the choice that caused it.
        /// </summary>
        private void CmbResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomPanel != null)
                CustomPanel.Visibility = SelectedPreset() < 0 ? Visibility.Visible : Visibility.Collapsed;
            if (TxtAvisoPx != null) TxtAvisoPx.Text = string.Empty;
        }

        /// <summary>
        /// Resuelve la dimensión pedida: el tamaño más largo del bitmap. Un valor
        /// vacío o basura cae a 7680 px con aviso en línea.
        /// </summary>
        private int ResolvePixels(out bool valid)
        {
            // A preset is always valid. Custom text is trimmed and must parse to at least 256, and
            // larger values are capped, so 20000 gives 15360. Input such as 100 or "abc" sets
            // valid to false and returns 7680.
            valid = true;
            int preset = SelectedPreset();
            if (preset > 0) return preset;
            if (int.TryParse(TxtCustomPx?.Text?.Trim(), out int custom) && custom >= 256)
                return Math.Min(custom, 15360);
            valid = false;
            return 7680;
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Read first, because cropping decides whether an invalid custom size blocks the
            // export.
            Recortar = ChkRecorte.IsChecked == true;

            // El recorte no pide valor: toma el tamaño pintado del cuadro y de ahí
            // salen las proporciones.
            int px = ResolvePixels(out bool valid);
            // With cropping on, the 7680 fallback is stored instead of showing the warning.
            if (!valid && !Recortar)
            {
                TxtAvisoPx.Text = Lang.Get("VI_BadPx");
                return;
            }

            PixelSize = px;

            // JPEG maps to the lossless JPEG type; an unknown or missing tag falls back to PNG.
            string fmt = (CmbFormat.SelectedItem as ComboBoxItem)?.Tag as string ?? "png";
            (FileType, string ext) = fmt switch
            {
                "jpg" => (ImageFileType.JPEGLossless, "jpg"),
                "tif" => (ImageFileType.TIFF, "tif"),
                _ => (ImageFileType.PNG, "png"),
            };
            Extension = ext;

            // Only the tag "V" gives vertical; anything else, including no selection, gives
            // horizontal.
            string dir = (CmbDirection.SelectedItem as ComboBoxItem)?.Tag as string ?? "H";
            Direction = dir == "V" ? FitDirectionType.Vertical : FitDirectionType.Horizontal;

            HighDpi = ChkHighDpi.IsChecked == true;
            FineDetail = ChkFineDetail.IsChecked == true;
            // Every result property is assigned before DialogResult becomes true, so the caller
            // sees a complete set.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Returns false and leaves every result property at its previous value.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Same result as Cancel: false, with the properties untouched.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove runs only while the left button is pressed, and any exception it still
            // throws is logged.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch (Exception ex) { ErrorLogger.LogException("Views", "ViewImageWindow.TitleBar_MouseLeftButtonDown", ex); }
            }
        }
    }
}
