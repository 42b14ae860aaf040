/*
 * Keeps a local copy of one level's rooms and turns each user action into a request for the active
 * document, run through the external event dispatcher. Each request calls SectorPainter and
 * usually ends in Actualizar, which rebuilds the state from the document and hands it to Mostrar
 * on the window's dispatcher. Hand-picked colours and the last intensity live in window fields, so
 * a refresh does not overwrite them. The _cargando flag covers the time Mostrar fills the
 * controls, so their change handlers do not send requests back. The most recently opened instance
 * is reachable through Actual until it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.SectorAmbientes;
using ContractDocuments;
using Diagnostics2;
using static Diagnostics2.Dialogs;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Panel no modal de <c>SectorAmbientes</c>.
    /// </summary>
    public partial class SectorAmbientesWindow : System.Windows.Window
    {
        /// <summary>
        /// Runs queued actions against the UIApplication; every request from this window reaches it
        /// only through Pedir.
        /// </summary>
        readonly ExternalEventDispatcher _handler;
        /// <summary>
        /// Bound once as the list's ItemsSource; Mostrar clears and refills it in place, so the
        /// binding never has to be reset.
        /// </summary>
        readonly ObservableCollection<AmbienteSector> _ambientes = new ObservableCollection<AmbienteSector>();
        /// <summary>
        /// Colours set by hand or by the shuffle, keyed by room UniqueId; Actualizar puts them back
        /// only on rooms that are not sectorized yet.
        /// </summary>
        readonly Dictionary<string, System.Windows.Media.Color> _elegidos = new Dictionary<string, System.Windows.Media.Color>();
        /// <summary>
        /// Level picked in the combo box; in a plan view Actualizar replaces it with the view's own
        /// level.
        /// </summary>
        ElementId? _nivelElegido;
        /// <summary>
        /// Last state shown. Its Aplicado flag decides whether edits repaint at once and whether
        /// Quitar is enabled. It starts empty so handlers can read it before the first refresh.
        /// </summary>
        EstadoSector _estado = new EstadoSector();
        // Intensidad marcada por el usuario, para no perderla al refrescar.
        int? _intensidad;
        /// <summary>
        /// Debounces the slider, so a repaint happens only once the value has stopped changing.
        /// </summary>
        readonly DispatcherTimer _espera;
        /// <summary>
        /// True only while Mostrar is writing to the controls.
        /// </summary>
        bool _cargando;
        /// <summary>
        /// Seed for the palette; each BtnColores click derives a new one from it.
        /// </summary>
        int _semilla = Environment.TickCount;

        // -------- estado que el panel guarda entre apariciones --------

        internal static SectorAmbientesWindow? Actual { get; private set; }

        internal bool TieneAmbientes => _ambientes.Count > 0;

        internal SectorAmbientesWindow(ExternalEventDispatcher handler)
        {
            InitializeComponent();
            try
            {
                // A persistence failure is only logged, so the window still opens.
                ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("SectorAmbientes", "SectorAmbientesWindow", ex);
            }
            _handler = handler;

            ListaAmbientes.ItemsSource = _ambientes;

            // Each tick stops the timer first, so it fires once per pause. It repaints every room,
            // but only when the colouring is already applied.
            _espera = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _espera.Tick += (s, e) => { _espera.Stop(); if (_estado.Aplicado) Recolorear(_ambientes.ToList()); };

            // Actual points at the newest instance and is cleared when that instance closes.
            Actual = this;
            Closed += (s, e) => { if (Actual == this) Actual = null; };
        }

        /// <summary>
        /// Recoge el estado actual del documento y lo pinta. Se llama desde el evento
        /// externo y tras cada edicion.
        /// </summary>
        internal void Actualizar(Document doc, View? vista)
        {
            // Uses the current level choice and seed, so the same seed gives the same default
            // colours on every refresh.
            EstadoSector estado = SectorPainter.BuildSectorState(doc, vista, _nivelElegido, _semilla);
            // A plan view fixes the level, so the window follows the view.
            if (estado.EsPlanta)
                _nivelElegido = estado.NivelId;

            // When the document already has colouring, its intensity wins and is remembered.
            // Otherwise the last slider value is kept; for example, 60 set before applying stays
            // 60 after a refresh.
            if (estado.Aplicado)
                _intensidad = estado.Intensidad;
            else if (_intensidad.HasValue)
                estado.Intensidad = _intensidad.Value;

            // Los colores marcados a mano no se pisan al refrescar.
            foreach (AmbienteSector a in estado.Ambientes)
            {
                System.Windows.Media.Color guardado;
                // Sectorized rooms keep the colour read from the document; only unpainted ones
                // take the stored choice.
                if (!a.Sectorizado && _elegidos.TryGetValue(a.UniqueId, out guardado))
                    a.Color = guardado;

                // Every room carries the same intensity.
                a.Intensidad = estado.Intensidad;
            }

            // Actualizar can run inside the external event, so the controls are updated later on
            // the window's own thread.
            Dispatcher.BeginInvoke((Action)(() => Mostrar(estado)));
        }

        // -------- rellenar la ventana --------

        void Mostrar(EstadoSector estado)
        {
            // Set before touching the controls, because setting SelectedItem, IsChecked and Value
            // raises their change handlers.
            _cargando = true;
            try
            {
                _estado = estado;

                // In a plan view the level cannot be chosen, so a text replaces the combo box.
                CmbNivel.Visibility = estado.EsPlanta ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                TxtNivel.Visibility = estado.EsPlanta ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                TxtNivel.Text = estado.NivelNombre;

                CmbNivel.ItemsSource = estado.Niveles;
                // Stays empty when no level matches the state's level.
                CmbNivel.SelectedItem = estado.Niveles.FirstOrDefault(n => n.Id == estado.NivelId);

                _ambientes.Clear();
                foreach (AmbienteSector a in estado.Ambientes)
                    _ambientes.Add(a);

                ChkMuros.IsChecked = estado.MurosPintados;
                SldIntensidad.Value = estado.Intensidad;
                TxtIntensidad.Text = $"{estado.Intensidad} %";

                MostrarResumen();
            }
            finally
            {
                // Reset in finally, so the handlers cannot stay muted if a control throws.
                _cargando = false;
            }
        }

        /// <summary>
        /// Actualiza la disponibilidad de los botones, sin repintar la lista.
        /// </summary>
        void MostrarResumen()
        {
            bool hay = _ambientes.Count > 0;
            BtnAplicar.IsEnabled = hay;
            BtnColores.IsEnabled = hay;
            BtnLeyenda.IsEnabled = hay;
            // Quitar depends only on the applied state, not on how many rooms are listed.
            BtnQuitar.IsEnabled = _estado.Aplicado;
        }

        // -------- controles --------

        void CmbNivel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips changes made by Mostrar and an empty selection.
            if (_cargando || !(CmbNivel.SelectedItem is NivelSector nivel)) return;

            _nivelElegido = nivel.Id;
            Pedir(uidoc => Actualizar(uidoc.Document, uidoc.ActiveView));
        }

        /// <summary>Cambio del color de un ambiente con el selector de Windows.</summary>
        void Color_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The swatch's Tag is bound to the room item in the list template.
            if (!(sender is System.Windows.FrameworkElement fe) || !(fe.Tag is AmbienteSector sector))
                return;

            // The dialog opens on the room's current colour; alpha is dropped both ways.
            using (System.Windows.Forms.ColorDialog dialogo = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true, Color = System.Drawing.Color.FromArgb(sector.Color.R, sector.Color.G, sector.Color.B) })
            {
                if (dialogo.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                sector.Color = System.Windows.Media.Color.FromRgb(dialogo.Color.R, dialogo.Color.G, dialogo.Color.B);
                // Remembered, so the next refresh does not put back the document's colour.
                _elegidos[sector.UniqueId] = sector.Color;

                // Si ya estaba aplicado, se recolorea solo ese ambiente.
                if (_estado.Aplicado)
                    Recolorear(new[] { sector });
            }
        }

        void BtnColores_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unchecked, so the seed wraps on overflow instead of throwing; each click gives a new
            // seed and a new palette.
            _semilla = unchecked(_semilla * 31 + 7919);

            // One colour per room, matched by position in the list.
            List<System.Windows.Media.Color> tonos = SectorPainter.GeneratePalette(_ambientes.Count, _semilla);
            for (int i = 0; i < _ambientes.Count; i++)
            {
                _ambientes[i].Color = tonos[i];
                _elegidos[_ambientes[i].UniqueId] = tonos[i];
            }

            if (_estado.Aplicado)
                Recolorear(_ambientes.ToList());
        }

        void SldIntensidad_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The event can fire before the text block exists, while the window is still being
            // built.
            if (TxtIntensidad == null) return;

            // Rounds to a whole percent, so 42.6 becomes 43.
            int valor = (int)Math.Round(SldIntensidad.Value);
            TxtIntensidad.Text = $"{valor} %";
            // During loading only the label changes; the value is not stored or repainted.
            if (_cargando) return;

            _intensidad = valor;
            foreach (AmbienteSector a in _ambientes)
                a.Intensidad = valor;

            // Se aplica con una pausa tras dejar de mover el control, no por cada tic.
            _espera.Stop();
            // Restarting the timer on every change means the repaint comes 450 ms after the last
            // movement.
            if (_estado.Aplicado)
                _espera.Start();
        }

        void ChkMuros_Cambio(object sender, System.Windows.RoutedEventArgs e)
        {
            // While nothing is applied, the box only holds a choice that the next Aplicar reads.
            if (_cargando || !_estado.Aplicado) return;

            Aplicar(_ambientes.ToList());
        }

        void BtnAplicar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Aplicar(_ambientes.ToList(), avisar: true);
        }

        void Aplicar(IList<AmbienteSector> ambientes, bool avisar = false)
        {
            // Read on the UI thread now, since the posted action runs later inside the external
            // event.
            bool muros = ChkMuros.IsChecked.GetValueOrDefault();

            Pedir(uidoc =>
            {
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    (int, int, int) r = SectorPainter.ApplyRoomColors(uidoc.Document, ambientes, muros);

                    // Se refresca la tabla con el estado del documento.
                    Actualizar(uidoc.Document, uidoc.ActiveView);

                    // Calls without avisar stop after the refresh and show no message.
                    if (!avisar) return;

                    string mensaje = string.Format(Lang.Get("SEC_Applied"), r.Item1, _estado.NivelNombre);
                    if (r.Item2 > 0)
                        mensaje += " · " + string.Format(Lang.Get("SEC_SplitCount"), r.Item2);
                    if (r.Item3 > 0)
                        mensaje += " · " + string.Format(Lang.Get("SEC_SplitFailed"), r.Item3);

                    // The warning icon appears whenever any split failed.
                    Dialogs.Info(Lang.Get("SEC_Title"), mensaje, r.Item3 > 0 ? MessageIcon.Warning : MessageIcon.Info);
                }
            });
        }

        /// <summary>
        /// Vuelve a pintar solo los ambientes indicados, sin avisos.
        /// </summary>
        void Recolorear(IList<AmbienteSector> ambientes)
        {
            bool muros = ChkMuros.IsChecked.GetValueOrDefault();

            Pedir(uidoc =>
            {
                // Only the rooms SyncRoomMaterials returns are painted again. There is no
                // Actualizar here, so the list is not rebuilt.
                List<AmbienteSector> sectores = SectorPainter.SyncRoomMaterials(uidoc.Document, ambientes);
                if (sectores.Count > 0)
                    SectorPainter.ApplyRoomColors(uidoc.Document, sectores, muros);
            });
        }

        void BtnQuitar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Level taken on the UI thread before posting, so the action works on the level shown
            // when clicked.
            ElementId nivel = _estado.NivelId;

            Pedir(uidoc =>
            {
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    int n = SectorPainter.DeleteSectorMaterials(uidoc.Document, nivel);

                    Actualizar(uidoc.Document, uidoc.ActiveView);

                    Dialogs.Info(Lang.Get("SEC_Title"), string.Format(Lang.Get("SEC_Cleared"), n));
                }
            });
        }

        void BtnLeyenda_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A copy, so later changes to the list do not change what the legend receives.
            List<AmbienteSector> ambientes = _ambientes.ToList();
            string nivel = _estado.NivelNombre;

            Pedir(uidoc =>
            {
                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                {
                    View vista = SectorPainter.CreateLegendView(uidoc.Document, ambientes, nivel);

                    uidoc.RequestViewChange(vista);

                    // Button states are refreshed on the UI thread; the room list is not rebuilt.
                    Dispatcher.BeginInvoke((Action)MostrarResumen);

                    Dialogs.Info(Lang.Get("SEC_Title"), string.Format(Lang.Get("SEC_LegendCreated"), vista.Name));
                }
            });
        }

        // -------- un paso por Revit desde la ventana --------

        /// <summary>
        /// Modificar el documento desde un control de la ventana solo se puede a traves del
        /// evento externo; se usa ActiveUIDocument.
        /// </summary>
        void Pedir(Action<UIDocument> accion)
        {
            _handler.PostAction((UIApplication app) =>
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // With no open project document, for example a family document, the action is
                // dropped without a message.
                if (uidoc?.Document == null || uidoc.Document.IsFamilyDocument) return;

                try
                {
                    // Errors are caught here so they are logged and shown and the buttons are
                    // refreshed, instead of escaping into the external event.
                    accion(uidoc);
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log("SectorAmbientes", "SectorAmbientesWindow.Pedir", ex);
                    Dialogs.Info(Lang.Get("SEC_Title"), string.Format(Lang.Get("SEC_Error"), ex.Message), MessageIcon.Error);
                    Dispatcher.BeginInvoke((Action)MostrarResumen);
                }
            });
        }

        // -------- barra de titulo --------

        void BarraTitulo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is only called while the left button is held.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        void BtnMinimizar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        void BtnCerrar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
