/*
 * Shows a tool's result as a title, a large value, a subtitle and a read-only grid. Its columns
 * come from ColumnaTabla descriptors, and its rows are arbitrary objects whose values are read by
 * property name through reflection. Every row stays in _todas, while the grid is bound to
 * _visibles, which Refrescar refills from the filter box on each keystroke. Copy and CSV export
 * both serialize _visibles, so they follow the filter. The two optional action buttons receive the
 * marked rows or, with none marked, every visible row. Callers use ConfigurarAccion, AlAbrirFila
 * and NombreExportacion after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelmeBex.Localization;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana genérica de datos de una utilidad. Muestra un título, un valor
    /// grande y una tabla filtrable, y permite COPIAR o EXPORTAR a CSV con un
    /// solo botón, y abrir la fila seleccionada con doble clic.
    /// </summary>
    public partial class UtilTablaWindow : Window
    {
        /// <summary>
        /// Holds every row passed in and is never filtered; Refrescar always starts again from this
        /// list, so clearing the filter brings every row back.
        /// </summary>
        private readonly List<object> _todas;
        private readonly List<ColumnaTabla> _columnas;
        /// <summary>
        /// Bound as the grid's ItemsSource, so clearing and refilling it updates the grid without
        /// rebinding.
        /// </summary>
        private readonly ObservableCollection<object> _visibles = new ObservableCollection<object>();

        public UtilTablaWindow(string titulo, string valorGrande, string subtitulo,
                               IEnumerable<ColumnaTabla> columnas, IEnumerable<object> filas)
        {
            InitializeComponent();

            TxtTitle.Text    = titulo ?? string.Empty;
            TxtValue.Text    = valorGrande ?? string.Empty;
            TxtSubtitle.Text = subtitulo ?? string.Empty;
            TxtFiltro.Tag    = Lang.Get("Util_FiltrarPlaceholder");

            // Null columns or rows become empty lists, giving an empty grid instead of an
            // exception.
            _columnas = columnas?.ToList() ?? new List<ColumnaTabla>();
            _todas    = filas?.ToList() ?? new List<object>();

            foreach (var col in _columnas)
            {
                // Each descriptor becomes a text column bound to the property named by Campo. An
                // Ancho of zero or less takes a star share of the remaining width. If a style key
                // is not found, TryFindResource returns null and the default cell style stays.
                Tabla.Columns.Add(new DataGridTextColumn
                {
                    Header = col.Cabecera,
                    Binding = new System.Windows.Data.Binding(col.Campo),
                    Width = col.Ancho > 0 ? new DataGridLength(col.Ancho) : new DataGridLength(1, DataGridLengthUnitType.Star),
                    ElementStyle = (Style)TryFindResource(col.Numerica ? "DataGridCellNumericStyle" : "DataGridCellTextStyle")
                });
            }

            Tabla.ItemsSource = _visibles;
            // An empty filter copies every row into _visibles, so the grid starts full.
            Refrescar(string.Empty);
        }

        /// <summary>Activa una acción contextual sobre la(s) fila(s) marcada(s).</summary>
        public Func<IReadOnlyList<object>, bool> Accion1 { get; set; }
        public Func<IReadOnlyList<object>, bool> Accion2 { get; set; }

        /// <summary>
        /// Any number other than 2 configures the first button. Setting Accion1 or Accion2 directly
        /// leaves its button collapsed; this method both shows the button and stores the delegate.
        /// </summary>
        public void ConfigurarAccion(int numero, string texto, Func<IReadOnlyList<object>, bool> accion)
        {
            var boton = numero == 2 ? BtnAccion2 : BtnAccion1;
            boton.Content = texto;
            boton.Visibility = Visibility.Visible;
            if (numero == 2) Accion2 = accion; else Accion1 = accion;
        }

        /// <summary>
        /// Nombre base del CSV exportado.
        /// </summary>
        public string NombreExportacion { get; set; } = "evvilin";

        /// <summary>Doble clic sobre una fila → abrirla.</summary>
        public Action<object> AlAbrirFila { get; set; }

        /// <summary>
        /// Space-separated words must all match, each in any column. For "muro 200", a row is kept
        /// when some column contains "muro" and some column, possibly another, contains "200",
        /// ignoring case. The Where is lazy and only runs in the foreach after the Clear.
        /// </summary>
        private void Refrescar(string filtro)
        {
            _visibles.Clear();
            IEnumerable<object> sel = _todas;
            if (!string.IsNullOrWhiteSpace(filtro))
            {
                string[] agujas = filtro.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                sel = _todas.Where(f => agujas.All(a => Contiene(f, a)));
            }
            foreach (var f in sel) _visibles.Add(f);
        }

        /// <summary>
        /// Only the configured columns are searched, not other properties of the row, and the first
        /// matching column ends the search.
        /// </summary>
        private bool Contiene(object fila, string aguja)
        {
            foreach (var col in _columnas)
            {
                string v = Valor(fila, col.Campo);
                if (v.IndexOf(aguja, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up a public property named campo on the row's runtime type. A null row, a missing
        /// property or a null value gives an empty string. An exception from the getter is logged
        /// and also gives an empty string, so one bad cell never stops filtering or exporting.
        /// </summary>
        private static string Valor(object fila, string campo)
        {
            try
            {
                PropertyInfo p = fila?.GetType().GetProperty(campo);
                return p?.GetValue(fila)?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "UtilTablaWindow.Valor", ex);
                return string.Empty;
            }
        }

        // ── Selección y exportación ──────────────────────────────────────────

        /// <summary>Filas marcadas, o todas las visibles si no hay marca.</summary>
        private IReadOnlyList<object> Seleccion()
            => Tabla.SelectedItems.Count > 0
                ? Tabla.SelectedItems.Cast<object>().ToList()
                : _visibles.ToList();

        /// <summary>
        /// Builds a header line from the column titles and one line per visible row, each ending in
        /// '\n'. Rows hidden by the filter are left out, and the grid's selection is ignored.
        /// </summary>
        private string Texto(char separador)
        {
            var sb = new StringBuilder();
            sb.Append(string.Join(separador.ToString(),
                _columnas.Select(c => Escapar(c.Cabecera, separador)))).Append('\n');
            foreach (var fila in _visibles)
                sb.Append(string.Join(separador.ToString(),
                    _columnas.Select(c => Escapar(Valor(fila, c.Campo), separador)))).Append('\n');
            return sb.ToString();
        }

        private static string Escapar(string campo, char separador)
        {
            if (campo == null) campo = string.Empty;
            // Pegando en Excel, el tabulador separa columnas: los tabuladores o saltos
            // de línea del propio dato romperían la fila, así que se sustituyen por
            // espacio. En CSV sí se conservan, entrecomillando el campo.
            if (separador == '\t') return campo.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            // With the CSV separator, a field is quoted only when it holds the separator, a quote
            // or a line break, and inner quotes are doubled, so a"b;c becomes "a""b;c".
            if (campo.IndexOfAny(new[] { separador, '"', '\n', '\r' }) < 0) return campo;
            return "\"" + campo.Replace("\"", "\"\"") + "\"";
        }

        // ── Eventos ──────────────────────────────────────────────────────────

        private void TxtFiltro_TextChanged(object sender, TextChangedEventArgs e)
            => Refrescar(TxtFiltro.Text);

        /// <summary>
        /// A failure, for instance from the clipboard, is only logged, and no message is shown.
        /// </summary>
        private void BtnCopiar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tabulador: se pega directo en Excel.
                Clipboard.SetText(Texto('\t'));
                Dialogs.ShowInfo(Lang.Get("Util_Copiado"), TxtTitle.Text);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Views", "UtilTablaWindow.BtnCopiar_Click", ex);
            }
        }

        /// <summary>
        /// Cancelling the save dialog returns before anything is written. The suggested name
        /// appends the local date and time in invariant format, so its digits don't depend on the
        /// user's culture. The file uses ';' as separator.
        /// </summary>
        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Lang.Get("Filtro_Csv"),
                FileName = NombreExportacion + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".csv"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Con BOM para que Excel abra el CSV con las tildes bien.
                System.IO.File.WriteAllText(dlg.FileName, Texto(';'),
                    new UTF8Encoding(true));
                // The count reported is the filtered row count, the same rows that Texto wrote.
                Dialogs.ShowInfo(string.Format(CultureInfo.CurrentCulture,
                    Lang.Get("Util_ExportadoFmt"), _visibles.Count), TxtTitle.Text);
            }
            catch (Exception ex)
            {
                // Unlike copying, a write error is shown to the user with its message.
                Dialogs.Error(ex.Message, TxtTitle.Text);
            }
        }

        /// <summary>
        /// The window closes only when the action returns true, so an action can report failure and
        /// keep the table open.
        /// </summary>
        private void BtnAccion1_Click(object sender, RoutedEventArgs e)
        {
            if (Accion1 != null && Accion1(Seleccion())) Close();
        }

        /// <summary>
        /// Same contract as the first action button: close only on true.
        /// </summary>
        private void BtnAccion2_Click(object sender, RoutedEventArgs e)
        {
            if (Accion2 != null && Accion2(Seleccion())) Close();
        }

        /// <summary>
        /// Does nothing without a handler or a selected row; otherwise it hands over that row and
        /// closes the window.
        /// </summary>
        private void Tabla_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AlAbrirFila == null || Tabla.SelectedItem == null) return;
            AlAbrirFila(Tabla.SelectedItem);
            Close();
        }

        /// <summary>
        /// DragMove throws when the left button is no longer pressed; the exception is logged and
        /// the window stays where it is.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); }
            catch (Exception ex) { ErrorLogger.LogException("Views", "UtilTablaWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
