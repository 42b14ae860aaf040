/*
 * Drives the water-supply check. Fixtures are grouped into type rows, and the catalogue entry
 * picked for each type sets the flow units of every fixture of that type. A chosen origin element
 * anchors the pipe network, and the calculated run is shown as segment rows plus a verdict line.
 * Type rows, fixtures and origin are shared state. PorId always re-applies the type choices before
 * the network is built, so edits in the type grid reach the calculation with no separate sync
 * step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI.Selection;
using SelreTix.Helpers;
using SelreTix.Localization;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    /// <summary>Instalaciones Sanitarias — suministro de agua: tipos de aparato, coeficientes y red.</summary>
    public partial class HidraulicaWindow : Window
    {
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Every fixture read for the calculation. Asignar overwrites each one's flow units and
        /// catalogue label in place, so these objects track the latest type-row choices.
        /// </summary>
        private readonly List<Fixture> _aparatos = new();
        private readonly Dictionary<long, Autodesk.Revit.DB.ElementId> _indice = new();
        private readonly List<FixtureLoad> _catalogo = new();
        /// <summary>
        /// One row per fixture type. Its Asignado entry, or null, is the only source of the flow
        /// units given to fixtures of that type.
        /// </summary>
        private List<FilaTipoAparato> _tipos = new();
        /// <summary>
        /// Rebuilt from the network's materials each time the origin is shown, and bound to
        /// GrdCoef.
        /// </summary>
        private List<FilaCoeficiente> _coeficientes = new();
        /// <summary>
        /// InvalidElementId means no origin has been chosen. MostrarOrigen and Refrescar both test
        /// against it.
        /// </summary>
        private Autodesk.Revit.DB.ElementId _origen = Autodesk.Revit.DB.ElementId.InvalidElementId;

        public HidraulicaWindow(Autodesk.Revit.UI.UIApplication uiApp, Autodesk.Revit.DB.Document doc)
        {
            InitializeComponent();
            WindowConfigService.Attach(this, "GrdTipos");
            _uiApp = uiApp;
            _doc = doc;
            // Index 0 is the tank option and index 1 the valve option; Alimentacion depends on
            // this order.
            CmbAlimentacion.ItemsSource = new[] { Lang.Get("Hid_Tanque"), Lang.Get("Hid_Valvula") };
            CmbAlimentacion.SelectedIndex = 0;
            // Reading is deferred to Loaded so the controls exist and are laid out before Leer
            // fills them.
            Loaded += (_, _) => Leer();
        }

        /// <summary>
        /// Always private usage; no control feeds this value.
        /// </summary>
        private UsageKind Uso =>
            UsageKind.Privado;

        /// <summary>
        /// Any index other than 1, including -1 when nothing is selected, falls back to tank
        /// supply.
        /// </summary>
        private SupplyKind Alimentacion =>
            CmbAlimentacion.SelectedIndex == 1
                ? SupplyKind.Valvula
                : SupplyKind.Tanque;

        /// <summary>
        /// With no origin, only the placeholder text is set and GrdCoef keeps its previous rows.
        /// </summary>
        private void MostrarOrigen()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                if (_origen == Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    TxtOrigen.Text = Lang.Get("Hid_SinOrigen");
                    return;
                }
                // If the origin element no longer resolves, the placeholder is shown, but the
                // network is still built from the stored id.
                TxtOrigen.Text = _doc.GetElement(_origen)?.Name ?? Lang.Get("Hid_SinOrigen");
                // PorId re-applies the type choices first, so the network gets current flow units
                // and only the fixtures PorId keeps.
                var red = SupplyCalculator.Construir(_doc, _origen, PorId());
                // Each material becomes a fresh row, so coefficients typed before a rebuild are
                // discarded.
                _coeficientes = SupplyCalculator.GetMaterialNames(red)
                    .Select(m => new FilaCoeficiente { Material = m }).ToList();
                GrdCoef.ItemsSource = _coeficientes;
            }
        }

        /// <summary>Mapa id → aparato, con el gasto resuelto del catálogo editable.</summary>
        private Dictionary<long, Fixture> PorId()
        {
            // Refreshed first so that both the filter and the returned fixtures carry the current
            // catalogue values.
            Asignar();
            // ToDictionary throws on a repeated Id, so kept fixtures must have unique ids.
            return _aparatos.Where(a => a.Asignado).ToDictionary(a => a.Id, a => a);
        }

        private void Asignar()
        {
            // Type names match case-insensitively in the current culture. Two rows that differ
            // only in case make ToDictionary throw.
            var gastoPorTipo = _tipos.ToDictionary(
                t => t.Tipo, t => t.Asignado, System.StringComparer.CurrentCultureIgnoreCase);
            foreach (var a in _aparatos)
            {
                if (gastoPorTipo.TryGetValue(a.Tipo, out var entrada) && entrada != null)
                {
                    a.UnidadesGasto = entrada.Total;   // lo que aparezca en el cálculo es lo que el catálogo editable dice
                    a.CatalogoEtiqueta = entrada.Etiqueta;
                }
                else
                {
                    // A type with no row or no chosen entry gives zero units and an empty label,
                    // so values from an earlier choice never linger.
                    a.UnidadesGasto = 0;
                    a.CatalogoEtiqueta = "";
                }
            }
        }

        /// <summary>
        /// Calculation needs both an origin and at least one type row. The tooltip explains only
        /// the missing-origin case.
        /// </summary>
        private void Refrescar()
        {
            bool falta = _origen == Autodesk.Revit.DB.ElementId.InvalidElementId;
            BtnCalcular.IsEnabled = !falta && _tipos.Count > 0;
            BtnCalcular.ToolTip = falta ? Lang.Get("Hid_FaltaOrigen") : null;
        }

        /// <summary>
        /// CellEditEnding fires before the edit is committed, and refreshing items during an edit
        /// is not allowed, so the refresh is queued on the dispatcher to run afterwards.
        /// </summary>
        private void GrdTipos_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e) =>
            Dispatcher.BeginInvoke(new System.Action(() => { GrdTipos.Items.Refresh(); Refrescar(); }));

        private void Campo_Cambiado(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Refrescar();

        /// <summary>
        /// If either result is null, nothing is changed and the previous display stays. Otherwise
        /// the segment list, worst point, final pressure and verdict are filled in.
        /// </summary>
        private void Mostrar(PipeRun? prev,
            PipeRun2? ruta, int rutas)
        {
            if (prev == null || ruta == null) return;
            LstTramos.ItemsSource = prev.Tramos.Select(Fila).ToList();
            TxtTramosTitulo.Text = string.Format(Lang.Get("Hid_TramosCuenta"), prev.Tramos.Count);
            // Shows the worst point's fixture type and its run length in metres, to one decimal.
            TxtPeor.Text = string.Format(Lang.Get("Hid_PeorPunto"),
                ruta.Aparato?.Tipo ?? "", ruta.LargoM.ToString("0.0", CultureInfo.CurrentCulture));
            TxtPresionFinal.Text = prev.PresionFinalM.HasValue
                ? prev.PresionFinalM.Value.ToString("0.00", CultureInfo.CurrentCulture) + " m" : "—";

            var veredicto = new List<string>();
            if (!prev.PresionFinalM.HasValue) veredicto.Add(Lang.Get("Hid_SinPresion"));
            else veredicto.Add(prev.PresionSuficiente
                ? string.Format(Lang.Get("Hid_PresionOk"), 2d)
                : string.Format(Lang.Get("Hid_PresionCorta"), 2d));
            // Each count adds a message only when nonzero, so a fully passing run shows just the
            // pressure line. Messages are joined with a middle dot.
            int rev = prev.EnRevision.Count();
            if (rev > 0) veredicto.Add(string.Format(Lang.Get("Hid_EnRevision"), rev));
            int sinC = prev.SinC.Count();
            if (sinC > 0) veredicto.Add(string.Format(Lang.Get("Hid_SinC"), sinC));
            int alta = prev.ConVelocidadAlta.Count();
            if (alta > 0) veredicto.Add(string.Format(Lang.Get("Hid_VelAlta"), alta));
            int baja = prev.ConVelocidadBaja.Count();
            if (baja > 0) veredicto.Add(string.Format(Lang.Get("Hid_VelBaja"), baja));
            TxtVeredicto.Text = string.Join(" · ", veredicto);
        }

        /// <summary>
        /// Missing numbers show as a dash. A flow under review, or a missing C coefficient,
        /// replaces the figure with a localized note. The velocity gets an up arrow when high and a
        /// down arrow when low; high wins if both flags are set.
        /// </summary>
        private static FilaTramoHid Fila(SegmentCalculation r) => new()
        {
            Tramo = r.Tramo?.Nombre ?? "",
            Ug = r.Tramo?.UnidadesAcumuladas.ToString("0.##", CultureInfo.CurrentCulture) ?? "0",
            Caudal = r.CaudalEnRevision ? Lang.Get("Hid_Revision")
                : Numero(r.CaudalLs, "0.000", " L/s"),
            Diametro = Numero(r.Tramo?.DiametroMm, "0", " mm"),
            Velocidad = r.VelocidadMs.HasValue
                ? r.VelocidadMs.Value.ToString("0.00", CultureInfo.CurrentCulture) + " m/s"
                  + (r.VelocidadAlta ? " ↑" : r.VelocidadBaja ? " ↓" : "")
                : "—",
            Perdida = r.SinCoeficienteC ? Lang.Get("Hid_FaltaC") : Numero(r.PerdidaM, "0.000", " m"),
            Presion = Numero(r.PresionFinM, "0.00", " m"),
        };

        /// <summary>
        /// Example: 0.1234 with "0.000" and " L/s" gives 0.123 L/s in a period-decimal culture;
        /// null gives a dash.
        /// </summary>
        private static string Numero(double? v, string formato, string sufijo) =>
            v.HasValue ? v.Value.ToString(formato, CultureInfo.CurrentCulture) + sufijo : "—";

        /// <summary>
        /// The current culture is tried before the invariant one, and the first that accepts the
        /// text wins. Text neither accepts returns porDefecto.
        /// </summary>
        private static double LeerDecimal(string texto, double porDefecto)
        {
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) return v;
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return porDefecto;
        }

        /// <summary>
        /// Lee los aparatos sanitarios del modelo y los agrupa por tipo; cada tipo arranca con el
        /// aparato normativo que mejor encaja con su nombre.
        /// </summary>
        private void Leer()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                _catalogo.Clear();
                _catalogo.AddRange(PlumbingNorms.FixtureFlowsFor(Uso));
                _aparatos.Clear();
                _indice.Clear();
                foreach (Fixture a in SupplyCalculator.ReadFixtures(_doc))
                {
                    _aparatos.Add(a);
                    _indice[a.Id] = new Autodesk.Revit.DB.ElementId(a.Id);
                }
                _tipos = _aparatos.GroupBy(a => a.Tipo, System.StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => new FilaTipoAparato { Tipo = g.Key, Cantidad = g.Count(), Asignado = SupplyCalculator.MatchFixture(g.Key, _catalogo) })
                    .OrderBy(t => t.Tipo, System.StringComparer.CurrentCultureIgnoreCase).ToList();
                ColAsignado.ItemsSource = _catalogo;
                ColAsignado.DisplayMemberPath = nameof(FixtureLoad.Etiqueta);
                ColAsignado.SelectedItemBinding = new System.Windows.Data.Binding(nameof(FilaTipoAparato.Asignado));
                GrdTipos.ItemsSource = _tipos;
                TxtTiposTitulo.Text = string.Format(Lang.Get("Hid_TiposCuenta"), _tipos.Count);
            }
            MostrarOrigen();
            Refrescar();
        }

        /// <summary>Pide en el modelo la tubería de origen del cálculo.</summary>
        private void BtnOrigen_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            try
            {
                _origen = _uiApp.ActiveUIDocument.Selection.PickObject(ObjectType.Element, Lang.Get("Hid_PideOrigen")).ElementId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
            finally
            {
                Show();
            }
            MostrarOrigen();
            Refrescar();
        }

        /// <summary>Calcula la red desde el origen y muestra el punto más desfavorable.</summary>
        private void BtnCalcular_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                List<PipeRun2> red = SupplyCalculator.Construir(_doc, _origen, PorId());
                var proyecto = new PlumbingProject { Alimentacion = Alimentacion, PresionEntradaM = LeerDecimal(TxtPresion.Text, 0) };
                foreach (FilaCoeficiente f in _coeficientes)
                {
                    double c = LeerDecimal(f.Coefficient, 0);
                    if (c > 0) proyecto.CoeficienteC[f.Material] = c;
                }
                var peor = SupplyCalculator.PeorPunto(red, proyecto);
                if (peor == null)
                {
                    TxtVeredicto.Text = Lang.Get("Hid_SinRed");
                    return;
                }
                Mostrar(peor.Value.Calculo, peor.Value.Ruta, red.Count);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
