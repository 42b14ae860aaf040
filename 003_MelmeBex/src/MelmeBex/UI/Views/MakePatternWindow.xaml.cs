/*
 * Turns a list of pattern segments gathered by the caller into a named fill pattern in the
 * document. The constructor shows a summary with the segment count and tile size and proposes a
 * default name. BtnCreate_Click then checks the name, picks the drafting or model target from the
 * radio buttons, builds grids through PatternBuilder and creates or replaces the pattern inside
 * one transaction. The document, view and segment list are held from construction until the window
 * closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using MelmeBex.Commands.Utilidades;
using Dialogs = Diagnostics2.Dialogs;
using ErrorLogger = Diagnostics2.ErrorLogger;
using L = MelmeBex.Localization.Lang;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de "Crear Patrón" — pide el nombre y el tipo del patrón
    /// generado y lo crea. Para patrones de dibujo se aplica la escala de la
    /// vista al construir las rejillas.
    /// </summary>
    public partial class MakePatternWindow : Window
    {
        private readonly Document _doc;
        private readonly View _view;
        /// <summary>
        /// Read for the summary and passed to PatternBuilder.BuildGrids on every Create click, so
        /// repeated clicks build from the same list.
        /// </summary>
        private readonly IList<PatternSegment> _segments;

        public MakePatternWindow(Document doc, View view, IList<PatternSegment> segments, int skipped)
        {
            InitializeComponent();
            _doc = doc;
            _view = view;
            _segments = segments;

            // Only the last two outputs of TileSize are used, as lengths in feet formatted by
            // FormatLen.
            PatternBuilder.TileSize(segments, out _, out _, out double w, out double h);
            string resumen = string.Format(L.Get("Util_PAT_Summary"), segments.Count, FormatLen(doc, w), FormatLen(doc, h));
            // This skipped count comes from the caller; the count reported after creation comes
            // from BuildGrids instead.
            if (skipped > 0) resumen += "  " + string.Format(L.Get("Util_PAT_Skipped"), skipped);
            TxtSummary.Text = resumen;

            // The suffix is a four-digit year, month and day, a dash, then hour and minute in
            // 24-hour form, so defaults proposed in different minutes differ.
            TxtName.Text = "Evvilin " + System.DateTime.Now.ToString("yyyyMMdd-HHmm");
        }

        /// <summary>
        /// Formats with the document's length units; if that throws, it falls back to whole
        /// millimetres, so 1 foot becomes 304.8 and shows as "305 mm".
        /// </summary>
        private static string FormatLen(Document doc, double feet)
        {
            try { return UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Length, feet, false); }
            catch 
            { return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters).ToString("0") + " mm"; }
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the indicator on every return path, including the early
            // ones below.
            using (ContractDocuments.BusyIndicator.Begin2(L.Get("Busy_Working"), ""))
            {
                // Null text becomes empty and spaces are trimmed, so a name of only spaces is
                // rejected.
                string name = TxtName.Text?.Trim() ?? "";

                if (string.IsNullOrEmpty(name))
                {
                    Dialogs.ShowWarning(L.Get("Util_PAT_NeedName"), Title);
                    return;
                }

                bool drafting = RbDrafting.IsChecked == true;
                FillPatternTarget target = drafting ? FillPatternTarget.Drafting : FillPatternTarget.Model;

                // Model patterns always use 1; drafting patterns take the view scale, so a 1:50
                // view passes 50. A scale of zero or less, or a failed read, leaves 1.
                double scale = 1;
                if (drafting)
                {
                    try { if (_view.Scale > 0) scale = _view.Scale; }
                    catch (System.Exception ex) { ErrorLogger.LogException("Views", "MakePatternWindow.BtnCreate_Click", ex); }
                }

                IList<FillGrid> grids;
                int skipped;
                try
                {
                    // A build failure is reported and stops before any transaction opens.
                    grids = PatternBuilder.BuildGrids(_segments, scale, out skipped);
                }
                catch (System.Exception ex)
                {
                    Dialogs.ShowError(string.Format(L.Get("Util_CL_Error"), ex.Message), Title);
                    return;
                }
                // Zero grids stops here, so an empty pattern is never created.
                if (grids.Count == 0)
                {
                    Dialogs.ShowWarning(L.Get("Util_PAT_NoGrids"), Title);
                    return;
                }

                try
                {
                    // A null result rolls back explicitly. An exception leaves the using block
                    // without Commit, and disposing an uncommitted Revit transaction rolls it
                    // back, so no partial change stays.
                    using (Transaction tx = new Transaction(_doc, "Crear Patrón · Evvilin"))
                    {
                        tx.Start();
                        FillPatternElement fpe = PatternBuilder.CreateOrReplace(_doc, name, target, grids);
                        if (fpe == null)
                        {
                            tx.RollBack();
                            Dialogs.ShowError(L.Get("Util_PAT_Failed"), Title);
                            return;
                        }
                        tx.Commit();
                    }
                }
                catch (System.Exception ex)
                {
                    Dialogs.ShowError(string.Format(L.Get("Util_CL_Error"), ex.Message), Title);
                    return;
                }

                // A partial result reports both the grid count and the skipped count from
                // BuildGrids.
                if (skipped > 0)
                    Dialogs.ShowWarning(string.Format(L.Get("Util_PAT_DonePartial"), grids.Count, skipped), Title);
                else
                    Dialogs.ShowInfo(string.Format(L.Get("Util_PAT_Done"), grids.Count), Title);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // the error is logged and the window stays put.
            try { DragMove(); }
            catch (System.Exception ex) { ErrorLogger.LogException("Views", "MakePatternWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
