/*
 * Proposes wall outlet positions for one room and lets the user adjust them before placing. The
 * constructor reads the room outline, wall runs and solids once. Every later recalculation passes
 * those same lists, plus rules built from the chosen region and the four text fields, to
 * WallPlanner.Calcular. Refrescar then sends the result to the canvas, the counters, the summary
 * and the place button. Canvas edits arrive as Cambiando, which snapshots the layout into the undo
 * history, then Cambiado, which refreshes fixture states and repaints. Nothing is calculated until
 * Loaded sets _listo, so field changes raised while the window is being filled are ignored.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using App.Layout;
using CompletenessCheck;
using SelreTix.Helpers;
using SelreTix.Localization;
using SelreTix.UI.Controls;
using Electrical.Catalog;
using UndoHistory = App.Layout.UndoHistory;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Tomacorrientes · calcula la propuesta de tomacorrientes de un ambiente según la norma elegida,
    /// con separación, retiro y alturas editables. El dibujo y la edición de cada equipo viven en el
    /// lienzo (TomaCanvas); aquí se gobiernan la norma, la familia y las alturas.
    /// </summary>
    public partial class ColocarTomacorrientesWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly Room _ambiente;
        /// <summary>
        /// May be null; Recalcular then empties the drawing and disables placing with a visible
        /// reason.
        /// </summary>
        private readonly Footprint _contorno;
        /// <summary>
        /// Wall runs and solids are scanned once in the constructor and reused by every
        /// recalculation; with no active document both stay empty.
        /// </summary>
        private readonly List<Wall2> _panos;
        private readonly List<Solid2> _solidos;
        /// <summary>
        /// Count of solids that are not columns; above zero it tells the planner there is furniture
        /// and selects the furniture summary text.
        /// </summary>
        private readonly int _mobiliario;
        private readonly RoomKind _tipo;
        /// <summary>
        /// Earlier layouts, pushed before each canvas edit and before an edited layout is replaced,
        /// popped by Deshacer.
        /// </summary>
        private readonly UndoHistory _historial = new UndoHistory();
        private List<FamilyTypeEntry> _tipos = new List<FamilyTypeEntry>();
        /// <summary>
        /// Current layout; null until the first calculation, and null again when the outline is
        /// missing.
        /// </summary>
        private Layout2 _preview;
        /// <summary>
        /// Set once on Loaded; until then handlers that would recalculate or repaint return at
        /// once.
        /// </summary>
        private bool _listo;

        public ColocarTomacorrientesWindow(UIApplication uiApp, Room ambiente)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _ambiente = ambiente;
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;
            // El contorno se calcula una vez y alimenta el reconocimiento de los muros.
            _contorno = PlacementGeometry.ContornoEn(ambiente);
            // Wall runs are found from the outline and solids from the wall runs, so these calls
            // must keep this order.
            _panos = _doc == null ? new List<Wall2>() : WallObstacleScanner.PanosEn(_doc, ambiente, _contorno);
            _solidos = _doc == null ? new List<Solid2>() : WallObstacleScanner.SolidosEn(_doc, ambiente, _panos);
            _mobiliario = _solidos.Count(s => s.Clase != SolidClass.Columna);
            _tipo = WallPlanner.ClassifyRoom(ambiente.Name);

            TxtTitulo.Text = string.Format(Lang.Get("Tom_TituloAmbiente"), PlacementGeometry.Area(ambiente));

            // Regions come first so RegionActual has a selection, and families next so
            // AplicarPreferencia can pick the saved family among _tipos.
            CargarNormas();
            CargarFamilias();
            AplicarPreferencia();

            // Antes de cada edición en el lienzo se anota el estado, para poder deshacerla.
            Lienzo.Cambiando += (_, _) => _historial.Push(_preview);
            Lienzo.Cambiado += (_, _) => TrasEdicion();
            Lienzo.DeshacerPedido += (_, _) => Deshacer();
            // The edited fixture's index comes with the event, and OfrecerGuardar checks it
            // against the current layout.
            Lienzo.AlturaEditada += (_, indice) => OfrecerGuardar(indice);

            // El cálculo espera a que la ventana esté cargada; a partir de aquí cada cambio recalcula.
            Loaded += (_, _) =>
            {
                _listo = true;
                // The canvas is synced with the checkbox here because Alturas_Cambiado ignores
                // changes made before _listo.
                Lienzo.VerAlturas = ChkAlturas.IsChecked == true;
                Recalcular();
            };
        }

        // ---------------------------------------------------------------- rellenos

        private void CargarNormas()
        {
            CmbNorma.ItemsSource = SizingTables.GetRegionOptions();

            // Se preselecciona la norma propia; si no está en la lista, la primera.
            Region propia = SizingTables.ActiveStandard();
            CmbNorma.SelectedItem = SizingTables.GetRegionOptions().FirstOrDefault(n => n.Region == propia)
                ?? CmbNorma.Items[0];
        }

        private void CargarFamilias()
        {
            // The overlay is disposed even on the early return with no document, which leaves
            // _tipos empty and the family box unfilled.
            using (Helpers.BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                if (_doc == null) return;
                _tipos = WallObstacleScanner.Disponibles(_doc);
                CmbFamilia.ItemsSource = _tipos;
                // The first family is preselected; AplicarPreferencia may replace it with the
                // saved one.
                if (_tipos.Count > 0) CmbFamilia.SelectedIndex = 0;
                Lienzo.Tipos = _tipos;
            }
        }

        private void AplicarPreferencia()
        {
            // Overwrites whatever the user typed with the region's defaults; after load each field
            // assignment raises TextChanged and so a recalculation.
            Region region = RegionActual;
            PlacementRules receta = SizingTables.GetFixtureLayout(region);

            TxtSeparacion.Text = Numero(receta.SeparacionMaxM);
            TxtRetiro.Text = Numero(receta.RetiroEsquinaM);
            TxtAltura.Text = Numero(receta.AlturaConvencionalM);
            TxtAlturaMeson.Text = Numero(receta.AlturaMesonM);

            // Si ya hay una preferencia guardada para este tipo de ambiente, su altura y su familia se
            // aplican aquí y pueden corregirse.
            PreferenciaTomas guardada = PreferenciasTomas.Leer(_tipo);
            if (guardada == null) return;
            // A saved height of zero or less, or a type id of 0, leaves that part of the
            // preference unapplied.
            if (guardada.AlturaM > 0) TxtAltura.Text = Numero(guardada.AlturaM);
            if (guardada.TipoId != 0)
            {
                // The saved id is compared as a long; if that family is no longer loaded the
                // current selection stays.
                FamilyTypeEntry tipo = _tipos.FirstOrDefault(t => ElementIdConverter.ToLongId(t.Id) == guardada.TipoId);
                if (tipo != null) CmbFamilia.SelectedItem = tipo;
            }
        }

        /// <summary>La región que marca la caja NORMA, con la de Perú de respaldo.</summary>
        private Region RegionActual
            => (CmbNorma.SelectedItem as RegionEntry)?.Region ?? Region.Peru;

        private FamilyTypeEntry TipoActual => CmbFamilia.SelectedItem as FamilyTypeEntry;

        /// <summary>
        /// Each reader falls back to its default when the text parses in neither culture, e.g. a
        /// cleared separation field gives 3.66.
        /// </summary>
        private double SeparacionM => LeerDecimal(TxtSeparacion.Text, 3.66);
        private double RetiroM => LeerDecimal(TxtRetiro.Text, 0.3);
        private double AlturaM => LeerDecimal(TxtAltura.Text, 0.4);
        private double AlturaMesonM => LeerDecimal(TxtAlturaMeson.Text, 1.1);

        /// <summary>Criterio de la región con los valores escritos en los campos encima.</summary>
        private PlacementRules Criterio()
        {
            // The region's rules are overwritten with the field values, so the fields win over the
            // table; the bathroom height has no field and follows the counter height.
            PlacementRules receta = SizingTables.GetFixtureLayout(RegionActual);
            receta.SeparacionMaxM = SeparacionM;
            receta.RetiroEsquinaM = RetiroM;
            receta.AlturaConvencionalM = AlturaM;
            receta.AlturaMesonM = AlturaMesonM;
            receta.AlturaBanoM = AlturaMesonM;
            return receta;
        }

        // ---------------------------------------------------------------- cálculo y dibujo

        private void Recalcular()
        {
            // Stops the TextChanged calls raised while the fields are filled before Loaded.
            if (!_listo) return;

            // Sin contorno el dibujo se vacía y el botón se apaga con un motivo visible.
            if (_contorno == null)
            {
                _preview = null;
                Lienzo.Pintar(null);
                Contadores(null);
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = Lang.Get("Tom_SinContorno");
                return;
            }

            // Una propuesta editada se anota antes de reemplazarla, para poder deshacer.
            if (_preview != null && _preview.Editado) _historial.Push(_preview);

            // The furniture flag counts only non-column solids, while the solids list passed last
            // includes columns.
            _preview = WallPlanner.Calcular(_contorno, _panos, _tipo, Criterio(), _mobiliario > 0, _solidos);
            Refrescar();
        }

        private void Refrescar()
        {
            if (_preview == null) return;

            Lienzo.Tipos = _tipos;
            // 0 tells the canvas there is no default type.
            Lienzo.TipoPorDefecto = TipoActual == null ? 0 : ElementIdConverter.ToLongId(TipoActual.Id);
            Lienzo.Pintar(_preview);

            Contadores(_preview);
            Resumen(_preview);
            Estado(_preview);
        }

        private void TrasEdicion()
        {
            if (_preview == null) return;
            // Edits can change positions or heights, so fixture states are re-evaluated before the
            // counters and button state read them.
            WallPlanner.RefreshFixtureStates(_preview);
            Refrescar();
        }

        private void Deshacer()
        {
            Layout2 anterior = _historial.Pop();
            // A null result leaves the current layout untouched.
            if (anterior == null) return;
            // The restored layout replaces _preview without recalculating, so it can differ from
            // the field values until the next change.
            _preview = anterior;
            Refrescar();
        }

        private void Contadores(Layout2 p)
        {
            // A null layout shows zero in all three counters.
            TxtColocables.Text = (p?.Colocables ?? 0).ToString();
            TxtSobreMeson.Text = (p?.SobreMeson ?? 0).ToString();
            TxtBloqueadas.Text = (p?.Bloqueadas ?? 0).ToString();
        }

        private void Resumen(Layout2 p)
        {
            // Only called from Refrescar, after _preview was checked for null.
            TxtTipoAmbiente.Text = PreferenciasTomas.Nombre(p.Tipo);
            TxtPanos.Text = p.Panos.Count.ToString();
            int columnas = _solidos.Count(s => s.Clase == SolidClass.Columna);
            // Columns are reported only beside furniture, e.g. 3 furniture solids and 2 columns
            // use the combined text, while 0 furniture shows the "none" text whatever the column
            // count.
            TxtMobiliario.Text = _mobiliario <= 0
                ? Lang.Get("Tom_MobiliarioNinguno")
                : columnas > 0
                    ? string.Format(Lang.Get("Tom_MobiliarioYColumnas"), _mobiliario, columnas)
                    : _mobiliario.ToString();
            // The source text comes from the region's table, not from the edited fields.
            PlacementRules criterio = SizingTables.GetFixtureLayout(RegionActual);
            TxtFuente.Text = string.IsNullOrWhiteSpace(criterio.Fuente)
                ? Lang.Get("Tom_FuentePractica")
                : criterio.Fuente;
        }

        // El botón de colocar sólo se habilita con una familia soportada, muros y puntos colocables.
        private void Estado(Layout2 p)
        {
            // The checks run in this order and the first failing one sets the tooltip, e.g. an
            // unsupported family hides a missing-walls case.
            if (TipoActual == null)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = Lang.Get("Tom_SinFamiliasCargadas");
                return;
            }
            if (!TipoActual.Soportada)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = string.Format(Lang.Get("Ilu_ColocacionNoSoportada"), TipoActual.ModoRevit);
                return;
            }
            if (p.SinMuros)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = Lang.Get("Tom_SinMuros");
                return;
            }
            if (p.Colocables == 0)
            {
                BtnColocar.IsEnabled = false;
                BtnColocar.ToolTip = Lang.Get("Tom_SinPuntos");
                return;
            }
            BtnColocar.IsEnabled = true;
            BtnColocar.ToolTip = null;
        }

        // ---------------------------------------------------------------- elecciones

        // Tras editar una altura se ofrece guardarla como preferencia; si ya está guardada, no se pregunta.
        private void OfrecerGuardar(int indice)
        {
            // Indices outside the layout's fixture list are ignored.
            if (_preview == null || indice < 0 || indice >= _preview.Tomas.Count) return;

            double altura = _preview.Tomas[indice].AlturaM;

            // Returns when every fixture already has this height, so the prompt appears only when
            // the edited height differs from at least one other fixture.
            if (_preview.Tomas.Count(t => Math.Abs(t.AlturaM - altura) > 1e-6) == 0) return;

            PreferenciaTomas guardada = PreferenciasTomas.Leer(_tipo);
            // A height within 1e-6 of the saved one counts as already saved.
            if (guardada != null && Math.Abs(guardada.AlturaM - altura) < 1e-6) return;

            bool guardar = VentanaRevit.Preguntar(Lang.Get("Tom_Title"),
                string.Format(Lang.Get("Tom_GuardarPregunta"),
                    PreferenciasTomas.Altura(altura), PreferenciasTomas.Nombre(_tipo)));
            if (!guardar) return;

            // The family id is saved with the height, 0 when none is selected; AplicarPreferencia
            // reads both back.
            PreferenciasTomas.Guardar(_tipo, altura, TipoActual == null ? 0 : ElementIdConverter.ToLongId(TipoActual.Id));
        }

        // ---------------------------------------------------------------- controles

        private void Alturas_Cambiado(object sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            // Only toggles the height labels on the canvas; the layout is not recalculated.
            Lienzo.VerAlturas = ChkAlturas.IsChecked == true;
        }

        private void Norma_Cambiada(object sender, SelectionChangedEventArgs e)
        {
            if (!_listo) return;
            // Region defaults and the saved preference are reloaded into the fields before
            // recalculating.
            AplicarPreferencia();
            Recalcular();
        }

        /// <summary>
        /// No _listo check is needed here because Recalcular makes it.
        /// </summary>
        private void Receta_Cambio(object sender, TextChangedEventArgs e) => Recalcular();

        private void Receta_Seleccion(object sender, SelectionChangedEventArgs e)
        {
            if (!_listo) return;
            // The family does not enter the calculation, so changing it only repaints and
            // re-evaluates the place button.
            Refrescar();
        }

        private void BtnRecargar_Click(object sender, RoutedEventArgs e)
        {
            using (Helpers.BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                // The family list is reloaded and the layout recalculated under a single overlay.
                CargarFamilias();
                Recalcular();
            }
        }

        // ---------------------------------------------------------------- ventana

        /// <summary>
        /// Coloca en el modelo, en una transacción, las tomas que se colocan de la propuesta y
        /// cuenta lo que quedó en otro nivel, fuera del ambiente o sin muro anfitrión.
        /// </summary>
        private void BtnColocar_Click(object sender, RoutedEventArgs e)
        {
            if (_preview == null || TipoActual == null || _doc == null) return;
            List<ElementId> nuevos = VentanaRevit.ColocarEnTransaccion(_doc, string.Format(Lang.Get("Tom_Transaccion"), _ambiente.Name),
                () => WallObstacleScanner.Colocar(_doc, _ambiente, _preview, TipoActual, _contorno),
                Lang.Get("Tom_Title"), Lang.Get("Tom_FalloParcial"), Lang.Get("Tom_NoGuardado"));
            if (nuevos == null) return;
            LevelOptions revision = WallObstacleScanner.Revisado;
            var partes = new List<string> { string.Format(Lang.Get("Tom_Colocado"), nuevos.Count) + " " + string.Format(Lang.Get("Tom_EnNivel"), revision?.Nivel) };
            if (revision?.OtroNivel == true) partes.Add(Lang.Get("Tom_OtroNivel"));
            if (revision?.FueraDelAmbiente > 0) partes.Add(string.Format(Lang.Get("Tom_FueraDelAmbiente"), revision.FueraDelAmbiente));
            if (revision?.SinAnfitrion == true) partes.Add(Lang.Get("Tom_SinMuroAnfitrion"));
            VentanaRevit.Seleccionar(_uiApp, nuevos);
            MessageBox.Show(string.Join(" · ", partes), Lang.Get("Tom_Title"));
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);


        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        // ---------------------------------------------------------------- auxiliares

        private static string Numero(double v) => v.ToString("0.00", CultureInfo.CurrentCulture);

        private static double LeerDecimal(string texto, double porDefecto)
        {
            // Coma o punto decimal: primero la cultura actual, luego la invariante.
            if (double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out var valor)) return valor;
            // NumberStyles.Float also accepts signs, and no range is checked,
            // so zero or negative values reach the rules as typed.
            if (double.TryParse(texto?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor)) return valor;
            return porDefecto;
        }
    }
}
