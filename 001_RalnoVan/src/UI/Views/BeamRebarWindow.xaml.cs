/*
 * Lets the user edit a beam rebar configuration in a dialog. The constructor localizes the labels,
 * fills every combo from the caller's lists, then copies the config into the controls. Generate
 * copies the controls back into that same config object and closes with a true result; Cancel
 * closes without writing anything. The sloped-beam constructor passes an empty shape list, so its
 * shape combos have no items, and it appends a minimum-spacing figure to the localized hint.
 * EnablePreview can then keep that figure current as the diameter selections change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RalnoVan.Models;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class BeamRebarWindow : Window
    {
        /// <summary>
        /// The caller's object, edited in place; only SaveConfig writes to it, and only when
        /// Generate is clicked.
        /// </summary>
        public BeamRebarConfig Config { get; }

        public BeamRebarWindow(
            BeamRebarConfig config,
            List<string> barTypes,
            List<string> shapes,
            List<string> partitions)
        {
            // Must run before any named control below is touched, since those fields are created
            // here.
            InitializeComponent();
            Config = config;

            // Apply dynamic localization
            ApplyLocalization();

            // The first partition is preselected when there is one; an empty list leaves the combo
            // unselected.
            CmbPartition.ItemsSource = partitions;
            if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

            // The same barTypes list is the source for all five diameter combos, so they all offer
            // identical choices.
            CmbTopMainDia.ItemsSource = barTypes;
            CmbTopAddDia.ItemsSource = barTypes;
            CmbTopMainShape.ItemsSource = shapes;
            CmbTopAddShape.ItemsSource = shapes;

            CmbBotMainDia.ItemsSource = barTypes;
            CmbBotAddDia.ItemsSource = barTypes;
            CmbBotMainShape.ItemsSource = shapes;
            CmbBotAddShape.ItemsSource = shapes;

            CmbStirrupDia.ItemsSource = barTypes;
            CmbStirrupShape.ItemsSource = shapes;

            // Runs after every ItemsSource is set because SelectCombo searches the combo's items
            // for the stored value.
            LoadConfig();
        }

        /// <summary>
        /// The sloped-beam form: no shape list, the beam type names as partitions, and the
        /// suggested minimum clear spacing (mm) shown beside the spacing hint.
        /// </summary>
        public BeamRebarWindow(BeamRebarConfig config, List<string> barTypes, List<string> partitions, double minSpacingMm)
            : this(config, barTypes, new List<string>(), partitions)
        {
            // Runs after the chained constructor has finished, so LblSpacingHint already holds the
            // localized hint that becomes the base text.
            MostrarEspaciadoMinimo(minSpacingMm);
        }

        /// <summary>The picked element the suggestions read; null when none was read.</summary>
        public Evvilin.Structural.ElementoEstructural? Elemento { get; set; }

        /// <summary>
        /// Hint text without the spacing suffix, captured on the first call so later calls replace
        /// the suffix instead of appending another.
        /// </summary>
        private string? _hintBase;

        private void MostrarEspaciadoMinimo(double minSpacingMm)
        {
            // Captured only once; later calls would otherwise read text that already carries a
            // suffix.
            _hintBase ??= LblSpacingHint.Text;
            // F0 rounds the value, so 25.4 shows as "(s min = 25 mm)"; a value of zero or less
            // restores the plain hint.
            LblSpacingHint.Text = minSpacingMm > 0 ? $"{_hintBase} (s min = {minSpacingMm:F0} mm)" : _hintBase;
        }

        /// <summary>
        /// Ties the minimum-spacing hint to the main-bar combos: each change recomputes it with the
        /// engine on the group's first beam.
        /// </summary>
        public void EnablePreview(RalnoVan.Services.RebarCalcEngine engine, List<Autodesk.Revit.DB.Element> group)
        {
            // Without an engine or at least one element there is nothing to compute, so the hint
            // keeps its current text.
            if (engine == null || group == null || group.Count == 0) return;
            void Refrescar()
            {
                // A throwaway config built from the live selections, so previewing never changes
                // Config before Generate. Only the four bar diameters are filled in.
                var tmp = new BeamRebarConfig
                {
                    TopMainDiameter = CmbTopMainDia.SelectedItem?.ToString() ?? "",
                    TopAddDiameter = CmbTopAddDia.SelectedItem?.ToString() ?? "",
                    BotMainDiameter = CmbBotMainDia.SelectedItem?.ToString() ?? "",
                    BotAddDiameter = CmbBotAddDia.SelectedItem?.ToString() ?? "",
                };
                // Only the group's first element is measured, whatever the group's size.
                MostrarEspaciadoMinimo(engine.CalcularEspaciadoMinimo(group[0], tmp));
            }
            // Each of the four diameter combos triggers a full recompute; the stirrup combo is not
            // wired.
            CmbTopMainDia.SelectionChanged += (_, __) => Refrescar();
            CmbTopAddDia.SelectionChanged += (_, __) => Refrescar();
            CmbBotMainDia.SelectionChanged += (_, __) => Refrescar();
            CmbBotAddDia.SelectionChanged += (_, __) => Refrescar();
            // The first refresh shows the figure for the initial selections before the user
            // changes anything.
            Refrescar();
        }

        /// <summary>
        /// Every label is set from Lang keys; several labels share the same key, such as
        /// Beam_Diameter.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = Lang.Get("Beam_Title");

            LblGeneralSettings.Text = Lang.Get("Beam_GeneralSettings");
            LblPartition.Text       = Lang.Get("Beam_Partition");
            LblCover.Text           = Lang.Get("Beam_Cover");

            TabTopBars.Header = Lang.Get("Beam_TabTopBars");
            LblTopMain.Text      = Lang.Get("Beam_TopMain");
            LblTopAdd.Text       = Lang.Get("Beam_TopAdd");

            TabBotBars.Header = Lang.Get("Beam_TabBotBars");
            LblBotMain.Text = Lang.Get("Beam_BotMain");
            LblBotAdd.Text  = Lang.Get("Beam_BotAdd");

            TabStirrups.Header = Lang.Get("Beam_TabStirrups");
            LblStirrupConfig.Text  = Lang.Get("Beam_StirrupConfig");

            LblTopMainDia.Text   = Lang.Get("Beam_Diameter");
            LblTopMainShape.Text = Lang.Get("Beam_Shape");
            LblTopMainCount.Text = Lang.Get("Beam_Count");
            LblTopAddDia.Text    = Lang.Get("Beam_Diameter");
            LblTopAddShape.Text  = Lang.Get("Beam_Shape");
            LblTopAddCount.Text  = Lang.Get("Beam_Count");
            LblBotMainDia.Text   = Lang.Get("Beam_Diameter");
            LblBotMainShape.Text = Lang.Get("Beam_Shape");
            LblBotMainCount.Text = Lang.Get("Beam_Count");
            LblBotAddDia.Text    = Lang.Get("Beam_Diameter");
            LblBotAddShape.Text  = Lang.Get("Beam_Shape");
            LblBotAddCount.Text  = Lang.Get("Beam_Count");
            LblStirrupDia.Text   = Lang.Get("Beam_Diameter");
            LblStirrupShape.Text = Lang.Get("Beam_Shape");

            LblStirrupSpacing.Text = Lang.Get("Stirrup_Spacing");
            ChkBothSides.Content   = Lang.Get("Stirrup_BothSides");
            // This localized text is what _hintBase later captures as the base for the
            // minimum-spacing suffix.
            LblSpacingHint.Text    = Lang.Get("Stirrup_Hint");
            LblSpacingExample.Text = Lang.Get("Stirrup_Example");

            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content   = Lang.Get("Btn_Cancel");
        }

        /// <summary>
        /// Copies the config into the controls; a value that no combo item matches falls back to
        /// the first item.
        /// </summary>
        private void LoadConfig()
        {
            TxtCover.Text = Config.Cover.ToString();
            SelectCombo(CmbTopMainDia,   Config.TopMainDiameter);
            SelectCombo(CmbTopMainShape, Config.TopMainShape);
            TxtTopMainCount.Text = Config.TopMainCount.ToString();
            SelectCombo(CmbTopAddDia,   Config.TopAddDiameter);
            SelectCombo(CmbTopAddShape, Config.TopAddShape);
            TxtTopAddCount.Text = Config.TopAddCount.ToString();
            SelectCombo(CmbBotMainDia,   Config.BotMainDiameter);
            SelectCombo(CmbBotMainShape, Config.BotMainShape);
            TxtBotMainCount.Text = Config.BotMainCount.ToString();
            SelectCombo(CmbBotAddDia,   Config.BotAddDiameter);
            SelectCombo(CmbBotAddShape, Config.BotAddShape);
            TxtBotAddCount.Text = Config.BotAddCount.ToString();
            SelectCombo(CmbStirrupDia,   Config.StirrupDiameter);
            SelectCombo(CmbStirrupShape, Config.StirrupShape);
            // The stirrup spacing is free text and is shown exactly as stored.
            TxtStirrupSpacing.Text = Config.StirrupSpacing;
            ChkBothSides.IsChecked = Config.StirrupBothSides;
        }

        /// <summary>
        /// Unparsable number fields fall back to fixed defaults instead of failing: "abc" in a main
        /// count gives 3, in an additional count 0, and in the cover 30.
        /// </summary>
        private void SaveConfig()
        {
            // TryParse uses the current culture, so the decimal separator the user types must
            // match it.
            Config.Cover              = ParseDouble(TxtCover.Text, 30);
            Config.TopMainDiameter    = CmbTopMainDia.SelectedItem?.ToString() ?? "";
            Config.TopMainShape       = CmbTopMainShape.SelectedItem?.ToString() ?? "";
            Config.TopMainCount       = ParseInt(TxtTopMainCount.Text, 3);
            Config.TopAddDiameter     = CmbTopAddDia.SelectedItem?.ToString() ?? "";
            Config.TopAddShape        = CmbTopAddShape.SelectedItem?.ToString() ?? "";
            Config.TopAddCount        = ParseInt(TxtTopAddCount.Text, 0);
            Config.BotMainDiameter    = CmbBotMainDia.SelectedItem?.ToString() ?? "";
            Config.BotMainShape       = CmbBotMainShape.SelectedItem?.ToString() ?? "";
            Config.BotMainCount       = ParseInt(TxtBotMainCount.Text, 3);
            Config.BotAddDiameter     = CmbBotAddDia.SelectedItem?.ToString() ?? "";
            Config.BotAddShape        = CmbBotAddShape.SelectedItem?.ToString() ?? "";
            Config.BotAddCount        = ParseInt(TxtBotAddCount.Text, 0);
            Config.StirrupDiameter    = CmbStirrupDia.SelectedItem?.ToString() ?? "";
            Config.StirrupShape       = CmbStirrupShape.SelectedItem?.ToString() ?? "";
            // The spacing is trimmed; the default pattern is used only when Text is null, so a
            // cleared box is saved as empty text.
            Config.StirrupSpacing     = TxtStirrupSpacing.Text?.Trim() ?? "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
            // An unchecked or indeterminate box is saved as false.
            Config.StirrupBothSides   = ChkBothSides.IsChecked.GetValueOrDefault();
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Saved before the result is set, so the caller sees the updated Config as soon as
            // ShowDialog returns true.
            SaveConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Config is left exactly as it was when the dialog opened.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Matches items by their ToString text. An empty or unmatched value selects the first
        /// item, and an empty combo stays unselected.
        /// </summary>
        private static void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
                return;
            }

            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if (cmb.Items[i]?.ToString() == value)
                {
                    cmb.SelectedIndex = i;
                    return;
                }
            }

            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Any text that fails to parse, including empty text, yields the fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, out double v) ? v : fallback;

        private static int ParseInt(string text, int fallback)
            => int.TryParse(text, out int v) ? v : fallback;
    }
}
