/*
 * Changes the letter case of selected text notes, or of the names of every schedule, sheet or view
 * in the document, and lines up selected text notes on a shared left, right, top or bottom edge.
 * The scope radio buttons steer both paths: with text notes chosen, case changes go to the current
 * selection and the align buttons are shown; otherwise the align buttons are hidden and case
 * changes go to every matching element. Each action gathers its targets first, then runs one Revit
 * transaction that is committed even when single elements fail, since per-element errors are
 * caught inside the loop.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using ContractDocuments;
using Diagnostics2;
using WpfWindow = System.Windows.Window;
using WpfVisibility = System.Windows.Visibility;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace MelmeBex.UI.Views
{
    /// <summary>Herramientas de texto (V1.0.3): cambio de caso (notas o nombres) y alineación de textos.</summary>
    public partial class TextToolsWindow : WpfWindow
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;

        public TextToolsWindow(UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;
            // Captured once here; every later element lookup and transaction uses this document.
            _doc = uiApp.ActiveUIDocument?.Document;
            // Only Checked is handled, because within one group the newly chosen button always
            // raises Checked.
            RbNotas.Checked += (_, _) => AjustarAmbito();
            RbTablas.Checked += (_, _) => AjustarAmbito();
            RbPlanos.Checked += (_, _) => AjustarAmbito();
            RbVistas.Checked += (_, _) => AjustarAmbito();
            // Syncs the align controls with the XAML default, where text notes are checked.
            AjustarAmbito();
        }

        private void AjustarAmbito()
        {
            // Returns without change if the named controls are not yet assigned.
            if (LblAlinear == null) return;
            // Aligning only applies to text notes, so the label and grid are collapsed for every
            // other scope.
            var v = RbNotas.IsChecked == true ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            LblAlinear.Visibility = v;
            GridAlinear.Visibility = v;
        }

        /// <summary>
        /// Builds the rename targets for the chosen scope; with text notes or no scope checked it
        /// returns an empty list, which makes the caller report that there is nothing to change.
        /// </summary>
        private System.Collections.Generic.List<Element> Destinos()
        {
            if (RbTablas.IsChecked == true)
                return new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule).Cast<Element>().ToList();
            if (RbPlanos.IsChecked == true)
                return new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(v => !v.IsTemplate).Cast<Element>().ToList();
            // Sheets and schedules are also View instances, so they are excluded here to keep the
            // three name scopes apart.
            if (RbVistas.IsChecked == true)
                return new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v is not ViewSheet && v is not ViewSchedule).Cast<Element>().ToList();
            return new System.Collections.Generic.List<Element>();
        }

        /// <summary>
        /// Keeps only text notes from the current selection, silently dropping other selected
        /// elements; the trailing ! only silences the nullable warning.
        /// </summary>
        private System.Collections.Generic.List<TextNote> SelectedNotes()
        {
            var ids = _uiApp.ActiveUIDocument.Selection.GetElementIds();
            return ids.Select(id => _doc.GetElement(id) as TextNote).Where(t => t != null).ToList()!;
        }

        private void BtnUpper_Click(object s, WpfRoutedEventArgs e) => ApplyCase(t => t.ToUpperInvariant());
        private void BtnLower_Click(object s, WpfRoutedEventArgs e) => ApplyCase(t => t.ToLowerInvariant());
        /// <summary>
        /// Lowercases first because ToTitleCase leaves all-uppercase words as they are: "HELLO
        /// WORLD" becomes "hello world", then "Hello World".
        /// </summary>
        private void BtnTitle_Click(object s, WpfRoutedEventArgs e) =>
            ApplyCase(t => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t.ToLowerInvariant()));

        private void ApplyCase(Func<string, string> fn)
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            // Text notes scope edits note text; any other scope edits element names.
            if (RbNotas.IsChecked == true) CasoEnNotas(fn); else CasoEnNombres(fn);
        }

        private void CasoEnNotas(Func<string, string> fn)
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            var notes = SelectedNotes();
            if (notes.Count == 0) { Dialogs.Info(Lang.Get("Util_SelectText"), Title); return; }
            // Counts only notes whose text really changed: uppercasing "ABC", "abc" and "Abc"
            // gives n = 2.
            int n = 0;
            using (var tx = new Transaction(_doc, "Cambiar caso · Evvilin"))
            {
                tx.Start();
                foreach (var note in notes)
                {
                    try
                    {
                        var actual = note.Text ?? "";
                        var nuevo = fn(actual);
                        if (nuevo != actual) { note.Text = nuevo; n++; }
                    }
                    catch (Exception ex) { ErrorLogger.LogException("Views", "TextToolsWindow.CasoEnNotas", ex); }
                }
                tx.Commit();
            }
            Dialogs.Success(string.Format(Lang.Get("Util_TextChanged"), n), Title);
        }

        private void CasoEnNombres(Func<string, string> fn)
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            var dest = Destinos();
            if (dest.Count == 0) { Dialogs.Info(Lang.Get("Util_NoTargets"), Title); return; }
            int n = 0, dup = 0;
            using (var tx = new Transaction(_doc, "Cambiar caso · Evvilin"))
            {
                tx.Start();
                foreach (var el in dest)
                {
                    try
                    {
                        var actual = el.Name ?? "";
                        var nuevo = fn(actual);
                        // Names that would not change, or would become blank, are skipped and not
                        // counted.
                        if (nuevo == actual || string.IsNullOrWhiteSpace(nuevo)) continue;
                        el.Name = nuevo;
                        n++;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { dup++; }
                    catch (Exception ex) { ErrorLogger.LogException("Views", "TextToolsWindow.CasoEnNombres", ex); }
                }
                tx.Commit();
            }
            // The informational message is used whenever any rename was rejected; otherwise a
            // success message shows n alone.
            if (dup > 0) Dialogs.Info(string.Format(Lang.Get("Util_NamesChangedDup"), n, dup), Title);
            else Dialogs.Success(string.Format(Lang.Get("Util_NamesChanged"), n), Title);
        }

        private void BtnAlignLeft_Click(object s, WpfRoutedEventArgs e) => Align(true, false);
        private void BtnAlignRight_Click(object s, WpfRoutedEventArgs e) => Align(true, true);
        private void BtnAlignTop_Click(object s, WpfRoutedEventArgs e) => Align(false, true);
        private void BtnAlignBottom_Click(object s, WpfRoutedEventArgs e) => Align(false, false);

        /// <summary>
        /// alignX picks the axis and useMax picks the edge: Left is the smallest X, Right the
        /// largest X, Top the largest Y, Bottom the smallest Y, all taken from each note's Coord.
        /// </summary>
        private void Align(bool alignX, bool useMax)
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            var notes = SelectedNotes();
            // At least two notes are needed, which also keeps the sequence passed to Max or Min
            // non-empty.
            if (notes.Count < 2) { Dialogs.Info(Lang.Get("Util_SelectText2"), Title); return; }
            // Example: notes at X 1.0, 2.5 and 4.0 with Left give v = 1.0, so the second moves by
            // -1.5 and the third by -3.0.
            double v = alignX ? Pipe(notes.Select(t => t.Coord.X))
                              : Pipe(notes.Select(t => t.Coord.Y));
            int n = 0;
            using (var tx = new Transaction(_doc, "Alinear textos · Evvilin"))
            {
                tx.Start();
                foreach (var note in notes)
                {
                    try
                    {
                        var c = note.Coord;
                        XYZ d = alignX ? new XYZ(v - c.X, 0, 0) : new XYZ(0, v - c.Y, 0);
                        // Notes already on the target line are not moved, so in the example above
                        // n = 2.
                        if (d.GetLength() > 1e-9) { ElementTransformUtils.MoveElement(_doc, note.Id, d); n++; }
                    }
                    catch (Exception ex) { ErrorLogger.LogException("Views", "TextToolsWindow.Align", ex); }
                }
                tx.Commit();
            }
            Dialogs.Success(string.Format(Lang.Get("Util_TextAligned"), n), Title);

            // Local helper that captures useMax to choose between Max and Min.
            double Pipe(System.Collections.Generic.IEnumerable<double> l) => useMax ? l.Max() : l.Min();
        }

        /// <summary>
        /// DragMove lets the borderless window be moved by its title bar; any exception it raises
        /// is logged instead of propagated.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, WpfMouseButtonEventArgs e) { try { DragMove(); } catch (Exception ex) { ErrorLogger.LogException("Views", "TextToolsWindow.TitleBar_MouseLeftButtonDown", ex); } }
        private void BtnClose_Click(object sender, WpfRoutedEventArgs e) { Close(); }
    }
}
