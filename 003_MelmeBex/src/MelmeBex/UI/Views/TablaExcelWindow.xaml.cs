/*
 * Shows the given schedules as tickable items, lets the user filter them by name, and collects
 * export options and a target workbook path. The constructor turns each ViewSchedule into a
 * TablaExcelItem once, reading its Id, name and detail through guarded helpers that fall back to 0
 * or empty text. The shared _tablas list is the only source for the counter and for export, while
 * the list control may show a filtered copy of it. Only an accepted Export fills Seleccion,
 * Opciones and Ruta and sets Aceptado; any other close leaves them empty and Aceptado false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    public partial class TablaExcelWindow : System.Windows.Window
    {
        /// <summary>
        /// Built once and never replaced; filtering swaps only the ItemsSource, so ticks made in a
        /// filtered view stay in these same objects.
        /// </summary>
        private readonly List<TablaExcelItem> _tablas;

        public TablaExcelWindow(IEnumerable<ViewSchedule> tablas, long tablaActiva, string rutaSugerida, string proyecto)
        {
            InitializeComponent();

            Proyecto = proyecto ?? string.Empty;
            // When tablaActiva is 0 every schedule starts ticked; otherwise only the one whose Id
            // equals it, e.g. tablaActiva 512 ticks just the schedule with Id 512.
            _tablas = (tablas ?? Enumerable.Empty<ViewSchedule>())
                .Select(v => new TablaExcelItem { Id = Id(v), Nombre = Nombre(v), Detalle = Detalle(v), Marcada = tablaActiva == 0 || Id(v) == tablaActiva })
                .ToList();

            LstTablas.ItemsSource = _tablas;
            TxtRuta.Text = rutaSugerida ?? string.Empty;
            // Every tick change recounts, whether a box is clicked or Marcar sets it.
            foreach (var t in _tablas) t.PropertyChanged += (_, _) => Contar();
            Contar();
        }

        // El comando lee estos datos cuando el diálogo se cierra con «aceptar».
        public HashSet<long> Seleccion { get; } = new HashSet<long>();
        public ViewTemplateDefaults.ExportOptions Opciones { get; } = new ViewTemplateDefaults.ExportOptions();
        public string Ruta { get; private set; } = string.Empty;
        public bool Aceptado { get; private set; }
        public string Proyecto { get; }

        private void Contar()
        {
            // The count covers all schedules, not only the visible ones, e.g. 3 of 40 while a
            // search shows 5.
            int n = _tablas.Count(t => t.Marcada);
            TxtContador.Text = string.Format(CultureInfo.CurrentCulture,
                MelmeBex.Localization.Lang.Get("Util_SchedExcel_Counter"), n, _tablas.Count);
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            string q = TxtBuscar.Text?.Trim() ?? string.Empty;
            // An empty query restores _tablas itself; any other query gives a new list of name
            // matches, case-insensitive under the current culture.
            LstTablas.ItemsSource = q.Length == 0 ? (IEnumerable<TablaExcelItem>)_tablas : _tablas.Where(t => t.Nombre.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        private void BtnTodas_Click(object sender, RoutedEventArgs e) => Marcar(true);
        private void BtnNinguna_Click(object sender, RoutedEventArgs e) => Marcar(false);

        private void Marcar(bool valor)
        {
            // «Todas» / «Ninguna» respetan el filtro de búsqueda: solo actúan
            // sobre las tablas que se ven, que es lo que el usuario espera.
            var visibles = LstTablas.ItemsSource as IEnumerable<TablaExcelItem> ?? _tablas;
            foreach (var t in visibles.ToList()) t.Marcada = valor;
            Contar();
        }

        private void BtnExaminar_Click(object sender, RoutedEventArgs e)
        {
            string actual = TxtRuta.Text?.Trim() ?? string.Empty;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = MelmeBex.Localization.Lang.Get("Filtro_Excel"),
                DefaultExt = ".xlsx",
                FileName = string.IsNullOrEmpty(actual) ? "Tablas.xlsx" : Path.GetFileName(actual),
                AddExtension = true
            };
            try
            {
                // The folder is used only if it exists; if the typed path cannot be parsed, the
                // error is logged and the dialog opens at its default folder.
                string carpeta = string.IsNullOrEmpty(actual) ? string.Empty : (Path.GetDirectoryName(actual) ?? string.Empty);
                if (Directory.Exists(carpeta)) dlg.InitialDirectory = carpeta;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("TablaExcel", "TablaExcelWindow.BtnExaminar_Click", ex); }
            if (dlg.ShowDialog() == true) TxtRuta.Text = dlg.FileName;
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Reads _tablas, not the visible list, so schedules ticked but hidden by the search
            // are still exported.
            var marcadas = _tablas.Where(t => t.Marcada).ToList();
            if (marcadas.Count == 0)
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Util_SchedExcel_NeedPick"), Title);
                return;
            }
            string ruta = TxtRuta.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(ruta))
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Util_SchedExcel_NeedFile"), Title);
                return;
            }
            // Appends the extension when missing, e.g. "C:\Out\Informe" becomes
            // "C:\Out\Informe.xlsx", while "a.XLSX" is kept as typed.
            if (!ruta.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) ruta += ".xlsx";

            Seleccion.Clear();
            foreach (var t in marcadas) Seleccion.Add(t.Id);
            Opciones.ColorPorHoja = ChkColor.IsChecked == true;
            Opciones.HojaIndice = ChkIndice.IsChecked == true;
            Opciones.CongelarEncabezado = ChkCongelar.IsChecked == true;
            Opciones.AutoFiltro = ChkFiltro.IsChecked == true;
            Opciones.AjustarColumnas = ChkAjustar.IsChecked == true;
            Opciones.AbrirAlTerminar = ChkAbrir.IsChecked == true;
            Opciones.Proyecto = Proyecto;
            Ruta = ruta;
            Aceptado = true;
            // Setting DialogResult closes a window shown with ShowDialog, so all outputs must be
            // set before this line.
            DialogResult = true;
        }

        /// <summary>
        /// The title-bar cross and Cancelar both close without touching the outputs, so Aceptado
        /// stays false.
        /// </summary>
        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer pressed; the failure is logged and
            // the click ignored.
            try { DragMove(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("TablaExcel", "TablaExcelWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private static long Id(ViewSchedule vista)
        {
            // Returns 0 when the Id cannot be read, so all such schedules add a single entry 0 to
            // Seleccion.
            try { return Annotations.ModelExtensions.ElementIdToLong(vista.Id); } catch (Exception) { return 0; }
        }

        private static string Nombre(ViewSchedule vista)
        {
            try { return vista.Name ?? string.Empty; } catch (Exception) { return string.Empty; }
        }

        // Dos datos útiles en la lista: cuántos campos tiene la tabla y de qué
        // categoría es. Con tablas ajenas (la de Revit, revizto…) el nombre solo
        // no dice lo que hay dentro.
        private static string Detalle(ViewSchedule vista)
        {
            try
            {
                var definicion = vista.Definition;
                int campos = definicion?.GetFieldCount() ?? 0;
                string txtCampos = string.Format(CultureInfo.CurrentCulture,
                    MelmeBex.Localization.Lang.Get("Util_SchedExcel_Fields"), campos);

                var cat = definicion?.CategoryId != null && definicion.CategoryId != ElementId.InvalidElementId
                    ? Category.GetCategory(vista.Document, definicion.CategoryId) : null;
                // Gives the field text alone, or the field text, " · " and the category name when
                // the schedule has a valid category; any failure gives an empty line.
                return cat == null ? txtCampos : txtCampos + " · " + cat.Name;
            }
            catch (Exception) { return string.Empty; }
        }
    }
}
