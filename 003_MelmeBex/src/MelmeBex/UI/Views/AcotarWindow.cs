/*
 * Shows a borderless dialog that lists the document's linear dimension types by name and asks for
 * a positive offset distance in metres, with a heading chosen from the discipline passed in. The
 * caller reads SelectedDimType and DistanceMeters only after ShowDialog returns true, because both
 * are set just when the Acotar button's checks pass. The combo box holds plain names built from
 * _dimTypes in the same order, so a selected index maps straight back to its DimensionType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using System.Globalization;
using MelmeBex.Commands.Acotar;

namespace MelmeBex.UI.Views
{
    public partial class AcotarWindow : Window
    {
        private readonly Document _doc;
        public DimensionType SelectedDimType { get; private set; }
        /// <summary>
        /// Sorted by name and kept in step with the combo box items; a combo index is used directly
        /// as an index into this list.
        /// </summary>
        private List<DimensionType> _dimTypes = new List<DimensionType>();

        public double DistanceMeters { get; private set; } = 1.0;

        public AcotarWindow(Document doc, AcotarDiscipline disc)
        {
            InitializeComponent();
            _doc = doc;
            TxtTitle.Text = TitleFor(disc);
            LoadDimensionTypes();
        }

        /// <summary>
        /// Any discipline value not listed here falls back to the generic dialog title.
        /// </summary>
        private static string TitleFor(AcotarDiscipline disc) => disc switch
        {
            AcotarDiscipline.Estructuras => MelmeBex.Localization.Lang.Get("Btn_AcotamibeTixs"),
            AcotarDiscipline.Arquitectura => MelmeBex.Localization.Lang.Get("Btn_AcotarArquitectura"),
            AcotarDiscipline.Grillas => MelmeBex.Localization.Lang.Get("Btn_AcotarGrillas"),
            AcotarDiscipline.Niveles => MelmeBex.Localization.Lang.Get("Btn_AcotarNiveles"),
            _ => MelmeBex.Localization.Lang.Get("Acot_Title"),
        };

        private void LoadDimensionTypes()
        {
            // The busy indicator is disposed when the collector query and combo setup finish, even
            // if they throw.
            using(ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                _dimTypes = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                    .Where(dt => dt.StyleType == DimensionStyleType.Linear).OrderBy(dt => dt.Name).ToList();
                CmbDimType.ItemsSource = _dimTypes.Select(dt => dt.Name).ToList();
                // With no linear types the combo stays at index -1, and the Acotar button then
                // shows a message instead of closing.
                if (_dimTypes.Count > 0) CmbDimType.SelectedIndex = 0;
            }
        }

        private void BtnAcotar_Click(object sender, RoutedEventArgs e)
        {
            if (CmbDimType.SelectedIndex < 0 || _dimTypes.Count == 0)
            {
                TaskDialogInfo(MelmeBex.Localization.Lang.Get("Acot_SelectDimType")); return;
            }
            // Commas become dots before the invariant-culture parse, so "1,5" and "1.5" both give
            // 1.5; zero, negatives and text are rejected below.
            var txt = (TxtDistance.Text ?? "").Trim().Replace(',', '.');
            if (!double.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) || d <= 0)
            {
                TaskDialogInfo(MelmeBex.Localization.Lang.Get("Acot_InvalidDistance")); return;
            }
            SelectedDimType = _dimTypes[CmbDimType.SelectedIndex];
            DistanceMeters = d;
            DialogResult = true;
            Close();
        }

        private static void TaskDialogInfo(string msg)
            => Autodesk.Revit.UI.TaskDialog.Show("Evvilin", msg);

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; that error is logged and
            // the drag is skipped.
            try { DragMove(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "AcotarWindow.TitleBar_MouseLeftButtonDown", ex); }
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
