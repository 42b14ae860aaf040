/*
 * Compares the working model's levels with those of a linked model and lets the user choose which
 * differences to fix. Every compared item is wrapped in a FilaDiff. All counts, colours and check
 * boxes read from the _filas list. Check boxes bind TwoWay to FilaDiff.Elegido, and the Ejecutar
 * button is enabled only while at least one row is chosen. Changing the linked model in the combo
 * box runs Comparar, and Recargar runs Cargar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.Localization;
using SelreTix.UI;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Sincroniza los niveles de trabajo con los del <b>modelo vinculado</b>: muestra las
    /// diferencias (faltan, difieren, sobran, iguales) y deja elegir cuáles arreglar.
    /// </summary>
    public partial class SincronizarNivelesEjesWindow : Window
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Null when Revit has no active document, because ActiveUIDocument is checked with ?.
        /// before its Document is read.
        /// </summary>
        private readonly Document? _doc;
        /// <summary>
        /// Starts empty, so the counts and Refrescar still work before any comparison has filled
        /// it.
        /// </summary>
        private List<FilaDiff> _filas = new List<FilaDiff>();

        public SincronizarNivelesEjesWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;
            Cargar();
        }

        private void Marcar()
        {
            TxtFaltan.Text = Cuenta(MatchStatus.Falta);
            TxtDifieren.Text = Cuenta(MatchStatus.Difiere);
            TxtSobran.Text = Cuenta(MatchStatus.Sobra);
            TxtIguales.Text = Cuenta(MatchStatus.Igual);
        }

        private string Cuenta(MatchStatus e)
        {
            // Counts rows by their item's status. For example, three Falta rows show "3", and with
            // no rows every counter shows "0".
            return _filas.Count(f => f.Origen.Estado == e).ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        private void BtnMarcarTodo_Click(object sender, RoutedEventArgs e)
        {
            foreach (FilaDiff fila in _filas)
            {
                // Selects only the rows that can be fixed and clears any that cannot, so the
                // selection never includes a row that can't be fixed.
                fila.Elegido = fila.SePuedeArreglar;
            }
            Refrescar();
        }

        private void BtnDesmarcar_Click(object sender, RoutedEventArgs e)
        {
            foreach (FilaDiff fila in _filas)
            {
                fila.Elegido = false;
            }
            Refrescar();
        }

        private void Refrescar()
        {
            // FilaDiff does not raise change notifications. Clearing ItemsSource and then setting
            // it again forces the rows to be rebuilt so they show the new Elegido values; setting
            // the same list alone would not change the property.
            LstDiff.ItemsSource = null;
            LstDiff.ItemsSource = _filas;

            int elegidos = _filas.Count(f => f.Elegido);
            BtnEjecutar.IsEnabled = elegidos > 0;
        }

        // Click sobre cualquier casilla: basta con recalcular el botón (sin re-enlazar datos).
        private void Casilla_Click(object sender, RoutedEventArgs e)
        {
            // This works because the TwoWay binding has already written the new IsChecked value
            // into Elegido by the time Click fires.
            int elegidos = _filas.Count(f => f.Elegido);
            BtnEjecutar.IsEnabled = elegidos > 0;
        }

        private void Vinculo_Cambiado(object sender, SelectionChangedEventArgs e)
        {
            Comparar();
        }

        /// <summary>Lista los vínculos del modelo en el desplegable y compara con el primero.</summary>
        private void Cargar()
        {
            List<ElementChoice> vinculos = _doc == null
                ? new List<ElementChoice>()
                : new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance))
                    .Select(v => new ElementChoice { Id = v.Id, Nombre = v.Name }).ToList();
            CmbVinculo.ItemsSource = vinculos;
            CmbVinculo.SelectedIndex = vinculos.Count > 0 ? 0 : -1;
            Comparar();
        }

        /// <summary>Niveles y ejes del vínculo elegido frente a los de aquí.</summary>
        private void Comparar()
        {
            _filas = _doc != null && CmbVinculo.SelectedItem is ElementChoice vinculo
                ? LinkClearanceCollector.CollectLinkClearances(_doc, vinculo.Id).Select(i => new FilaDiff(i)).ToList()
                : new List<FilaDiff>();
            Refrescar();
            Marcar();
        }

        /// <summary>Trae lo elegido en una transacción y vuelve a comparar.</summary>
        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            ImportSummary resumen;
            using (var t = new Transaction(_doc, Localization.Lang.Get("SincronizarNivelesEjes_Title")))
            {
                t.Start();
                resumen = LinkClearanceCollector.ApplyLinkClearances(_doc, _filas.Where(f => f.Elegido && f.SePuedeArreglar).Select(f => f.Origen));
                t.Commit();
            }
            Log.Info("SincronizarNivelesEjes: " + resumen.NivelesCreados + " niveles creados, " + resumen.NivelesAjustados + " ajustados, "
                     + resumen.EjesCreados + " ejes creados, " + resumen.Fallidos + " fallidos");
            Comparar();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e)
        {
            Cargar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>Una fila de la lista: casilla + texto + color.</summary>
        private sealed class FilaDiff
        {
            /// <summary>
            /// Static and frozen, so every row shares the same four brush instances.
            /// </summary>
            private static readonly Brush Azul = Congelado("#0A84FF");
            private static readonly Brush Ambar = Congelado("#FF9500");
            private static readonly Brush Verde = Congelado("#22B14C");
            private static readonly Brush Gris = Congelado("#8E8E93");

            public LinkedClearanceItem Origen { get; }

            public FilaDiff(LinkedClearanceItem origen) => Origen = origen;

            public bool Elegido { get; set; }
            public bool SePuedeArreglar => Origen.SePuedeArreglar;

            public string TipoTexto => Origen.TipoTexto;
            public string Nombre => Origen.Nombre;
            public string EstadoTexto => Origen.EstadoTexto;
            public string VinculoTexto => Origen.VinculoTexto;
            public string AquiTexto => Origen.AquiTexto;
            public string DiferenciaTexto => Origen.DiferenciaTexto;

            /// <summary>
            /// Sobra and any other status fall through to grey, which matches the colour of the
            /// Sobran counter.
            /// </summary>
            public Brush Color => Origen.Estado switch
            {
                MatchStatus.Falta => Azul,
                MatchStatus.Difiere => Ambar,
                MatchStatus.Igual => Verde,
                _ => Gris
            };

            /// <summary>
            /// Parses a "#RRGGBB" string into a solid brush and freezes it, so it can't be changed
            /// and can be shared by all rows.
            /// </summary>
            private static Brush Congelado(string hex)
            {
                SolidColorBrush b = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
        }
    }
}
