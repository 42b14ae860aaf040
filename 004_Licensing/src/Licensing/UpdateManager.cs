/*
 * Checks for a newer release at most once every six hours and, when one is found, shows a small
 * borderless WPF card with the version and notes. The card's install button turns it into a
 * progress view while the file downloads into a temp subfolder. On success it writes a script
 * beside the file and starts it in a hidden process, then closes the card and the main window.
 * Static fields carry the shared state: a one-shot flag, the last successful query time, the UI
 * Dispatcher and the project to reopen. All UI work is marshalled back from pool threads, either
 * through UiInvoke or through the window's own Dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Text;

namespace Licensing
{
    public static class UpdateManager
    {
        // Solo una consulta a la vez: Interlocked deja pasar la primera llamada; el
        // disparo se libera si no hay actualización o si la consulta falla.
        private static int _fired;

        // Proyecto activo a reabrir tras instalar. Ver SetActiveProject.
        private static volatile string _activeProject = StringTable.GetString170();

        // Dispatcher de la UI, guardado al disparar la comprobación. UiInvoke lo usa
        // para crear la ventana WPF en el hilo de la UI.
        private static Dispatcher? _uiDispatcher;

        /// <summary>
        /// Fija el proyecto que se reabre tras instalar la actualización.
        /// </summary>
        public static void SetActiveProject(string proyecto)
        {
            // Blank input is ignored, so the stored project can be replaced but never cleared. The
            // field is volatile, so a value written from any thread is seen when LaunchInstaller
            // reads it on the UI thread.
            if (!string.IsNullOrWhiteSpace(proyecto))
                _activeProject = proyecto;
        }

        /// <summary>
        /// The dispatcher is stored before the flag test, so even a call that returns early updates
        /// the Dispatcher that UiInvoke will use later.
        /// </summary>
        public static void StartUpdateCheck(Dispatcher? dispatcher = null)
        {
            if (dispatcher != null)
                _uiDispatcher = dispatcher;

            // Exchange returns the old value, so only the caller that turns 0 into 1 goes on. Once
            // a card is shown, nothing in this class resets the flag, and later calls return here
            // for the rest of the process.
            if (System.Threading.Interlocked.Exchange(ref _fired, 1) == 1)
                return;

            // Consulta periódica: no se consulta si la anterior es reciente.
            if (DateTime.UtcNow - _ultimaConsultaUtc < TimeSpan.FromHours(HorasEntreConsultas))
            {
                // On the first call the last query time is DateTime.MinValue, so the gap is huge
                // and the query runs. A call 4 hours after a successful query gives 4 < 6, so the
                // flag is released and the method returns, leaving the next call after the 6-hour
                // mark free to query.
                System.Threading.Interlocked.Exchange(ref _fired, 0);
                return;
            }

            // The query is fire-and-forget on the thread pool. Every exception is caught inside,
            // so the discarded Task never faults. ConfigureAwait(false) leaves the continuation on
            // a pool thread, which is why the card is built through UiInvoke.
            _ = Task.Run(async () =>
            {
                try
                {
                    var u = await UpdateChecker.FetchLatestReleaseAsync().ConfigureAwait(false);

                    // La consulta salió bien: se registra la vez aunque no haya update.
                    _ultimaConsultaUtc = DateTime.UtcNow;

                    // Per the comment below, null means there is no newer release.
                    if (u == null)
                    {
                        // Sin actualización ⇒ no consumir el disparo: la siguiente llamada
                        // vuelve a consultar.
                        System.Threading.Interlocked.Exchange(ref _fired, 0);
                        return;
                    }

                    // The flag stays at 1 from here on, so at most one card appears per process.
                    UiInvoke(() => ShowCard(u));
                }
                catch (Exception ex)
                {
                    // Error en la consulta ⇒ no consumir el disparo: así se reintenta en la
                    // siguiente llamada.
                    Logger.LogError(StringTable.StringAt883(), StringTable.StringAt1223() + ex.Message);
                    System.Threading.Interlocked.Exchange(ref _fired, 0);
                }
            });
        }

        // Consulta periódica: una vez cada 6 horas como mucho.
        private static DateTime _ultimaConsultaUtc = DateTime.MinValue;
        /// <summary>
        /// The query time is written only after a successful fetch, so a failed query does not
        /// start the 6-hour wait and the next call tries again at once.
        /// </summary>
        private const int HorasEntreConsultas = 6;

        /// <summary>
        /// These colors are parsed once, in the type initializer. If any table string is not a
        /// valid color, ConvertFromString throws, the type initialization fails, and no member of
        /// UpdateManager can be used afterwards.
        /// </summary>
        private static readonly Color Brand = (Color)ColorConverter.ConvertFromString(StringTable.StringAt911());
        private static readonly Color Ink = (Color)ColorConverter.ConvertFromString(StringTable.StringAt480());
        private static readonly Color Sub = (Color)ColorConverter.ConvertFromString(StringTable.StringAt481());
        private static readonly Color Tertiary = (Color)ColorConverter.ConvertFromString(StringTable.StringAt482());
        private static readonly Color Hairline = (Color)ColorConverter.ConvertFromString(StringTable.StringAt484());
        private static readonly Color Relleno = (Color)ColorConverter.ConvertFromString(StringTable.StringAt483());
        private static readonly FontFamily UiFont = new FontFamily(StringTable.StringAt487());
        private static readonly FontFamily UiFontDisplay = new FontFamily(StringTable.StringAt488());

        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush is read-only and usable from any thread, and WPF does not track it
            // for changes.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// This must run on the UI thread. It builds window → card border → root stack, and the
        /// root stack holds the content, a hairline and the footer. StartDownload later swaps the
        /// content panel in place.
        /// </summary>
        private static void ShowCard(ReleaseInfo u)
        {
            // Width is fixed at 300 while the height follows the content, so the window resizes
            // when notes are present or the progress view replaces them.
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.Height,
                Width = 300,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Topmost = true,
                Title = StringTable.GetString6()
            };
            TextOptions.SetTextRenderingMode(win, TextRenderingMode.ClearType);
            TextOptions.SetTextFormattingMode(win, TextFormattingMode.Display);
            // Attaches the card to the process main window when there is one.
            SetOwner(win);
            // Closing raises Closed, and during a download StartDownload's handler cancels it.
            win.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) win.Close();
            };

            // The window is transparent, so the 14-unit margin leaves see-through room inside it
            // where the drop shadow can be drawn.
            var tarjeta = new Border
            {
                Margin = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = Brushes.White,
                BorderBrush = CreateBrush(Color.FromArgb(26, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 32,
                    ShadowDepth = 8,
                    Opacity = 0.18,
                    Color = Colors.Black,
                    Direction = 270
                }
            };

            var raiz = new StackPanel();
            // Pressing anywhere on the card that a button does not handle drags the window.
            // DragMove throws when the left button is no longer down, so that case is logged
            // rather than propagated.
            raiz.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    win.DragMove();
                }
                catch (Exception ex)
                {
                    Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1210(), ex);
                }
            };

            var contenido = new StackPanel { Margin = new Thickness(22, 20, 22, 16) };
            var logo = CreateLogo();
            // Without a logo, the title below drops its 12-unit top margin.
            if (logo != null) contenido.Children.Add(logo);
            contenido.Children.Add(new TextBlock
            {
                Text = StringTable.StringAt881(),
                FontFamily = UiFontDisplay,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = CreateBrush(Ink),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, logo != null ? 12 : 0, 0, 0)
            });
            contenido.Children.Add(CreateVersionRow(u));
            // Blank notes add nothing. MaxHeight 64 with LineHeight 16 shows at most 4 lines, and
            // longer text is cut off.
            if (!string.IsNullOrWhiteSpace(u.Notes))
            {
                contenido.Children.Add(new TextBlock
                {
                    Text = u.Notes.Trim(),
                    FontFamily = UiFont,
                    FontSize = 11.5,
                    LineHeight = 16,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 64,
                    Foreground = CreateBrush(Sub),
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 12, 0, 0)
                });
            }
            raiz.Children.Add(contenido);
            raiz.Children.Add(new Border { Height = 1, Background = CreateBrush(Hairline) });

            var pie = new Grid { Height = 40 };
            // Star, Auto, Star: the two buttons split the width equally around the 1-unit
            // separator in the middle column.
            pie.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pie.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pie.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cerrar = CreateFooterButton(StringTable.StringAt840(), false);
            cerrar.Click += (s, e) => win.Close();
            Grid.SetColumn(cerrar, 0);

            var separador = new Border { Width = 1, Background = CreateBrush(Hairline) };
            Grid.SetColumn(separador, 1);

            var instalar = CreateFooterButton(StringTable.StringAt882(), true);
            // IsDefault lets Enter trigger this button. It is also how StartDownload finds the
            // button to disable, so it must stay on the install button only.
            instalar.IsDefault = true;
            Grid.SetColumn(instalar, 2);

            pie.Children.Add(cerrar);
            pie.Children.Add(separador);
            pie.Children.Add(instalar);
            raiz.Children.Add(pie);

            // The content panel and the footer are passed along so the download view reuses this
            // same window.
            instalar.Click += (s, e) => StartDownload(u, win, contenido, pie);

            tarjeta.Child = raiz;
            win.Content = tarjeta;
            // A failed Show is only logged; the flag stays set, so no card is retried in this
            // process.
            try
            {
                win.Show();
            }
            catch (Exception ex)
            {
                Logger.LogInfo(StringTable.StringAt883(), StringTable.StringAt884() + ex.Message);
            }
        }

        /// <summary>
        /// Builds a fresh Image on every call. OnLoad decodes the whole image during EndInit, so
        /// the source is not kept open, and Freeze makes the bitmap read-only. Any failure is
        /// logged and returns null, and callers then lay out without the logo.
        /// </summary>
        private static FrameworkElement? CreateLogo()
        {
            try
            {
                var imagen = new BitmapImage();
                imagen.BeginInit();
                imagen.UriSource = new Uri(StringTable.StringAt477());
                imagen.CacheOption = BitmapCacheOption.OnLoad;
                imagen.EndInit();
                imagen.Freeze();
                return new Image
                {
                    Source = imagen,
                    Width = 52,
                    Height = 52,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Stretch = Stretch.Uniform
                };
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt885(), ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a centred row: a pill with fixed table text on the fill color, then separator
        /// text, then u.Version highlighted in white on the brand color.
        /// </summary>
        private static UIElement CreateVersionRow(ReleaseInfo u)
        {
            var fila = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            };
            fila.Children.Add(CreatePill(StringTable.StringAt550(), Sub, Relleno, false));
            fila.Children.Add(new TextBlock
            {
                Text = StringTable.StringAt886(),
                FontFamily = UiFont,
                FontSize = 11,
                Foreground = CreateBrush(Tertiary),
                Margin = new Thickness(7, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            fila.Children.Add(CreatePill(u.Version, Colors.White, Brand, true));
            return fila;
        }

        private static Border CreatePill(string texto, Color frente, Color fondo, bool resaltado)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = CreateBrush(fondo),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock
                {
                    Text = texto,
                    FontFamily = UiFont,
                    FontSize = 11.5,
                    FontWeight = resaltado ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = CreateBrush(frente)
                }
            };
        }

        /// <summary>
        /// MainWindowHandle is IntPtr.Zero when the process has no main window, and the card is
        /// then left unowned. An owned window stays above its owner.
        /// </summary>
        private static void SetOwner(Window ventana)
        {
            try
            {
                IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
                if (handle != IntPtr.Zero)
                    new WindowInteropHelper(ventana).Owner = handle;
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt887(), ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread from the install click. A blank URL returns at once, leaving the
        /// card unchanged and the button enabled.
        /// </summary>
        private static void StartDownload(ReleaseInfo u, Window win, Panel contenido, Panel pie)
        {
            if (string.IsNullOrWhiteSpace(u.DownloadUrl))
                return;

            Button? instalar = null;
            // The button is found by IsDefault and disabled so a second click cannot start a
            // second download. The reference is kept so DownloadAsync can re-enable it after a
            // failure.
            foreach (object hijo in pie.Children)
            {
                if (hijo is Button boton && boton.IsDefault)
                {
                    boton.IsEnabled = false;
                    instalar = boton;
                }
            }

            // Only the content is replaced; the footer remains, so the close button still works
            // and cancels the download.
            contenido.Children.Clear();
            var logo = CreateLogo();
            if (logo != null) contenido.Children.Add(logo);
            contenido.Children.Add(new TextBlock
            {
                Text = StringTable.StringAt888(),
                FontFamily = UiFontDisplay,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = CreateBrush(Ink),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, logo != null ? 12 : 0, 0, 0)
            });

            var bar = CreateProgressBar();
            var pct = new TextBlock
            {
                Text = StringTable.StringAt889(),
                FontFamily = UiFont,
                FontSize = 11,
                Foreground = CreateBrush(Tertiary),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0)
            };
            contenido.Children.Add(bar);
            contenido.Children.Add(pct);

            // A failure to create the folder is only logged. Opening the FileStream in
            // DownloadAsync then fails, and that failure goes through its error path.
            string carpeta = Path.Combine(Path.GetTempPath(), StringTable.StringAt890());
            try
            {
                Directory.CreateDirectory(carpeta);
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt891(), ex);
            }

            // The same URL always maps to the same path, and FileMode.Create overwrites any
            // earlier file there.
            string msi = Path.Combine(carpeta, FileNameFromUrl(u.DownloadUrl));
            var cts = new CancellationTokenSource();
            // Closing the card cancels the token; DownloadAsync then deletes the partial file and
            // shows nothing.
            win.Closed += (s, e) =>
            {
                try
                {
                    cts.Cancel();
                }
                catch (Exception ex)
                {
                    Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt891(), ex);
                }
            };
            // Not awaited; DownloadAsync catches its own exceptions. It runs on the UI thread only
            // until its first await.
            _ = DownloadAsync(u.DownloadUrl, msi, win, bar, pct, instalar, cts.Token);
        }

        /// <summary>
        /// The 0 to 100 range matches the integer percentages that DownloadAsync posts.
        /// </summary>
        private static ProgressBar CreateProgressBar()
        {
            var bar = new ProgressBar
            {
                Height = 4,
                Minimum = 0,
                Maximum = 100,
                Foreground = CreateBrush(Brand),
                Background = CreateBrush(Relleno),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 14, 0, 0)
            };

            // The template nests a rounded track border, a grid and an indicator border. Both
            // backgrounds are bound through TemplatedParent to properties of the ProgressBar
            // itself, using paths from the table, so the values set above feed the template.
            var plantilla = new ControlTemplate(typeof(ProgressBar));
            var pista = new FrameworkElementFactory(typeof(Border));
            pista.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            pista.SetValue(UIElement.ClipToBoundsProperty, true);
            pista.SetBinding(Border.BackgroundProperty, new Binding(StringTable.StringAt844())
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
            });

            var rejilla = new FrameworkElementFactory(typeof(Grid));
            rejilla.Name = StringTable.StringAt892();

            var indicador = new FrameworkElementFactory(typeof(Border));
            indicador.Name = StringTable.StringAt893();
            indicador.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            // Left alignment makes the indicator's width grow from the left edge.
            indicador.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            indicador.SetBinding(Border.BackgroundProperty, new Binding(StringTable.StringAt894())
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
            });

            rejilla.AppendChild(indicador);
            pista.AppendChild(rejilla);
            plantilla.VisualTree = pista;
            bar.Template = plantilla;
            return bar;
        }

        private static async Task DownloadAsync(string url, string msi, Window win, ProgressBar bar, TextBlock pct, Button? instalar, CancellationToken ct)
        {
            // BeginInvoke queues the action without waiting. After the first ConfigureAwait(false)
            // this method runs on pool threads and must reach bar, pct and the window only through
            // this helper.
            void PostToUi(Action accion)
            {
                try
                {
                    win.Dispatcher.BeginInvoke(accion);
                }
                catch (Exception ex)
                {
                    Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1211(), ex);
                }
            }

            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks rather than buffered whole, which is what lets progress be
                // shown.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                using (var respuesta = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    // A non-success status throws here and ends in the general catch below.
                    respuesta.EnsureSuccessStatusCode();
                    // -1 marks a missing Content-Length.
                    long total = respuesta.Content.Headers.ContentLength ?? -1L;
                    long hechos = 0;
                    // -1 never equals a real percentage, so the first chunk always posts an
                    // update.
                    int ultimoPorcentaje = -1;
                    DateTime ultimoAviso = DateTime.UtcNow;

                    // An unknown or zero length hides the bar, and only the megabyte count is
                    // shown.
                    if (!(total > 0))
                        PostToUi(() => bar.Visibility = Visibility.Collapsed);

                    using (var origen = await respuesta.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destino = new FileStream(msi, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        var buffer = new byte[81920];
                        int leidos;
                        // The loop ends when ReadAsync returns 0. Cancelling the token makes a
                        // read or write throw OperationCanceledException.
                        while ((leidos = await origen.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await destino.WriteAsync(buffer, 0, leidos, ct).ConfigureAwait(false);
                            hechos += leidos;

                            if (total > 0)
                            {
                                // Long arithmetic: with total 10485760 and hechos 5242880, the
                                // percentage is 524288000 / 10485760 = 50.
                                int porcentaje = (int)(hechos * 100 / total);
                                DateTime ahora = DateTime.UtcNow;
                                // The UI is updated when the percentage changes or at least every
                                // 250 ms, so a slow download still refreshes its byte count.
                                if (porcentaje != ultimoPorcentaje || (ahora - ultimoAviso).TotalMilliseconds >= 250)
                                {
                                    ultimoPorcentaje = porcentaje;
                                    ultimoAviso = ahora;
                                    // The lambda runs later on the UI thread, so it captures this
                                    // copy rather than the running counter.
                                    long hechosAhora = hechos;
                                    PostToUi(() =>
                                    {
                                        bar.Value = porcentaje;
                                        // Bytes are divided by 1048576 to give MB, so 5242880
                                        // shows as 5 in the table's number format.
                                        pct.Text = porcentaje.ToString() + StringTable.StringAt1213()
                                                   + (hechosAhora / 1048576d).ToString(StringTable.StringAt1214())
                                                   + StringTable.StringAt1215()
                                                   + (total / 1048576d).ToString(StringTable.StringAt1214())
                                                   + StringTable.StringAt1216();
                                    });
                                }
                            }
                            else
                            {
                                DateTime ahora = DateTime.UtcNow;
                                // ultimoAviso starts at request time, so nothing is posted during
                                // the first 250 ms, and later updates come at most every 250 ms.
                                if ((ahora - ultimoAviso).TotalMilliseconds < 250)
                                    continue;
                                ultimoAviso = ahora;
                                long sueltos = hechos;
                                PostToUi(() => pct.Text = (sueltos / 1048576d).ToString(StringTable.StringAt1214()) + StringTable.StringAt1217());
                            }
                        }
                    }

                    // A known length that does not match the bytes received, for example 18 MB of
                    // 20 MB, is treated as a failed download.
                    if (total > 0 && hechos != total)
                    {
                        throw new IOException(StringTable.StringAt1219()
                                              + (hechos / 1048576d).ToString(StringTable.StringAt1214())
                                              + StringTable.StringAt1220()
                                              + (total / 1048576d).ToString(StringTable.StringAt1214())
                                              + StringTable.StringAt1221());
                    }

                    // On success the bar is filled and the installer is started on the UI thread.
                    PostToUi(() =>
                    {
                        bar.Value = bar.Maximum;
                        pct.Text = StringTable.StringAt1212();
                        // LaunchInstaller closes the window, and Closed cancels the token, but the
                        // download has already finished and nothing observes it.
                        LaunchInstaller(msi, win);
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes only from closing the window, so the partial file is removed
                // with no message.
                TryDeleteFile(msi);
            }
            catch (Exception ex)
            {
                TryDeleteFile(msi);
                Logger.LogInfo(StringTable.StringAt883(), StringTable.StringAt1222() + ex.Message);
                PostToUi(() =>
                {
                    pct.Text = StringTable.StringAt1218() + ex.Message;
                    bar.Visibility = Visibility.Collapsed;
                    // Re-enabling the button lets the user retry; the progress view stays, with
                    // the bar hidden and the error text shown.
                    if (instalar != null)
                        instalar.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Best-effort delete: a missing file is skipped and errors are only logged.
        /// </summary>
        private static void TryDeleteFile(string ruta)
        {
            try
            {
                if (File.Exists(ruta))
                    File.Delete(ruta);
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt895(), ex);
            }
        }

        /// <summary>
        /// Writes the script, starts a hidden process whose arguments wrap the script path in table
        /// strings, logs the relaunch details, then closes the card and asks the main window to
        /// close. If any step throws, the exception is logged and the application stays open.
        /// </summary>
        public static void LaunchInstaller(string msiPath, System.Windows.Window ventana)
        {
            try
            {
                // MainModule can be null, in which case a table string is used as the executable
                // path.
                var currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                                 ?? StringTable.GetString170();
                int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                // The process id and the active project are written into the script now, so a
                // later SetActiveProject does not affect this run.
                string script = WriteInstallScript(msiPath, currentExe, pid, _activeProject);

                // With UseShellExecute false, CreateNoWindow stops a console window from
                // appearing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    StringTable.StringAt848(),
                    StringTable.StringAt849() + script + StringTable.GetString184())
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                Logger.LogWarning(StringTable.StringAt883(), StringTable.StringAt896() + currentExe + StringTable.StringAt897() + _activeProject + StringTable.StringAt898());
                // This runs only after Process.Start succeeded; if the start throws, the card and
                // the app stay open.
                ventana.Close();
                // CloseMainWindow only sends a close request, and the main window can still refuse
                // it.
                System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
            }
            catch (Exception ex)
            {
                Logger.LogInfo(StringTable.StringAt883(), StringTable.StringAt899() + ex.Message);
            }
        }

        private static string WriteInstallScript(string msiPath, string exePath, int pid, string proyecto)
        {
            // The script goes in the same folder as the downloaded file, with the temp path as a
            // fallback.
            string carpeta = Path.GetDirectoryName(msiPath) ?? Path.GetTempPath();
            string script = Path.Combine(carpeta, StringTable.StringAt900());
            // When the project is blank, the relaunch line passes only the executable path and
            // omits the project argument.
            string relanzar = string.IsNullOrWhiteSpace(proyecto)
                ? StringTable.StringAt901() + exePath + StringTable.GetString184()
                : StringTable.StringAt901() + exePath + StringTable.StringAt902() + proyecto + StringTable.GetString184();

            var sb = new StringBuilder();
            sb.AppendLine(StringTable.StringAt855());
            sb.AppendLine(StringTable.StringAt903());
            sb.AppendLine(StringTable.StringAt856());
            // The process id is inserted through a format pattern from the table.
            sb.AppendLine(string.Format(StringTable.StringAt857(), pid));
            sb.AppendLine(StringTable.StringAt858());
            sb.AppendLine(StringTable.StringAt859());
            sb.AppendLine(StringTable.StringAt860());
            sb.AppendLine(StringTable.StringAt904());
            sb.AppendLine(StringTable.StringAt862());
            sb.AppendLine(StringTable.StringAt863());
            sb.AppendLine(StringTable.StringAt864());
            sb.AppendLine(StringTable.StringAt865());
            sb.AppendLine(StringTable.StringAt905());
            // The download path is inserted verbatim between table strings, on both this line and
            // a later one.
            sb.AppendLine(StringTable.StringAt906() + msiPath + StringTable.GetString184());
            sb.AppendLine(relanzar);
            sb.AppendLine(StringTable.StringAt869());
            sb.AppendLine(StringTable.StringAt907() + msiPath + StringTable.StringAt908());
            sb.AppendLine(StringTable.StringAt870());

            // Written as UTF-8 without a byte-order mark, replacing any earlier script. I/O errors
            // propagate to LaunchInstaller's catch.
            File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));
            return script;
        }

        private static string FileNameFromUrl(string url)
        {
            try
            {
                // AbsolutePath excludes the query, so ".../files/setup.msi?x=1" yields
                // "setup.msi". A URL ending in a slash yields an empty name and takes the table
                // default.
                string nombre = Path.GetFileName(new Uri(url).AbsolutePath);
                return string.IsNullOrWhiteSpace(nombre) ? StringTable.StringAt909() : nombre;
            }
            catch
            {
                // A relative or malformed URL makes the Uri constructor throw, and the table
                // default is used.
                return StringTable.StringAt909();
            }
        }

        private static Button CreateFooterButton(string texto, bool principal)
        {
            var boton = new Button
            {
                Content = texto,
                FontFamily = UiFont,
                FontSize = 12.5,
                FontWeight = principal ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = principal ? CreateBrush(Brand) : CreateBrush(Ink),
                Focusable = false
            };

            var plantilla = new ControlTemplate(typeof(Button));
            var fondo = new FrameworkElementFactory(typeof(Border));
            fondo.Name = StringTable.StringAt910();
            // A Transparent background, unlike null, is hit-testable, so the whole grid cell
            // reacts to hover and clicks.
            fondo.SetValue(Border.BackgroundProperty, Brushes.Transparent);

            var presentador = new FrameworkElementFactory(typeof(ContentPresenter));
            presentador.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presentador.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fondo.AppendChild(presentador);
            plantilla.VisualTree = fondo;

            var encima = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // The setter targets the named border in the template, changing its background on
            // hover.
            encima.Setters.Add(new Setter(Border.BackgroundProperty, CreateBrush(Relleno), StringTable.StringAt910()));
            plantilla.Triggers.Add(encima);

            // Added after the hover trigger, so while both are true the later pressed color wins.
            var pulsado = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pulsado.Setters.Add(new Setter(Border.BackgroundProperty, CreateBrush(Hairline), StringTable.StringAt910()));
            plantilla.Triggers.Add(pulsado);

            var desactivado = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // The lower opacity on the border also fades the text inside it, which marks the
            // disabled install button during a download.
            desactivado.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35, StringTable.StringAt910()));
            plantilla.Triggers.Add(desactivado);

            boton.Template = plantilla;
            return boton;
        }

        /// <summary>
        /// Runs the action on the UI thread when one is known. Failures are only logged and never
        /// reach the caller.
        /// </summary>
        private static void UiInvoke(Action accion)
        {
            try
            {
                // Preferir el Dispatcher guardado: crear una ventana WPF desde otro hilo
                // que no es el suyo no se tolera.
                var dispatcher = _uiDispatcher;
                if (dispatcher != null)
                {
                    // Already on the Dispatcher's thread, the action runs inline; otherwise it is
                    // queued without waiting.
                    if (dispatcher.CheckAccess()) accion();
                    else dispatcher.BeginInvoke(accion);
                    return;
                }

                // Sin Dispatcher guardado: el de la aplicación WPF, si existe.
                var app = System.Windows.Application.Current;
                // With no WPF application, or when already on its thread, the action runs inline
                // on the calling thread.
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                    app.Dispatcher.BeginInvoke(accion);
                else
                    accion();
            }
            catch (Exception ex)
            {
                    Logger.LogInfo(StringTable.StringAt883(), StringTable.StringAt473() + ex.Message);
            }
        }
    }
}
