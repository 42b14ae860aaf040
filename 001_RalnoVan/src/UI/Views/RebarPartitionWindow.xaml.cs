/*
 * Edits a RebarPartitionConfig for splitting rebars into zones, showing parts of the form only
 * when they apply. The constructor fills the controls from the config and sets panel visibility
 * once; after that the source combo and the pour-date box toggle the sector and pour panels. The
 * config is written back only when Apply is pressed, so Cancel leaves it as it was loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class RebarPartitionWindow : Window
    {
        private readonly RebarPartitionConfig _cfg;

        public RebarPartitionWindow(RebarPartitionConfig cfg, List<string> hostParameters)
        {
            _cfg = cfg;
            InitializeComponent();
            WindowConfigService.Attach(this);
            // Item order must follow PartitionSource, since the index is cast to and from that
            // enum; the second item is the sector source that UpdateVisibility checks for.
            CmbSource.ItemsSource = new[] { Lang.Get("Part_SourceLevel"), Lang.Get("Part_SourceSector"),
                                            Lang.Get("Part_SourceHost"), Lang.Get("Part_SourceWorkset") };
            // The sector combo is editable, so a name outside this list can still be typed and is
            // read back from Text.
            CmbSectorParam.ItemsSource = hostParameters;
            LoadFromConfig();
            // Called directly because the change handlers skip their work until the window has
            // loaded, including the events raised while LoadFromConfig sets the controls.
            UpdateVisibility();
        }

        private void LoadFromConfig()
        {
            CmbSource.SelectedIndex = (int)_cfg.Source;
            CmbSectorParam.Text = _cfg.SectorParameter;
            TxtTarget.Text = _cfg.TargetParameter;
            TxtTemplate.Text = _cfg.NameTemplate;
            ChkPourDate.IsChecked = _cfg.WritePourDate;
            TxtPourParam.Text = _cfg.PourDateParameter;
            TxtPourTarget.Text = _cfg.PourDateTarget;
            ChkOverwrite.IsChecked = _cfg.Overwrite;
            ChkSkip.IsChecked = _cfg.SkipWhenNoSector;
            TxtFallback.Text = _cfg.FallbackSector;
        }

        private void SaveToConfig()
        {
            _cfg.Source = (PartitionSource)Math.Max(0, CmbSource.SelectedIndex);
            // Blank text fields fall back to fixed defaults; the pour-date parameter is the one
            // field stored empty when blank.
            _cfg.SectorParameter = string.IsNullOrWhiteSpace(CmbSectorParam.Text) ? "Sector" : CmbSectorParam.Text.Trim();
            _cfg.TargetParameter = string.IsNullOrWhiteSpace(TxtTarget.Text) ? "Partition" : TxtTarget.Text.Trim();
            _cfg.NameTemplate = string.IsNullOrWhiteSpace(TxtTemplate.Text) ? "{NIVEL}-{SECTOR}" : TxtTemplate.Text.Trim();
            _cfg.WritePourDate = ChkPourDate.IsChecked == true;
            _cfg.PourDateParameter = TxtPourParam.Text?.Trim() ?? "";
            _cfg.PourDateTarget = string.IsNullOrWhiteSpace(TxtPourTarget.Text) ? "Comments" : TxtPourTarget.Text.Trim();
            _cfg.Overwrite = ChkOverwrite.IsChecked == true;
            _cfg.SkipWhenNoSector = ChkSkip.IsChecked == true;
            _cfg.FallbackSector = string.IsNullOrWhiteSpace(TxtFallback.Text) ? "S/S" : TxtFallback.Text.Trim();
        }

        private void UpdateVisibility()
        {
            // Index 1 is the sector source in the combo's item list.
            bool bySector = CmbSource.SelectedIndex == 1;
            PanelSector.Visibility = bySector ? Visibility.Visible : Visibility.Collapsed;
            PanelPour.Visibility = ChkPourDate.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CmbSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped before load, when the constructor's own UpdateVisibility call covers the
            // state.
            if (IsLoaded) UpdateVisibility();
        }

        private void ChkPourDate_Changed(object sender, RoutedEventArgs e)
        {
            if (IsLoaded) UpdateVisibility();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // The only place the controls are copied into the config.
            SaveToConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
