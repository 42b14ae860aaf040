/*
 * Collects the chosen scope and element categories, passes them to ServicioMapaAvance.Calcular,
 * and keeps the returned ResultadoAvance in _resultado, which the grid, summary line, painting,
 * clearing and CSV export all read afterwards. Painting and clearing each open their own Revit
 * transaction on a fresh ServicioMapaAvance, and refresh the active view only when
 * CierreDeTransaccion.Cerrar reports success. The paint, clear and export buttons stay disabled
 * until an analysis finds at least one element, so they never act on the empty starting result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Mapa de avance del armado. Analiza los elementos estructurales de la vista activa o de
    /// todo el modelo y muestra cuántos están completos, parciales o sin armar. El resultado
    /// se puede colorear en la vista, quitar de ella o exportar a CSV.
    /// </summary>
    public partial class MapaAvanceWindow : Window
    {
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Starts empty and is replaced only when Calcular returns; a failed analysis leaves the
        /// previous result, and the enabled buttons, as they were.
        /// </summary>
        private ResultadoAvance _resultado = new ResultadoAvance();

        public MapaAvanceWindow(UIDocument uidoc)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uidoc = uidoc;
            LblResumen.Text = Lang.Get("Ava_Ready");

            // El foco inicial va sobre el botón principal para que Enter active la acción
            // principal.
            Loaded += (_, _) => BtnAnalizar.Focus();
        }

        private void BtnAnalizar_Click(object sender, RoutedEventArgs e)
        {
            // Unchecked categories are passed as false, and scope is Modelo only when RbModelo is
            // checked; otherwise it falls back to Vista.
            OpcionesAvance opciones = new OpcionesAvance
            {
                Alcance = RbModelo.IsChecked == true ? AlcanceAvance.Modelo : AlcanceAvance.Vista,
                Columnas = ChkColumnas.IsChecked == true,
                Vigas = ChkVigas.IsChecked == true,
                Cimentaciones = ChkCimentaciones.IsChecked == true,
                Muros = ChkMuros.IsChecked == true,
                Losas = ChkLosas.IsChecked == true
            };

            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                try
                {
                    _resultado = new ServicioMapaAvance(_uidoc.Document).Calcular(opciones);
                }
                catch (Exception ex)
                {
                    // On failure the exception text replaces the summary and the grid keeps its
                    // old rows; the using block still closes the busy overlay on return.
                    Log.Error("MapaAvance fallo", ex);
                    LblResumen.Text = ex.Message;
                    return;
                }
            }

            // Clearing ItemsSource first makes the grid rebind even when Filas is the same list
            // instance as before.
            DgFilas.ItemsSource = null;
            DgFilas.ItemsSource = _resultado.Filas;
            // Math.Round uses banker's rounding by default, so 86.5 shows as 86 and 87.5 as 88,
            // formatted without culture-specific separators.
            LblResumen.Text = _resultado.Total == 0
                ? Lang.Get("Ava_Empty")
                : string.Format(Lang.Get("Ava_Summary"),
                    Math.Round(_resultado.PorcentajeGlobal).ToString("0", CultureInfo.InvariantCulture),
                    _resultado.Completos, _resultado.Parciales, _resultado.SinArmar, _resultado.Total);

            bool hayElementos = _resultado.Total > 0;
            BtnPintar.IsEnabled = hayElementos;
            BtnQuitar.IsEnabled = hayElementos;
            BtnExportar.IsEnabled = hayElementos;
            Log.Info(string.Format("MapaAvance: {0}/{1} completos", _resultado.Completos, _resultado.Total));
        }

        private void BtnPintar_Click(object sender, RoutedEventArgs e)
        {
            Document doc = _uidoc.Document;
            int pintados;
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                using (Transaction tx = new Transaction(doc, Lang.Get("Tx_MapaAvance")))
                {
                    tx.Start();
                    // Painting works from the stored result of the last analysis, not a new one,
                    // and passes ChkSoloPendientes as a flag.
                    pintados = new ServicioMapaAvance(doc).Pintar(doc.ActiveView, _resultado, ChkSoloPendientes.IsChecked == true);
                    // If Cerrar reports failure the method returns before refreshing the view or
                    // showing a count.
                    if (!CierreDeTransaccion.Cerrar(tx, "MapaAvanceWindow.Pintar"))
                    {
                        LblResumen.Text = Lang.Get("Ava_PaintFailed");
                        return;
                    }
                }
            }
            _uidoc.RefreshActiveView();
            // A successful commit that painted nothing is reported with the same text as a failed
            // commit.
            LblResumen.Text = pintados == 0
                ? Lang.Get("Ava_PaintFailed")
                : string.Format(Lang.Get("Ava_Painted"), pintados);
        }

        private void BtnQuitar_Click(object sender, RoutedEventArgs e)
        {
            Document doc = _uidoc.Document;
            int quitados;
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                using (Transaction tx = new Transaction(doc, Lang.Get("Tx_MapaAvanceLimpiar")))
                {
                    tx.Start();
                    // Clearing targets the element ids recorded in the last analysis (the keys of
                    // Estados), not whatever is currently coloured in the view.
                    quitados = new ServicioMapaAvance(doc).Limpiar(doc.ActiveView, _resultado.Estados.Keys);
                    if (!CierreDeTransaccion.Cerrar(tx, "MapaAvanceWindow.Quitar"))
                    {
                        LblResumen.Text = Lang.Get("Ava_PaintFailed");
                        return;
                    }
                }
            }
            _uidoc.RefreshActiveView();
            LblResumen.Text = string.Format(Lang.Get("Ava_Cleared"), quitados);
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = Lang.Get("Filtro_Csv"),
                FileName = "AvanceArmado.csv",
                Title = Lang.Get("Ava_Export")
            };
            if (dlg.ShowDialog() != true) return;

            StringBuilder sb = new StringBuilder();
            // Header and rows use ';' as separator; group names have ';' replaced by ',' so a name
            // cannot split into extra columns.
            sb.AppendLine(string.Join(";", new[]
            {
                Lang.Get("Ava_ColGroup"), Lang.Get("Ava_ColNone"), Lang.Get("Ava_ColPartial"),
                Lang.Get("Ava_ColDone"), Lang.Get("Ava_ColTotal"), Lang.Get("Ava_ColPercent")
            }));
            foreach (FilaAvance f in _resultado.Filas)
            {
                // The numbers go through ToString with the current culture, so Porcentaje may
                // carry a decimal comma and more decimals than the grid's rounded display.
                sb.AppendLine(string.Join(";", new object[]
                {
                    f.Grupo.Replace(';', ','), f.SinArmar, f.Parcial,
                    f.Completo, f.Total, f.Porcentaje
                }));
            }

            try
            {
                // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs can detect
                // the encoding of accented group names.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                EvvilinDialog.Show(Lang.Get("Ava_Title"), string.Format(Lang.Get("Ava_Exported"), dlg.FileName));
            }
            catch (Exception ex)
            {
                // Write failures, such as a locked or read-only file, are logged and shown in a
                // dialog instead of propagating.
                Log.Error("MapaAvance exportar fallo", ex);
                EvvilinDialog.Show(Lang.Get("Ava_Title"), ex.Message);
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
            => Close();
    }
}
