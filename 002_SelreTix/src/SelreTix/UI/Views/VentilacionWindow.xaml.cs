/*
 * Plans drainage venting per fixture under the region chosen in CmbNorma and shows the plan as a
 * table plus counters. The constructor fills the region and pipe-type combos, and on Loaded the
 * window calls Leer, then Recalcular. Candidatos keeps the stacks within a fixture's allowed
 * distance, builds the drain route to each one and caches it under Clave. TrabajoDe later reuses a
 * cached route for a stack connection, or builds a route up to the vent height for an own vent,
 * filling _trabajos. Refrescar renders _preview and enables Aplicar only when work exists.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Layout;
using CompletenessCheck;
using DrainVent;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;
using PlanState = DrainVent.VentStatus;
using SetbackOrigin = DrainVent.OpeningCategory;
using Fixture = DrainVent.Fixture;
using UnresolvedReason = DrainVent.ReasonCode;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Ventana del diseño de ventilación de la instalación por recorrido.
    ///
    /// Muestra el plan — qué va en cada stack, qué necesita venteo propio y hasta qué cota y qué ya
    /// queda ventilado — según la normativa elegida.
    /// </summary>
    public partial class VentilacionWindow
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly List<Fixture> _aparatos = new();
        /// <summary>
        /// Maps a fixture's numeric Id to its ElementId; a fixture missing here gets no candidates
        /// and no work.
        /// </summary>
        private readonly Dictionary<long, ElementId> _indice = new();

        private readonly List<Stack> _stacks = new();

        /// <summary>Matemática de cada plan, guardada al calcular para que aplicarlo no lo rehaga.</summary>
        private List<(VentPlan Plan, RouteAnalysis Desague, List<RouteSegment> Ramal)> _trabajos = new();

        /// <summary>
        /// True while the constructor fills the combos; setting CmbNorma.SelectedIndex raises
        /// Campo_Cambiado before this is cleared.
        /// </summary>
        private bool _iniciando = true;
        /// <summary>
        /// Last computed plan set; Refrescar does nothing while it is null.
        /// </summary>
        private VentPlanSet? _preview;

        public VentilacionWindow(UIApplication uiApp, Document doc)
        {
            InitializeComponent();
            WindowConfigService.Attach(this, new[] { "CmbTipo" });
            _uiApp = uiApp;
            _doc = doc;

            var normas = SizingTables.GetRegionOptions();
            CmbNorma.ItemsSource = normas.Select(n => n.Nombre).ToList();
            Region por = SizingTables.ActiveStandard();
            // If the default region is not among the options, FindIndex returns -1 and the first
            // option is selected instead.
            int indice = normas.FindIndex(n => n.Region == por);
            CmbNorma.SelectedIndex = indice >= 0 ? indice : 0;

            CmbTipo.ItemsSource = PipeConnectorHelpers.ListarTiposTuberia(doc);
            // With no pipe types in the document, CmbTipo is left with no selection.
            if (CmbTipo.Items.Count > 0) CmbTipo.SelectedIndex = 0;

            _iniciando = false;

            Loaded += (_, _) => { Leer(); Recalcular(); };
        }

        /// <summary>Normativa elegida.</summary>
        private Region Region
        {
            get
            {
                var normas = SizingTables.GetRegionOptions();
                int i = CmbNorma.SelectedIndex;
                // Any index outside the list, such as -1 when nothing is selected, falls back to
                // CentroamericaRD.
                return i < 0 || i >= normas.Count ? Region.CentroamericaRD : normas[i].Region;
            }
        }

        /// <summary>
        /// The criteria are rebuilt on every call, so they always follow the region currently
        /// selected.
        /// </summary>
        private VentSettings Criterio() => new()
        {
            Distancias = SizingTables.GetDrainRules(Region),
            DiametroMinimoMm = SizingTables.GetMinimumDepth(Region)
        };

        /// <summary>Stacks a los que cada aparato llegaría, con la ruta ya calculada para reutilizarla.</summary>
        private IReadOnlyList<Stack> Candidatos(Fixture aparato, VentSettings criterio,
            Dictionary<long, (RouteAnalysis Red, List<RouteSegment> Ruta)> rutas)
        {
            var salida = new List<Stack>();
            var limite = VentSizing.Para(criterio.Distancias, aparato.DiametroDesagueMm);
            // A drain diameter with no entry in the distance rules yields no candidate stacks.
            if (limite == null) return salida;

            if (!_indice.TryGetValue(aparato.Id, out ElementId id)) return salida;

            // Straight-line distance filters the stacks, nearest first; with a 1.5 m limit, stacks
            // at 1.0 m and 2.0 m leave only the first.
            foreach (var stack in _stacks
                         .Where(s => aparato.Punto.DistanceTo(s.Punto) <= limite.DistanciaMaxM)
                         .OrderBy(s => aparato.Punto.DistanceTo(s.Punto)))
            {
                RouteAnalysis? red = PipeConnectorHelpers.ConstruirRed(_doc, id, ElementIdConverter.ToElementId(stack.Id));
                // Stacks with no drain network or an empty route are skipped, so a fixture may
                // have fewer candidates than nearby stacks.
                if (red == null) continue;

                List<RouteSegment> ruta = RouteBuilder.BuildRouteSegments(red, red.CotaSugeridaM);
                if (ruta.Count == 0) continue;

                // A new Stack carries the measured run length, leaving the entry in _stacks
                // unchanged.
                salida.Add(new Stack
                {
                    Id = stack.Id,
                    Nombre = stack.Nombre,
                    Punto = stack.Punto,
                    DiametroMm = stack.DiametroMm,
                    RecorridoM = PipeConnectorHelpers.Longitud(ruta)
                });
                // Caching the network and route lets TrabajoDe reuse them instead of rebuilding
                // the route.
                rutas[Clave(aparato.Id, stack.Id)] = (red, ruta);
            }

            return salida;
        }

        /// <summary>
        /// Combines both ids into one key: fixture 2 with stack 5 gives 2 × 2^32 + 5 = 8589934597.
        /// </summary>
        private static long Clave(long aparato, long stack) => (aparato << 32) ^ (stack & 0xFFFFFFFFL);

        private (VentPlan Plan, RouteAnalysis Desague, List<RouteSegment> Ramal)? TrabajoDe(
            VentPlan plan,
            Dictionary<long, (RouteAnalysis Red, List<RouteSegment> Ruta)> rutas)
        {
            var aparato = plan.Aparato;
            // Plans without a fixture produce no work item.
            if (aparato == null) return null;

            if (plan.Estado == PlanState.ConectaAStack && plan.Stack != null)
                return rutas.TryGetValue(Clave(aparato.Id, plan.Stack.Id), out var t) ? (plan, t.Red, t.Ruta) : null;

            // Already-vented, indirect and unresolved plans produce no work.
            if (plan.Estado != PlanState.VenteoPropio) return null;

            if (!_indice.TryGetValue(aparato.Id, out ElementId id)) return null;
            RouteAnalysis? red = PipeConnectorHelpers.ConstruirRed(_doc, id, plan.AlturaVenteoM);
            if (red == null) return null;

            List<RouteSegment> ruta = RouteBuilder.BuildRouteSegments(red, plan.AlturaVenteoM);
            // Own-vent work needs a network and a non-empty route up to AlturaVenteoM; otherwise
            // null.
            return ruta.Count > 0 ? (plan, red, ruta) : null;
        }

        // ------------------------------------------------------------------
        // Interfaz
        // ------------------------------------------------------------------

        private void Refrescar()
        {
            if (_preview == null) return;

            LstAparatos.ItemsSource = _preview.Planes.Select(Fila).ToList();
            TxtAStack.Text = _preview.AStack.Count().ToString(CultureInfo.CurrentCulture);
            TxtPropios.Text = _preview.Propios.Count().ToString(CultureInfo.CurrentCulture);
            TxtIndirectos.Text = _preview.Indirectos.Count().ToString(CultureInfo.CurrentCulture);
            TxtYaVentilados.Text = _preview.YaVentilados.Count().ToString(CultureInfo.CurrentCulture);
            TxtNoResueltos.Text = _preview.Fallidos.Count().ToString(CultureInfo.CurrentCulture);
            // The table title formats the localized template with the total number of plans.
            TxtTablaTitulo.Text = string.Format(Lang.Get("Ven_TablaCuenta"), _preview.Planes.Count);

            // Aplicar stays disabled when no plan produced a work item.
            BtnAplicar.IsEnabled = _trabajos.Count > 0;
        }

        private FilaVenteo Fila(VentPlan plan)
        {
            return new FilaVenteo
            {
                Aparato = plan.Aparato?.Tipo is { Length: > 0 } t ? t : plan.Aparato?.Nombre ?? "",
                Desague = Milimetros(plan.Aparato?.DiametroDesagueMm ?? 0),
                Estado = Estado(plan),
                Recorrido = plan.Estado == PlanState.ConectaAStack
                    ? string.Format(Lang.Get("Ven_DeMax"), Metros(plan.RecorridoM), Metros(plan.DistanciaMaxM))
                    : plan.Estado == PlanState.VenteoPropio && plan.AlturaVenteoM > 0
                        ? string.Format(Lang.Get("Ven_HastaCota"), Metros(plan.AlturaVenteoM))
                        : "—",
                Venteo = plan.Crea ? Milimetros(plan.DiametroVenteoMm) : "—",
                Aviso = Aviso(plan)
            };
        }

        private static string Aviso(VentPlan plan)
        {
            // Only own-vent plans carry warnings; every other state shows an empty cell.
            if (plan.Estado != PlanState.VenteoPropio) return "";

            var avisos = new List<string>();
            if (plan.PorTerraza)
                avisos.Add(string.Format(Lang.Get("Ven_PorTerraza"), Metros(plan.SobreCubiertaM)));
            if (plan.Manda060)
                avisos.Add(string.Format(Lang.Get("Ven_PorAbertura"),
                    Metros(0.6),
                    Lang.Get(ClaveOrigen(plan.OrigenSetback))));
            if (plan.SetbackIncierto)
                avisos.Add(string.Format(Lang.Get("Ven_SetbackIncierto"),
                    Metros(3),
                    Metros(0.6)));

            // Several warnings share one cell; a terrace vent with an uncertain setback shows both
            // texts separated by " · ".
            return string.Join(" · ", avisos);
        }

        /// <summary>
        /// Any origin other than door or curtain-wall panel falls back to the window text.
        /// </summary>
        private static string ClaveOrigen(SetbackOrigin origen) => origen switch
        {
            SetbackOrigin.Puerta => "Ven_OrigenPuerta",
            SetbackOrigin.PanelMuroCortina => "Ven_OrigenPanel",
            _ => "Ven_OrigenVentana"
        };

        private static string Estado(VentPlan plan) => plan.Estado switch
        {
            PlanState.YaVentilado => Lang.Get("Ven_EstadoYaVentilado"),
            PlanState.ConectaAStack => Lang.Get("Ven_EstadoStack"),
            PlanState.VenteoPropio => Lang.Get(plan.DiametroFueraDeTabla ? "Ven_EstadoPropioAviso" : "Ven_EstadoPropio"),
            PlanState.DescargaIndirecta => Lang.Get("Ven_EstadoIndirecta"),
            _ => Lang.Get(plan.Motivo switch
            {
                UnresolvedReason.SinDiametro => "Ven_MotivoSinDiametro",
                UnresolvedReason.SinRecorrido => "Ven_MotivoSinRecorrido",
                _ => "Ven_EstadoNoResoluble"
            })
        };

        /// <summary>
        /// Two decimals in the current culture: 1.5 becomes "1.50 m", or "1,50 m" where comma is
        /// the decimal separator.
        /// </summary>
        private static string Metros(double m) => m.ToString("0.00", CultureInfo.CurrentCulture) + " m";

        /// <summary>
        /// Zero or negative values show "—"; 110.4 becomes "110 mm".
        /// </summary>
        private static string Milimetros(double mm) =>
            mm <= 0 ? "—" : mm.ToString("0", CultureInfo.CurrentCulture) + " mm";

        // ------------------------------------------------------------------
        // Eventos
        // ------------------------------------------------------------------

        /// <summary>Lee del modelo los aparatos sanitarios y los montantes.</summary>
        private void Leer()
        {
            _aparatos.Clear();
            _indice.Clear();
            _stacks.Clear();
            _aparatos.AddRange(PipeConnectorHelpers.LeerAparatos(_doc, _indice));
            _stacks.AddRange(PipeConnectorHelpers.LeerStacks(_doc));
        }

        /// <summary>Rehace el plan con la norma elegida y guarda el trabajo de cada aparato.</summary>
        private void Recalcular()
        {
            if (_iniciando) return;
            var criterio = Criterio();
            var rutas = new Dictionary<long, (RouteAnalysis Red, List<RouteSegment> Ruta)>();
            _preview = VentSizing.Ventilar(_aparatos, a => Candidatos(a, criterio, rutas), criterio);
            _trabajos = _preview.Planes.Select(p => TrabajoDe(p, rutas)).Where(t => t != null).Select(t => t!.Value).ToList();
            Refrescar();
        }

        /// <summary>
        /// Dibuja cada trabajo con el tipo elegido: el ramal hasta el montante o el venteo propio
        /// hasta su cota, con el diámetro del venteo.
        /// </summary>
        private void BtnAplicar_Click(object sender, RoutedEventArgs e)
        {
            if (CmbTipo.SelectedItem is not TypeOption tipo)
            {
                MessageBox.Show(Lang.Get("Ven_SinTipo"), Lang.Get("Ven_Title"));
                return;
            }
            int aparatos = 0, tramos = 0, distintos = 0;
            using (var t = new Transaction(_doc, Lang.Get("Ven_TxVentilar")))
            {
                t.Start();
                foreach (var (plan, desague, ramal) in _trabajos)
                {
                    CreationReport informe = RouteBuilder.CreateRoute(_doc, desague, ramal, tipo.Id);
                    if (informe.TramosCreados > 0) aparatos++;
                    tramos += informe.TramosCreados;
                    if (plan.Estado != PlanState.VenteoPropio) continue;
                    foreach (var tubo in PipeConnectorHelpers.FijarDiametro(_doc, informe.Creados, plan.DiametroVenteoMm))
                    {
                        distintos++;
                        Log.Warn(string.Format(Lang.Get("Ven_DiametroDetalle"), tubo.Id.Value, Milimetros(plan.DiametroVenteoMm), Milimetros(tubo.Diameter * 304.8)));
                    }
                }
                if (t.Commit() != TransactionStatus.Committed)
                {
                    MessageBox.Show(Lang.Get("Ven_TxFallo"), Lang.Get("Ven_Title"));
                    return;
                }
            }
            string texto = tramos == 0 ? Lang.Get("Ven_NoCreo") : string.Format(Lang.Get("Ven_Hecho"), aparatos, tramos);
            if (distintos > 0) texto += "\n" + string.Format(Lang.Get("Ven_DiametrosDistintos"), distintos);
            MessageBox.Show(texto, Lang.Get("Ven_Title"));
            Leer();
            Recalcular();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void Campo_Cambiado(object sender, SelectionChangedEventArgs e) => Recalcular();

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>Fila de la tabla del plan de venteo.</summary>
    public sealed class FilaVenteo
    {
        /// <summary>
        /// Each property is bound by name from a GridView column, and all start empty so unset
        /// cells appear blank.
        /// </summary>
        public string Aparato { get; set; } = "";
        public string Desague { get; set; } = "";
        public string Estado { get; set; } = "";
        public string Recorrido { get; set; } = "";
        public string Venteo { get; set; } = "";
        public string Aviso { get; set; } = "";
    }
}
