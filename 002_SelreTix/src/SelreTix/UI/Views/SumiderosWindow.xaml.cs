/*
 * Lets the user mark rooms as wet and set wall and appliance clearances, then recomputes a
 * placement plan through FixtureLayout.Planificar on every change and lists each room's proposed
 * origin, drop, wall clearance and appliance distance. Calcular builds the plan, and Refrescar
 * rebuilds the rows and counters from it. Estado then decides whether the Colocar button is
 * enabled. Nothing is computed until the Loaded handler has run Cargar and opened the _listo gate.
 * Zoom and double-click focus the selected room in the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using App.Layout;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views
{
    /// <summary>Sumideros: marca ambientes, elige familia y enfoca la planta.</summary>
    public partial class SumiderosWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Latest plan from Calcular. It is null until the first run, and Refrescar and
        /// Familia_Cambiada do nothing while it is null.
        /// </summary>
        private PlacementSet _preview;
        private bool _listo;
        /// <summary>
        /// Rooms keyed by numeric id. Enfocar looks up the selected row's Id here, so a row whose
        /// id is absent cannot be focused.
        /// </summary>
        private readonly Dictionary<long, Room> _ambientes = new Dictionary<long, Room>();
        private readonly Dictionary<long, FloorInfo> _pisos =
            new Dictionary<long, FloorInfo>();

        private List<FloorArea> _lista =
            new List<FloorArea>();
        private List<FamilyTypeInfo> _tipos =
            new List<FamilyTypeInfo>();

        public SumiderosWindow(UIApplication uiApp, Document doc)
        {
            InitializeComponent();
            WindowConfigService.Attach(this, "LstAmbientes");
            _uiApp = uiApp;
            _doc = doc;

            var criterio = new ClearanceSettings();
            TxtFuente.Text = criterio.Fuente;
            TxtHolguraMuro.Text = Numero(criterio.HolguraMuroM);
            TxtHolguraAparato.Text = Numero(criterio.HolguraAparatoM);

            // Setting the clearance boxes above already raised TextChanged while _listo was false,
            // so Calcular returned early. Here the data is loaded first, then the gate is opened,
            // and only then is the first plan computed.
            Loaded += (_, _) =>
            {
                Cargar();
                _listo = true;
                Calcular();
            };
        }

        private FamilyTypeInfo TipoActual => CmbFamilia.SelectedItem as FamilyTypeInfo;

        /// <summary>
        /// Rebuilt from the text boxes on each call. Unreadable or negative input falls back to
        /// 0.15 m wall and 0.30 m appliance clearance.
        /// </summary>
        private ClearanceSettings Criterio() => new ClearanceSettings
        {
            HolguraMuroM = LeerDecimal(TxtHolguraMuro.Text, 0.15),
            HolguraAparatoM = LeerDecimal(TxtHolguraAparato.Text, 0.30)
        };

        private void Calcular()
        {
            if (!_listo) return;
            _preview = FixtureLayout.BuildPlans(_lista, Criterio());
            Refrescar();
        }

        private void Refrescar()
        {
            var p = _preview;
            if (p == null) return;

            // Remembers the selected room id so the selection survives replacing ItemsSource. A
            // value of 0 means nothing was selected.
            var seleccion = (LstAmbientes.SelectedItem as FilaSumidero)?.Id ?? 0;
            // Plans are matched to areas by object identity, so a plan is found only if Planificar
            // returned the same FloorArea instance held in _lista. An area without a plan gets a
            // row showing only "—".
            var filas = _lista.Select(a => Fila(a, p.Planes.FirstOrDefault(x => ReferenceEquals(x.Ambiente, a)))).ToList();
            LstAmbientes.ItemsSource = filas;
            if (seleccion != 0) LstAmbientes.SelectedItem = filas.FirstOrDefault(f => f.Id == seleccion);

            TxtPorColocar.Text = p.PorColocar.ToString(CultureInfo.CurrentCulture);
            TxtBajo.Text = p.PorPuntoBajo.Count().ToString(CultureInfo.CurrentCulture);
            TxtEsquina.Text = p.PorEsquina.Count().ToString(CultureInfo.CurrentCulture);
            // Title shows marked rooms against the total, for example 3 of 8.
            TxtTablaTitulo.Text = string.Format(Localization.Lang.Get("Sum_TablaCuenta"), _lista.Count(a => a.Marcado), _lista.Count);
            Estado(p);
        }

        private FilaSumidero Fila(FloorArea ambiente, PlacementCandidate plan)
        {
            var fila = new FilaSumidero
            {
                Ambiente = ambiente,
                Nombre = string.IsNullOrWhiteSpace(ambiente.Numero) ? ambiente.Nombre : ambiente.Numero + " · " + ambiente.Nombre,
                Nivel = ambiente.Nivel,
                Area = ambiente.AreaM2.ToString("0.0", CultureInfo.CurrentCulture)
            };

            if (plan == null) { fila.Origen = "—"; return fila; }

            // When there is no placement origin, the row shows the reason instead: no room
            // outline, or no free spot.
            fila.Origen = plan.Origen switch
            {
                PlacementOrigin.PuntoBajo => Localization.Lang.Get("Sum_OrigenBajo"),
                PlacementOrigin.EsquinaLibre => Localization.Lang.Get("Sum_OrigenEsquina"),
                PlacementOrigin.CentroLibre => Localization.Lang.Get("Sum_OrigenCentro"),
                _ => plan.Motivo == PlacementReason.SinContorno ? Localization.Lang.Get("Sum_MotivoSinContorno") : Localization.Lang.Get("Sum_MotivoSinSitio")
            };
            fila.Desnivel = plan.Coloca ? Milimetros(plan.DesnivelM) : "";
            fila.Muro = plan.Coloca ? Metros(plan.HolguraMuroM) : "";
            // Distances of 1e6 m or more leave the appliance column blank.
            fila.Aparato = plan.Coloca && plan.DistanciaAparatoM < 1e6
                ? Metros(plan.DistanciaAparatoM) : "";
            fila.Aviso = plan.SobreAparato ? Localization.Lang.Get("Sum_MotivoAparato") : "";
            return fila;
        }

        private void Estado(PlacementSet p)
        {
            // Disabled up front so every early return leaves the button off. The checks run in
            // order, and only the first one that fails sets the tooltip.
            BtnColocar.IsEnabled = false;
            if (_lista.Count == 0)
            {
                BtnColocar.ToolTip = Localization.Lang.Get("Sum_SinAmbientes");
                return;
            }
            if (TipoActual == null)
            {
                BtnColocar.ToolTip = Localization.Lang.Get("Sum_SinFamiliasCargadas");
                return;
            }
            if (!TipoActual.Soportada)
            {
                BtnColocar.ToolTip = string.Format(Localization.Lang.Get("Ilu_ColocacionNoSoportada"), TipoActual.ModoRevit);
                return;
            }
            if (_lista.All(a => !a.Marcado))
            {
                BtnColocar.ToolTip = Localization.Lang.Get("Sum_SinHumedos");
                return;
            }
            if (!p.Valido)
            {
                BtnColocar.ToolTip = Localization.Lang.Get("Sum_SinPuntos");
                return;
            }
            BtnColocar.IsEnabled = true;
            BtnColocar.ToolTip = null;
        }

        private void Marcado_Cambiado(object sender, RoutedEventArgs e) => Calcular();
        private void Receta_Cambio(object sender, TextChangedEventArgs e) => Calcular();

        private void Familia_Cambiada(object sender, SelectionChangedEventArgs e)
        {
            // The family choice does not enter the plan, so only the button state is re-evaluated.
            // It is guarded because the combo can change before any plan exists.
            if (_preview != null) Estado(_preview);
        }

        private void BtnRecargar_Click(object sender, RoutedEventArgs e)
        {
            // Reload, then recompute. Unlike the Loaded path, the _listo gate is already open
            // here.
            Cargar();
            Calcular();
        }

        private void LstAmbientes_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Enfocar();
        private void LstAmbientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => BtnZoom.IsEnabled = LstAmbientes.SelectedItem is FilaSumidero;
        private void BtnZoom_Click(object sender, RoutedEventArgs e) => Enfocar();

        /// <summary>Lee los ambientes, sus pisos y los tipos de sumidero del modelo.</summary>
        private void Cargar()
        {
            _ambientes.Clear();
            _pisos.Clear();
            using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
            {
                _lista = DrainLocator.ReadAreas(_doc, _ambientes, _pisos);
                _tipos = DrainLocator.ListTypes(_doc);
            }
            CmbFamilia.ItemsSource = _tipos;
            CmbFamilia.SelectedIndex = _tipos.Count > 0 ? 0 : -1;
        }

        /// <summary>Coloca los sumideros del plan en una transacción, los selecciona y recalcula.</summary>
        private void BtnColocar_Click(object sender, RoutedEventArgs e)
        {
            if (_preview == null || TipoActual == null) return;
            Electrical.Catalog.PlacementReport reporte;
            using (var t = new Transaction(_doc, Localization.Lang.Get("Sum_Title")))
            {
                t.Start();
                reporte = DrainLocator.Place(_doc, TipoActual, _preview.Planes);
                t.Commit();
            }
            Log.Info("CmdColocarSumideros: " + reporte.Colocadas + " colocados, " + reporte.Fallidas + " fallidos");
            VentanaRevit.Seleccionar(_uiApp, reporte.Nuevas);
            Calcular();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void Enfocar()
        {
            if (!(LstAmbientes.SelectedItem is FilaSumidero f)) return;
            if (!_ambientes.TryGetValue(f.Id, out var room)) return;
            VentanaRevit.Enfocar(_uiApp, new List<ElementId> { room.Id });
        }

        private static string Numero(double v) => v.ToString("0.00", CultureInfo.CurrentCulture);
        private static string Metros(double m) => m.ToString("0.00", CultureInfo.CurrentCulture) + " m";
        /// <summary>
        /// Input is in metres, so 0.012 becomes "12 mm".
        /// </summary>
        private static string Milimetros(double m) => (m * 1000).ToString("0", CultureInfo.CurrentCulture) + " mm";

        private static double LeerDecimal(string texto, double porDefecto)
        {
            // The current culture is tried first and the invariant culture second. Text that is
            // negative or unparsable under both yields porDefecto, so "abc" in the wall box gives
            // 0.15.
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) && v >= 0) return v;
            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0 ? v : porDefecto;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
