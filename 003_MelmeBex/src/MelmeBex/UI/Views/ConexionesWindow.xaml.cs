/*
 * Builds one status row per bridge-capable program every two seconds by reading each host's state
 * and the exchange folder, and shows the rows in the grid with a live-count footer. Refrescar
 * calls Leer for each entry of Programas, and Leer combines the host state, the count of queued
 * command files and any ping sent from this window. BtnPing_Click records each ping in _pings, and
 * later refreshes read its result back. All of this runs on the UI thread through the
 * DispatcherTimer, so no locking is needed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Evvilin.Bridge;
using MelmeBex.Localization;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Monitor de las conexiones Host-Bridge: muestra en vivo que apps de Evvilin
    /// tienen el Host abierto, que versión corren, qué modelo hay cargado y hace
    /// cuánto se recibió su última señal.
    /// </summary>
    public partial class ConexionesWindow : Window
    {
        /// <summary>Programas que pueden alojar un Host Bridge.</summary>
        private static readonly (BridgeApp App, string Nombre)[] Programas =
        {
            (BridgeApp.Excel,      "Excel"),
            (BridgeApp.ETABS,      "ETABS"),
            (BridgeApp.SAP2000,    "SAP2000"),
            (BridgeApp.Navisworks, "Navisworks"),
        };

        private readonly ObservableCollection<Fila> _filas = new ObservableCollection<Fila>();
        private readonly DispatcherTimer _reloj;
        /// <summary>
        /// Holds at most one ping per program, as the command id and its UTC send time; a new ping
        /// for the same program replaces the old entry.
        /// </summary>
        private readonly Dictionary<BridgeApp, (string id, DateTime t)> _pings = new Dictionary<BridgeApp, (string, DateTime)>();

        public ConexionesWindow()
        {
            InitializeComponent();
            Tabla.ItemsSource = _filas;

            _reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _reloj.Tick += (s, e) => Refrescar();
            _reloj.Start();
            // Stops the timer when the window closes, so ticks stop reading the exchange folder.
            Closed += (s, e) => _reloj.Stop();

            Refrescar();
        }

        private void Refrescar()
        {
            try
            {
                // The order of Programas fixes each row's index, which the loop below relies on.
                var filas = Programas.Select(p => Leer(p.App, p.Nombre)).ToList();

                for (int i = 0; i < filas.Count; i++)
                {
                    // Rows are swapped by index rather than by clearing the collection, so
                    // existing grid rows are replaced in place; Fila has no change notification,
                    // so a whole new object is what makes the grid show new values.
                    if (i < _filas.Count) _filas[i] = filas[i];
                    else _filas.Add(filas[i]);
                }

                int vivos = filas.Count(f => f.Vivo);
                // The footer format receives three arguments: live count, total rows and local
                // time, for example 2, 4, "14:05:09".
                TxtPie.Text = string.Format(Lang.Get("Con_Pie"), vivos, filas.Count, DateTime.Now.ToString("HH:mm:ss"));
            }
            catch (Exception ex) { ErrorLogger.LogException("Conexiones", "Refrescar", ex); }
        }

        private Fila Leer(BridgeApp app, string nombre)
        {
            var fila = new Fila { App = app, Programa = nombre };
            BridgeHostState st = BridgeChannel.ReadState(app);

            fila.Pendientes = OrdenesPendientes(app);

            // A missing state means no host is running for that program, and the row stays gray
            // with only the pending count filled in.
            if (st == null)
            {
                fila.Estado = Lang.Get("Con_Cerrado");
                fila.Color = Brushes.Gray;
            }
            else
            {
                // A state that exists but fails the HostTimeout check is shown in orange as not
                // responding rather than as closed.
                fila.Vivo = st.IsAlive(BridgeChannel.HostTimeout);
                fila.Estado = fila.Vivo ? Lang.Get("Con_Conectado") : Lang.Get("Con_SinRespuesta");
                fila.Color = fila.Vivo
                    ? new SolidColorBrush(Color.FromRgb(52, 199, 89))
                    : new SolidColorBrush(Color.FromRgb(255, 159, 10));

                fila.Modelo = string.IsNullOrWhiteSpace(st.ModelPath) ? "—" : Path.GetFileName(st.ModelPath);

                // Empty parts are dropped before the join, so a zero MappedElements or an unlocked
                // model adds no separator.
                var detalles = new[]
                {
                    st.HostVersion,
                    st.StatusText,
                    st.MappedElements > 0 ? st.MappedElements + " " + Lang.Get("Con_Vinculados") : "",
                    st.ModelLocked ? Lang.Get("Con_Bloqueado") : "",
                }.Where(x => !string.IsNullOrWhiteSpace(x));
                fila.Detalle = string.Join(" · ", detalles);

                fila.UltimaSenal = Hace(DateTime.UtcNow - st.UpdatedUtc);
            }

            // A ping entry is checked on every refresh until it is removed, so its text stays in
            // Detalle across several ticks.
            if (_pings.TryGetValue(app, out var ping))
            {
                BridgeCommandResult res = BridgeChannel.ReadResult(ping.id);
                if (res != null)
                {
                    // The elapsed time is counted from when the ping was sent, not from when the
                    // result arrived. For a ping sent 3.2 s ago the prefix is "Ping: 3.2 s · "
                    // followed by the result message.
                    fila.Detalle = "Ping: " + (DateTime.UtcNow - ping.t).TotalSeconds.ToString("F1") + " s · " + res.Message
                                   + (fila.Detalle.Length > 0 ? " · " + fila.Detalle : "");
                    // The entry is only removed once a result exists and more than 20 s have
                    // passed since sending; while no result has arrived it stays.
                    if ((DateTime.UtcNow - ping.t).TotalSeconds > 20) _pings.Remove(app);
                }
                else if ((DateTime.UtcNow - ping.t).TotalSeconds > 15)
                {
                    // After 15 s without a result, the no-response text is put in front of the
                    // normal details.
                    fila.Detalle = Lang.Get("Con_PingSinRespuesta") + (fila.Detalle.Length > 0 ? " · " + fila.Detalle : "");
                }
            }

            return fila;
        }

        private static int OrdenesPendientes(BridgeApp app)
        {
            try
            {
                string dir = Path.Combine(BridgeChannel.RootFolder, "commands");
                if (!Directory.Exists(dir)) return 0;
                // Counts queued command files whose names start with the enum name and two
                // underscores; any I/O error reports 0.
                return Directory.GetFiles(dir, app + "__*.json").Length;
            }
            catch { return 0; }
        }

        private static string Hace(TimeSpan t)
        {
            // A negative span is treated as zero seconds.
            if (t.TotalSeconds < 0) t = TimeSpan.Zero;
            // Picks the largest whole unit; for example, 75 s fails the seconds test, and 1.25
            // minutes gives the minutes text with 1.
            if (t.TotalSeconds < 60)  return string.Format(Lang.Get("Con_HaceSeg"), (int)t.TotalSeconds);
            if (t.TotalMinutes < 60)  return string.Format(Lang.Get("Con_HaceMin"), (int)t.TotalMinutes);
            return string.Format(Lang.Get("Con_HaceHoras"), (int)t.TotalHours);
        }

        // ---------------- Acciones ----------------

        private void BtnPing_Click(object sender, RoutedEventArgs e)
        {
            // The XAML binds each Ping button's Tag to its row's App, so the button identifies the
            // target program.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is BridgeApp app)) return;

            string id = BridgeChannel.Send(new BridgeCommand
            {
                Target = app,
                Source = BridgeApp.Revit,
                Verb   = BridgeVerb.Ping,
            });
            // A ping is tracked only when Send returns an id. The immediate refresh updates the
            // row without waiting for the next tick.
            if (!string.IsNullOrEmpty(id)) _pings[app] = (id, DateTime.UtcNow);
            Refrescar();
        }

        private void BtnCarpeta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BridgeChannel.EnsureFolders();
                // Folders are created first so that the shell can open the root even before any
                // traffic.
                Process.Start(new ProcessStartInfo(BridgeChannel.RootFolder) { UseShellExecute = true });
            }
            catch (Exception ex) { ErrorLogger.LogException("Conexiones", "Carpeta", ex); }
        }

        // ---------------- Ventana ----------------

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

        // ---------------- Datos de la tabla ----------------

        public sealed class Fila
        {
            public BridgeApp App { get; set; }
            public string  Programa { get; set; } = "";
            public string  Estado { get; set; } = "";
            public Brush   Color { get; set; } = Brushes.Gray;
            public bool    Vivo { get; set; }
            public string  Modelo { get; set; } = "";
            public string  Detalle { get; set; } = "";
            public string  UltimaSenal { get; set; } = "";
            public int     Pendientes { get; set; }
        }
    }
}
