/*
 * Hosts the decorative ceiling generator for one ceiling region: a grouped gallery of designs, a
 * preview canvas and a parameter form, with buttons that build the ceiling into the active
 * document or remove it again. A single ParametrosCielo instance is the shared state. Volcar
 * writes it into the controls, LeerFormulario reads the controls back with clamping, and
 * Recalcular regenerates the result and the preview from it on every control change. The _cargando
 * flag mutes those change events while the form is being filled. The last parameters and design
 * key are kept in static fields and restored the next time the window opens.
 */
namespace MelmeBex.UI.Views
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using MelmeBex.Localization;
    using MelmeBex.Models.CieloPlafon;
    using MelmeBex.UI.Controls;
    using ContractDocuments;
    using Diagnostics2;
    using Finishes;

    /// <summary>
    /// Elemento de la galería: un diseño con su nombre, su grupo y su miniatura ya
    /// hecha.
    /// </summary>
    public sealed class FichaCielo
    {
        public FichaCielo(CeilingOption diseno, string nombre, string grupo,
            System.Windows.Media.ImageSource miniatura)
        {
            Diseno = diseno;
            Nombre = nombre;
            Grupo = grupo;
            Miniatura = miniatura;
        }

        public CeilingOption Diseno { get; }
        public string Nombre { get; }
        /// <summary>
        /// The gallery groups its cards by this property through the "Grupo" string in
        /// LlenarGaleria, so the two names must match.
        /// </summary>
        public string Grupo { get; }
        public System.Windows.Media.ImageSource Miniatura { get; }
    }

    /// <summary>
    /// Ventana del generador de techos decorativos: galería de diseños, vista previa
    /// (3D o planta) y parámetros del techo, con las acciones de generar y retirar.
    ///
    /// Los últimos parámetros y el último diseño se recuerdan en campos estáticos
    /// mientras dura la sesión.
    /// </summary>
    public partial class CieloPlafonWindow : Window
    {
        // Lo último que se ajustó y con qué diseño. Estático a propósito: se recuerda
        // entre ventanas durante la sesión.
        private static ParametrosCielo _ultimos;
        private static string _ultimoDiseno;

        private readonly UIApplication _uiApp;
        private readonly CeilingRegion _techo;
        /// <summary>
        /// Mutated in place by LeerFormulario and by a design's Ajustar. It is passed to
        /// CeilingBuilder.Generate and to BuildCeiling.
        /// </summary>
        private readonly ParametrosCielo _p;
        private readonly List<FichaCielo> _fichas = new List<FichaCielo>();

        private CeilingOption _diseno;
        /// <summary>
        /// Null after a failed Generate. BtnGenerar_Click calls Recalcular first and then uses
        /// whatever is left here.
        /// </summary>
        private CieloResultado _resultado;
        /// <summary>
        /// Starts true so that TextChanged and SelectionChanged events raised while the constructor
        /// fills the form return early instead of recalculating on a half-filled form.
        /// </summary>
        private bool _cargando = true;

        public CieloPlafonWindow(UIApplication uiApp, CeilingRegion techo)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _techo = techo;

            // On a first open, the base plate defaults to whether the region is a slab. Later
            // opens reuse the stored settings through Clonar.
            _p = _ultimos?.Clonar() ?? new ParametrosCielo { PlanchaBase = techo.EsLosa };
            _diseno = CeilingBuilder.Todos.FirstOrDefault(d => d.Clave == _ultimoDiseno) ?? CeilingBuilder.Todos[0];

            // The CP_Ceiling text receives name, width, length and area as its arguments 0 to 3,
            // in that order.
            LblTecho.Text = string.Format(CultureInfo.CurrentCulture, Lang.Get("CP_Ceiling"),
                techo.Nombre, techo.Recinto.Ancho, techo.Recinto.Largo, techo.Recinto.Area);

            LlenarCombos();
            LlenarGaleria();
            Volcar();

            // Lo que se está ajustando se recuerda al cerrar, tenga o no éxito el
            // "Aplicar".
            Closed += (s, e) => { _ultimos = _p.Clonar(); _ultimoDiseno = _diseno.Clave; };

            // Events are unmuted only after the combos, gallery and form are filled, and the first
            // real calculation follows immediately.
            _cargando = false;
            ActualizarRetirar();
            Recalcular();
        }

        // ── Inicialización ────────────────────────────────────────────────
        private void LlenarCombos()
        {
            // Vista_Changed casts SelectedIndex straight to VistaCielo, so these two items must
            // stay in the enum's order: 3D at 0, plan at 1.
            CmbVista.Items.Add(Lang.Get("CP_View3D"));
            CmbVista.Items.Add(Lang.Get("CP_ViewPlan"));
            CmbVista.SelectedIndex = 0;

            // Volcar writes each enum value as a SelectedIndex, and LeerFormulario casts the index
            // back. The round trip holds only while the enum values run 0, 1, 2… in the order
            // Enum.GetValues lists them.
            foreach (TonoLed t in Enum.GetValues(typeof(TonoLed)))
                CmbLed.Items.Add(Lang.Get("CP_L_" + t));
            foreach (TonoMadera t in Enum.GetValues(typeof(TonoMadera)))
                CmbMadera.Items.Add(Lang.Get("CP_W_" + t));
            foreach (TonoAcento t in Enum.GetValues(typeof(TonoAcento)))
                CmbAcento.Items.Add(Lang.Get("CP_A_" + t));
        }

        private void LlenarGaleria()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                foreach (CeilingOption d in CeilingBuilder.Todos)
                {
                    // Cada tarjeta enseña el diseño sobre el recinto seleccionado,
                    // con los parámetros actuales más los ajustes propios del diseño.
                    ParametrosCielo ficha = _p.Clonar();
                    // The design's own adjustments go to this card's params, not to _p, so
                    // building thumbnails never changes the form.
                    d.Ajustar?.Invoke(ficha);

                    CieloResultado r = null;
                    // A failed generation is logged and r stays null. The card is still added, and
                    // the thumbnail is requested with a null result.
                    try { r = CeilingBuilder.Generate(d, _techo.Recinto, ficha); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", nameof(CieloPlafonWindow) + ".Miniatura", ex); }

                    _fichas.Add(new FichaCielo(
                        d,
                        Lang.Get(d.Clave),
                        Lang.Get("CP_G_" + d.Categoria),
                        CieloDibujo.Miniatura(_techo.Recinto, r, ficha, 112, 78)));
                }

                ICollectionView vista = CollectionViewSource.GetDefaultView(_fichas);
                vista.GroupDescriptions.Add(new PropertyGroupDescription("Grupo"));
                // The group style is added only when the MetGrupo resource is found.
                if (TryFindResource("MetGrupo") is System.Windows.Controls.GroupStyle estiloGrupo)
                    ListaDisenos.GroupStyle.Add(estiloGrupo);

                ListaDisenos.ItemsSource = vista;
                ListaDisenos.SelectedItem = _fichas.FirstOrDefault(f => ReferenceEquals(f.Diseno, _diseno));
            }
        }

        // ── Sincronía formulario ⇄ modelo ─────────────────────────────────
        private void Volcar()
        {
            // The previous flag is saved and restored, so Volcar keeps events muted both inside
            // the constructor and when Diseno_Changed calls it later. Otherwise each Text
            // assignment would trigger Recalcular with the remaining fields still stale.
            bool ant = _cargando;
            _cargando = true;
            try
            {
                TxtDescuelgue.Text = Texto(_p.DescuelgueCm);
                TxtBanda.Text = Texto(_p.AnchoBandaCm);
                TxtNiveles.Text = _p.Niveles.ToString(CultureInfo.CurrentCulture);
                TxtPaso.Text = Texto(_p.PasoNivelCm);
                TxtRetiro.Text = Texto(_p.RetiroNivelCm);
                TxtCantidad.Text = _p.Listones.ToString(CultureInfo.CurrentCulture);
                TxtAnchoListon.Text = Texto(_p.AnchoListonCm);
                TxtAltoListon.Text = Texto(_p.AltoListonCm);
                ChkLed.IsChecked = _p.Led;
                ChkMadera.IsChecked = _p.Madera;
                ChkSpots.IsChecked = _p.Spots;
                TxtSepSpots.Text = Texto(_p.SeparacionSpotsCm);
                TxtDiamSpot.Text = Texto(_p.DiametroSpotCm);
                ChkRotar.IsChecked = _p.Rotar;
                ChkBase.IsChecked = _p.PlanchaBase;
                TxtBajadaBase.Text = Texto(_p.DescuelgueBaseCm);
                CmbLed.SelectedIndex = (int)_p.TonoLed;
                CmbMadera.SelectedIndex = (int)_p.TonoMadera;
                CmbAcento.SelectedIndex = (int)_p.Acento;
            }
            finally { _cargando = ant; }
        }

        /// <summary>
        /// Up to two decimals, with trailing zeros dropped: 30 gives "30" and 7.126 gives "7.13",
        /// written with the current culture's decimal separator.
        /// </summary>
        private static string Texto(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

        private void LeerFormulario()
        {
            // Arguments are text, default, minimum and maximum. A value of "200" here becomes 150,
            // and "abc" becomes 30.
            _p.DescuelgueCm = Numero(TxtDescuelgue.Text, 30, 6, 150);
            _p.AnchoBandaCm = Numero(TxtBanda.Text, 60, 15, 400);
            // The cast truncates, so "2.7" levels gives 2. The clamp keeps the result between 1
            // and 4.
            _p.Niveles = (int)Numero(TxtNiveles.Text, 2, 1, 4);
            _p.PasoNivelCm = Numero(TxtPaso.Text, 10, 3, 100);
            _p.RetiroNivelCm = Numero(TxtRetiro.Text, 35, 10, 300);
            _p.Listones = (int)Numero(TxtCantidad.Text, 5, 1, 30);
            _p.AnchoListonCm = Numero(TxtAnchoListon.Text, 10, 3, 40);
            _p.AltoListonCm = Numero(TxtAltoListon.Text, 12, 3, 120);
            _p.Led = ChkLed.IsChecked == true;
            _p.Madera = ChkMadera.IsChecked == true;
            _p.Spots = ChkSpots.IsChecked == true;
            _p.SeparacionSpotsCm = Numero(TxtSepSpots.Text, 120, 30, 600);
            _p.DiametroSpotCm = Numero(TxtDiamSpot.Text, 9, 4, 30);
            _p.Rotar = ChkRotar.IsChecked == true;
            _p.PlanchaBase = ChkBase.IsChecked == true;
            _p.DescuelgueBaseCm = Numero(TxtBajadaBase.Text, 10, 0, 200);
            // A SelectedIndex of -1 (nothing selected) maps to the first enum value instead of an
            // undefined cast.
            _p.TonoLed = (TonoLed)Math.Max(0, CmbLed.SelectedIndex);
            _p.TonoMadera = (TonoMadera)Math.Max(0, CmbMadera.SelectedIndex);
            _p.Acento = (TonoAcento)Math.Max(0, CmbAcento.SelectedIndex);
        }

        /// <summary>Admite coma y punto y acota: un cm en negativo o un metraje
        /// disparatado no llegan al motor.</summary>
        private static double Numero(string texto, double porDefecto, double min, double max)
        {
            // Parsing uses the current culture first; when that fails, the invariant culture is
            // tried with a comma read as a point. If both fail, the default is returned.
            if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)
                && !double.TryParse(texto?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return porDefecto;
            // NaN and infinities that parse successfully are replaced by the default, since
            // clamping would not catch NaN.
            if (double.IsNaN(v) || double.IsInfinity(v)) return porDefecto;
            // For example, with bounds 6 and 150, an input of 2 gives 6, 500 gives 150 and 45
            // gives 45.
            return v < min ? min : v > max ? max : v;
        }

        // ── Recalcular ────────────────────────────────────────────────────
        private void Recalcular()
        {
            // Ignored while the form is being filled. Otherwise LeerFormulario would store
            // half-written values in _p.
            if (_cargando) return;
            LeerFormulario();

            // Dependent inputs are enabled from the values just read, so they follow their
            // checkboxes after every change.
            TxtBajadaBase.IsEnabled = _p.PlanchaBase;
            CmbLed.IsEnabled = _p.Led;
            CmbMadera.IsEnabled = _p.Madera;
            TxtSepSpots.IsEnabled = _p.Spots;
            TxtDiamSpot.IsEnabled = _p.Spots;

            LblDiseno.Text = Lang.Get(_diseno.Clave).ToUpper(CultureInfo.CurrentCulture);

            // A failure is logged and leaves _resultado null. The preview is still refreshed,
            // drawing the region with a null result.
            try { _resultado = CeilingBuilder.Generate(_diseno, _techo.Recinto, _p); }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", nameof(CieloPlafonWindow) + ".Recalcular", ex.Message, ex);
                _resultado = null;
            }

            Vista.Mostrar(_techo.Recinto, _resultado, _p.Clonar());
            // Measurements are computed only when the result has at least one piece or spot.
            if (_resultado != null && (_resultado.Piezas.Count > 0 || _resultado.Spots.Count > 0))
                PolygonGeometry.ComputeMeasurements(_resultado);
        }

        // ── Eventos ───────────────────────────────────────────────────────
        private void Diseno_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // This also covers a cleared selection, where SelectedItem is not a FichaCielo.
            if (_cargando || !(ListaDisenos.SelectedItem is FichaCielo ficha)) return;
            _diseno = ficha.Diseno;
            // El diseño puede llevar sus propios ajustes: se aplican aquí y se
            // vuelcan al formulario, para que lo que se lee ya incluya el cambio.
            _diseno.Ajustar?.Invoke(_p);
            // Order matters: Ajustar changes _p, Volcar shows it, and Recalcular reads the form
            // back into _p. Recalculating before Volcar would overwrite the design's settings with
            // the old form values.
            Volcar();
            Recalcular();
        }

        private void Vista_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // An index of -1 maps to 0, the 3D view. Changing the view only redraws the canvas and
            // does not regenerate the result.
            Vista.Vista = (Controls.VistaCielo)Math.Max(0, CmbVista.SelectedIndex);
        }

        /// <summary>
        /// Checkboxes, text boxes and combos all share Recalcular, so any edit regenerates the
        /// preview, except while _cargando is set.
        /// </summary>
        private void Ajuste_Changed(object sender, RoutedEventArgs e) => Recalcular();
        private void Ajuste_Text(object sender, System.Windows.Controls.TextChangedEventArgs e) => Recalcular();
        private void Combo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Recalcular();

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Recalculating first makes the build use exactly what the form shows now, not a
                // result left over from an earlier edit.
                Recalcular();
                if (_resultado == null || (_resultado.Piezas.Count == 0 && _resultado.Spots.Count == 0))
                {
                    Dialogs.Error(Lang.Get("CP_ErrNoPieces"), Title);
                    return;
                }

                var doc = _uiApp.ActiveUIDocument?.Document;
                // Without an active document the click does nothing, and no message is shown.
                if (doc == null) return;

                var r = CeilingBuilder2.BuildCeiling(doc, _techo, _resultado, _p, Lang.Get(_diseno.Clave));
                // The settings are stored right after the build attempt, whether or not it
                // succeeded.
                _ultimos = _p.Clonar();
                _ultimoDiseno = _diseno.Clave;

                if (r.Ok)
                {
                    string msg = string.Format(CultureInfo.CurrentCulture, Lang.Get("CP_Done"), r.Piezas, r.Spots);
                    // Omitted pieces are reported only when there are any, appended after a
                    // separator.
                    if (r.Omitidas > 0) msg += "  ·  " + string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_Omitted"), r.Omitidas);
                    Dialogs.ShowInfo(msg, Title);
                    try { _uiApp.ActiveUIDocument?.RefreshActiveView(); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", nameof(CieloPlafonWindow) + ".BtnGenerar_Click", ex); }
                }
                else
                {
                    string m;
                    // Known failure codes get their own texts; any other message is shown inside
                    // the generic error text.
                    switch (r.Mensaje)
                    {
                        case "NoPieces": m = Lang.Get("CP_ErrNoPieces"); break;
                        case "NoSolids": m = Lang.Get("CP_ErrNoSolids"); break;
                        default: m = string.Format(CultureInfo.CurrentCulture, Lang.Get("PM_ErrGeneric"), r.Mensaje); break;
                    }
                    Dialogs.Warning(m, Title);
                }

                // After a build, the remove button is re-enabled or disabled according to whether
                // the region now has shapes.
                ActualizarRetirar();
            }
        }

        private void BtnRetirar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                var doc = _uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;
                // The returned count decides the feedback: a message when something was removed,
                // otherwise a lighter toast.
                int quitados = CeilingBuilder2.DeleteShapesOfElement(doc, _techo.Id);
                if (quitados > 0) Dialogs.ShowInfo(Lang.Get("CP_Removed"), Title);
                else Dialogs.Toast(Lang.Get("CP_NothingToRemove"), Title);
                ActualizarRetirar();
                try { _uiApp.ActiveUIDocument?.RefreshActiveView(); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", nameof(CieloPlafonWindow) + ".BtnRetirar_Click", ex); }
            }
        }

        private void ActualizarRetirar()
        {
            try
            {
                var doc = _uiApp.ActiveUIDocument?.Document;
                // The button is off when there is no document or the region has no shapes. If the
                // check throws, it is logged and the button keeps its previous state.
                BtnRetirar.IsEnabled = doc != null && CeilingBuilder2.HasShapes(doc, _techo.Id);
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", nameof(CieloPlafonWindow) + ".ActualizarRetirar", ex); }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no title bar, so dragging from anywhere on it moves the window.
            // DragMove runs only while the left button is pressed, and any exception is logged.
            if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", nameof(CieloPlafonWindow) + ".Window_MouseLeftButtonDown", ex); } }
        }

        /// <summary>
        /// Closing raises Closed, which stores the current parameters and design for the next open.
        /// </summary>
        private void Btn_Exit_Click(object sender, RoutedEventArgs e) => Close();
    }
}
