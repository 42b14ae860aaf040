/*
 * Turns a lighting recipe for one room into a layout plan, shows it on the canvas and decides
 * whether the Colocar button is enabled. The constructor reads the room outline, obstacles and
 * ceilings once. Every recipe change goes through Recalcular, which asks LayoutSolver for a new
 * plan, matches its points to ceilings and calls Refrescar. Canvas edits come back through events
 * that push undo snapshots and re-check the edited plan. All methods share _preview as the single
 * current plan, and _listo blocks any recalculation until the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using CompletenessCheck;
using Electrical.Catalog;
using Zone = Electrical.Catalog.Zone;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Receta y revisión de PLAFONES: la ventana recoge datos, dibuja el plano
    /// y coloca las familias seleccionadas.
    /// </summary>
    public partial class ColocarIluminariasWindow : Window
    {
        /// <summary>Un ambiente no se llena de cientos de plafones: más parece
        /// que la receta está mal puesta que que sea deliberado.</summary>
        private const int CANTIDAD_MAXIMA = 200;

        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly Room _ambiente;
        /// <summary>
        /// Outline, obstacles and ceilings are captured only here; neither recalculation nor the
        /// reload button reads them again.
        /// </summary>
        private readonly Footprint _contorno;
        private readonly List<Zone> _obstaculos;
        private readonly CeilingSet _techos;
        /// <summary>
        /// Holds earlier LayoutPlan snapshots, pushed before a canvas edit and before a
        /// recalculation overwrites a hand-edited plan.
        /// </summary>
        private readonly UndoHistory _historial = new UndoHistory();

        /// <summary>
        /// The plan every method reads and paints; null means there is nothing valid to show.
        /// </summary>
        private LayoutPlan _preview;
        private PlacementResult _anfitriones;
        private List<PlacementSpec> _tipos = new List<PlacementSpec>();
        /// <summary>
        /// Stays false until Loaded, and Recalcular and Acotar_Cambiado return early while it is.
        /// </summary>
        private bool _listo;

        public ColocarIluminariasWindow(UIApplication uiApp, Room ambiente)
        {
            InitializeComponent();
            SelreTix.Helpers.WindowConfigService.Attach(this);

            _ambiente = ambiente;
            _uiApp = uiApp;
            // With no active UI document, _doc is null, so obstacles and ceilings become empty
            // collections and no families are loaded.
            _doc = uiApp.ActiveUIDocument?.Document;
            _contorno = PlacementGeometry.ContornoEn(ambiente);
            _obstaculos = _doc == null ? new List<Zone>() : PlacementGeometry.GetObstacles(_doc, ambiente);
            _techos = _doc == null ? new CeilingSet() : PlacementGeometry.GetRoomCeilings(_doc, ambiente);

            TxtTitulo.Text = String.Format(
                CultureInfo.CurrentCulture, Lang.Get("Ilu_TituloAmbiente"),
                PlacementGeometry.GetRoomLabel(ambiente));

            // Setting these texts raises TextChanged, which calls Recalcular; that returns at once
            // because _listo is still false.
            TxtDistancia.Text = Numero(PlacementGeometry.GetClearance(ambiente));
            TxtRetiro.Text = Numero(0.5);

            // Uses the lowest ceiling as the mounting height, so ceilings at 2.60 m and 2.40 m
            // give 2.40; the room height applies only when there are no ceilings.
            double altura = _techos.Cuantos > 0
                ? _techos.Planta.Min(t => t.AlturaM)
                : PlacementGeometry.GetRoomHeight(ambiente);
            TxtMontaje.Text = Numero(altura) + " m";
            TxtTecho.Text = DescribirTechos();

            // Selecting index 0 fires SelectionChanged, which also hits the same early return
            // before Loaded.
            CargarFamilias();

            // Cambiando fires before the edit, so the pushed snapshot is the pre-edit plan that
            // Deshacer later restores.
            Lienzo.Cambiando += (_, _) => _historial.Push(_preview);
            Lienzo.Cambiado += (_, _) => TrasEdicion();
            Lienzo.DeshacerPedido += (_, _) => Deshacer();

            // El plano se calcula cuando ya hay tamaño: un Canvas en 0×0 no
            // deja calcular nada y la distribución sería la del vacío.
            Loaded += (_, _) =>
            {
                _listo = true;
                // The checkbox state is copied here because Acotar_Cambiado ignores changes made
                // before load.
                Lienzo.Acotar = ChkAcotar.IsChecked == true;
                Recalcular();
            };
        }

        private void CargarFamilias()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
              // With no document the combo gets no items, so TipoActual stays null and Estado
              // reports that no families are loaded.
              if (_doc == null) return;
              _tipos = PlacementGeometry.GetLuminaireTypes(_doc);
              CmbFamilia.ItemsSource = _tipos;
              if (_tipos.Count > 0) CmbFamilia.SelectedIndex = 0;
              Lienzo.Tipos = _tipos;
            }
        }

        private string DescribirTechos()
        {
            if (_techos.Cuantos == 0) return Lang.Get("Ilu_TechoNinguno");

            // Every ceiling that is not of the false kind counts as a slab; for example, three
            // ceilings with one false one give two parts joined by " · ".
            int falsos = _techos.Planta.Count(t => t.Clase == CeilingKind.Falso);
            int losas = _techos.Cuantos - falsos;
            var partes = new List<string>();
            if (falsos > 0) partes.Add(String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_TechoFalso"), falsos));
            if (losas > 0)  partes.Add(String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_TechoLosa"), losas));
            return String.Join(" · ", partes);
        }

        private PlacementSpec TipoActual => CmbFamilia.SelectedItem as PlacementSpec;
        /// <summary>
        /// Unreadable text falls back to these defaults, so an empty quantity box yields 4 lights
        /// rather than an invalid count.
        /// </summary>
        private int Cantidad => LeerEntero(TxtCantidad.Text, 4);
        private double DistanciaMinM => LeerDecimal(TxtDistancia.Text, 1.2);
        private double RetiroM => LeerDecimal(TxtRetiro.Text, 0.5);

        /// <summary>
        /// Se llama al cambiar cualquier campo de la receta. Si ya había un
        /// plano editado a mano lo guarda antes de recalcular: no se borra en
        /// silencio lo que el usuario movió.
        /// </summary>
        private void Recalcular()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
              if (!_listo) return;

              // Without an outline the plan is cleared, the counters drop to zero and Colocar is
              // disabled with the reason.
              if (_contorno == null)
              {
                  _preview = null;
                  _anfitriones = null;
                  Lienzo.Pintar(null);
                  Contadores(null);
                  BtnColocar.IsEnabled = false;
                  BtnColocar.ToolTip = Lang.Get("Ilu_SinContorno");
                  return;
              }

              int cantidad = Cantidad;
              // Accepts 1 to 200 inclusive; for example, 0 or 201 clears the plan and the tooltip
              // cites the 200 limit.
              if (cantidad < 1 || cantidad > CANTIDAD_MAXIMA)
              {
                  _preview = null;
                  _anfitriones = null;
                  Lienzo.Pintar(null);
                  Contadores(null);
                  BtnColocar.IsEnabled = false;
                  BtnColocar.ToolTip = String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_CantidadInvalida"), CANTIDAD_MAXIMA);
                  return;
              }

              // Only hand-edited plans are pushed, so undo can bring back manual moves that the
              // new calculation is about to replace.
              if (_preview != null && _preview.Editado) _historial.Push(_preview);

              _preview = LayoutSolver.BuildLayout(
                  _contorno, _obstaculos, cantidad, DistanciaMinM, RetiroM, _techos.Planta);

              // The ceiling match is recomputed every time because it depends on the new plan's
              // points.
              _anfitriones = BuscarAnfitriones(_preview);
              Refrescar();
            }
        }

        /// <summary>Vuelve a pintar el plano y los contadores con lo que hay en
        /// pantalla, sin recalcular nada.</summary>
        private void Refrescar()
        {
            if (_preview == null) return;
            Lienzo.Tipos = _tipos;
            // 0 means no family is selected; TipoDe treats a point with TipoId 0 as using the
            // current selection.
            Lienzo.TipoPorDefecto = TipoActual == null ? 0L : ElementIdConverter.ToLongId(TipoActual.Id);
            Lienzo.Pintar(_preview);
            Contadores(_preview);
            Resumen(_preview);
            // Runs last because it reads the counts that the refreshed plan carries.
            Estado(_preview);
        }

        /// <summary>El usuario acaba de mover, apilar o borrar un plafón: la
        /// distribución deja de ser el cálculo y pasa a ser lo que se verá en
        /// obra. Se revisan los puntos que queden y se vuelve a pintar.</summary>
        private void TrasEdicion()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
              if (_preview == null) return;

              // Re-evaluates the point states against the current minimum distance before the
              // hosts are matched again.
              LayoutSolver.RefreshStates(_preview, DistanciaMinM);
              _anfitriones = BuscarAnfitriones(_preview);
              Refrescar();
            }
        }

        private void Deshacer()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
              // Pop yields null when the history is empty, and the plan then stays as it is.
              var antes = _historial.Pop();
              if (antes == null) { /* nada que deshacer */ return; }

              _preview = antes;
              _anfitriones = BuscarAnfitriones(_preview);
              Refrescar();
            }
        }

        /// <summary>Busca para cada punto el techo al que atarse. No devuelve
        /// nada si alguna luminaria no se puede colocar.</summary>
        private PlacementResult BuscarAnfitriones(LayoutPlan preview)
        {
            // Gives null when there is no document, no room or no points.
            if (_doc == null || _ambiente == null) return null;
            if (preview.Puntos.Count == 0) return null;

            // One flag per point, in the order of Puntos, so each index lines up with the points
            // passed to MatchPoints; a point whose type cannot be resolved counts as needing no
            // host.
            var exigenTecho = preview.Puntos
                .Select(p => TipoDe(p)?.NecesitaAnfitrion ?? false)
                .ToList();

            // Todo o nada SOLO ante una negativa del producto (no sabemos
            // montarla).
            bool algunaNoSoportada = preview.Puntos.Any(p => TipoDe(p)?.Soportada == false);
            // A point whose type resolves to null does not trigger this, because null == false is
            // false.
            if (algunaNoSoportada) return null;

            return PlacementGeometry.MatchPoints(preview, _techos, exigenTecho);
        }

        private PlacementSpec TipoDe(Placement p)
        {
            // Sin familia asignada usa la que el usuario tiene elegida ahora.
            if (p.TipoId == 0) return TipoActual;
            // Compares the long form of each element id; an id missing from the loaded list, for
            // example after a reload, falls back to the current selection.
            return _tipos.FirstOrDefault(t => ElementIdConverter.ToLongId(t.Id) == p.TipoId) ?? TipoActual;
        }

        private void Contadores(LayoutPlan p)
        {
            // A null plan shows zeros in all four counters.
            TxtEnPosicion.Text   = (p?.Colocables ?? 0).ToString(CultureInfo.CurrentCulture);
            TxtDesplazadas.Text  = (p?.Desplazadas ?? 0).ToString(CultureInfo.CurrentCulture);
            TxtBloqueadas.Text   = (p?.Bloqueadas ?? 0).ToString(CultureInfo.CurrentCulture);
            TxtSinAnfitrion.Text = (p?.SinAnfitrion ?? 0).ToString(CultureInfo.CurrentCulture);
        }

        private void Resumen(LayoutPlan p)
        {
            var area = p.AreaTrabajo;
            // Two decimals in the user's culture; for example, 3.5 by 2.8 shows as "3.50 × 2.80 m"
            // (or with commas), and a dash appears when there is no area.
            TxtAreaUtil.Text = area == null ? "—" : Numero(area.Ancho) + " × " + Numero(area.Alto) + " m";
            TxtMalla.Text    = p.Filas > 0 && p.Columnas > 0 ? $"{p.Filas} × {p.Columnas}" : "—";
            TxtSeparacion.Text = p.SeparacionM > 0 ? Numero(p.SeparacionM) + " m" : "—";
        }

        /// <summary>Decide qué mensaje ve el usuario y si se le puede dar a
        /// Colocar. Se chequea el peor caso de la mezcla de familias.</summary>
        private void Estado(LayoutPlan p)
        {
            // The checks run in a fixed order, and the first one that fails disables Colocar and
            // sets its tooltip; only a plan that passes all of them enables the button.
            var familia = TipoActual;
            if (familia == null)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = Lang.Get("Ilu_SinFamiliasCargadas");
                return;
            }

            // The worst case is the first point whose type is unsupported; otherwise the selected
            // family stands in, which is all that gets checked when there are no points.
            var peor = p.Puntos
                .Select(TipoDe)
                .FirstOrDefault(t => t != null && !t.Soportada) ?? familia;

            if (!peor.Soportada)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_ColocacionNoSoportada"), peor.ModoRevit);
                return;
            }

            // The wall setback leaves no usable area, and the tooltip quotes the setback.
            if (p.SinArea)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_SinAreaUtil"), Numero(RetiroM));
                return;
            }

            // A spacing violation blocks only a computed plan; once the user has edited the plan
            // it no longer blocks. The tooltip shows the distance, how many fit and how many were
            // requested.
            if (p.DistanciaIncumplida && !p.Editado)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_NoCaben"),
                    Numero(DistanciaMinM), p.Caben, p.Pedidas);
                return;
            }

            if (p.Colocables == 0)
            {
                BtnColocar.IsEnabled = false;
                // Tells apart a plan whose points all lack a ceiling from one with no placeable
                // points at all.
                BtnColocar.ToolTip = p.SinAnfitrion > 0
                    ? Lang.Get("Ilu_SinAnfitrionTodas")
                    : Lang.Get("Ilu_SinPuntos");
                return;
            }

            BtnColocar.IsEnabled = true;
            BtnColocar.ToolTip = null;
        }

        private void Acotar_Cambiado(object sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            Lienzo.Acotar = ChkAcotar.IsChecked == true;
        }

        /// <summary>
        /// Runs a full recalculation on every keystroke and on every selection change.
        /// </summary>
        private void Receta_Cambio(object sender, System.Windows.Controls.TextChangedEventArgs e) => Recalcular();
        private void Receta_Seleccion(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Recalcular();

        private void BtnRecargar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
              CargarFamilias();
              // Recalculates after the reload so the plan and state reflect the new list even when
              // the selected index stays at 0 and no selection event fires.
              Recalcular();
            }
        }

        /// <summary>Coloca en el modelo, en una transacción, los puntos que se colocan del plano.</summary>
        private void BtnColocar_Click(object sender, RoutedEventArgs e)
        {
            if (_preview == null || _doc == null || TipoActual == null) return;
            List<ElementId> nuevos = VentanaRevit.ColocarEnTransaccion(_doc, String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_Transaccion"), _ambiente.Name),
                () => PlacementGeometry.Colocar(_doc, _ambiente, _preview, _anfitriones, TipoDe),
                Lang.Get("Ilu_Title"), Lang.Get("Ilu_FalloParcial"), Lang.Get("Ilu_NoGuardado"));
            if (nuevos == null) return;
            string texto = String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_Colocado"), nuevos.Count);
            if (_preview.SinAnfitrion > 0) texto += " · " + String.Format(CultureInfo.CurrentCulture, Lang.Get("Ilu_ConSinAnfitrion"), _preview.SinAnfitrion);
            VentanaRevit.Seleccionar(_uiApp, nuevos);
            MessageBox.Show(texto, Lang.Get("Ilu_Title"));
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>Los números en pantalla se escriben en la cultura del
        /// usuario.</summary>
        private static string Numero(double v) => v.ToString("0.00", CultureInfo.CurrentCulture);

        /// <summary>
        /// Integer style rejects decimals, so "4.5" gives the default, while "-3" parses and is
        /// then blocked by the range check.
        /// </summary>
        private static int LeerEntero(string texto, int porDefecto)
            => Int32.TryParse(texto, NumberStyles.Integer, CultureInfo.CurrentCulture, out int v) ? v : porDefecto;

        private static double LeerDecimal(string texto, double porDefecto)
        {
            // NumberStyles.Float is tried in the current culture first; the invariant parse runs
            // only if that fails, and the default applies when both fail.
            if (Double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) return v;
            // A veces se escribe con punto aunque Windows esté en español.
            if (Double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return porDefecto;
        }
    }
}
