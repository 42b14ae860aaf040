/*
 * Binds the stored cost and export settings to a settings panel and writes the user's edits back.
 * One AppConfig instance is shared by every method. CargarConfiguracion copies it into the
 * controls, and GuardarConfigActual copies the controls back into it. The save, export, restore
 * and import buttons each go through one or both of these. Restore and import replace that
 * instance first and then call CargarConfiguracion, which reads from ConfigManager only when no
 * instance is held. The _cargandoConfig flag marks loading, so the currency handlers can tell
 * changes made by code from changes made by the user.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Budgeting;
using ContractDocuments;
using Finishes;
using FileLogger = Budgeting.FileLogger;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados.Regional;
using Newtonsoft.Json;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Código subyacente del control de configuración.
    /// </summary>
    public partial class CostosConfiguracionControl : UserControl
    {
        /// <summary>
        /// Reads the stored configuration on first load and writes it when Guardar is clicked;
        /// export and import use plain JSON files chosen by the user instead.
        /// </summary>
        private readonly ConfigManager _configService;
        private readonly FileLogger _logger;
        /// <summary>
        /// The single settings object every handler reads and edits. It stays null until the first
        /// load, and restore and import assign it before reloading, so the load shows their values
        /// instead of reading the stored configuration again.
        /// </summary>
        private AppConfig? _config;
        /// <summary>
        /// Logo path kept apart from the config so GuardarConfigActual can write it back; only
        /// loading sets it here.
        /// </summary>
        private string? _logoPath;
        /// <summary>
        /// True while CargarConfiguracion fills the controls. The finally block clears it even when
        /// loading fails; otherwise the currency handlers would keep ignoring user changes.
        /// </summary>
        private bool _cargandoConfig;

        public CostosConfiguracionControl()
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            _configService = new ConfigManager();
            _logger = new FileLogger();
            // Loading at construction means the panel opens already showing the stored values.
            CargarConfiguracion();
        }

        /// <summary>
        /// Carga la configuración del sistema y actualiza los controles de la UI
        /// </summary>
        private void CargarConfiguracion()
        {
            // The busy indicator wraps the whole try statement, so it is disposed only after the
            // catch and finally blocks have run.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            try
            {
                // Set before any control is touched, because assigning SelectedValue and IsChecked
                // below raises the currency handlers, which check this flag.
                _cargandoConfig = true;
                // Cargar configuración actual, salvo la que ya dejaron restaurar o importar
                _config ??= _configService.ReadConfig();

                // Moneda — combo + interruptor, según la configuración guardada
                if (cmbMoneda != null)
                {
                    cmbMoneda.ItemsSource = Currency2.All();
                    cmbMoneda.DisplayMemberPath = "DisplayName";
                    cmbMoneda.SelectedValuePath = "Code";
                    // With MonedaAuto on, the combo shows CurrencyService.Codigo. With it off and
                    // a stored code of usd that Currency2 accepts, it shows USD. An unsupported
                    // stored code falls back to CurrencyService.Codigo, and if that is unsupported
                    // too, PEN is selected.
                    string objetivo = _config.MonedaAuto
                        ? CurrencyService.Codigo
                        : (Currency2.IsSupported(_config.MonedaCodigo) ? _config.MonedaCodigo!.ToUpperInvariant() : CurrencyService.Codigo);
                    cmbMoneda.SelectedValue = Currency2.IsSupported(objetivo) ? objetivo : "PEN";
                    if (chkMonedaAuto != null) chkMonedaAuto.IsChecked = _config.MonedaAuto;
                    // The combo is locked while automatic mode is on, matching what
                    // ChkMonedaAuto_Changed does when the user toggles it.
                    cmbMoneda.IsEnabled = !_config.MonedaAuto;
                    ActualizarPreviewMoneda();
                }

                // Datos de empresa
                txtEmpresa.Text = _config.Empresa.Nombre;
                txtRUC.Text = _config.Empresa.RUC;
                txtDireccion.Text = _config.Empresa.Direccion;
                txtTelefono.Text = _config.Empresa.Telefono;
                txtEmail.Text = _config.Empresa.Email;
                // The path is kept even if the file is missing, so saving does not drop it;
                // CargarImagenLogo is called only when the file exists.
                _logoPath = _config.Empresa.LogoPath;

                // Cargar logo si existe
                if (!string.IsNullOrEmpty(_logoPath) && File.Exists(_logoPath))
                {
                    CargarImagenLogo(_logoPath);
                }

                // Parámetros de precios
                sliderGG.Value = _config.GastosGenerales;
                sliderUtilidad.Value = _config.Utilidad;
                sliderIGV.Value = _config.IGV;
                sliderJornada.Value = _config.JornadaHoras;
                // Setting each slider above already raised its ValueChanged handler, which wrote a
                // rounded label. These lines run afterwards and replace it with the raw value, so
                // 12.7 shows as 12.7% here but as 13% once the slider moves.
                txtGGValue.Text = $"{_config.GastosGenerales}%";
                txtUtilidadValue.Text = $"{_config.Utilidad}%";
                txtIGVValue.Text = $"{_config.IGV}%";
                txtJornadaValue.Text = string.Format(Lang.Get("Costos_NHoras"), _config.JornadaHoras);

                // Opciones de extracción
                chkColumnas.IsChecked = _config.ExtraerColumnas;
                chkVigas.IsChecked = _config.ExtraerVigas;
                chkLosas.IsChecked = _config.ExtraerLosas;
                chkMuros.IsChecked = _config.ExtraerMuros;
                chkCimientos.IsChecked = _config.ExtraerCimientos;
                chkPuertas.IsChecked = _config.ExtraerPuertas;
                chkVentanas.IsChecked = _config.ExtraerVentanas;
                chkTechos.IsChecked = _config.ExtraerTechos;

                // Ratios de acero
                txtRatioColumnas.Text = _config.RatioAceroColumnas.ToString();
                txtRatioVigas.Text = _config.RatioAceroVigas.ToString();
                txtRatioLosas.Text = _config.RatioAceroLosas.ToString();
                txtRatioMuros.Text = _config.RatioAceroMuros.ToString();
                txtRatioZapatas.Text = _config.RatioAceroZapatas.ToString();

                // Exportación
                txtCarpetaExportacion.Text = _config.CarpetaExportacion;
                chkAbrirDespuesExportar.IsChecked = _config.AbrirDespuesExportar;
                chkIncluirFecha.IsChecked = _config.IncluirFechaEnNombre;

                _logger.Info("Configuración cargada exitosamente");
            }
            catch (Exception ex)
            {
                // Errors are logged and shown but not rethrown, so the panel stays open with
                // whatever controls were filled before the failure.
                _logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_ConfigLoadError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
            finally { _cargandoConfig = false; }
        }

        private void CmbMoneda_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedValue during load raises this event; the preview for that case comes
            // from the explicit call in CargarConfiguracion instead.
            if (_cargandoConfig) return; // la carga inicial no debe asumir "manual"
            ActualizarPreviewMoneda();
        }

        private void ChkMonedaAuto_Changed(object sender, RoutedEventArgs e)
        {
            // The event can fire while the XAML is still being built, before cmbMoneda exists.
            if (cmbMoneda == null) return;
            bool auto = chkMonedaAuto?.IsChecked == true;
            cmbMoneda.IsEnabled = !auto;
            // Only a user action snaps the combo to the region profile currency; during load, the
            // value chosen by CargarConfiguracion stays. Switching automatic mode off leaves the
            // current selection as the starting point for a manual choice.
            if (auto && !_cargandoConfig)
            {
                // Al activar el toggle, llevar el combo a la moneda del perfil para
                // que el dueño vea de inmediato lo que se usará mientras siga activo.
                string perfil = RegionProfileContext.Current.Currency.Code;
                if (Currency2.IsSupported(perfil)) cmbMoneda.SelectedValue = perfil.ToUpperInvariant();
            }
            ActualizarPreviewMoneda();
        }

        /// <summary>Muestra un ejemplo del código elegido bajo el combo, para que el
        /// dueño vea el efecto real.</summary>
        private void ActualizarPreviewMoneda()
        {
            // Returns quietly when nothing is selected or the preview text block does not exist
            // yet.
            string? code = cmbMoneda?.SelectedValue as string;
            if (code == null || txtMonedaPreview == null) return;
            // Any failure in Find or Format clears the preview instead of escaping from an event
            // handler.
            try
            {
                var cur = Currency2.Find(code);
                // A fixed sample amount is formatted by the chosen currency, so the user sees how
                // amounts will look.
                string preview = Lang.Get("Costos_CurrencyExample") + ": " + cur.Format(1234.5m);
                // In automatic mode the region profile's display name is appended, showing where
                // the currency comes from.
                if (chkMonedaAuto?.IsChecked == true)
                {
                    var perfil = RegionProfileContext.Current;
                    preview += $"  ·  {perfil.DisplayName}";
                }
                txtMonedaPreview.Text = preview;
            }
            catch { txtMonedaPreview.Text = ""; }
        }

        /// <summary>
        /// Records the configured logo path in the log.
        /// </summary>
        private void CargarImagenLogo(string path)
        {
            _logger.Info($"Logo configurado: {path}");
        }

        // ========== EVENTOS - SLIDERS ==========

        private void SliderGG_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire during InitializeComponent before the label exists, hence the
            // null check. F0 rounds to whole numbers, so 18.4 shows as 18%.
            if (txtGGValue != null)
                txtGGValue.Text = $"{sliderGG.Value:F0}%";
        }

        private void SliderUtilidad_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtUtilidadValue != null)
                txtUtilidadValue.Text = $"{sliderUtilidad.Value:F0}%";
        }

        private void SliderIGV_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtIGVValue != null)
                txtIGVValue.Text = $"{sliderIGV.Value:F0}%";
        }

        private void SliderJornada_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The hours are passed as already-rounded text, so 8.6 shows as 9 here, while saving
            // truncates it to 8.
            if (txtJornadaValue != null)
                txtJornadaValue.Text = string.Format(Lang.Get("Costos_NHoras"), sliderJornada.Value.ToString("F0"));
        }

        // ========== EVENTOS - BOTONES OPCIONES ==========

        private void BtnSeleccionarCarpeta_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Lang.Get("Costos_ElegirCarpetaExport"),
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The chosen path only fills the text box; it reaches _config through
                // GuardarConfigActual on save or export.
                txtCarpetaExportacion.Text = dialog.SelectedPath;
            }
        }

        private void BtnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            // Preguntar returns the index of the chosen option, and 0 is the single restore option
            // passed here; any other result leaves the settings untouched.
            if (OpcionesWindow.Preguntar(Window.GetWindow(this), Lang.Get("Costos_RestaurarTitulo"), Lang.Get("Costos_RestoreDefaults"),
                    (Lang.Get("Costos_RestaurarTitulo"), null)) == 0)
            {
                // Defaults replace only the in-memory object and the controls; nothing is written
                // until Guardar is clicked. Assigning _config first is what makes
                // CargarConfiguracion skip reading the stored configuration.
                _config = new AppConfig();
                CargarConfiguracion();
                Diagnostics2.Dialogs.Show(Lang.Get("Costos_ValoresRestaurados"), null, default(double?));
            }
        }

        private void BtnExportarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "JSON|*.json",
                    FileName = $"EVVILIN_Config_{DateTime.Now:yyyyMMdd}",
                    Title = Lang.Get("Costos_ExportConfig")
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // Copies the on-screen values into _config first so the file matches the
                    // panel. This also applies the currency choice to CurrencyService, although
                    // the stored configuration is not written.
                    GuardarConfigActual();
                    string json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                    File.WriteAllText(saveDialog.FileName, json);
                    Diagnostics2.Dialogs.Show(Lang.Get("Costos_ConfigExportada"), null, default(double?));
                    _logger.Info($"Configuración exportada a: {saveDialog.FileName}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_ExportError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void BtnImportarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Filter = "JSON|*.json",
                    Title = Lang.Get("Costos_ImportConfig")
                };

                if (openDialog.ShowDialog() == true)
                {
                    string json = File.ReadAllText(openDialog.FileName);
                    // The imported object replaces _config as a whole and is shown by the reload,
                    // but it is persisted only when Guardar is clicked. Properties absent from the
                    // JSON keep the values AppConfig's constructor gives them.
                    _config = JsonConvert.DeserializeObject<AppConfig>(json);
                    CargarConfiguracion();
                    Diagnostics2.Dialogs.Show(Lang.Get("Costos_ConfigImportada"), null, default(double?));
                    _logger.Info($"Configuración importada desde: {openDialog.FileName}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Costos_ImportError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            try
            {
                // The panel is copied into _config before WriteConfig, so the values currently in
                // the controls are what gets stored.
                GuardarConfigActual();
                _configService.WriteConfig(_config);
                Diagnostics2.Dialogs.Show(Lang.Get("Costos_ConfigGuardada"), null, default(double?));
                _logger.Info(Lang.Get("Costos_ConfigGuardada"));
            }
            catch (Exception ex)
            {
                _logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(Lang.Get("Common_Error"), string.Format(Lang.Get("Common_SaveError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Copies every control into _config and assumes _config is already set, which holds after
        /// a successful CargarConfiguracion.
        /// </summary>
        private void GuardarConfigActual()
        {
            _config.Empresa.Nombre = txtEmpresa.Text;
            _config.Empresa.RUC = txtRUC.Text;
            _config.Empresa.Direccion = txtDireccion.Text;
            _config.Empresa.Telefono = txtTelefono.Text;
            _config.Empresa.Email = txtEmail.Text;
            _config.Empresa.LogoPath = _logoPath;

            _config.GastosGenerales = sliderGG.Value;
            _config.Utilidad = sliderUtilidad.Value;
            _config.IGV = sliderIGV.Value;
            // The cast truncates, so a slider at 8.7 is stored as 8.
            _config.JornadaHoras = (int)sliderJornada.Value;

            _config.ExtraerColumnas = chkColumnas.IsChecked ?? false;
            _config.ExtraerVigas = chkVigas.IsChecked ?? false;
            _config.ExtraerLosas = chkLosas.IsChecked ?? false;
            _config.ExtraerMuros = chkMuros.IsChecked ?? false;
            _config.ExtraerCimientos = chkCimientos.IsChecked ?? false;
            _config.ExtraerPuertas = chkPuertas.IsChecked ?? false;
            _config.ExtraerVentanas = chkVentanas.IsChecked ?? false;
            _config.ExtraerTechos = chkTechos.IsChecked ?? false;

            // Text that does not parse in the current culture, such as abc, keeps the previous
            // ratio and raises no error.
            if (double.TryParse(txtRatioColumnas.Text, out double rColumnas))
                _config.RatioAceroColumnas = rColumnas;
            if (double.TryParse(txtRatioVigas.Text, out double rVigas))
                _config.RatioAceroVigas = rVigas;
            if (double.TryParse(txtRatioLosas.Text, out double rLosas))
                _config.RatioAceroLosas = rLosas;
            if (double.TryParse(txtRatioMuros.Text, out double rMuros))
                _config.RatioAceroMuros = rMuros;
            if (double.TryParse(txtRatioZapatas.Text, out double rZapatas))
                _config.RatioAceroZapatas = rZapatas;

            _config.MonedaAuto = chkMonedaAuto?.IsChecked ?? false;
            // Automatic mode reloads CurrencyService and stores whatever currency it then reports,
            // so the saved code mirrors the automatic source rather than the combo.
            if (_config.MonedaAuto)
            {
                CurrencyService.Reload();
                _config.MonedaCodigo = CurrencyService.Codigo;
                _config.MonedaSimbolo = CurrencyService.Simbolo;
                _config.MonedaNombre = CurrencyService.Actual.Name;
            }
            else
            {
                string? chosen = cmbMoneda?.SelectedValue as string;
                // With no valid selection, the three stored currency fields keep their previous
                // values. A valid one is also applied to CurrencyService at once, before any write
                // happens.
                if (chosen != null && Currency2.IsSupported(chosen))
                {
                    var cur = Currency2.Find(chosen);
                    _config.MonedaCodigo = cur.Code;
                    _config.MonedaSimbolo = cur.Symbol;
                    _config.MonedaNombre = cur.Name;
                    CurrencyService.SetCurrency(cur.Code);
                }
            }

            _config.CarpetaExportacion = txtCarpetaExportacion.Text;
            _config.AbrirDespuesExportar = chkAbrirDespuesExportar.IsChecked ?? false;
            _config.IncluirFechaEnNombre = chkIncluirFecha.IsChecked ?? false;
        }
    }
}
