/*
 * Hosts a borderless tool window where the user picks a scope and a structural category, then
 * hands those choices to a PurgeExternalHandler through a Revit ExternalEvent. A click on
 * Finalizar builds a CategoryFilter, stores it in the handler's Options and raises the event. The
 * handler reports back later through three callbacks, each marshaled onto the window's dispatcher.
 * ReportProgress updates the bar during the run, and Finish or Fail ends it by clearing the
 * _running flag and re-enabling the button so another run can start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using ContractDocuments;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana modeless del Recortar: el usuario engancha una categoría de estructura —o todas—
    /// y el comando recorta los muros con el volumen de cada elemento.
    /// </summary>
    public partial class RecortarWindow : Window
    {
        /// <summary>
        /// The handler and the event are created once in the constructor and reused for every run.
        /// </summary>
        private readonly PurgeExternalHandler _handler;
        private readonly ExternalEvent _event;
        /// <summary>
        /// True from the moment the event is raised until Finish or Fail runs, so a second raise is
        /// blocked in between.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Stays false until the constructor ends, so selection changes raised while the combo box
        /// is first filled are ignored.
        /// </summary>
        private bool _listo;

        /// <summary>
        /// Without counts, every supported category is offered and none of them shows a number.
        /// </summary>
        public RecortarWindow(UIApplication uiApp) : this(uiApp, null, 0) { }

        public RecortarWindow(UIApplication uiApp, Dictionary<BuiltInCategory, int>? conteo, int muros)
        {
            InitializeComponent();
            // If attaching state persistence fails, the error is logged and the window still
            // opens.
            try { ControlStatePersistence.AttachPersistence(this, Array.Empty<string>()); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "RecortarWindow.RecortarWindow", ex); }
            PoblarCategorias(conteo, muros);

            // Each callback goes through Dispatcher.Invoke so that control updates run on the
            // window's own thread.
            _handler = new PurgeExternalHandler
            {
                OnProgress = (d, t) => Dispatcher.Invoke(() => ReportProgress(d, t)),
                OnDone     = res => Dispatcher.Invoke(() => Finish(res)),
                OnError    = msg => Dispatcher.Invoke(() => Fail(msg))
            };
            // Raise only queues the handler for Revit to run later, so the click handler returns
            // at once and results arrive through the callbacks above.
            _event = ExternalEvent.Create(_handler);
            Closed += (s, e) => _event.Dispose();
            _listo = true;
        }

        /// <summary>
        /// Llena el ComboBox con sólo las categorías que tienen elementos en el modelo — sin conteo
        /// se muestran todas las soportadas.
        /// </summary>
        private void PoblarCategorias(Dictionary<BuiltInCategory, int>? conteo, int muros)
        {
            var opciones = new List<OpcionCategoria>();
            // The total sums every count, zero counts included, and is used only in the first
            // entry's label.
            int total = conteo == null ? 0 : conteo.Values.Sum();
            // The first entry carries a null category and stands for all categories.
            opciones.Add(new OpcionCategoria
            {
                Categoria = null,
                Texto = conteo == null ? Lang.Get("RC_AllCategories") : $"{Lang.Get("RC_AllCategories")}  ({total})"
            });

            foreach (var bic in CategoryFilter.Soportadas)
            {
                // n is -1 when no counts were given. When counts exist, a category missing from
                // the dictionary or with zero elements is skipped. For example, counts {Columns:
                // 3, Beams: 0} give the "all" entry with (3) and Columns with (3), and Beams is
                // dropped.
                int n = conteo != null && conteo.TryGetValue(bic, out var c) ? c : -1;
                if (conteo != null && n <= 0) continue;
                opciones.Add(new OpcionCategoria
                {
                    Categoria = bic,
                    Texto = n < 0
                        ? Lang.Get(CategoryFilter.GetCategoryLabel(bic))
                        : $"{Lang.Get(CategoryFilter.GetCategoryLabel(bic))}  ({n})"
                });
            }
            CmbCategoria.ItemsSource = opciones;
            // Selecting index 0 raises SelectionChanged here, before _listo is set.
            CmbCategoria.SelectedIndex = 0;
        }

        private sealed class OpcionCategoria
        {
            public BuiltInCategory? Categoria { get; set; }
            public string Texto { get; set; } = "";
            public override string ToString() => Texto;
        }

        /// <summary>Cambiar la categoría invalida el resumen de la ejecución anterior.</summary>
        private void CmbCategoria_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_listo) return;
            SummaryCard.Visibility = Visibility.Collapsed;
        }

        private void BtnFinalizar_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a run is pending, on top of the disabled button.
            if (_running) return;
            var opts = new CategoryFilter
            {
                Scope = RbManual.IsChecked == true
                    ? CategoryScope.ManualSelection
                    : CategoryScope.WholeTip,
                Categoria = (CmbCategoria.SelectedItem as OpcionCategoria)?.Categoria
            };
            // When the chosen scope and category yield no supported categories, nothing is raised
            // and the window stays ready for another choice.
            if (opts.GetSupportedCategories().Count == 0)
            {
                Diagnostics2.Dialogs.ShowWarning(Lang.Get("RC_NoCats"), Title);
                return;
            }

            // Options must be set before Raise, because the handler runs later with whatever is
            // stored here.
            _handler.Options = opts;
            _running = true;
            BtnFinalizar.IsEnabled = false;
            SummaryCard.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            Progress.Value = 0; TxtProgress.Text = "";
            _event.Raise();
        }

        private void ReportProgress(int done, int total)
        {
            // Math.Max keeps the maximum at 1 or more, so a total of 0 gives an empty bar instead
            // of a zero range. For example, done 4 of total 10 fills 40%.
            Progress.Maximum = Math.Max(1, total);
            Progress.Value = done;
            TxtProgress.Text = string.Format(Lang.Get("RC_Progress"), done, total);
        }

        private void Finish(WallCutReport res)
        {
            _running = false;
            BtnFinalizar.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;

            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Lang.Get("RC_SumWalls"), res.WallsCut));
            sb.AppendLine(string.Format(Lang.Get("RC_SumCuts"), res.CutsMade));
            // The unjoined and skipped lines appear only when their counts are above zero.
            if (res.Unjoined > 0) sb.AppendLine(string.Format(Lang.Get("RC_SumUnjoined"), res.Unjoined));
            if (res.Skipped > 0) sb.AppendLine(string.Format(Lang.Get("RC_SumSkipped"), res.Skipped));
            // At most six warnings and six skip reasons are listed. The ellipsis marks only extra
            // skip reasons, not extra warnings.
            foreach (var w in res.Warnings.Take(6)) sb.AppendLine(w ?? "");
            foreach (var r in res.SkipReasons.Take(6)) sb.AppendLine("• " + r);
            if (res.SkipReasons.Count > 6) sb.AppendLine("…");
            TxtSummary.Text = sb.ToString().TrimEnd();
            SummaryCard.Visibility = Visibility.Visible;
            Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("RC_Done"), res.CutsMade, res.WallsCut), Title);
        }

        private void Fail(string msg)
        {
            // Resets the same run state as Finish, but shows no summary, so the card collapsed at
            // the click stays hidden.
            _running = false;
            BtnFinalizar.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
            Diagnostics2.Dialogs.ShowError(msg, Title);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is pressed, because WPF throws
            // otherwise. Any other exception is logged.
            if (e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "RecortarWindow.TitleBar_MouseLeftButtonDown", ex); }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    }
}
