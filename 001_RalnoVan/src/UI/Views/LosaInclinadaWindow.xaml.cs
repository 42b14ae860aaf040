/*
 * Collects the sloped-slab reinforcement inputs into a caller-supplied StairRebarConfig, which the
 * window edits in place. LoadConfig pushes the config into the controls and SaveConfig pulls it
 * back, so the config and the controls stay in step through presets, suggestions and generation.
 * The preset bar reaches this window only through the delegates set up in ConectarPresets.
 * Generation saves the controls, validates the config and closes with DialogResult true only when
 * there are no errors.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Evvilin.Structural;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Controls;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Diálogo de inputs reutilizable para los flujos de losa inclinada:
    /// escalera recta y rampa. Lee y escribe un StairRebarConfig.
    /// </summary>
    public partial class LosaInclinadaWindow : Window
    {
        /// <summary>
        /// Fixed at construction by the runtime type of the config. It picks the thickness and
        /// landing texts and the kind of blank config the presets create.
        /// </summary>
        private readonly bool _rampa;
        /// <summary>
        /// Passed to the preset bar as Tipo, so stairs and ramps are given to it as separate
        /// families.
        /// </summary>
        private readonly Type _familiaPresets;

        /// <summary>
        /// The same instance the caller passed in. Apply and SaveConfig write into it rather than
        /// replacing it, so the caller's reference sees the result after the dialog closes.
        /// </summary>
        public RalnoVan.Models.StairRebarConfig Config { get; }

        /// <summary>Losa recibida del pick; se usa para las sugerencias.</summary>
        public ElementoEstructural Elemento { get; set; }

        /// <summary>
        /// The order matters. The controls exist only after InitializeComponent, and _rampa must be
        /// set before ApplyLocalization. The combo sources must be filled before LoadConfig selects
        /// diameters, and RefreshPanels must run after the check boxes are loaded.
        /// </summary>
        public LosaInclinadaWindow(RalnoVan.Models.StairRebarConfig config, List<string> barTypes, string titulo)
        {
            InitializeComponent();
            Config = config;
            _rampa = config is RampRebarConfig;
            _familiaPresets = _rampa
                ? typeof(RampRebarConfig)
                : typeof(RalnoVan.Models.StairStraightConfig);
            Title = titulo;
            ApplyLocalization();

            CmbLongDia.ItemsSource = barTypes;
            CmbDistDia.ItemsSource = barTypes;
            CmbTopDia.ItemsSource = barTypes;
            // Index 0 is traditional and index 1 is coupler; LoadConfig and SaveConfig rely on
            // this order.
            CmbLapType.ItemsSource = new[] { Lang.Get("AutoLap_Traditional"), Lang.Get("AutoLap_Coupler") };

            LoadConfig();
            // Runs after LoadConfig, so a diameter restored from the config wins over these index
            // defaults.
            SelectDefaultIfEmpty(CmbLongDia, 2);
            SelectDefaultIfEmpty(CmbDistDia, 1);
            SelectDefaultIfEmpty(CmbTopDia, 2);
            RefreshPanels();
            ConectarPresets();
        }

        private void ApplyLocalization()
        {
            LblCoverLabel.Text = Lang.Get("Stair_Cover");
            LblThickLabel.Text = Lang.Get(_rampa ? "Ramp_Thickness" : "StairStr_Thickness");
            LblFc.Text = Lang.Get("Stair_Concrete");
            LblFy.Text = Lang.Get("Stair_Steel");

            ChkLap.Content = Lang.Get("Stair_Lap");
            ChkLap.ToolTip = Lang.Get("Stair_LapTip");
            CmbLapType.ToolTip = Lang.Get("Stair_LapTip");
            TxtStockLength.ToolTip = Lang.Get("Stair_StockTip");
            ChkLandings.Content = Lang.Get("Stair_Landings");
            ChkLandings.ToolTip = Lang.Get(_rampa ? "Ramp_LandingsTip" : "Stair_LandingsTip");

            TabLong.Header = Lang.Get("Stair_TabLong");
            ChkLong.Content = Lang.Get("Stair_EnableLong");
            LblLongDia.Text = Lang.Get("Stair_Diameter");
            LblLongSpacing.Text = Lang.Get("Stair_Spacing");
            LblLongExt.Text = Lang.Get("Stair_Extension");
            LblLongExt.ToolTip = Lang.Get("Stair_ExtensionTip");
            TxtLongExt.ToolTip = Lang.Get("Stair_ExtensionTip");
            ChkHookBase.Content = Lang.Get("Stair_HookBase");
            ChkHookTop.Content = Lang.Get("Stair_HookTop");

            TabDist.Header = Lang.Get("Stair_TabDist");
            ChkDist.Content = Lang.Get("Stair_EnableDist");
            LblDistDia.Text = Lang.Get("Stair_Diameter");
            LblDistSpacing.Text = Lang.Get("Stair_Spacing");

            TabTop.Header = Lang.Get("Stair_TabTop");
            ChkTop.Content = Lang.Get("Stair_EnableTop");
            LblTopDia.Text = Lang.Get("Stair_Diameter");
            LblTopSpacing.Text = Lang.Get("Stair_Spacing");
            LblTopExt.Text = Lang.Get("Stair_TopLength");
            LblTopExt.ToolTip = Lang.Get("Stair_TopLengthTip");
            TxtTopExt.ToolTip = Lang.Get("Stair_TopLengthTip");
            ChkTopFull.Content = Lang.Get("Stair_TopFull");
            ChkTopFull.ToolTip = Lang.Get("Stair_TopFullTip");

            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            TxtCover.Text = Num(Config.Cover);
            // A negative stored thickness is shown as 0.
            TxtThick.Text = Num(Math.Max(0, Config.SlabThickness));
            TxtFc.Text = Num(Config.FcMpa);
            TxtFy.Text = Num(Config.FyMpa);

            ChkLap.IsChecked = Config.LapEnabled;
            // Any lap type other than Coupler is shown as the traditional option.
            CmbLapType.SelectedIndex = Config.LapType == LapMode.Coupler ? 1 : 0;
            TxtStockLength.Text = Num(Config.StockLengthM);
            ChkLandings.IsChecked = Config.ReinforceLandings;

            ChkLong.IsChecked = Config.EnableLongitudinal;
            ComboDefaults.Elegir(CmbLongDia, Config.LongDiameter);
            TxtLongSpacing.Text = Num(Config.LongSpacing);
            TxtLongExt.Text = Num(Config.LongExtension);
            ChkHookBase.IsChecked = Config.LongHookAtBase;
            ChkHookTop.IsChecked = Config.LongHookAtTop;

            ChkDist.IsChecked = Config.EnableDistribution;
            ComboDefaults.Elegir(CmbDistDia, Config.DistDiameter);
            TxtDistSpacing.Text = Num(Config.DistSpacing);

            ChkTop.IsChecked = Config.EnableTopBars;
            ComboDefaults.Elegir(CmbTopDia, Config.TopDiameter);
            TxtTopSpacing.Text = Num(Config.TopSpacing);
            TxtTopExt.Text = Num(Config.TopExtension);
            ChkTopFull.IsChecked = Config.TopBarsFullLength;
        }

        /// <summary>
        /// If a field fails to parse, its fallback is used, for example 25 for cover and 9 for
        /// stock length. Stock length is floored at 1, while thickness and both extensions are
        /// floored at 0. An empty diameter combo is stored as "".
        /// </summary>
        private void SaveConfig()
        {
            Config.Cover = Pd(TxtCover.Text, 25);
            Config.SlabThickness = Math.Max(0, Pd(TxtThick.Text, 0));
            Config.FcMpa = Pd(TxtFc.Text, 21);
            Config.FyMpa = Pd(TxtFy.Text, 420);

            Config.LapEnabled = ChkLap.IsChecked == true;
            Config.LapType = CmbLapType.SelectedIndex == 1 ? LapMode.Coupler : LapMode.Traditional;
            Config.StockLengthM = Math.Max(1, Pd(TxtStockLength.Text, 9));
            Config.ReinforceLandings = ChkLandings.IsChecked == true;

            Config.EnableLongitudinal = ChkLong.IsChecked == true;
            Config.LongDiameter = CmbLongDia.SelectedItem?.ToString() ?? "";
            Config.LongSpacing = Pd(TxtLongSpacing.Text, 150);
            Config.LongExtension = Math.Max(0, Pd(TxtLongExt.Text, 0));
            Config.LongHookAtBase = ChkHookBase.IsChecked == true;
            Config.LongHookAtTop = ChkHookTop.IsChecked == true;

            Config.EnableDistribution = ChkDist.IsChecked == true;
            Config.DistDiameter = CmbDistDia.SelectedItem?.ToString() ?? "";
            Config.DistSpacing = Pd(TxtDistSpacing.Text, 200);

            Config.EnableTopBars = ChkTop.IsChecked == true;
            Config.TopDiameter = CmbTopDia.SelectedItem?.ToString() ?? "";
            Config.TopSpacing = Pd(TxtTopSpacing.Text, 150);
            Config.TopExtension = Math.Max(0, Pd(TxtTopExt.Text, 0));
            Config.TopBarsFullLength = ChkTopFull.IsChecked == true;
        }

        private void OnToggle(object sender, RoutedEventArgs e) => RefreshPanels();

        /// <summary>Habilita/deshabilita paneles y campos segun los toggles.</summary>
        private void RefreshPanels()
        {
            PanelLong.IsEnabled = ChkLong.IsChecked == true;
            PanelDist.IsEnabled = ChkDist.IsChecked == true;
            PanelTop.IsEnabled = ChkTop.IsChecked == true;
            // When top bars run full length, the top length field is disabled, because it no
            // longer applies.
            TxtTopExt.IsEnabled = LblTopExt.IsEnabled = ChkTopFull.IsChecked != true;
            // Stock length and lap type can be edited only while lapping is checked.
            TxtStockLength.IsEnabled = CmbLapType.IsEnabled = ChkLap.IsChecked == true;
        }

        /// <summary>Conecta la barra de presets de la familia y las sugerencias.</summary>
        private void ConectarPresets()
        {
            Presets.Conectar(new ConexionPresets
            {
                Ventana = this,
                Tipo = _familiaPresets,
                Leer = () => { SaveConfig(); return Config; },
                Aplicar = c =>
                {
                    // Anything that is not a StairRebarConfig is ignored. Otherwise its values are
                    // copied into the existing Config, which is then reloaded into the controls.
                    if (c is not RalnoVan.Models.StairRebarConfig sc) return;
                    Config.CopiarDe(sc);
                    LoadConfig();
                },
                Nueva = () => _rampa
                    ? (object)new RampRebarConfig()
                    : new StairStraightConfig(),
                Nombre = () => Elemento?.Nombre is { Length: > 0 } nombre ? nombre : Title,
                Campos = [TxtCover, TxtThick, TxtFc, TxtFy,
                    ChkLap, CmbLapType, TxtStockLength, ChkLandings,
                    ChkLong, CmbLongDia, TxtLongSpacing, TxtLongExt, ChkHookBase, ChkHookTop,
                    ChkDist, CmbDistDia, TxtDistSpacing,
                    ChkTop, CmbTopDia, TxtTopSpacing, TxtTopExt, ChkTopFull],
                Sugerir = Sugerencia,
                Lote = cambios => { cambios(); RefreshPanels(); },
            });
        }

        private IDictionary<System.Windows.Controls.Control, Sugerido> Sugerencia()
        {
            // Returns null when no element was picked. Elemento is read here, when suggestions are
            // asked for, so the caller may set it after construction.
            if (Elemento is null) return null;
            double espesor = Pd(TxtThick.Text, 0);
            // A positive typed thickness overwrites the element's AltoMm before the suggestion
            // engine runs. This changes the shared element.
            if (espesor > 0) Elemento.AltoMm = espesor;
            SugerenciaArmado sug = MotorSugerencias.Calcular(Elemento);
            // For example, FcSegura 210 gives 210 / 10.1972 = 20.59, which rounds to 20.6.
            double fc = Math.Round(Elemento.FcSegura / 10.1972, 1);
            // A value within 1 of 4200 maps exactly to 420. Any other value is divided and rounded
            // to a whole number.
            double fy = Math.Abs(Elemento.FySegura - 4200) < 1 ? 420 : Math.Round(Elemento.FySegura / 10.1972);
            string piso = Lang.Get("Sug_CapaMinima");
            // Suggests turning on all three layers, with one shared reason text, plus the base
            // hook; the top hook is left as it is.
            return new MapaSugerencia()
                .Recubrimiento(TxtCover, sug.RecubrimientoMm, TipoElemento.Escalera, Elemento)
                .Poner(TxtFc, fc, Lang.Get("Sug_Material"))
                .Poner(TxtFy, fy, Lang.Get("Sug_Acero"))
                .Poner(ChkLong, true, piso)
                .Malla(sug.Longitudinal, CmbLongDia, TxtLongSpacing)
                .Poner(ChkHookBase, true, Lang.Get("Sug_Anclaje"))
                .Poner(ChkDist, true, piso)
                .Malla(sug.Reparto, CmbDistDia, TxtDistSpacing)
                .Poner(ChkTop, true, piso)
                .Malla(sug.Superior, CmbTopDia, TxtTopSpacing)
                .Resultado;
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // The preset bar can block generation before anything is saved.
            if (!Presets.ListoParaGenerar()) return;
            SaveConfig();
            // On errors, the dialog shows them and stays open with the user's input intact.
            var errors = ConfigValidator.Validate(Config);
            if (errors.Count > 0)
            {
                EvvilinDialog.Show(Lang.Get("Validation_Title"),
                    Lang.Get("Validation_ErrorPrefix") + "\n" + ConfigValidator.FormatErrors(errors));
                return;
            }
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static void SelectDefaultIfEmpty(System.Windows.Controls.ComboBox c, int idx)
        {
            // A selection that already exists and has non-empty text is kept.
            if (c.SelectedIndex >= 0 && c.SelectedItem?.ToString()?.Length > 0) return;
            // Falls back to the index if it exists, otherwise to the first item, or to no
            // selection when the list is empty. For example, with two items and idx 2, item 0 is
            // selected.
            c.SelectedIndex = c.Items.Count > idx ? idx : (c.Items.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// Uses invariant culture with up to two decimals, so 12.345 shows as "12.35" and 150 as
        /// "150". Pd can read this text back.
        /// </summary>
        private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A comma is treated as a decimal point, so "2,5" parses to 2.5. Null, empty or unparsable
        /// text returns d.
        /// </summary>
        private static double Pd(string s, double d) =>
            double.TryParse((s ?? "").Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : d;
    }
}
