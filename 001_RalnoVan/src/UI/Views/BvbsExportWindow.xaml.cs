/*
 * Edits a shared BvbsConfig for a bar-bending export. The constructor copies the config into the
 * controls. Preview and Export both write the controls back first, so the caller's collect
 * delegate and BvbsService see the current choices. Preview writes a real file to the temp folder,
 * shows its text and deletes it. Export writes to a path the user picks, remembers its folder, and
 * publishes the path and block count before closing with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using Microsoft.Win32;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Diálogo BVBS (.abs): alcance, código de acero, códigos de proyecto/plano y parámetro de
    /// marca; vista previa del archivo exacto que se escribiría; exportar y —opcionalmente—
    /// abrir la carpeta. La configuración se recuerda en BvbsConfig.
    /// </summary>
    public partial class BvbsExportWindow : Window
    {
        /// <summary>Ruta del .abs escrito; vacía si se canceló o falló.</summary>
        public string ExportedPath { get; private set; } = "";
        /// <summary>
        /// Copied from BlocksWritten after a successful write; otherwise it stays 0.
        /// </summary>
        public int ExportedBlocks { get; private set; } = 0;

        private readonly BvbsConfig _cfg;
        private readonly BvbsService _service;
        /// <summary>
        /// Supplied by the caller and called on every preview and export, so the bars are collected
        /// again for the current scope each time.
        /// </summary>
        private readonly Func<BvbsScope, List<Rebar>> _collect;

        public BvbsExportWindow(BvbsConfig cfg, BvbsService service, Func<BvbsScope, List<Rebar>> collect)
        {
            _cfg = cfg;
            _service = service;
            _collect = collect;
            InitializeComponent();
            WindowConfigService.Attach(this); // Recordar posición y tamaño
            // The index of each item is cast to and from BvbsScope, so this order must follow the
            // enum's values.
            CmbScope.ItemsSource = new[] { Lang.Get("Num_ScopeView"), Lang.Get("Num_ScopeModel"), Lang.Get("Num_ScopeSelection") };
            LoadFromConfig();
        }

        private void LoadFromConfig()
        {
            CmbScope.SelectedIndex = (int)_cfg.Scope;
            TxtGrade.Text = _cfg.SteelGrade;
            TxtProject.Text = _cfg.ProjectCode;
            TxtDrawing.Text = _cfg.DrawingCode;
            TxtMarkParam.Text = _cfg.MarkParameter;
            ChkCollapse.IsChecked = _cfg.CollapseIdentical;
            ChkSkip.IsChecked = _cfg.SkipUnmarked;
            ChkOpen.IsChecked = _cfg.OpenFolderAfter;
        }

        private void SaveToConfig()
        {
            // With nothing selected (-1), Math.Max picks index 0, the first scope.
            _cfg.Scope = (BvbsScope)Math.Max(0, CmbScope.SelectedIndex);
            // A blank steel grade becomes "B500B" and a blank mark parameter becomes "Mark"; the
            // project and drawing codes may stay empty.
            _cfg.SteelGrade = string.IsNullOrWhiteSpace(TxtGrade.Text) ? "B500B" : TxtGrade.Text.Trim();
            _cfg.ProjectCode = TxtProject.Text?.Trim() ?? "";
            _cfg.DrawingCode = TxtDrawing.Text?.Trim() ?? "";
            _cfg.MarkParameter = string.IsNullOrWhiteSpace(TxtMarkParam.Text) ? "Mark" : TxtMarkParam.Text.Trim();
            _cfg.CollapseIdentical = ChkCollapse.IsChecked == true;
            _cfg.SkipUnmarked = ChkSkip.IsChecked == true;
            _cfg.OpenFolderAfter = ChkOpen.IsChecked == true;
        }

        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                try
                {
                    SaveToConfig();
                    List<Rebar> barras = _collect(_cfg.Scope);
                    // Escribimos un .abs real a temporal y mostramos su contenido: la vista previa ES el archivo.
                    string tmp = Path.Combine(Path.GetTempPath(), "evvilin_bvbs_preview.abs");
                    BvbsResult r = _service.Export(barras, _cfg, tmp);
                    // An empty preview text shows the no-rebar message instead of a blank box.
                    TxtPreview.Text = string.IsNullOrWhiteSpace(r.Preview) ? Lang.Get("SelR_NoRebarFound") : r.Preview;
                    // If the temp file cannot be deleted, the failure is only logged and the
                    // preview still shows.
                    try { File.Delete(tmp); } catch (Exception exTmp) { Log.Debug($"{nameof(BvbsExportWindow)}: temporal no borrado — {exTmp.GetType().Name}: {exTmp.Message}"); }
                }
                catch (Exception ex)
                {
                    Log.Error($"{nameof(BvbsExportWindow)}.BtnPreview", ex);
                    // Preview errors appear in the preview box, not in a dialog.
                    TxtPreview.Text = ex.Message;
                }
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveToConfig();
                var dlg = new SaveFileDialog
                {
                    Filter = Lang.Get("Filtro_Bvbs"),
                    FileName = string.IsNullOrWhiteSpace(_cfg.DrawingCode) ? "armadura.abs" : _cfg.DrawingCode + ".abs",
                    Title = Lang.Get("Bvbs_BtnExport"),
                };
                // The last folder is offered only if it still exists.
                if (!string.IsNullOrWhiteSpace(_cfg.OutputFolder) && Directory.Exists(_cfg.OutputFolder))
                    dlg.InitialDirectory = _cfg.OutputFolder;
                // Cancelling the save dialog leaves this window open with ExportedPath still
                // empty.
                if (dlg.ShowDialog() != true) return;

                // Escribir el .abs es el paso lento de esta ventana: el overlay lo cubre.
                using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                {
                    List<Rebar> barras = _collect(_cfg.Scope);
                    BvbsResult r = _service.Export(barras, _cfg, dlg.FileName);
                    // GetDirectoryName can return null for a root path, which is stored as an
                    // empty folder.
                    _cfg.OutputFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
                    ExportedPath = dlg.FileName;
                    ExportedBlocks = r.BlocksWritten;
                    if (_cfg.OpenFolderAfter)
                    {
                        try
                        {
                            // Explorer's /select switch opens the folder with the new file
                            // highlighted; if that fails it is only logged and the export still
                            // counts.
                            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dlg.FileName}\"")
                                { UseShellExecute = true });
                        }
                        catch (Exception exFolder) { Log.Debug($"{nameof(BvbsExportWindow)} abrir carpeta: {exFolder.GetType().Name}: {exFolder.Message}"); }
                    }
                    // DialogResult is set only after the file has been written and the results
                    // stored.
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(BvbsExportWindow)}.BtnExport", ex);
                EvvilinDialog.Show(Lang.Get("Bvbs_Title"), ex.Message);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
