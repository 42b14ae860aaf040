/*
 * Shows a modal dialog that edits a caller-owned AutoLapConfig and a caller-supplied list of lap
 * rows, one per diameter. The constructor localizes the labels, copies the config into the
 * controls and binds the rows to the grid, so cell edits land directly on the caller's row
 * objects. Only Apply writes back: SaveConfig parses the bar length, stores the mode and rebuilds
 * the lap-length dictionary from the rows before the dialog closes with true. Cancel closes with
 * false and leaves Config as it was. The lap table is visible only while the traditional mode is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Fila de la tabla Ø → longitud de empalme.
    /// </summary>
    public class DiameterLapRow : INotifyPropertyChanged
    {
        public string DiameterName { get; set; } = "";
        public double LapLengthMm { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Raises PropertyChanged so the grid's check box column refreshes; the other properties
        /// are plain and rely on the grid writing edits straight into them.
        /// </summary>
        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Ventana para configurar los parámetros de empalme automático.
    /// Permite al usuario ingresar los parámetros existentes.
    /// </summary>
    public partial class AutoLapWindow : Window
    {
        public AutoLapConfig Config { get; }
        public List<DiameterLapRow> LapRows { get; }

        public AutoLapWindow(AutoLapConfig config, List<DiameterLapRow> lapRows)
        {
            InitializeComponent();
            this.Config = config;
            this.LapRows = lapRows;
            ApplyLocalization();
            LoadConfig();
            DgLapLengths.ItemsSource = LapRows;
        }

        private void ApplyLocalization()
        {
            this.Title = Lang.Get("AutoLap_Title");
            this.LblBarLength.Text = Lang.Get("AutoLap_BarLength");
            this.LblMode.Text = Lang.Get("AutoLap_Mode");
            this.LblCoupler.Text = Lang.Get("AutoLap_Coupler");
            this.LblTraditional.Text = Lang.Get("AutoLap_Traditional");
            this.LblLapTable.Text = Lang.Get("AutoLap_DiameterLaps");
            this.BtnApply.Content = Lang.Get("AutoLap_BtnApply");
            this.BtnCancel.Content = Lang.Get("AutoLap_BtnCancel");
        }

        private void LoadConfig()
        {
            TxtBarLength.Text = Config.BarLengthM.ToString("F1");
            RbTraditional.IsChecked = Config.Mode == LapMode.Traditional;
            RbCoupler.IsChecked = Config.Mode == LapMode.Coupler;
            UpdateLapTableVisibility();
        }

        private void SaveConfig()
        {
            double bl;
            // Commas become dots and parsing uses the invariant culture, so "12,5" and "12.5" both
            // give 12.5; unparsable, zero or negative input such as "" or "-3" falls back to 9.0.
            if (!double.TryParse(TxtBarLength.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out bl) || bl <= 0)
                bl = 9.0;
            Config.BarLengthM = bl;
            Config.Mode = RbCoupler.IsChecked == true ? LapMode.Coupler : LapMode.Traditional;
            Config.StaggerEnabled = true;
            // Clearing first drops diameters that are no longer in LapRows; a repeated
            // DiameterName keeps the last row's length.
            Config.LapLengthsByDiameter.Clear();
            foreach (var row in LapRows)
                Config.LapLengthsByDiameter[row.DiameterName] = row.LapLengthMm;
        }

        private void UpdateLapTableVisibility()
        {
            // Returns early while the named controls are not yet connected, as when a Checked
            // handler runs during XAML loading.
            if (PnlLapLengths == null || RbTraditional == null) return;
            PnlLapLengths.Visibility = RbTraditional.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void RbMode_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateLapTableVisibility();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            SaveConfig();
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
