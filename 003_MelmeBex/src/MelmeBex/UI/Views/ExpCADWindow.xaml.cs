/*
 * Runs the batch CAD export window. On construction it loads the last saved configuration and the
 * preset list, fills the option combo boxes from that configuration, and scans the open model into
 * _allItems. The type filter radio buttons rebuild _filteredItems, which is what the list shows
 * and what the select-all buttons change, while export always takes every selected item in
 * _allItems. Export copies the version and layer choices into _currentConfig, saves it, and hands
 * the batch to _apiDispatcher. Progress and the result come back through Dispatcher.Invoke to
 * OnExportCompleted, which ends in FinishExport.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.expCAD;
using MelmeBex.Services.expCAD;
using MelmeBex.Helpers.expCAD;
using MelmeBex.Localization;
using ContractDocuments;
using Dialogs = Diagnostics2.Dialogs;

namespace MelmeBex.UI.Views
{
    public partial class ExpCADWindow : Window
    {
        /// <summary>
        /// Null when the application has no active document, because of the null-conditional read
        /// in the constructor; ResolveDefaultOutputDirectory checks for that case.
        /// </summary>
        private readonly Document _doc;
        private readonly ExportConfigurationService _configService;
        /// <summary>
        /// The single mutable configuration shared by every handler; a preset change replaces the
        /// whole instance, and the combo handlers edit its fields in place.
        /// </summary>
        private ExportConfiguration _currentConfig;
        private List<ExportPreset> _presets;
        /// <summary>
        /// Both lists start empty so that filtering and the select-all buttons work even if the
        /// scan throws and never assigns a result.
        /// </summary>
        private List<ExportableItem> _allItems = new List<ExportableItem>();
        private List<ExportableItem> _filteredItems = new List<ExportableItem>();
        /// <summary>
        /// Set while a batch is running so a second click on Export cannot start another batch;
        /// only FinishExport clears it.
        /// </summary>
        private bool _isExporting = false;
        private readonly RevitApiDispatcher _apiDispatcher = new RevitApiDispatcher();

        public ExpCADWindow(UIApplication uiApp)
        {
            InitializeComponent();
            // Persistence is attached straight after the controls exist and before any code-driven
            // selection below.
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            Title = Lang.Get("ExpCAD_Title");

            _doc = uiApp.ActiveUIDocument?.Document;
            _configService = new ExportConfigurationService();
            _currentConfig = _configService.GetLastConfiguration();
            _presets = ExportPresetFactory.GetAllPresets();

            InitializeUI();
            ScanDocument();

            // The close is cancelled and the window only hidden, so the scanned items and the
            // configuration survive for the next Show; the configuration is saved on every close
            // attempt.
            Closing += delegate (object s, CancelEventArgs e)
            {
                e.Cancel = true;
                _configService.SaveConfiguration(_currentConfig);
                Hide();
            };
        }

        #region Initialization

        private void InitializeUI()
        {
            CmbPreset.ItemsSource = _presets;
            // Setting the index raises CmbPreset_SelectionChanged synchronously, so the first
            // preset is applied over the saved configuration before the lines below read it.
            if (_presets.Count > 0) CmbPreset.SelectedIndex = 0;

            // Index 1 matches the second ComboBoxItem in the markup (Civil 3D, DXF); every other
            // enum value maps to index 0.
            CmbTarget.SelectedIndex = _currentConfig.Target == ExportTarget.Civil3D ? 1 : 0;
            CmbFormat.SelectedIndex = _currentConfig.Format == ExportFormat.DXF ? 1 : 0;
            SelectComboBoxByTag(CmbVersion, _currentConfig.Version.ToString());
            SelectComboBoxByTag(CmbLayers, _currentConfig.LayerMapping.ToString());

            // The resolved folder always overwrites the saved one, so a saved folder that no
            // longer exists is replaced on open.
            var stableDir = ResolveDefaultOutputDirectory();
            _currentConfig.OutputDirectory = stableDir;
            TxtOutputDir.Text = stableDir;
        }

        private void ScanDocument()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                try
                {
                    // On failure _allItems keeps its previous value, which is the empty list on
                    // first open.
                    _allItems = DwgExportService.ScanExportableItems(_doc);
                    ApplyFilter();
                    ExpCADLogger.Info("ExpCADWindow", string.Format("Documento escaneado: {0} elementos exportables encontrados", _allItems.Count));
                }
                catch (Exception ex)
                {
                    ExpCADLogger.Error("ExpCADWindow", "Error escaneando documento", ex);
                    Dialogs.ShowError(string.Format(Lang.Get("ExpCAD_ScanError"), ex.Message), "expCAD", 4.0);
                }
        }

        #endregion

        #region Filtering

        private void ApplyFilter()
        {
            // The null-conditional reads cover Checked events raised while InitializeComponent is
            // still building the controls. If no button is checked, the final branch falls back to
            // showing everything.
            if (RbAll?.IsChecked == true)
                _filteredItems = _allItems.ToList();
            else if (RbSheets?.IsChecked == true)
                _filteredItems = _allItems.Where(i => i.ItemType == ExportableItemType.Sheet).ToList();
            else if (RbFloorPlans?.IsChecked == true)
                _filteredItems = _allItems.Where(i => i.ItemType == ExportableItemType.FloorPlan || i.ItemType == ExportableItemType.CeilingPlan).ToList();
            else if (RbSections?.IsChecked == true)
                _filteredItems = _allItems.Where(i => i.ItemType == ExportableItemType.Section).ToList();
            else if (RbElevations?.IsChecked == true)
                _filteredItems = _allItems.Where(i => i.ItemType == ExportableItemType.Elevation).ToList();
            else if (Rb3D?.IsChecked == true)
                _filteredItems = _allItems.Where(i => i.ItemType == ExportableItemType.ThreeD).ToList();
            else
                _filteredItems = _allItems.ToList();

            // Clearing first forces the ListView to rebuild its rows; assigning a new list alone
            // would keep them stale when the reference is unchanged.
            LvViews.ItemsSource = null;
            LvViews.ItemsSource = _filteredItems;
            TxtItemCount.Text = _filteredItems.Count.ToString();
        }

        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            // RbAll is checked in the markup, so Checked fires during InitializeComponent before
            // LvViews exists; ScanDocument applies the filter itself once loading is done.
            if (!IsLoaded) return;
            ApplyFilter();
        }

        #endregion

        #region Event Handlers

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only the visible, filtered items change; items hidden by the filter keep their
            // selection and are still exported.
            foreach (var item in _filteredItems) item.IsSelected = true;
            RefreshList();
        }

        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _filteredItems) item.IsSelected = false;
            RefreshList();
        }

        private void RefreshList()
        {
            // Reassigning the same list instance needs the null reset so the check boxes re-read
            // IsSelected.
            LvViews.ItemsSource = null;
            LvViews.ItemsSource = _filteredItems;
        }

        private void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                if (CmbPreset.SelectedItem is ExportPreset preset)
                {
                    // ApplyPreset returns the configuration to use from now on. Setting the target
                    // and format indexes below fires their handlers, which write the same values
                    // back.
                    _currentConfig = _configService.ApplyPreset(preset, _currentConfig);
                    CmbTarget.SelectedIndex = _currentConfig.Target == ExportTarget.Civil3D ? 1 : 0;
                    CmbFormat.SelectedIndex = _currentConfig.Format == ExportFormat.DXF ? 1 : 0;
                    SelectComboBoxByTag(CmbVersion, _currentConfig.Version.ToString());
                    SelectComboBoxByTag(CmbLayers, _currentConfig.LayerMapping.ToString());
                }
            }
        }

        private void CmbTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbTarget.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                // Any tag other than "Civil3D" maps to AutoCAD.
                _currentConfig.Target = tag == "Civil3D" ? ExportTarget.Civil3D : ExportTarget.AutoCAD;
            }
        }

        private void CmbFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbFormat.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                _currentConfig.Format = tag == "DXF" ? ExportFormat.DXF : ExportFormat.DWG;
            }
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Lang.Get("ExpCAD_SelectOutputDir"),
                SelectedPath = _currentConfig.OutputDirectory,
                ShowNewFolderButton = true
            })
            {
                // On cancel the configuration and text box stay unchanged.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _currentConfig.OutputDirectory = dialog.SelectedPath;
                    TxtOutputDir.Text = dialog.SelectedPath;
                }
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_isExporting) return;

            // Selection is taken from _allItems, not _filteredItems, so items checked under
            // another filter are included.
            var selectedItems = _allItems.Where(i => i.IsSelected).ToList();
            if (selectedItems.Count == 0)
            {
                Dialogs.ShowWarning(Lang.Get("ExpCAD_NoItemsSelected"), "expCAD", 3.0);
                return;
            }

            // Version and layer mapping have no change handlers and are read only here. A tag that
            // does not parse as the enum becomes the enum's default value.
            if (CmbVersion.SelectedItem is ComboBoxItem vItem && vItem.Tag is string vTag)
                _currentConfig.Version = Enum.TryParse<DwgVersion>(vTag, out var v) ? v : default(DwgVersion);

            if (CmbLayers.SelectedItem is ComboBoxItem lItem && lItem.Tag is string lTag)
                _currentConfig.LayerMapping = Enum.TryParse<LayerMappingStrategy>(lTag, out var l) ? l : default(LayerMappingStrategy);

            _isExporting = true;
            BtnExport.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            PbExport.Value = 0;
            TxtProgressPercent.Text = "0%";
            TxtProgressMessage.Text = Lang.Get("Busy_Working");

            ExpCADLogger.Info("ExpCADWindow", string.Format("Iniciando exportación de {0} elementos", selectedItems.Count),
                new Dictionary<string, object>
                {
                    { "Format", _currentConfig.Format.ToString() },
                    { "Version", _currentConfig.Version.ToString() },
                    { "Target", _currentConfig.Target.ToString() }
                });

            // Saving before the batch keeps the chosen settings even if the export throws.
            _configService.SaveConfiguration(_currentConfig);

            // Everything that touches the window inside this callback goes through
            // Dispatcher.Invoke, which puts it on the window's thread wherever the callback runs.
            _apiDispatcher.Enqueue(app =>
            {
                ExportBatchResult result;
                try
                {
                    var exportService = new DwgExportService(_doc, _currentConfig);
                    result = exportService.ExportBatch(selectedItems, (current, total, msg) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // For example, 3 of 8 gives 37.5, shown as "38%" by the F0 format; a
                            // total of 0 gives 0 rather than dividing by zero.
                            var pct = total > 0 ? (double)current / total * 100 : 0;
                            PbExport.Value = pct;
                            TxtProgressPercent.Text = string.Format("{0:F0}%", pct);
                            TxtProgressMessage.Text = msg;
                        });
                    });
                }
                catch (Exception ex)
                {
                    ExpCADLogger.Error("ExpCADWindow", "Error durante exportación", ex);
                    Dispatcher.Invoke(() =>
                    {
                        Dialogs.ShowError("La exportación falló. Revise los detalles de error.: " + ex.Message, "expCAD", 4.0);
                        // On failure FinishExport runs here, and the return skips
                        // OnExportCompleted, because result was never assigned.
                        FinishExport();
                    });
                    return;
                }

                Dispatcher.Invoke(() => OnExportCompleted(result));
            });
        }

        private void OnExportCompleted(ExportBatchResult result)
        {
            try
            {
                _configService.RecordExportHistory(result);
                // Counts items whose output path is set and whose file actually exists. For
                // example, with 10 items, SuccessCount 9 and 8 files found, the message reads
                // "9/10 exportados · 8 verificados en disco".
                int reallyOnDisk = result.ItemResults.Count(r =>
                    !string.IsNullOrEmpty(r.OutputFilePath) && File.Exists(r.OutputFilePath));
                Dialogs.Notify(result.Success ? "Exportación completada" : "Exportación con avisos",
                               $"{result.SuccessCount}/{result.TotalItems} exportados · {reallyOnDisk} verificados en disco",
                               result.Success ? Dialogs.MessageIcon.Success : Dialogs.MessageIcon.Warning, 2.5);

                int rep = OpcionesWindow.Preguntar("expCAD", Lang.Get("ExpCAD_GenerateReportPrompt"),
                    ("PDF", result.Summary),
                    ("Excel", null),
                    (Lang.Get("Common_Skip"), null));
                // The returned index follows the option order: 0 is PDF, 1 is Excel, and any other
                // value, including the skip option, writes no report.
                if (rep == 0) GenerateReport(result, ReportService.ReportFormat.PDF);
                else if (rep == 1) GenerateReport(result, ReportService.ReportFormat.Excel);

                if (result.Success)
                {
                    // The CAD program is started only after a fully successful batch and only when
                    // no process named "acad" is running. The executable is chosen by Target, and
                    // a null path skips the launch.
                    bool cadRun = Process.GetProcessesByName("acad").Length > 0;
                    if (!cadRun)
                    {
                        string cadPath = _currentConfig.Target == ExportTarget.Civil3D
                            ? ExecutablePaths.GetCivil3DPath()
                            : ExecutablePaths.GetAcadPath();
                        if (cadPath != null)
                            ExecutablePaths.OpenIfClosed("acad", cadPath, 8000);
                    }
                }

                ExpCADLogger.Info("ExpCADWindow", string.Format("Exportación finalizada: {0}/{1} ({2} en disco)", result.SuccessCount, result.TotalItems, reallyOnDisk));
            }
            catch (Exception ex)
            {
                ExpCADLogger.Error("ExpCADWindow", "Error mostrando resultado de exportación", ex);
            }
            finally
            {
                // Runs even if a dialog or the history write throws, so the Export button is
                // always re-enabled.
                FinishExport();
            }
        }

        private void FinishExport()
        {
            // Must run on the window's thread; both callers reach it through Dispatcher.Invoke.
            _isExporting = false;
            BtnExport.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            PbExport.Value = 0;
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            string dir = _currentConfig.OutputDirectory;
            if (Directory.Exists(dir))
            {
                // Shell execution is required to open a folder path in the system file browser.
                Process.Start(new ProcessStartInfo() { FileName = dir, UseShellExecute = true });
            }
            else
            {
                Dialogs.ShowWarning(Lang.Get("ExpCAD_FolderNotFound"), "expCAD", 3.0);
            }
        }

        #endregion

        #region UI Helpers

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so a left-button drag anywhere moves it;
            // DragMove is only valid while the left button is down.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        /// <summary>
        /// Hide does not raise Closing, so this button skips the save in the constructor's handler;
        /// the configuration is still saved at each export.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Hide();

        private void GenerateReport(ExportBatchResult result, ReportService.ReportFormat format)
        {
            try
            {
                // The format decides both the extension and the dialog filter. Any value other
                // than Excel is treated as PDF.
                string ext = format == ReportService.ReportFormat.Excel ? "xlsx" : "pdf";
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Lang.Get("ExpCad_GuardarReporte"),
                    Filter = format == ReportService.ReportFormat.Excel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                    FileName = $"expCAD_Report_{DateTime.Now:yyyyMMdd_HHmm}.{ext}",
                    InitialDirectory = Directory.Exists(result.OutputDirectory)
                        ? result.OutputDirectory
                        : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                // Cancelling the dialog writes nothing and shows no message.
                if (dlg.ShowDialog() != true) return;

                var service = new ReportService();
                service.Export(result, _currentConfig, format, dlg.FileName);
                Dialogs.Notify("Reporte guardado: " + Path.GetFileName(dlg.FileName), "Reporte", 2.5);
            }
            catch (Exception ex)
            {
                ExpCADLogger.Error("ExpCADWindow", "Error generando reporte", ex);
                Dialogs.ShowError("No se pudo generar el reporte: " + ex.Message, "Reporte", 4.0);
            }
        }

        private string ResolveDefaultOutputDirectory()
        {
            // A saved folder is kept only if it still exists on disk.
            if (!string.IsNullOrEmpty(_currentConfig.OutputDirectory) &&
                Directory.Exists(_currentConfig.OutputDirectory))
                return _currentConfig.OutputDirectory;

            // Otherwise the base is the model's folder, or the Desktop when there is no document
            // or the model was never saved. For example, a model in C:\P gives C:\P\DWG Export.
            // The folder is not created here.
            string baseDir = _doc == null || string.IsNullOrEmpty(_doc.PathName)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : Path.GetDirectoryName(_doc.PathName);

            return Path.Combine(baseDir, "DWG Export");
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag text equals the enum name. If nothing matches,
        /// the current selection stays as it is.
        /// </summary>
        private static void SelectComboBoxByTag(ComboBox cmb, string tag)
        {
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if (cmb.Items[i] is ComboBoxItem item && item.Tag?.ToString() == tag)
                {
                    cmb.SelectedIndex = i;
                    return;
                }
            }
        }

        #endregion
    }
}
