/*
 * Shows a drain-trap check as a sorted list with summary counters, and zooms Revit to a chosen
 * point. Refrescar turns the report held in _preview into FilaTrampa rows. Fila builds each row
 * from one finding: localized verdict, seal height in millimetres and evidence text. The counters
 * and the score come straight from the report. The revision runs once on load and again from the
 * Revisar button. Enfocar maps the selected row's Id through _indice to a model element and passes
 * it to VentanaRevit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using App.Layout;
using SelreTix.Helpers;
using SelreTix.Localization;
using VeredictoTrampa = App.Layout.Verdict2;
using NivelMedida = App.Layout.ObstacleLevel;

namespace SelreTix.UI.Views
{
    public partial class TrampasWindow
    {
        /// <summary>
        /// Kept for the zoom call in Enfocar.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Last report shown; Refrescar does nothing while it is null.
        /// </summary>
        private Report _preview;
        // id del punto → su elemento en el modelo (el zoom encuadra por él).
        private readonly Dictionary<long, ElementId> _indice = new Dictionary<long, ElementId>();

        public TrampasWindow(Autodesk.Revit.UI.UIApplication uiApp, Autodesk.Revit.DB.Document doc)
        {
            InitializeComponent();
            WindowConfigService.Attach(this, "LstPuntos");
            _uiApp = uiApp;
            _doc = doc;

            // The source line at the top comes from a fresh SealSettings, not from the report.
            var criterio = new SealSettings();
            TxtFuente.Text = criterio.Fuente;

            // Abrir YA lee el modelo: que el usuario no tenga que aprender primero que hay un botón.
            Loaded += (_, _) => Revisar();
        }

        private void Refrescar()
        {
            var p = _preview;
            if (p == null) return;

            // Rows are ranked by Orden, then by level name in the current culture; for example, an
            // out-of-spec trap on level B is listed before a disconnected one on level A.
            LstPuntos.ItemsSource = p.Hallazgos
                .OrderBy(Orden)
                .ThenBy(h => h.Punto?.Nivel, StringComparer.CurrentCulture)
                .Select(Fila)
                .ToList();

            TxtOk.Text       = p.Verificados.Count().ToString(CultureInfo.CurrentCulture);
            TxtFuera.Text    = p.FueraDeNorma.Count().ToString(CultureInfo.CurrentCulture);
            TxtNoVerif.Text  = p.NoVerificables.Count().ToString(CultureInfo.CurrentCulture);
            TxtSinMedida.Text = p.SinMedida.Count().ToString(CultureInfo.CurrentCulture);
            TxtSinConexion.Text = p.SinConexion.Count().ToString(CultureInfo.CurrentCulture);
            // With no measured points the score shows a dash; otherwise it has at most one
            // decimal, e.g. 87.54 gives 87.5 % and 100 gives 100 %.
            TxtScore.Text    = p.Medidos == 0
                ? "—"
                : p.Score.ToString("0.#", CultureInfo.CurrentCulture) + " %";

            TxtTablaTitulo.Text = string.Format(Lang.Get("Tra_TablaCuenta"), p.Total);
        }

        // Lo que no sale bien arriba de la lista: un despiste grave se arregla antes que un trabajo
        // pendiente.
        private static int Orden(Finding h) => h.Veredicto switch
        {
            VeredictoTrampa.SelloFueraDeNorma => 0,
            VeredictoTrampa.SinConexion => 1,
            VeredictoTrampa.NoVerificable => 2,
            VeredictoTrampa.TrampaSinMedida => 3,
            _ => 4
        };

        /// <summary>
        /// A finding without a point gets Id 0 and empty name and level, and the point column
        /// prefers the type over the name. Seal height shows only when measurable, e.g. an
        /// approximate 0.052 m becomes "52 mm ~"; otherwise it is a dash.
        /// </summary>
        private FilaTrampa Fila(Finding h) => new()
        {
            Id = h.Punto?.Id ?? 0,
            Punto = string.IsNullOrEmpty(h.Punto?.Tipo) ? h.Punto?.Nombre ?? "" : h.Punto.Tipo,
            Nivel = h.Punto?.Nivel ?? "",
            Veredicto = Veredicto(h),
            Sello = h.Evidencia.Medible
                ? Milimetros(h.Evidencia.SelloM) + (h.Evidencia.Aproximada ? " ~" : "")
                : "—",
            Evidencia = Evidencia(h)
        };

        /// <summary>
        /// Out-of-spec splits into short or high by h.Corto; any verdict not listed falls to the
        /// not-verifiable text.
        /// </summary>
        private static string Veredicto(Finding h) => h.Veredicto switch
        {
            VeredictoTrampa.SelloVerificado   => Lang.Get("Tra_VerOk"),
            VeredictoTrampa.SelloFueraDeNorma => Lang.Get(h.Corto ? "Tra_VerCorto" : "Tra_VerAlto"),
            VeredictoTrampa.TrampaSinMedida   => Lang.Get("Tra_VerSinMedida"),
            VeredictoTrampa.SinConexion       => Lang.Get("Tra_VerSinConexion"),
            _                                 => Lang.Get("Tra_VerNoVerificable")
        };

        // De dónde salió la cifra, visible. El nombre lleva "1,20 x 0,20 x 0,15": si la medida viene
        // de la familia, toca decirlo — el nombre puede no cuadrar con lo construido.
        private static string Evidencia(Finding h)
        {
            var nivel = h.Evidencia.Nivel switch
            {
                NivelMedida.Recorrido       => Lang.Get("Tra_EvRecorrido"),
                NivelMedida.SolidoAccesorio => Lang.Get("Tra_EvSolido"),
                NivelMedida.Nombre          => Lang.Get("Tra_EvNombre"),
                _                           => Lang.Get("Tra_EvNinguna")
            };
            // The element name is appended after a middle dot only when there is one.
            return string.IsNullOrEmpty(h.Evidencia.Elemento) ? nivel : nivel + " · " + h.Evidencia.Elemento;
        }

        /// <summary>
        /// Metres to whole millimetres, e.g. 0.052 → "52 mm".
        /// </summary>
        private static string Milimetros(double metros) =>
            (metros * 1000).ToString("0", CultureInfo.CurrentCulture) + " mm";

        // ---- orden y foco ---------------------------------------------------------------------

        /// <summary>Lee los aparatos sanitarios, mide el sello de cada desagüe y pinta el informe.</summary>
        private void Revisar()
        {
            _indice.Clear();
            var aparatos = _doc == null
                ? new List<Element>()
                : new FilteredElementCollector(_doc).WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(ConnectorTracer.Categorias)).ToList();
            var criterio = new SealSettings();
            var porPunto = new Dictionary<PlumbingConnection, Element>();
            foreach (Element aparato in aparatos)
            {
                PlumbingConnection punto = ConnectorTracer.Read(_doc, aparato);
                porPunto[punto] = aparato;
                _indice[punto.Id] = aparato.Id;
            }
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                _preview = Inspector.Evaluate(porPunto.Keys, p => ConnectorTracer.Trace(_doc, porPunto[p], criterio.RecorridoMaxM), criterio);
            Refrescar();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRevisar_Click(object sender, RoutedEventArgs e) => Revisar();

        private void LstPuntos_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Enfocar();

        /// <summary>
        /// Zoom is enabled only while a trap row is selected.
        /// </summary>
        private void LstPuntos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
            BtnZoom.IsEnabled = LstPuntos.SelectedItem is FilaTrampa;

        private void BtnZoom_Click(object sender, RoutedEventArgs e) => Enfocar();

        private void Enfocar()
        {
            // Returns silently when nothing is selected or the row's Id has no element in _indice.
            if (!(LstPuntos.SelectedItem is FilaTrampa fila)) return;
            if (!_indice.TryGetValue(fila.Id, out var id)) return;
            VentanaRevit.Enfocar(_uiApp, new List<ElementId> { id });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
