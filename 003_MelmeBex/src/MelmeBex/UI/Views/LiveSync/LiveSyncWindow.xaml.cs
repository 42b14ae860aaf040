/*
 * Mirrors the static LiveSyncService state in a borderless window. The constructor copies recent
 * activity and saved options, subscribes to the service's state, activity and progress events, and
 * polls every three seconds so changes that raise no event still show. Each handler moves its work
 * onto the Dispatcher before touching controls. Starting the link runs on Revit's side, connects
 * the document and feeds the 3D views back through CargarVistas. A _cargando flag stops the
 * selection handlers while code fills controls, and Closed undoes every subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Budgeting;
using MelmeBex.Localization;
using MelmeBex.Models.LiveSync;
using Diagnostics2;
using Excavation;

namespace MelmeBex.UI.Views.LiveSync
{
    public partial class LiveSyncWindow : Window
    {
        /// <summary>
        /// Drives the periodic Refrescar; it is stopped in Closed so it never ticks after the
        /// window is gone.
        /// </summary>
        private readonly DispatcherTimer _reloj;
        /// <summary>
        /// Newest-first list bound to LstActividad; AlRegistrar keeps it at 100 entries at most.
        /// </summary>
        private readonly ObservableCollection<EntradaActividad> _actividad = new ObservableCollection<EntradaActividad>();
        /// <summary>
        /// True while code, not the user, sets ComboBox contents or selections; CmbVista and
        /// CmbAlcance handlers return early while it is set, so loading values never writes back to
        /// the service.
        /// </summary>
        private bool _cargando;
        private bool _estabaConectado;
        /// <summary>1 mientras hay una actualización del medidor en cola en el Dispatcher, para no acumular decenas de ellas al sincronizar.</summary>
        private int _progresoPendiente;

        public LiveSyncWindow()
        {
            InitializeComponent();

            // Seeds the list with past entries before binding, so later events are inserted ahead
            // of them.
            foreach (var e in LiveSyncService.ActividadReciente) _actividad.Add(e);
            LstActividad.ItemsSource = _actividad;

            // Setting SelectedIndex raises CmbAlcance_SelectionChanged; the flag keeps that from
            // reassigning Alcance and notifying during construction. VistaActual maps to index 1,
            // every other scope to index 0.
            _cargando = true;
            ChkRevit.IsChecked = LiveSyncService.RevitASketchup;
            ChkBorrar.IsChecked = LiveSyncService.PermitirBorrarEnRevit;
            ChkFamilias.IsChecked = LiveSyncService.ComponentesComoFamilias;
            ChkAcero.IsChecked = LiveSyncService.IncluirAcero;
            CmbAlcance.SelectedIndex = LiveSyncService.Alcance == ExportScope.VistaActual ? 1 : 0;
            _cargando = false;

            // The service is static, so these subscriptions would keep a closed window alive and
            // refreshing unless Closed removes them.
            LiveSyncService.EstadoCambio += AlCambiarEstado;
            LiveSyncService.Actividad += AlRegistrar;
            LiveSyncService.ProgresoCambio += AlAvanzar;

            // El estado cambia sin que Revit avise: un repaso ligero mantiene el panel al día.
            _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _reloj.Tick += (s, e) => Refrescar();

            _reloj.Start();
            Closed += (s, e) =>
            {
                _reloj.Stop();
                LiveSyncService.EstadoCambio -= AlCambiarEstado;
                LiveSyncService.Actividad -= AlRegistrar;
                LiveSyncService.ProgresoCambio -= AlAvanzar;
            };

            // First paint, so the panel does not wait for the first tick or event.
            Refrescar();
            RefrescarProgreso();
            RefrescarExtension();
        }

        /// <summary>Carga una lista de vistas 3D provista externamente.</summary>
        public void CargarVistas(IList<(string Nombre, ElementId Id)> vistas)
        {
            // Set inside try/finally so an exception while filling still re-enables the handlers.
            _cargando = true;
            try
            {
                CmbVista.Items.Clear();
                foreach (var (nombre, id) in vistas)
                {
                    var item = new ComboBoxItem { Content = nombre, Tag = id };
                    CmbVista.Items.Add(item);
                    // Preselects the view the service already uses.
                    if (id == LiveSyncService.VistaId) CmbVista.SelectedItem = item;
                }
                // Falls back to the first view when none matched; an empty list leaves
                // SelectedIndex at -1 and no view is assigned below.
                if (CmbVista.SelectedIndex < 0 && CmbVista.Items.Count > 0) CmbVista.SelectedIndex = 0;
            }
            finally { _cargando = false; }

            // Con el servicio activo y sin vista asignada, se toma la vista seleccionada.
            if (LiveSyncService.Activo && LiveSyncService.VistaId == ElementId.InvalidElementId &&
                CmbVista.SelectedItem is ComboBoxItem primera && primera.Tag is ElementId idInicial)
                LiveSyncService.SetActiveView(idInicial);

            // Runs after a possible SetActiveView so the panel shows the resulting state.
            Refrescar();
        }

        // ── Servicio ──────────────────────────────────────────────────────
        private void AlCambiarEstado()
        {
            // Service events can arrive on other threads; when already on the UI thread it
            // refreshes directly instead of queueing, and BeginInvoke never blocks the caller.
            if (Dispatcher.CheckAccess()) Refrescar();
            else Dispatcher.BeginInvoke(new Action(Refrescar));
        }

        private void AlRegistrar(EntradaActividad entrada)
        {
            void Poner()
            {
                // Inserting at 0 keeps newest first and trimming from the end drops the oldest:
                // the 101st entry removes the last one.
                _actividad.Insert(0, entrada);
                while (_actividad.Count > 100) _actividad.RemoveAt(_actividad.Count - 1);
                // Hides the empty-list message once the first entry arrives.
                RefrescarVacio();
            }
            if (Dispatcher.CheckAccess()) Poner(); else Dispatcher.BeginInvoke(new Action(Poner));
        }

        private void AlAvanzar()
        {
            // La exportación, el análisis y el conteo pueden avisar muchas veces por segundo: un único pintado pendiente a la vez.
            if (Interlocked.Exchange(ref _progresoPendiente, 1) == 1) return;
            // Exchange returns the old value atomically, so a burst of notifications queues a
            // single repaint; Background priority lets input and rendering go first.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Cleared before reading Progreso, so a notification arriving during this repaint
                // queues another and the final value is not lost.
                Interlocked.Exchange(ref _progresoPendiente, 0);
                RefrescarProgreso();
            }));
        }

        private void RefrescarProgreso()
        {
            var p = LiveSyncService.Progreso;
            PanelProgreso.Visibility = p.Activo ? Visibility.Visible : Visibility.Collapsed;
            if (!p.Activo) return;

            // A Total of zero or less shows an indeterminate bar. Maximum is kept at least 1, and
            // Value is clamped to Total: Hechos 120 with Total 100 shows a full bar.
            BarProgreso.IsIndeterminate = p.Total <= 0;
            BarProgreso.Maximum = Math.Max(1, p.Total);
            BarProgreso.Value = Math.Min(p.Hechos, p.Total);
            // Shows phase, done and total when a total is known, otherwise only the phase.
            TxtProgreso.Text = p.Total > 0
                ? string.Format(Lang.Get("LiveSync_ProgresoTexto"), p.Fase, p.Hechos, p.Total)
                : p.Fase;
        }

        private void Refrescar()
        {
            string estado;
            // Three states: stopped (gray), connected (green, with the SketchUp title or a
            // fallback when the title is empty), or active but waiting (orange, with the port).
            if (!LiveSyncService.Activo)
            {
                estado = "MacOSGray3";
                TxtEstado.Text = Lang.Get("LiveSync_EstadoDetenido");
            }
            else if (LiveSyncService.Conectado)
            {
                estado = "MacOSGreen";
                TxtEstado.Text = string.Format(Lang.Get("LiveSync_EstadoConectado"),
                    LiveSyncService.TituloSketchup.Length > 0 ? LiveSyncService.TituloSketchup : Lang.Get("LiveSync_SinTitulo"));
            }
            else
            {
                estado = "MacOSOrange";
                TxtEstado.Text = string.Format(Lang.Get("LiveSync_EstadoEsperando"), LiveSyncService.Puerto);
            }
            _estabaConectado = LiveSyncService.Conectado;

            // A resource reference rather than a fixed brush, so the dot follows the resource
            // whenever it changes.
            PuntoEstado.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty, estado);
            BtnServidor.Content = Lang.Get(LiveSyncService.Activo ? "LiveSync_Detener" : "LiveSync_Iniciar");

            TxtDocumento.Text = LiveSyncService.TituloDocumento;
            // The summary of sent objects, materials and families is shown only while active and
            // cleared otherwise.
            TxtResumen.Text = LiveSyncService.Activo
                ? string.Format(Lang.Get("LiveSync_Resumen"),
                    LiveSyncService.ObjetosRevit, LiveSyncService.MaterialesEnviados,
                    LiveSyncService.MaterialesConTextura, LiveSyncService.FamiliasDeSketchup)
                : "";

            // Both lists are rebuilt on every refresh, including each timer tick.
            RefrescarListas();
        }

        private void RefrescarListas()
        {
            var conteo = LiveSyncService.Conteos;
            // Zero skips become blank, so only categories with skips show a number.
            LstCategorias.ItemsSource = conteo.Select(c => new FilaCategoriaLiveSync
            {
                Categoria = c.Categoria,
                Elementos = c.Elementos,
                Enviados = c.Enviados,
                Omitidos = c.Omitidos > 0 ? c.Omitidos.ToString() : "",
                Motivo = c.Motivo
            }).ToList();

            // El acero desactivado y lo incluido en otro elemento dejan de ser omisiones.
            var omitidos = LiveSyncService.Omisiones
                .Where(o => o.Motivo != SkipReason.AceroDesactivado && o.Motivo != SkipReason.IncluidoEnOtro)
                .OrderBy(o => o.Categoria, StringComparer.CurrentCulture)
                .ThenBy(o => o.Nombre, StringComparer.CurrentCulture)
                .Select(o => new FilaOmisionLiveSync { Nombre = o.Nombre, Categoria = o.Categoria, Motivo = o.Detalle })
                .ToList();
            LstOmitidos.ItemsSource = omitidos;

            // Appends the count, e.g. "Omitidos (3)", and nothing when there are none.
            TabOmitidos.Header = Lang.Get("LiveSync_TabOmitidos") + (omitidos.Count > 0 ? " (" + omitidos.Count + ")" : "");
            RefrescarVacio();
        }

        private void RefrescarVacio()
        {
            string texto;
            // Tab 1 is categories, 2 is skipped, and any other index falls back to activity.
            switch (TabLista.SelectedIndex)
            {
                case 1:
                    texto = LstCategorias.Items.Count == 0 ? Lang.Get("LiveSync_SinConteos") : "";
                    break;
                case 2:
                    // With no skips it tells apart "nothing skipped after counting" from "nothing
                    // counted yet" by checking Conteos.
                    texto = LstOmitidos.Items.Count == 0 ? Lang.Get(LiveSyncService.Conteos.Count > 0 ? "LiveSync_SinOmisiones" : "LiveSync_SinConteos") : "";
                    break;
                default:
                    texto = _actividad.Count == 0 ? Lang.Get("LiveSync_SinActividad") : "";
                    break;
            }
            TxtVacio.Text = texto;
            // The overlay is collapsed when there is no message, leaving the list in view.
            TxtVacio.Visibility = texto.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TabLista_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes inside the lists bubble up as routed events, so only the
            // TabControl's own are handled. The null check covers the event firing before the
            // named lists are assigned.
            if (!ReferenceEquals(e.OriginalSource, TabLista) || LstActividad == null) return;   // ignora el SelectionChanged de cada lista interna
            int i = TabLista.SelectedIndex;
            LstActividad.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
            LstCategorias.Visibility = i == 1 ? Visibility.Visible : Visibility.Collapsed;
            LstOmitidos.Visibility = i == 2 ? Visibility.Visible : Visibility.Collapsed;
            RefrescarVacio();
        }

        private void RefrescarExtension()
        {
            List<InstalledVersion> detecciones;
            // A detection failure is logged and treated as no installs, so the window still opens.
            try { detecciones = PluginInstaller.GetInstalls(); }
            catch (Exception ex)
            {
                ErrorLogger.LogException("LiveSync", "LiveSyncWindow.RefrescarExtension", ex);
                detecciones = new List<InstalledVersion>();
            }

            // With nothing detected the button is disabled and keeps the Install label.
            if (detecciones.Count == 0)
            {
                TxtExtension.Text = Lang.Get("LiveSync_SinSketchup");
                BtnInstalar.Content = Lang.Get("LiveSync_Instalar");
                BtnInstalar.IsEnabled = false;
                return;
            }

            // One "Name: state" per detection, joined by a dot; any state other than installed or
            // outdated reads as not installed.
            TxtExtension.Text = string.Join(" · ", detecciones.Select(d =>
            {
                string estado;
                switch (d.Estado)
                {
                    case InstallState.Instalada: estado = "LiveSync_ExtInstalada"; break;
                    case InstallState.Desactualizada: estado = "LiveSync_ExtDesactualizada"; break;
                    default: estado = "LiveSync_ExtNoInstalada"; break;
                }
                return d.Nombre + ": " + Lang.Get(estado);
            }));

            // Labelled Update if any copy is outdated, and enabled while any copy is not fully
            // installed.
            bool hayDesactualizada = detecciones.Any(d => d.Estado == InstallState.Desactualizada);
            BtnInstalar.Content = Lang.Get(hayDesactualizada ? "LiveSync_Actualizar" : "LiveSync_Instalar");
            BtnInstalar.IsEnabled = detecciones.Any(d => d.Estado != InstallState.Instalada);
            // The click handler acts on these same detections rather than scanning again.
            BtnInstalar.Tag = detecciones;
        }

        // ── Interfaz ──────────────────────────────────────────────────────
        private async void BtnServidor_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the work so a second click cannot start twice; the await keeps the
            // window responsive meanwhile.
            BtnServidor.IsEnabled = false;
            try
            {
                if (LiveSyncService.Activo) LiveSyncService.StopServer();
                else
                {
                    // En el contexto de Revit se conecta el documento con la vista elegida y se leen sus vistas 3D.
                    var vista = (CmbVista.SelectedItem as ComboBoxItem)?.Tag as ElementId;
                    // The delegate connects the document and lists its 3D views, returning only
                    // names and ids to this window.
                    var vistas = await LiveSyncService.RunOnRevitAsync(app =>
                    {
                        LiveSyncService.ConnectDocument(app, vista);
                        return LiveSyncService.ListViews3D(LiveSyncService.Documento)
                            .Select(v => (v.Name, v.Id)).ToList();
                    });
                    // CargarVistas may also assign the selected view when the service has none
                    // yet.
                    CargarVistas(vistas);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown; finally re-enables the button and refreshes
                // whether or not the start worked.
                ErrorLogger.Log("LiveSync", "Iniciar: " + ex.Message);
                Dialogs.ShowError(string.Format(Lang.Get("LiveSync_NoIniciado"), ex.Message), Title);
            }
            finally
            {
                BtnServidor.IsEnabled = true;
                Refrescar();
            }
        }

        private void CmbVista_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While stopped the choice is only kept in the combo and read on the next start.
            if (_cargando || !LiveSyncService.Activo) return;
            var id = (CmbVista.SelectedItem as ComboBoxItem)?.Tag as ElementId;
            // Skips re-sending the view already in use.
            if (id != null && id != LiveSyncService.VistaId) LiveSyncService.SetActiveView(id);
        }

        private void CmbAlcance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 is ignored, and an unchanged scope returns early so no redundant
            // notification is sent.
            if (_cargando || CmbAlcance.SelectedIndex < 0) return;
            var alcance = CmbAlcance.SelectedIndex == 1 ? ExportScope.VistaActual : ExportScope.Documento;
            if (alcance == LiveSyncService.Alcance) return;
            LiveSyncService.Alcance = alcance;
            LiveSyncService.NotifyStateChanged();
        }

        private void Acero_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked == true treats an indeterminate (null) state as false.
            LiveSyncService.IncluirAcero = ChkAcero.IsChecked == true;
            LiveSyncService.NotifyStateChanged();
        }

        private void Opcion_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the previous direction value: a status event is sent only when it turns from
            // off to on, not when it turns off or another box changes.
            bool preciso = LiveSyncService.RevitASketchup;
            LiveSyncService.RevitASketchup = ChkRevit.IsChecked == true;
            LiveSyncService.PermitirBorrarEnRevit = ChkBorrar.IsChecked == true;
            LiveSyncService.ComponentesComoFamilias = ChkFamilias.IsChecked == true;

            if (!preciso && LiveSyncService.RevitASketchup)
                LiveSyncService.SendStatusEvent();
        }

        private void BtnSincronizar_Click(object sender, RoutedEventArgs e)
        {
            // Syncing needs a live connection; otherwise it only warns.
            if (!LiveSyncService.Conectado) { Dialogs.ShowWarning(Lang.Get("LiveSync_SinConexion"), Title); return; }
            LiveSyncService.SendStatusEvent();
        }

        private void BtnInstalar_Click(object sender, RoutedEventArgs e)
        {
            // Tag is assigned only when detections exist, so without it there is nothing to
            // install.
            if (!(BtnInstalar.Tag is List<InstalledVersion> detecciones)) return;
            var nombres = new List<string>();
            try
            {
                // Only copies not yet installed are handled. If one throws, the loop stops,
                // earlier installs stay, and only the error is shown.
                foreach (var det in detecciones.Where(d => d.Estado != InstallState.Instalada))
                {
                    PluginInstaller.Install(det);
                    nombres.Add(det.Nombre);
                }
                Dialogs.ShowInfo(string.Format(Lang.Get("LiveSync_InstaladaEn"), string.Join(", ", nombres)), Title);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("LiveSync", "Instalar extensión: " + ex.Message);
                Dialogs.ShowError(ex.Message, Title);
            }
            // Rescans after success or failure so labels and the button match the new state.
            RefrescarExtension();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize; DragMove throws when the left button is no longer
            // pressed, so the error is logged instead of escaping.
            if (e.ClickCount == 2) MaximizeButton_Click(sender, e);
            else try { DragMove(); } catch (Exception ex) { ErrorLogger.LogException("LiveSync", "LiveSyncWindow.TitleBar", ex); }
        }

        /// <summary>
        /// The window has no system chrome (WindowStyle None), so these handlers supply close,
        /// minimize and maximize.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between maximized and normal.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
