/*
 * A modeless WPF panel that shows a Revit terrain surface and the building pieces buried in it,
 * lets the user mark piece types and soil parameters, and asks for earthwork volumes to be
 * computed or applied. Every action that touches the document goes through Pedir. Pedir disables
 * the controls and queues the work on _handler. It skips the work if the window has closed, closes
 * the window if the document or terrain is gone, and skips it if another document is active.
 * Cargar fills the terrain text and the grouped rows in _filas. Filtrar turns _filas into the
 * visible list. Ejecutar reads the boxes on the UI thread, then computes or applies inside Pedir
 * and reports the take-off as a toast. The soil combo and the slope boxes update each other, and
 * the _editandoTalud flag keeps them from triggering each other in a loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Addin.BrickPlacement;
using MelmeBex.Localization;
using MelmeBex.Models.EVVILIN;
using RevitDispatcher2 = Excavation.RevitDispatcher2;
using EarthworkCalculator = Excavation.EarthworkCalculator;
using ServiceHost = ContractDocuments.ServiceHost;
using ContractDocuments;
using Excavation;
using Finishes;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Panel del movimiento de tierras.
    /// </summary>
    /// <remarks>
    /// No es modal: calcular o nivelar es una operación breve y el metrado debe
    /// poder leerse, compararse y volver a calcularse sin cerrar el formulario.
    ///
    /// Todo lo que toca el documento se pide al Idling mediante <see cref="Pedir"/>.
    /// La interfaz se bloquea mientras la operación corre.
    /// </remarks>
    public partial class ExcavacionWindow : Window
    {
        /// <summary>
        /// Queue that runs document work with a UIApplication; Pedir is the only caller of Enqueue
        /// here.
        /// </summary>
        private readonly RevitDispatcher2 _handler;
        /// <summary>
        /// Always the document of _terreno.ElementoRevit: both fields are set together in the
        /// constructor and in BtnCambiarTerreno_Click.
        /// </summary>
        private Document _doc;
        private TopografiaInfo _terreno;
        /// <summary>
        /// Set by the Closed handler. A queued request can still be pending when the user closes
        /// the window, and Pedir then returns without touching the document.
        /// </summary>
        private bool _cerrada;

        /// <summary>Aplicación activa, recibida en cada petición a Revit.</summary>
        private UIApplication _app;

        /// <summary>
        /// Ventana abierta en este momento, o null si no hay ninguna.
        /// </summary>
        internal static ExcavacionWindow Actual { get; private set; }

        /// <summary>Documento que trabaja la ventana.</summary>
        internal Document Documento => _doc;

        /// <summary>
        /// Reentrancy guard. While code writes the boxes, Talud_TextChanged must not move the soil
        /// combo. While Talud_TextChanged moves the combo, CmbSuelo_SelectionChanged must not
        /// overwrite the boxes with presets.
        /// </summary>
        private bool _editandoTalud;

        /// <remarks>
        /// Las piezas se agrupan por familia y tipo, no por elemento: dos muros con
        /// el mismo tipo son la misma decisión y el formulario no obliga a repetirla.
        /// </remarks>
        private List<FilaPieza> _filas = new List<FilaPieza>();
        /// <summary>
        /// Starts true because setting CmbGrupo.SelectedIndex in the constructor fires Filtrar
        /// before any rows exist. Filtrar does nothing until Cargar clears this flag.
        /// </summary>
        private bool _cargando = true;

        /// <summary>
        /// Throws ArgumentNullException on a null terrain or handler. No pieces are read here; the
        /// first load waits for the Loaded event and goes through the queue.
        /// </summary>
        internal ExcavacionWindow(TopografiaInfo terreno, RevitDispatcher2 handler)
        {
            _terreno = terreno ?? throw new ArgumentNullException(nameof(terreno));
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _doc = terreno.ElementoRevit.Document;

            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());

            Title = Lang.Get("Tierras_Title");
            foreach (SoilType suelo in Enum.GetValues(typeof(SoilType)))
                CmbSuelo.Items.Add(new Opcion<SoilType>(suelo, Lang.Get("Tierras_Suelo_" + suelo)));
            // Selection is by position in the SoilType enum order. It fires
            // CmbSuelo_SelectionChanged, which writes preset slopes, but Talud_TextChanged ignores
            // those writes because the window is not loaded yet.
            CmbSuelo.SelectedIndex = 2;
            // Mostrar then overwrites every box with the cohesive-soil values. The platform
            // widening is set to 0.5, the same default that LeerParametros falls back to.
            SoilParameters inicial = SoilParameters.CreateForSoil(SoilType.SueloCohesivo);
            inicial.AmpliacionPlataforma = 0.5;
            Mostrar(inicial);

            // The first entry carries a null value, which Filtrar reads as "no group filter".
            CmbGrupo.Items.Add(new Opcion<RouteGroup?>(null, Lang.Get("Tierras_Todos")));
            foreach (RouteGroup grupo in Enum.GetValues(typeof(RouteGroup)))
                CmbGrupo.Items.Add(new Opcion<RouteGroup?>(grupo, Lang.Get("Tierras_Grupo_" + grupo)));
            CmbGrupo.SelectedIndex = 0;

            // Actual points at the newest window. The Closed handler clears it only if it still
            // points here, so an older window closing does not clear a newer one.
            Actual = this;
            Closed += (s, e) =>
            {
                _cerrada = true;
                if (ReferenceEquals(Actual, this)) Actual = null;
            };
            Loaded += (s, e) => Pedir(Cargar, "carga");
        }

        // ═════════════════════════════════════════════════════════════════
        // Puente con Revit
        // ═════════════════════════════════════════════════════════════════

        /// <summary>
        /// Ejecuta una tanda de trabajo con Revit en el Idling, bloqueando la
        /// interfaz mientras dura.
        /// </summary>
        private void Pedir(Action accion, string contexto)
        {
            // Controls go off before the work is queued. The finally block turns them back on even
            // when the work returns early or throws.
            HabilitarControles(false);
            _handler.Enqueue(app =>
            {
                try
                {
                    if (_cerrada) return;

                    // A deleted terrain or a closed document ends the window. Close is posted to
                    // the dispatcher rather than called inside the queued callback.
                    if (!_doc.IsValidObject || !_terreno.ElementoRevit.IsValidObject)
                    {
                        Dispatcher.BeginInvoke((Action)Close);
                        return;
                    }

                    // El formulario trabaja el documento para el que se abrió:
                    // con otro activo, cada operación respondería sobre el que no es.
                    Document activo = app.ActiveUIDocument?.Document;
                    if (activo == null || !activo.Equals(_doc))
                    {
                        // The action is skipped and only a warning is shown, so nothing is
                        // computed until the right document is active again.
                        Aviso(Lang.Get("Tierras_Title"),
                            string.Format(Lang.Get("Tierras_OtroDocumento"), _doc.Title), false);
                        return;
                    }

                    // Stored before the action runs so the action can use it; Ejecutar copies it
                    // into ExcavationOptions.App.
                    _app = app;
                    accion();
                }
                catch (Exception ex)
                {
                    // Errors are logged and shown as an error toast and are not rethrown. The
                    // finally block still re-enables the interface.
                    Logger.Error(ex, "Movimiento de tierras: " + contexto);
                    Aviso(Lang.Get("Tierras_Error"), ex.Message, true);
                }
                finally
                {
                    Logger.EndOperation();
                    // Posted to the window's dispatcher so the controls come back after this
                    // callback has finished.
                    Dispatcher.BeginInvoke((Action)(() => HabilitarControles(true)));
                }
            });
        }

        /// <summary>
        /// Runs inside Pedir, both on first load and again after a restore or a terrain change.
        /// existeOriginal reports whether a saved original surface exists. The status reads
        /// "leveled" only when that original exists and the stored record carries a date. Restore
        /// is enabled only when the original exists.
        /// </summary>
        private void Cargar()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                TopografiaInfo t = _terreno;
                TriangleMesh2 terreno = EarthworkCalculator.ResolveNaturalSurface(_doc, t.ElementoRevit, out bool existeOriginal);
                ExcavationRecord restaurado = ExcavationStorage.ReadRecord(t.ElementoRevit);
                TxtTerreno.Text = $"{t.Nombre} · {terreno.CantidadVertices} pts · {terreno.AreaPlanta:0.0} m²";
                TxtEstadoTerreno.Text = existeOriginal
                    && restaurado != null && restaurado.Fecha.HasValue
                    ? string.Format(Lang.Get("Tierras_EstadoNivelado"), restaurado.Fecha.Value)
                    : Lang.Get("Tierras_EstadoNatural");
                BtnRestaurar.IsEnabled = existeOriginal;

                // LeerParametros also rewrites the boxes with clamped values. The granular base
                // thickness it returns is passed on to CollectFootprints.
                var piezas = FootprintBuilder.CollectFootprints(_doc, t.ElementoRevit, terreno, LeerParametros().BaseGranular);
                _filas = Agrupar(piezas);
                TxtResumen.Text = string.Format(Lang.Get("Tierras_Resumen"), _filas.Count, piezas.Count);
            }

            // Only from here can Filtrar build the list. If anything above throws, the flag stays
            // true and the list keeps its previous contents.
            _cargando = false;
            Filtrar();
        }

        /// <summary>Filas por grupo y, dentro de cada uno, por cota inferior.</summary>
        private static List<FilaPieza> Agrupar(List<PlatformCandidate> piezas)
        {
            var filas = new List<FilaPieza>();
            foreach (var categoria in piezas.GroupBy(p => p.Grupo).OrderBy(g => g.Key))
            {
                string encabezado = Lang.Get("Tierras_Grupo_" + categoria.Key)
                    + " · " + string.Format(Lang.Get("Tierras_Piezas"), categoria.Count());

                filas.AddRange(categoria
                    .GroupBy(p => (string.IsNullOrWhiteSpace(p.Tipo) ? p.Nombre : p.Tipo, p.Vinculo, p.SoloCorte))
                    .Select(g => new FilaPieza(categoria.Key, encabezado, g.ToList()))
                    .OrderBy(f => f.Piezas.Min(p => p.CotaInferior))
                    .ThenBy(f => f.Texto, StringComparer.CurrentCulture));
            }
            return filas;
        }

        private void Filtrar()
        {
            if (_cargando) return;

            RouteGroup? grupo = (CmbGrupo.SelectedItem as Opcion<RouteGroup?>)?.Valor;
            // With no group selected, the view uses _filas itself rather than a filtered copy.
            var visibles = grupo.HasValue
                ? _filas.Where(f => f.Grupo == grupo.Value).ToList()
                : _filas;

            // A new grouped view is built on every call. Groups come from GrupoTexto, which is the
            // header built in Agrupar and shown by the XAML group template.
            var vista = new System.Windows.Data.ListCollectionView(visibles);
            vista.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("GrupoTexto"));
            LstPiezas.ItemsSource = vista;
            // Checked only when at least one row is visible and every visible row is marked.
            ChkTodos.IsChecked = visibles.Count > 0 && visibles.All(f => f.Marcada);
        }

        private void CmbGrupo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => Filtrar();

        private void ChkTodos_Click(object sender, RoutedEventArgs e)
        {
            // Only rows in the current view change, so rows hidden by the group filter keep their
            // marks. A null ItemsSource marks nothing.
            bool marcar = ChkTodos.IsChecked == true;
            foreach (FilaPieza fila in LstPiezas.ItemsSource as System.Collections.IEnumerable
                ?? Enumerable.Empty<FilaPieza>())
                fila.Marcada = marcar;
        }

        private void CmbSuelo_SelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The custom entry leaves the boxes as they are. A preset rewrites only the three
            // slopes, the vertical depth and the bulking. Overbreak, blinding, base, widening and
            // compaction keep what the user typed.
            if (CmbSuelo.SelectedItem is Opcion<SoilType> { Valor: var suelo }
                && suelo != SoilType.Personalizado && !_editandoTalud)
            {
                SoilParameters p = SoilParameters.CreateForSoil(suelo);
                _editandoTalud = true;
                TxtTaludCorte.Text = Texto(p.TaludCorte);
                TxtTaludRelleno.Text = Texto(p.TaludRelleno);
                TxtTaludZanja.Text = Texto(p.TaludZanja);
                TxtVertical.Text = Texto(p.ProfundidadVertical);
                TxtEsponjamiento.Text = Texto(p.Esponjamiento * 100);
                _editandoTalud = false;
            }
        }

        private void Talud_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Only the three slope boxes and the vertical-depth box are wired to this handler.
            // Events raised before the window has loaded are ignored.
            if (_editandoTalud || CmbSuelo == null || !IsLoaded) return;
            _editandoTalud = true;
            // Moves the soil combo to a fixed position. The guard keeps CmbSuelo_SelectionChanged
            // from rewriting the box the user is typing in.
            CmbSuelo.SelectedIndex = 5;
            _editandoTalud = false;
        }

        /// <summary>
        /// Writes all ten boxes under the guard. Fractions are shown as percentages, so a bulking
        /// of 0.25 appears as 25.
        /// </summary>
        private void Mostrar(SoilParameters p)
        {
            _editandoTalud = true;
            TxtTaludCorte.Text = Texto(p.TaludCorte);
            TxtTaludRelleno.Text = Texto(p.TaludRelleno);
            TxtTaludZanja.Text = Texto(p.TaludZanja);
            TxtVertical.Text = Texto(p.ProfundidadVertical);
            TxtSobreancho.Text = Texto(p.Sobreancho);
            TxtSolado.Text = Texto(p.Solado);
            TxtBase.Text = Texto(p.BaseGranular);
            TxtAmpliacion.Text = Texto(p.AmpliacionPlataforma);
            TxtEsponjamiento.Text = Texto(p.Esponjamiento * 100);
            TxtCompactacion.Text = Texto(p.Compactacion * 100);
            _editandoTalud = false;
        }

        /// <summary>
        /// Reúne los cajetines en medidas internas. Una caja mal escrita toma el
        /// valor por defecto y cada valor se ajusta a su rango.
        /// </summary>
        private SoilParameters LeerParametros()
        {
            var p = new SoilParameters();
            // With no soil selected, the cohesive soil is used.
            p.Suelo = (CmbSuelo.SelectedItem as Opcion<SoilType>)?.Valor ?? SoilType.SueloCohesivo;
            p.TaludCorte = Numero(TxtTaludCorte, 1.0, 0, 10);
            p.TaludRelleno = Numero(TxtTaludRelleno, 1.5, 0, 10);
            p.TaludZanja = Numero(TxtTaludZanja, 0.5, 0, 10);
            p.ProfundidadVertical = Numero(TxtVertical, 1.5, 0, 20);
            p.Sobreancho = Numero(TxtSobreancho, 0.3, 0, 3);
            p.Solado = Numero(TxtSolado, 0.1, 0, 1);
            p.BaseGranular = Numero(TxtBase, 0.1, 0, 1);
            p.AmpliacionPlataforma = Numero(TxtAmpliacion, 0.5, 0, 10);
            // Bulking and compaction are entered as percentages and stored as fractions: 25
            // becomes 0.25.
            p.Esponjamiento = Numero(TxtEsponjamiento, 25, 0, 100) / 100.0;
            p.Compactacion = Numero(TxtCompactacion, 15, 0, 100) / 100.0;
            return p;
        }

        private static double Numero(System.Windows.Controls.TextBox caja, double porDefecto,
            double minimo, double maximo)
        {
            // A comma becomes a dot and parsing uses the invariant culture, so "1,5" and "1.5"
            // both read as 1.5. Text that fails to parse takes the default, and the value is then
            // clamped. For example, a cut slope of "abc" becomes 1.0 and "15" becomes 10. The
            // clamped value is written back to the box.
            string s = (caja.Text ?? string.Empty).Trim().Replace(',', '.');
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                v = porDefecto;
            v = Math.Max(minimo, Math.Min(maximo, v));
            caja.Text = Texto(v);
            return v;
        }

        /// <summary>
        /// Current culture and at most three decimals, so 1.5 shows as "1,5" where the decimal mark
        /// is a comma, and Numero reads it back the same.
        /// </summary>
        private static string Texto(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        /// <summary>
        /// Takes every marked row, including rows hidden by the group filter.
        /// </summary>
        private List<PlatformCandidate> Seleccion()
            => _filas.Where(f => f.Marcada).SelectMany(f => f.Piezas).ToList();

        private void BtnCalcular_Click(object sender, RoutedEventArgs e) => Ejecutar(aplicar: false);
        private void BtnAplicar_Click(object sender, RoutedEventArgs e) => Ejecutar(aplicar: true);

        /// <summary>
        /// With nothing marked, only a warning is shown and nothing is queued. The parameters,
        /// checkboxes and selection are captured now on the UI thread; the queued work uses these
        /// copies.
        /// </summary>
        private void Ejecutar(bool aplicar)
        {
            List<PlatformCandidate> seleccion = Seleccion();
            if (seleccion.Count == 0)
            {
                Aviso(Lang.Get("Tierras_Title"), Lang.Get("Tierras_SinSeleccion"), false);
                return;
            }

            SoilParameters p = LeerParametros();
            var opciones = new ExcavationOptions
            {
                ModificarTerreno = ChkTerreno.IsChecked == true,
                ExcavarConEstructura = ChkExcavar.IsChecked == true,
                ZanjasAbiertas = ChkZanjas.IsChecked == true,
                SolidosDeMetrado = true
            };

            Pedir(() =>
            {
                // Assigned inside the queued action because Pedir stores _app just before running
                // it.
                opciones.App = _app;

                EarthworkReport r;
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    // Applying passes the options to ExecuteEarthworkReport. Calculating calls
                    // BuildEarthworkPlan without the options and with false as its last argument.
                    r = aplicar
                        ? EarthworkCalculator.ExecuteEarthworkReport(_doc, _terreno.ElementoRevit, seleccion, p, opciones)
                        : EarthworkCalculator.BuildEarthworkPlan(_doc, _terreno.ElementoRevit, seleccion, p, false);
                }

                Logger.LogOperation($"Movimiento de tierras ({(aplicar ? "aplicado" : "calculado")}): corte {r.Resultado.CorteMasivo:F3}, "
                    + $"relleno {r.Resultado.RellenoMasivo:F3}, zanjas {r.Resultado.ExcavacionZanjas:F3} m3");

                var lineas = new List<string>();
                if (aplicar)
                {
                    // The status shows the local clock at the moment of applying. A later Cargar
                    // shows the date from the stored record instead.
                    TxtEstadoTerreno.Text =
                        string.Format(Lang.Get("Tierras_EstadoNivelado"), DateTime.Now);
                    BtnRestaurar.IsEnabled = true;
                    lineas.Add(string.Format(Lang.Get("Tierras_Aplicado"),
                        r.Resultado.PuntosNivelado.Count, r.PiezasCortadas, r.ZanjasAbiertas));
                }

                // When nothing was applied, this leading blank line is removed by the Trim at the
                // end.
                lineas.Add(string.Empty);
                lineas.Add(Lang.Get(aplicar ? "Tierras_MetradoEnviado" : "Tierras_MetradoCalculado") + ":");
                lineas.AddRange(Metrado(r));
                // A note is added only when at least one quantity table was created. Warnings from
                // the report follow after a blank line.
                if (r.TablasCuantificacion > 0)
                    lineas.Add(Lang.Get("Tierras_TablaCreada"));
                if (r.Avisos.Count > 0)
                {
                    lineas.Add(string.Empty);
                    lineas.AddRange(r.Avisos);
                }

                Aviso(Lang.Get("Tierras_Title"), string.Join(Environment.NewLine, lineas).Trim(), false);
            }, aplicar ? "aplicar" : "calcular");
        }

        /// <summary>
        /// Two decimals with group separators in the current culture; in en-US, 1234.567 becomes
        /// "1,234.57 m³".
        /// </summary>
        private static string M3(double v) => v.ToString("#,##0.00", CultureInfo.CurrentCulture) + " m³";

        /// <summary>
        /// El terreno vuelve a su forma original, si quedó guardada.
        /// </summary>
        private void BtnRestaurar_Click(object sender, RoutedEventArgs e)
            => Pedir(() =>
            {
                // The reload runs inside the same request, so the terrain text, status, restore
                // button and rows reflect the restored surface before the controls come back.
                bool restaurado;
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    restaurado = EarthworkCalculator.RefreshNaturalSurface(_doc, _terreno.ElementoRevit);
                }
                Aviso(Lang.Get("Tierras_Title"),
                    Lang.Get(restaurado ? "Tierras_Restaurado" : "Tierras_SinRespaldo"), false);
                Cargar();
            }, "restaurar");

        /// <summary>
        /// Cambia el terreno con el que trabaja la ventana.
        /// </summary>
        /// <remarks>
        /// El panel se oculta mientras se elige la topografía. Con una elegida,
        /// la ventana vuelve a cargar sus piezas desde el terreno nuevo.
        /// </remarks>
        private void BtnCambiarTerreno_Click(object sender, RoutedEventArgs e)
            => Pedir(() =>
            {
                // The panel is hidden while the user picks a surface. The finally block shows it
                // again even if the pick throws.
                Hide();
                global::Core.Result2<TopografiaInfo> eleccion;
                try
                {
                    eleccion = ServiceHost.Instance.TopographyService().SeleccionarTopografiaInteractiva();
                }
                finally
                {
                    Show();
                    Activate();
                }

                if (eleccion.IsSuccess)
                {
                    // The terrain and document change together. _cargando stays true until Cargar
                    // finishes, so Filtrar keeps the old list until the new rows are ready.
                    _terreno = eleccion.Value;
                    _doc = _terreno.ElementoRevit.Document;
                    _cargando = true;
                    Cargar();
                }
                else if (!string.IsNullOrEmpty(eleccion.ErrorMessage))
                {
                    Aviso(Lang.Get("Excavacion_ChangeTerrain"), eleccion.ErrorMessage, false);
                }
            }, "cambiar terreno");

        /// <summary>Bloquea la interfaz mientras Revit trabaja, para que nadie pulse a destiempo.</summary>
        private void HabilitarControles(bool habilitado)
        {
            // The restore button is not in this list; Cargar and Ejecutar set its state. The close
            // buttons stay active, which is why Pedir checks _cerrada.
            BtnAplicar.IsEnabled = habilitado;
            BtnCalcular.IsEnabled = habilitado;
            BtnCambiarTerreno.IsEnabled = habilitado;
            PanelParametros.IsEnabled = habilitado;
            LstPiezas.IsEnabled = habilitado;
        }

        /// <summary>
        /// Static, so it can be called from the queued callbacks; the error flag chooses between
        /// the error and basic toast types.
        /// </summary>
        private static void Aviso(string titulo, string mensaje, bool error)
        {
            if (error) Diagnostics2.Dialogs.ShowError(mensaje, titulo);
            else Diagnostics2.Dialogs.Show(mensaje, titulo);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only on a left press, which DragMove requires.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Pareja texto-valor para los desplegables.</summary>
        private sealed class Opcion<T>
        {
            public Opcion(T valor, string texto) { Valor = valor; Texto = texto; }
            public T Valor { get; }
            public string Texto { get; }
            /// <summary>
            /// The combos display an entry through ToString.
            /// </summary>
            public override string ToString() => Texto;
        }

        /// <summary>
        /// Una decisión del metrado: un tipo de elemento concreto. El operario marca
        /// o desmarca por tipo y el grupo lo decide el programa, no el usuario.
        /// </summary>
        public sealed class FilaPieza : INotifyPropertyChanged
        {
            private bool _marcada;

            public FilaPieza(RouteGroup grupo, string grupoTexto,
                IReadOnlyList<PlatformCandidate> piezas)
            {
                Grupo = grupo;
                GrupoTexto = grupoTexto;
                Piezas = piezas;
                // Los tipos sugeridos salen marcados; el resto, no.
                _marcada = piezas.Any(p => p.Sugerida);

                // Text and link come from the first piece. This works because every piece in the
                // row shares the type or name and the link. The link is appended only when there
                // is a type.
                PlatformCandidate primera = piezas[0];
                Texto = string.IsNullOrWhiteSpace(primera.Tipo)
                    ? primera.Nombre
                    : primera.Tipo + (primera.Vinculo == null ? string.Empty : " · " + primera.Vinculo);

                double minimo = piezas.Min(p => p.CotaInferior);
                double maximo = piezas.Max(p => p.CotaInferior);
                // Bottoms closer than 0.005 m show as one value: -1.200 and -1.203 give "-1.20 m".
                // Three pieces from -1.50 to -0.80 give "×3 · -1.50 … -0.80 m".
                string rango = Math.Abs(maximo - minimo) < 0.005
                    ? $"{minimo:0.00} m"
                    : $"{minimo:0.00} … {maximo:0.00} m";
                Detalle = piezas.Count == 1 ? rango : $"×{piezas.Count} · {rango}";
                // The tooltip lists at most 25 names, then an ellipsis line when there are more.
                Lista = string.Join(Environment.NewLine, piezas.Take(25).Select(p => p.Nombre))
                    + (piezas.Count > 25 ? Environment.NewLine + "…" : string.Empty);
            }

            public RouteGroup Grupo { get; }
            public string GrupoTexto { get; }
            public IReadOnlyList<PlatformCandidate> Piezas { get; }
            public string Texto { get; }
            /// <summary>Cantidad de piezas y rango de cota inferior del tipo.</summary>
            public string Detalle { get; }
            /// <summary>Ejemplos para la descripción emergente.</summary>
            public string Lista { get; }

            public bool Marcada
            {
                get => _marcada;
                set
                {
                    // The change event is raised only on a real change, so the two-way binding and
                    // ChkTodos_Click do not repeat notifications.
                    if (_marcada == value) return;
                    _marcada = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcada)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        // ═════════════════════════════════════════════════════════════════
        // Metrado
        // ═════════════════════════════════════════════════════════════════

        /// <summary>Conceptos del metrado ya traducidos, en el orden de la obra.</summary>
        private static IEnumerable<string> Metrado(EarthworkReport reporte)
        {
            // The array order is the order of the output lines. Surplus and shortfall are derived
            // by the result from the report's parameters. Any concept of 0.005 m³ or less is
            // skipped, so a plan with no fill prints no fill line. The sequence is lazy and is
            // consumed by AddRange in Ejecutar.
            EarthworkResult r = reporte.Resultado;
            SoilParameters p = reporte.Parametros;
            var conceptos = new (EarthworkType Accion, double M3)[]
            {
                (EarthworkType.Corte, r.CorteMasivo),
                (EarthworkType.Relleno, r.RellenoMasivo),
                (EarthworkType.Zanjas, r.ExcavacionZanjas),
                (EarthworkType.RellenoZanjas, r.RellenoZanjas),
                (EarthworkType.BaseGranular, r.BaseGranular),
                (EarthworkType.Eliminacion, r.BulkedSurplus(p)),
                (EarthworkType.Prestamo, r.ShortfallVolume(p))
            };
            foreach (var c in conceptos)
            {
                if (c.M3 <= 0.005) continue;
                // Each line is the first of the concept's parameter names, its type name and the
                // formatted volume.
                yield return EarthworkShapes.GetParameterNames(c.Accion).Item1 + "  "
                    + EarthworkShapes.GetTypeName(c.Accion) + ": " + M3(c.M3);
            }
        }
    }
}
