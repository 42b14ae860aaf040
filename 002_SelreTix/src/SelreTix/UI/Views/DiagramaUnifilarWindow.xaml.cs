/*
 * Lets the user choose which model roots to draw as a single-line diagram, with a name and a
 * scale. Each root is wrapped in RaizElegible and starts checked. The checklist binds two-way to
 * Elegida, and Raiz_Click recounts the checked entries to enable the draw button. The name field
 * starts with a localized default, the scale is read through Escala, and Recargar reruns Cargar.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.Localization;
using DrainVent;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Diagrama unifilar · reúne las raíces elegibles del modelo para dibujar su diagrama con el
    /// nombre y la escala indicados. El usuario marca qué raíces quiere dibujar; lo que no marca
    /// queda fuera. El botón de ejecutar sólo se habilita con al menos una raíz marcada.
    /// </summary>
    public partial class DiagramaUnifilarWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;

        private List<RaizElegible> _elegibles = new List<RaizElegible>();
        private List<LoadNode> _raices = new List<LoadNode>();

        /// <summary>
        /// Checklist entry; Nombre appends the node count when above one, e.g. a root with Cuenta 3
        /// shows its name followed by "  (3)".
        /// </summary>
        private sealed class RaizElegible
        {
            public LoadNode Nodo { get; }
            /// <summary>
            /// Every root starts checked, so by default all of them are drawn.
            /// </summary>
            public RaizElegible(LoadNode nodo) { Nodo = nodo; Elegida = true; }
            public bool Elegida { get; set; }
            public string Nombre => Nodo.Cuenta > 1
                ? Nodo.Nombre + "  (" + Nodo.Cuenta.ToString(CultureInfo.CurrentCulture) + ")"
                : Nodo.Nombre;
        }

        public DiagramaUnifilarWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // Null when no document is open.
            _doc = uiApp.ActiveUIDocument?.Document;

            TxtNombre.Text = Lang.Get("Uni_NombrePorDefecto");
            Cargar();
        }

        private int Escala
        {
            get
            {
                // Non-numeric, zero or negative text gives 50, e.g. "100" gives 100 and "0" gives
                // 50.
                return int.TryParse(TxtEscala.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int v) && v > 0
                    ? v
                    : 50;
            }
        }

        private void Raiz_Click(object sender, RoutedEventArgs e)
        {
            // The two-way binding has already stored the click in Elegida, so the count includes
            // it.
            int marcadas = _elegibles.Count(x => x.Elegida);
            BtnEjecutar.IsEnabled = marcadas > 0;
        }

        /// <summary>Lee el árbol de distribución del modelo y lo muestra con todas las raíces marcadas.</summary>
        private void Cargar()
        {
            _raices = _doc == null ? new List<LoadNode>() : PanelDrawing.ReadTree(_doc);
            _elegibles = _raices.Select(r => new RaizElegible(r)).ToList();
            TrvTableros.ItemsSource = _raices;
            LstRaices.ItemsSource = _elegibles;
            TxtCuenta.Text = _raices.Sum(r => r.Cuenta).ToString(CultureInfo.CurrentCulture);
            BtnEjecutar.IsEnabled = _elegibles.Count > 0;
        }

        /// <summary>Dibuja las raíces marcadas en una vista de borrador nueva y la abre.</summary>
        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            var elegidas = _elegibles.Where(x => x.Elegida).Select(x => x.Nodo).ToList();
            if (elegidas.Count == 0) { VentanaRevit.Preguntar(Lang.Get("DiagramaUnifilar_Title"), Lang.Get("Uni_NadaMarcado")); return; }
            ViewReport informe;
            using (var t = new Transaction(_doc, Lang.Get("Uni_TxDibujar")))
            {
                t.Start();
                informe = PanelDrawing.Draw(_doc, elegidas, TxtNombre.Text, Escala);
                if (informe.VistaId == ElementId.InvalidElementId) t.RollBack(); else t.Commit();
            }
            foreach (string error in informe.Errores) Log.Warn("DiagramaUnifilar: " + error);
            if (informe.VistaId != ElementId.InvalidElementId && _doc.GetElement(informe.VistaId) is View vista && _uiApp.ActiveUIDocument != null)
                _uiApp.ActiveUIDocument.ActiveView = vista;
            Log.Info(string.Format(Lang.Get("Uni_Dibujado"), informe.Tableros, informe.NombreVista));
        }

        private void Tablero_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (TrvTableros.SelectedItem is LoadNode nodo && nodo.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { nodo.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
} // namespace
