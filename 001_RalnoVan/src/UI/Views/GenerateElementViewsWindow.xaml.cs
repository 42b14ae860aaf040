/*
 * Collects the document's title block types and non-placeholder sheets into two lists and shows
 * them in combo boxes, each list behind one leading synthetic entry. Combo index n therefore
 * always maps to list index n - 1. Choosing an existing sheet disables the new-sheet inputs and
 * preselects the title block type already on that sheet. Generate turns the control state into the
 * public result properties, falling back to the constructor's defaults for blank text, and then
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class GenerateElementViewsWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Kept in the same order as CmbTitleBlock's items after its leading no-title-block entry,
        /// so combo index n refers to _titleBlocks[n - 1].
        /// </summary>
        private readonly List<FamilySymbol> _titleBlocks = new List<FamilySymbol>();
        /// <summary>
        /// Kept in the same order as CmbLamina's items after its leading new-sheet entry.
        /// </summary>
        private readonly List<ViewSheet> _laminas       = new List<ViewSheet>();

        public ElementId TitleBlockTypeId { get; private set; }
        public string    SheetNumber      { get; private set; } = "A001";
        public string    SheetName        { get; private set; } = "";
        public bool      UnaPorElemento   { get; private set; } = true;
        public ElementId LaminaExistenteId { get; private set; }

        /// <summary>
        /// These are fallbacks for a sheet number or name box that is blank or holds only
        /// whitespace when Generate is clicked.
        /// </summary>
        private readonly string _numeroPorDefecto;
        private readonly string _nombrePorDefecto;

        public static readonly string[] ScaleOptions =
            new[] { "10", "15", "20", "25", "30", "40", "50", "75", "100" };

        public GenerateElementViewsWindow(Document doc,
                                          string header,
                                          List<ViewRowVM> rows,
                                          string sheetNumber,
                                          string sheetName,
                                          bool varios)
        {
            InitializeComponent();
            _doc = doc;
            WindowConfigService.Attach(this, "TxtSheetNumber");
            Title = header;

            RowsList.ItemsSource = rows;

            _numeroPorDefecto = sheetNumber;
            _nombrePorDefecto = sheetName;
            TxtSheetNumber.Text = sheetNumber;
            TxtNombreLamina.Text = sheetName;
            ChkUnaPorElemento.Visibility = varios ? Visibility.Visible : Visibility.Collapsed;

            // Title blocks load first so that CmbTitleBlock already has its items before the sheet
            // combo's selection handler can set its index.
            LoadTitleBlocks(doc);
            CargarLaminas(doc);
        }

        private void CargarLaminas(Document doc)
        {
            _laminas.Clear();
            // Ordinal, case-insensitive sorting puts "a100" before "A101". This order must match
            // the combo text built just below.
            _laminas.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase));

            var items = new List<string> { Lang.Get("GFV_NewSheet") };
            items.AddRange(_laminas.Select(s => s.SheetNumber + " - " + s.Name));
            CmbLamina.ItemsSource = items;
            CmbLamina.SelectedIndex = 0;
        }

        private void CmbLamina_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int i = CmbLamina.SelectedIndex;
            // Index 0 is the new-sheet entry. For example, index 3 picks _laminas[2].
            bool existente = i > 0 && i - 1 < _laminas.Count;
            CmbTitleBlock.IsEnabled = !existente;
            TxtSheetNumber.IsEnabled = !existente;
            TxtNombreLamina.IsEnabled = !existente;
            ChkUnaPorElemento.IsEnabled = !existente;
            if (!existente) return;

            // Auto-seleccionar el cajetín que ya tiene la lámina
            ElementId cajetin = new FilteredElementCollector(_doc, _laminas[i - 1].Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .FirstElement()?.GetTypeId();
            // This collector scans the sheet's own elements. If the sheet has no title block
            // instance, or its type is not listed, index 0 picks no title block. A type at
            // _titleBlocks[2] selects index 3.
            int idx = cajetin == null ? -1 : _titleBlocks.FindIndex(t => t.Id == cajetin);
            CmbTitleBlock.SelectedIndex = idx >= 0 ? idx + 1 : 0;
        }

        private void LoadTitleBlocks(Document doc)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
            _titleBlocks.Clear();
            _titleBlocks.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>()
                .OrderBy(fs => fs.FamilyName)
                .ThenBy(fs => fs.Name));

            // Primera opción: sin cajetín
            var items = new List<string> { Lang.Get("GFV_NoTitleBlock") };
            items.AddRange(_titleBlocks.Select(fs => fs.FamilyName + " : " + fs.Name));
            CmbTitleBlock.ItemsSource = items;
            // The first real title block is the default when one exists.
            CmbTitleBlock.SelectedIndex = _titleBlocks.Count > 0 ? 1 : 0;
            }
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            int idx = CmbTitleBlock.SelectedIndex;
            TitleBlockTypeId = idx > 0 && idx - 1 < _titleBlocks.Count
                ? _titleBlocks[idx - 1].Id
                : ElementId.InvalidElementId;

            SheetNumber    = string.IsNullOrWhiteSpace(TxtSheetNumber.Text) ? _numeroPorDefecto : TxtSheetNumber.Text.Trim();
            SheetName      = string.IsNullOrWhiteSpace(TxtNombreLamina.Text) ? _nombrePorDefecto : TxtNombreLamina.Text.Trim();
            // The checkbox is hidden when the constructor gets varios false, and then the result
            // is always true.
            UnaPorElemento = ChkUnaPorElemento.Visibility != Visibility.Visible || ChkUnaPorElemento.IsChecked == true;
            int li = CmbLamina.SelectedIndex;
            // A null value means a new sheet. The number, name and title block are still read from
            // the disabled controls.
            LaminaExistenteId = li > 0 && li - 1 < _laminas.Count ? _laminas[li - 1].Id : null;

            // Setting DialogResult closes the dialog, and ShowDialog returns this value.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
