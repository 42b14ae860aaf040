/*
 * Drives the view-coloring editor: on opening and on every view activation it rebuilds one row per
 * category found in the active view, plus one channel per group in ViewColorRules.Orden, all
 * reading and writing a single shared PerfilColorVistas. Edits from the palette, the master fader,
 * the channel buttons, the combos and the per-cell popup editors are written into that profile and
 * then pass through CanalCambio, FilaCambio or CambioGlobal, which mark rows dirty and raise the
 * pending indicator. Dirty rows are repainted only while the categories section is visible.
 * Aplicar saves the profile and queues ApplyProfile for the active view, Restaurar queues
 * RevertView, and closing saves the profile and unhooks the view event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;
using MelmeBex.Localization;
using MelmeBex.Models.ColorVistas;
using MelmeBex.UI.Controls;
using ContractDocuments;
using Finishes;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;
using UIApplication = Autodesk.Revit.UI.UIApplication;
using WinFormsColor = System.Windows.Forms.ColorDialog;
using DrawColor = System.Drawing.Color;
using DialogResult = System.Windows.Forms.DialogResult;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Editor «Vistas en colores»: mezclador de canales por grupo y solapas con las
    /// categorías de la vista activa.
    /// </summary>
    public partial class ColorVistasWindow : Window
    {
        /// <summary>Tamaños de las dos posturas de la ventana.</summary>
        private const double AnchoCompacto = 470;
        /// <summary>
        /// Advanced size is only an upper bound: BtnAvanzado_Click clamps both values to the work
        /// area minus 20 pixels.
        /// </summary>
        private const double AnchoAvanzado = 1180;
        private const double AltoAvanzado = 820;

        /// <summary>
        /// Kept so the constructor can read the active document and so OnClosed can remove the
        /// ViewActivated handler it added.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Every Revit write (apply and restore) is passed to this handler as a lambda that
        /// receives the application, instead of being run directly from the click.
        /// </summary>
        private readonly ExternalActionRunner _handler = new();
        /// <summary>
        /// One channel per id in ViewColorRules.Orden, created once in the constructor and never
        /// rebuilt, so channel state survives view changes.
        /// </summary>
        private readonly ObservableCollection<CanalGrupo> _canales = new();
        /// <summary>
        /// Rebuilt from scratch by Cargar on every view activation; the list box shows it only
        /// through _vistaFilas.
        /// </summary>
        private readonly ObservableCollection<FilaCategoria> _filas = new();
        /// <summary>
        /// Filtered view over _filas; Filtrar keeps rows of the current tab that match the search
        /// text.
        /// </summary>
        private readonly ICollectionView _vistaFilas;
        /// <summary>
        /// Group choices offered to each row; "filtros" is left out, so a row cannot be assigned to
        /// that group from here, even though a channel for it still exists.
        /// </summary>
        private readonly List<OpcionGrupo> _opcionesGrupo;
        /// <summary>
        /// Detail options handed to each row; unlike the mixer combo, this list begins with a
        /// "default" entry, so it has five items.
        /// </summary>
        private readonly List<string> _opcionesDetalle;
        /// <summary>
        /// Groups whose rows need repainting. Ordinal comparison, so group ids must match exactly,
        /// including case.
        /// </summary>
        private readonly HashSet<string> _gruposSucios = new(StringComparer.Ordinal);
        /// <summary>
        /// Palette swatch currently drawn with the thick border, or null when the base color is not
        /// one of the palette colors.
        /// </summary>
        private Border _muestraElegida;

        /// <summary>
        /// Loaded once from ColorProfileStorage and shared by every channel and row, which hold a
        /// reference to it and read it when they refresh.
        /// </summary>
        private readonly PerfilColorVistas _perfil;
        private LinePatternSet _patrones = new();
        /// <summary>
        /// Tab whose rows Filtrar lets through; starts on the model tab, matching the button tagged
        /// "Selected" in the markup.
        /// </summary>
        private PestanaVista _pestana = PestanaVista.Modelo;
        /// <summary>
        /// Set when every row must repaint (base color, intensity, or a global channel change);
        /// takes precedence over _gruposSucios.
        /// </summary>
        private bool _todoSucio;
        /// <summary>
        /// True while a background repaint is queued, so a burst of changes queues
        /// RefrescarFilasSucias only once.
        /// </summary>
        private bool _refrescoProgramado;
        /// <summary>
        /// While true, CanalCambio, FilaCambio, CambioGlobal, the combos and the fader ignore their
        /// events, so setting controls from code does not count as a user edit.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Unapplied edits exist. Outlives view changes, so switching views does not discard the
        /// reminder.
        /// </summary>
        private bool _pendiente;
        /// <summary>
        /// True from the Aplicar click until the queued lambda's finally block runs; blocks a
        /// second apply and keeps the pending dot hidden meanwhile.
        /// </summary>
        private bool _aplicando;

        public ColorVistasWindow(UIApplication uiApp)
        {
            // Named elements exist only after this call, so it must come before any access to
            // them.
            InitializeComponent();
            WindowHelper.ApplyRoundedCorners(this);
            // Restores and saves the search text, both combos and the advanced toggle. A failure
            // here is only logged and the window still opens.
            try { ControlStatePersistence.AttachPersistence(this, ["TxtBuscar", "CmbDetalle", "CmbEstilo", "BtnAvanzado"]); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("ColorVistas", "ColorVistasWindow.Attach", ex); }

            _uiApp = uiApp;
            _perfil = ColorProfileStorage.Load();
            // Each option's label comes from the localization key "CV_Grp_" plus the group id.
            _opcionesGrupo = ViewColorRules.Orden
                .Where(id => id != "filtros")
                .Select(id => new OpcionGrupo(id, Lang.Get("CV_Grp_" + id)))
                .ToList();
            _opcionesDetalle =
            [
                Lang.Get("CV_Default"), Lang.Get("CV_ByView"),
                Lang.Get("CV_Coarse"), Lang.Get("CV_Medium"), Lang.Get("CV_Fine"),
            ];

            // Everything below raises change events (ItemsSource, SelectedIndex, fader value, row
            // construction), so they are muted until the finally block resets the flag.
            _cargando = true;
            try
            {
                // Channels are numbered 1, 2, 3… in ViewColorRules.Orden order; the number is
                // passed to the channel along with its id and the CanalCambio callback.
                int t = 1;
                foreach (var id in ViewColorRules.Orden) _canales.Add(new CanalGrupo(_perfil, id, t++, CanalCambio));
                ListaCanales.ItemsSource = _canales;
                // The default view of an ObservableCollection follows later Clear and Add calls,
                // so the filter set here keeps working after Cargar rebuilds the rows.
                _vistaFilas = CollectionViewSource.GetDefaultView(_filas);
                _vistaFilas.Filter = Filtrar;
                ListaCategorias.ItemsSource = _vistaFilas;

                ConstruirPaleta();
                ConstruirCombos();
                // The starting value is set before subscribing, so it never reaches the handler;
                // the handler also checks _cargando.
                FaderMaestro.Value = _perfil.Intensidad;
                FaderMaestro.ValorCambiado += FaderMaestro_ValorCambiado;
                MostrarColorBase();

                var ui = _uiApp.ActiveUIDocument;
                // With no open document the lists stay empty until a view is activated.
                if (ui?.Document != null) Cargar(ui.Document, ui.ActiveView);
            }
            finally { _cargando = false; }

            // Subscribed only after the initial load, so the first fill comes from the constructor
            // and later ones from OnViewActivated.
            _uiApp.ViewActivated += OnViewActivated;
            Closed += OnClosed;
        }

        /// <summary>
        /// Lee las categorías de la vista activa y refleja el estado guardado en ella.
        /// </summary>
        private void Cargar(Document doc, View vista)
        {
            // Only the Info of each detected entry is kept; each row is built around one Info and
            // the shared profile.
            var detectadas = ViewGraphicsOverrides.BuildEntries(doc, vista)
                .Select(c => c.Info).ToList();
            // Pattern names for the line and fill editors are reloaded for each document, because
            // they are listed per document.
            _patrones = ViewGraphicsOverrides.LoadPatternCatalog(doc);

            // Rows from the previous view are dropped. Per-category settings live in _perfil,
            // keyed by category, so they come back when a row for the same category is rebuilt.
            _filas.Clear();
            foreach (var info in detectadas)
                _filas.Add(new FilaCategoria(_perfil, info, _opcionesGrupo, _opcionesDetalle, FilaCambio));

            // Fresh rows are built from the current profile, so earlier repaint marks are
            // meaningless and are cleared.
            _todoSucio = false;
            _gruposSucios.Clear();
            // Counts must be redone because each view shows a different set of categories.
            ContarCanales();
            RefrescarFiltro();

            // The same check that lets Aplicar run also decides whether the pending dot reappears:
            // edits made on another view stay pending and are shown again only on a view that can
            // take them.
            bool remap = ViewGraphicsOverrides.CanOverrideGraphics(vista);
            BtnApply.IsEnabled = remap;
            // Restaurar is enabled only when the view already has overrides to remove.
            BtnRestore.IsEnabled = ViewGraphicsOverrides.HasOverridesFor(doc, vista);
            if (remap && _pendiente) MostrarPendiente();
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                // Family documents are skipped, so the window keeps showing the last project view.
                if (e.Document == null || e.Document.IsFamilyDocument) return;
                // Rebuilding rows must not mark them dirty or set the pending flag.
                _cargando = true;
                try { Cargar(e.Document, e.CurrentActiveView); }
                finally { _cargando = false; }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("ColorVistas", "ColorVistasWindow.OnViewActivated", ex); }
        }

        // ─── Cambios ───────────────────────────────────────────────────────────

        private void CanalCambio(CanalGrupo canal, bool global)
        {
            // Channels and rows call this while they are being built in the constructor and in
            // Cargar; those calls are dropped here.
            if (_cargando) return;
            // A global change alters the color every group derives from; a local change affects
            // only rows that resolve to this channel's group.
            if (global)
            {
                // Los grupos heredan el color base: mientras siga igual, su color también cambia.
                foreach (var c in _canales)
                    if (!ReferenceEquals(c, canal)) c.Refrescar();
                MarcarFilas(null);                 // global: todas las filas
            }
            else
            {
                // Only rows whose resolved group equals this channel's id are repainted later.
                MarcarFilas(canal.Id);
            }
            MarcarPendiente();
        }

        /// <param name="reagrupada">solo si la categoría cambió de canal: entonces se recuentan los canales.</param>
        private void FilaCambio(FilaCategoria fila, bool reagrupada)
        {
            if (_cargando) return;
            // The edited row repaints at once even when the categories section is hidden; other
            // rows wait for the dirty-mark path.
            fila.Refrescar();
            // A row moved to another group changes two channel counts, so all counts are rebuilt
            // from the rows.
            if (reagrupada) ContarCanales();
            MarcarPendiente();
        }

        /// <summary>Color base o intensidad: tocan a todos los grupos y a todas las filas de una vez.</summary>
        private void CambioGlobal()
        {
            if (_cargando) return;
            // Every channel refreshes here, including any that started the change, unlike
            // CanalCambio, which skips the sender.
            foreach (var c in _canales) c.Refrescar();
            MostrarColorBase();
            MarcarFilas(null);
            MarcarPendiente();
        }

        /// <summary>
        /// Marca filas para repintar. Con la solapa de categorías oculta quedan marcadas y se
        /// pintan al abrirla; si está visible, se repintan en segundo plano.
        /// </summary>
        private void MarcarFilas(string grupo)
        {
            // A null group means "all rows". Example: two channel edits for "a" and "b" leave {a,
            // b} in the set; a later base-color change sets the all flag, and the next repaint
            // covers every row.
            if (grupo == null) _todoSucio = true; else _gruposSucios.Add(grupo);
            // When hidden, the marks simply accumulate; Seccion_Click repaints them once the
            // categories section is shown.
            if (VistaCategorias.Visibility != System.Windows.Visibility.Visible || _refrescoProgramado) return;
            _refrescoProgramado = true;
            // Background priority lets pending input and layout run first, so quick repeated
            // changes such as fader drags lead to one repaint pass.
            Dispatcher.BeginInvoke(new Action(RefrescarFilasSucias), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefrescarFilasSucias()
        {
            // Cleared first, so a change made during this pass can queue a new one.
            _refrescoProgramado = false;
            // Can be empty when Seccion_Click already flushed the marks before the queued call
            // ran.
            if (!_todoSucio && _gruposSucios.Count == 0) return;
            // The group is resolved again for each row rather than stored, so rows reassigned
            // since they were marked are checked against their current group.
            foreach (var fila in _filas)
                if (_todoSucio || _gruposSucios.Contains(ViewColorRules.ResolveCategoryGroup(_perfil, fila.Info)))
                    fila.Refrescar();
            // Marks are cleared only after the loop, so the pass acts on the complete set
            // collected so far.
            _todoSucio = false;
            _gruposSucios.Clear();
        }

        private void ContarCanales()
        {
            // Example: rows resolving to "a", "a", "b" give {a: 2, b: 1}; channel "c" then shows
            // 0, and a group with no matching channel is counted but never displayed.
            var conteo = _filas.GroupBy(f => ViewColorRules.ResolveCategoryGroup(_perfil, f.Info))
                               .ToDictionary(g => g.Key, g => g.Count());
            foreach (var c in _canales)
                c.Cantidad = conteo.TryGetValue(c.Id, out int n) ? n : 0;
        }

        private void MarcarPendiente()
        {
            // The flag is set even during an apply; MostrarPendiente only delays showing it, and
            // the apply's finally block shows it afterwards.
            _pendiente = true;
            MostrarPendiente();
        }

        private void MostrarPendiente()
        {
            // During an apply the dot stays hidden; the apply's finally block sets it from
            // _pendiente once the lambda ends.
            if (_aplicando) return;
            IndicadorPendiente.ToolTip = Lang.Get("CV_Pending");
            IndicadorPendiente.Visibility = System.Windows.Visibility.Visible;
        }

        // ─── Aplicar y restaurar ───────────────────────────────────────────────

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // A second click before the queued lambda finishes is ignored; the button is also
            // disabled below.
            if (_aplicando) return;
            // The profile is saved at click time, whether or not the apply later succeeds.
            ColorProfileStorage.Save(_perfil);
            // The lambda works on this CloneProfile result, not on _perfil, so edits made after
            // the click are not part of this apply.
            var perfil = ColorProfileStorage.CloneProfile(_perfil);
            _aplicando = true;
            BtnApply.IsEnabled = false;
            IndicadorPendiente.Visibility = System.Windows.Visibility.Collapsed;
            // The lambda reads the active document and view when it runs, which may differ from
            // the view shown when the user clicked.
            _handler.TryRunInRevit(app =>
            {
                var ui = app.ActiveUIDocument;
                var doc = ui?.Document;
                var view = ui?.ActiveView;
                try
                {
                    // When no view is available or it cannot take overrides, the early return
                    // still runs the finally block, which re-enables the button and restores the
                    // dot.
                    if (doc == null || view == null || !ViewGraphicsOverrides.CanOverrideGraphics(view))
                    {
                        Diagnostics2.Dialogs.Warn(Lang.Get("CV_NoOverrides"), Title, null);
                        return;
                    }
                    // Disposed when the try block ends, including on exceptions, which closes the
                    // busy indicator.
                    using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "GV");
                    var r = ViewGraphicsOverrides.ApplyProfile(doc, view, perfil);
                    // On success the "CV_Applied" text receives the view name, the change count
                    // and the seconds taken, in that order; on failure the message depends on
                    // whether a template blocked the changes.
                    string texto = r.Ok
                        ? string.Format(Lang.Get("CV_Applied"), view.Name, r.Cambios, r.Segundos)
                        : Lang.Get(r.TemplateBlocked ? "CV_TemplateWarn" : "CV_NoOverrides");
                    // Success with a blocked template: the success text gets the template warning
                    // appended and is shown as a warning below, not as an information message.
                    if (r.Ok && r.TemplateBlocked) texto += " · " + Lang.Get("CV_TemplateWarn");
                    // Pending is cleared only on success, so a failed apply leaves the dot lit
                    // after the finally block.
                    if (r.Ok) _pendiente = false;
                    if (!r.Ok || r.TemplateBlocked) Diagnostics2.Dialogs.Warn(texto, Title, null);
                    else Diagnostics2.Dialogs.ShowInfo(texto, Title, null);
                    // Recomputed after the apply, since the view may now hold overrides that can
                    // be restored.
                    BtnRestore.IsEnabled = ViewGraphicsOverrides.HasOverridesFor(doc, view);
                }
                catch (Exception ex)
                {
                    // Logged and shown to the user; the exception does not propagate out of the
                    // handler.
                    Diagnostics2.ErrorLogger.LogException("ColorVistas", "ColorVistasWindow.Aplicar", ex);
                    Diagnostics2.Dialogs.Error(ex.Message, Title, null);
                }
                finally
                {
                    // Runs on every path, including the early return for a view without overrides.
                    _aplicando = false;
                    BtnApply.IsEnabled = true;
                    // La vista del editor puede haber cambiado mientras la cola procesaba:
                    // entonces el pendiente queda y el aviso aparece al reactivarla.
                    IndicadorPendiente.Visibility = _pendiente
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// No _aplicando guard here, so a restore can be queued while an apply is still running.
        /// </summary>
        private void BtnRestore_Click(object sender, RoutedEventArgs e)
            => _handler.TryRunInRevit(app => Restaurar(app));

        private void Restaurar(UIApplication app)
        {
            var ui = app.ActiveUIDocument;
            // With no document or view the request returns without any message.
            if (ui?.Document == null || ui.ActiveView == null) return;
            try
            {
                using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "GV");
                // Returns how many overrides were removed; zero gives a toast instead of a
                // confirmation message.
                int quitados = ViewGraphicsOverrides.RevertView(ui.Document, ui.ActiveView);
                if (quitados > 0)
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("CV_Restored"), ui.ActiveView.Name), Title, null);
                else
                    Diagnostics2.Dialogs.Toast(Lang.Get("CV_NothingRestore"), Title, null);
                // Recomputed from the view after reverting instead of simply disabled.
                BtnRestore.IsEnabled = ViewGraphicsOverrides.HasOverridesFor(ui.Document, ui.ActiveView);
                // Only the dot is hidden; _pendiente keeps its value, so the next Cargar on a view
                // that can take overrides shows the dot again if edits were still pending.
                IndicadorPendiente.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("ColorVistas", "ColorVistasWindow.Restaurar", ex);
                Diagnostics2.Dialogs.Error(ex.Message, Title, null);
            }
        }

        // ─── Paleta y color base ───────────────────────────────────────────────

        private static readonly string[] PaletteHex =
        [
            "C83C28", "E64A19", "F2A900", "FFC107", "009650", "4CAF50", "8BC34A", "00A0BE",
            "00BCD4", "2196F3", "1E6EC8", "3F51B5", "8C46B4", "673AB7", "E91E63", "9C27B0",
            "795548", "607D8B", "455A64", "212121", "D32F2F", "1B5E20", "0D47A1", "4A148C",
        ];

        /// <summary>
        /// Swatches are built in PaletteHex order; each one keeps its hex string in Tag so
        /// MostrarColorBase can find the selected swatch.
        /// </summary>
        private void ConstruirPaleta()
        {
            PaletteHost.Children.Clear();
            foreach (var hex in PaletteHex)
            {
                // Colors are parsed from hex strings of six digits without a "#" prefix, the same
                // form stored in ColorBase.
                var (r, g, b) = ViewColorRules.ParseHexColor(hex);
                var muestra = new Border
                {
                    Width = 24, Height = 24, Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(7),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)),
                    BorderThickness = new Thickness(1), BorderBrush = (System.Windows.Media.Brush)FindResource("CvLcdBorde"),
                    Cursor = System.Windows.Input.Cursors.Hand, Tag = hex,
                };
                // A frozen brush cannot be changed later; the selection highlight changes only the
                // border, never the background.
                muestra.Background.Freeze();
                // Each lambda captures its own hex, since a foreach variable is new on each pass.
                muestra.MouseLeftButtonUp += (_, _) => ElegirColorBase(hex);
                PaletteHost.Children.Add(muestra);
            }
        }

        private void ElegirColorBase(string hex)
        {
            // Stored in upper case, so comparisons against palette entries and repeated picks
            // agree.
            var limpio = hex.ToUpperInvariant();
            // Re-picking the current color returns before CambioGlobal, so it neither repaints nor
            // marks anything pending.
            if (limpio == _perfil.ColorBase) return;
            _perfil.ColorBase = limpio;
            CambioGlobal();
        }

        /// <summary>
        /// Color, intensidad y mezcla efectiva del cargador y de las tiras de grupo. Repinta
        /// también la muestra elegida de la paleta —y si el color personalizado cae fuera de
        /// la rejilla, ninguna.
        /// </summary>
        private void MostrarColorBase()
        {
            // The swatch, the master button and the hex readout show the unshaded base color; only
            // the fader accent uses the color shaded by the intensity.
            var pincel = PincelesColorVistas.De(_perfil.ColorBase);
            ColorPreview.Background = pincel;
            BtnColorMaestro.Background = pincel;
            TxtColorHex.Text = "#" + _perfil.ColorBase;
            FaderMaestro.Acento = PincelesColorVistas.De(ViewColorRules.ShadeHex(_perfil.ColorBase, _perfil.Intensidad));
            TxtMaestro.Text = $"{_perfil.Intensidad} %";

            // The previous highlight is removed first, so at most one swatch is highlighted, or
            // none for a custom color.
            if (_muestraElegida != null)
            {
                _muestraElegida.BorderBrush = (System.Windows.Media.Brush)FindResource("CvLcdBorde");
                _muestraElegida.BorderThickness = new Thickness(1);
                _muestraElegida = null;
            }
            foreach (var muestra in PaletteHost.Children.OfType<Border>())
            {
                // Case-insensitive match on the Tag hex; the first match wins and the loop stops.
                if (!string.Equals(muestra.Tag as string, _perfil.ColorBase, StringComparison.OrdinalIgnoreCase)) continue;
                // Bound as a resource so the highlight follows theme changes.
                BrushHelper.SetBrush(muestra, "BorderBrush", "MacOSText");
                muestra.BorderThickness = new Thickness(2.5);
                _muestraElegida = muestra;
                break;
            }
        }

        private void BtnCustomColor_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts on the current base color; cancelling leaves everything unchanged.
            var hex = PedirColor(_perfil.ColorBase);
            if (hex != null) ElegirColorBase(hex);
        }

        /// <summary>Selector del sistema con colores personalizados; null si el usuario canceló.</summary>
        private static string PedirColor(string actual)
        {
            // The incoming hex must be parseable, so callers pass the base color whenever a field
            // is empty.
            var (r, g, b) = ViewColorRules.ParseHexColor(actual);
            // FullOpen shows the custom-color section at once; AnyColor allows every color the
            // display can show.
            using var dlg = new WinFormsColor
            {
                FullOpen = true,
                AnyColor = true,
                Color = DrawColor.FromArgb(r, g, b),
            };
            // The result is returned as an RGB hex through FormatRgb, in the same form the profile
            // stores.
            return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                ? ViewColorRules.FormatRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B) : null;
        }

        // ─── Barra de control: vista 3D y estilo de sombreado ──────────────────

        // Valores almacenados inseparables de las opciones: el texto está traducido, el valor no.
        private static readonly string[] Estilos3D = ["", "Wireframe", "HLR", "Shading", "ShadingWithEdges", "FlatColors", "Realistic"];
        /// <summary>
        /// Index-aligned with CmbDetalle's items: index 0 is "by view", stored as an empty string,
        /// then Coarse, Medium and Fine.
        /// </summary>
        private static readonly string[] Detalles = ["", "Coarse", "Medium", "Fine"];

        private void ConstruirCombos()
        {
            CmbDetalle.ItemsSource = new[] { Lang.Get("CV_ByView"), Lang.Get("CV_Coarse"), Lang.Get("CV_Medium"), Lang.Get("CV_Fine") };
            // Example: a stored "Medium" selects index 2; a null or unknown value gives IndexOf
            // -1, which Math.Max raises to 0, "by view".
            CmbDetalle.SelectedIndex = Math.Max(0, Array.IndexOf(Detalles, _perfil.NivelDetalle));
            // Labels must stay in the same order as Estilos3D, because SelectionChanged maps the
            // selected index back through that array.
            CmbEstilo.ItemsSource = new[]
            {
                Lang.Get("CV_ByView"), Lang.Get("CV_Wireframe"), Lang.Get("CV_HiddenLine"),
                Lang.Get("CV_Shading"), Lang.Get("CV_ShadingEdges"),
                Lang.Get("CV_Consistent"), Lang.Get("CV_Realistic"),
            };
            // An unknown stored style falls back to index 0, and the next user edit then writes an
            // empty string for it.
            CmbEstilo.SelectedIndex = Math.Max(0, Array.IndexOf(Estilos3D, _perfil.Estilo3D));
        }

        private void CmbVista_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both combos raise this event; each call writes both values, so they always stay
            // paired.
            if (_cargando || CmbDetalle.SelectedIndex < 0 || CmbEstilo.SelectedIndex < 0) return;
            _perfil.NivelDetalle = Detalles[CmbDetalle.SelectedIndex];
            _perfil.Estilo3D = Estilos3D[CmbEstilo.SelectedIndex];
            MarcarPendiente();
        }

        private void FaderMaestro_ValorCambiado(object sender, EventArgs e)
        {
            // Rounded to whole percent; a drag that stays within the same integer value changes
            // nothing.
            int v = (int)Math.Round(FaderMaestro.Value);
            if (_cargando || v == _perfil.Intensidad) return;
            _perfil.Intensidad = v;
            CambioGlobal();
        }

        /// <summary>
        /// Alterna entre la postura compacta y la avanzada, acotada al área de trabajo y
        /// recolocada al terminar de pintarse.
        /// </summary>
        private void BtnAvanzado_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only an explicit true counts as checked.
            bool avanzado = BtnAvanzado.IsChecked == true;
            PanelAvanzado.Visibility = avanzado ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            var area = SystemParameters.WorkArea;
            if (avanzado)
            {
                // Switched to manual sizing first, otherwise the explicit Height below would be
                // overridden by SizeToContent.
                SizeToContent = SizeToContent.Manual;
                MinHeight = 640;
                // Example: a work area of 1366×728 gives Width = min(1180, 1346) = 1180 and Height
                // = min(820, 708) = 708.
                Width = Math.Min(AnchoAvanzado, area.Width - 20);
                Height = Math.Min(AltoAvanzado, area.Height - 20);
            }
            else
            {
                // MinHeight must be cleared, or the compact layout could not shrink back below
                // 640.
                MinHeight = 0;
                Width = AnchoCompacto;
                // Height is left to content in compact mode, so only the width is set explicitly.
                SizeToContent = SizeToContent.Height;
            }
            // Loaded priority waits until the new size is laid out, so ActualWidth and
            // ActualHeight are current when the window is moved.
            Dispatcher.BeginInvoke(() =>
            {
                // Example: Left 300 with ActualWidth 1180 in a 1366-wide area ends at 1480, so
                // Left becomes max(0, 1366 − 1180) = 186.
                if (Left + ActualWidth > area.Right) Left = Math.Max(area.Left, area.Right - ActualWidth);
                if (Top + ActualHeight > area.Bottom) Top = Math.Max(area.Top, area.Bottom - ActualHeight);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void Seccion_Click(object sender, RoutedEventArgs e)
        {
            // Only the mixer button or the categories button is wired to this handler, so any
            // sender other than the mixer means categories.
            bool mezclador = ReferenceEquals(sender, BtnMezclador);
            // The "Selected" tag marks the active button, as set in the markup for the initial
            // state.
            BtnMezclador.Tag = mezclador ? "Selected" : null;
            BtnCategorias.Tag = mezclador ? null : "Selected";
            VistaMezclador.Visibility = mezclador ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            VistaCategorias.Visibility = mezclador ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!mezclador) RefrescarFilasSucias();      // lo cambiado en el mezclador quedó marcado
        }

        // ─── Solapas y búsqueda ────────────────────────────────────────────────

        private void Pestana_Click(object sender, RoutedEventArgs e)
        {
            // The dictionary is rebuilt on each click; every button gets its tag reset, and only
            // the sender sets the new tab.
            var botones = new Dictionary<Button, PestanaVista>
            {
                [BtnPestanaModelo] = PestanaVista.Modelo,
                [BtnPestanaAnotacion] = PestanaVista.Anotacion,
                [BtnPestanaAnalitico] = PestanaVista.Analitico,
                [BtnPestanaImportadas] = PestanaVista.Importadas,
                [BtnPestanaFiltros] = PestanaVista.Filtros,
            };
            foreach (var par in botones)
            {
                bool elegida = ReferenceEquals(par.Key, sender);
                par.Key.Tag = elegida ? "Selected" : null;
                if (elegida) _pestana = par.Value;
            }
            // The filter reads _pestana, so it must be re-run after the tab changes.
            RefrescarFiltro();
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder text block sits under the transparent text box and is shown only
            // while the box is empty.
            TxtBuscarVacio.Visibility = string.IsNullOrEmpty(TxtBuscar.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RefrescarFiltro();
        }

        private void RefrescarFiltro()
        {
            // Re-runs Filtrar over every row; IsEmpty is then read from the filtered result.
            _vistaFilas.Refresh();
            TxtSinFilas.Visibility = _vistaFilas.IsEmpty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private bool Filtrar(object elemento)
        {
            // Rows of other tabs are always hidden, whatever the search says.
            if (elemento is not FilaCategoria fila || fila.Info.Pestana != _pestana) return false;
            var consulta = TxtBuscar?.Text?.Trim() ?? string.Empty;
            // Example: a query of " mur " is trimmed to "mur" and matches a name containing "Muro"
            // regardless of case, using the current culture.
            return consulta.Length == 0 || fila.Nombre.IndexOf(consulta, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        // ─── Acciones de las categorías ────────────────────────────────────────

        private void BtnPredeterminados_Click(object sender, RoutedEventArgs e)
        {
            // Groups, assignments and per-category settings are all cleared before
            // FillProfileGroups fills the groups again; the base color is kept.
            _perfil.Grupos.Clear();
            _perfil.Asignaciones.Clear();
            _perfil.Ajustes.Clear();
            _perfil.Intensidad = 100;
            _perfil.NivelDetalle = "Fine";
            _perfil.Estilo3D = "ShadingWithEdges";
            ViewColorRules.FillProfileGroups(_perfil);
            // Setting the fader and rebuilding the combos fire their change events; muting them
            // avoids a duplicate global change and stray pending marks.
            _cargando = true;
            try { FaderMaestro.Value = 100; ConstruirCombos(); }
            finally { _cargando = false; }
            // Counts are redone because clearing assignments changes which group each row resolves
            // to.
            ContarCanales();
            // Refreshes every channel, repaints all rows and marks the view pending.
            CambioGlobal();
        }

        // ─── Dentro de la fila ─────────────────────────────────────────────────

        private void CanalColor_Click(object sender, RoutedEventArgs e)
        {
            // The template passes the bound channel through Tag; any other sender is ignored.
            if ((sender as FrameworkElement)?.Tag is not CanalGrupo canal) return;
            // The dialog starts on the group's own color, or on the base color when the group has
            // none.
            var hex = PedirColor(_perfil.Grupo(canal.Id).Color ?? _perfil.ColorBase);
            if (hex != null) canal.FijarColor(hex);
        }

        private void CanalColorBase_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;                               // el rótulo debajo vuelve a la mezcla
            // Passing null clears the group's own color, returning it to the color derived from
            // the base.
            if ((sender as FrameworkElement)?.Tag is CanalGrupo canal) canal.FijarColor(null);
        }

        private void GrosorMenos_Click(object sender, RoutedEventArgs e)
        {
            // A step of −1 or +1 is passed to the channel; the channel applies it.
            if ((sender as FrameworkElement)?.Tag is CanalGrupo canal) canal.CambiarGrosor(-1);
        }

        private void GrosorMas_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is CanalGrupo canal) canal.CambiarGrosor(1);
        }

        /// <summary>
        /// Abre el editor de la celda pulsada: líneas, líneas de corte, patrones de superficie,
        /// patrones de corte o, en cualquier otra, la transparencia.
        /// </summary>
        private void Celda_Click(object sender, RoutedEventArgs e)
        {
            // The cell kind comes from the button's literal Tag in the row template and the row
            // from its DataContext.
            if (sender is not Button boton || boton.DataContext is not FilaCategoria fila || boton.Tag is not string celda) return;
            // The single popup is reused; its previous content is removed before the new editor is
            // built.
            EditorContenido.Children.Clear();
            switch (celda)
            {
                case "Lineas":      EditorLineas(fila, Lang.Get("CV_LinesTitle"), corte: false); break;
                case "CorteLineas": EditorLineas(fila, Lang.Get("CV_CutLinesTitle"), corte: true); break;
                case "Patrones":    EditorRelleno(fila, Lang.Get("CV_PatternsTitle"), corte: false); break;
                case "CortePatrones": EditorRelleno(fila, Lang.Get("CV_CutPatternsTitle"), corte: true); break;
                // Every tag other than the four named ones, in practice "Transparencia", opens the
                // transparency editor.
                default:            EditorTransparencia(fila); break;
            }
            // The popup opens below the clicked button.
            EditorPopup.PlacementTarget = boton;
            EditorPopup.IsOpen = true;
        }

        /// <summary>Líneas y Líneas de corte: patrón, color y grosor.</summary>
        private void EditorLineas(FilaCategoria fila, string titulo, bool corte)
        {
            Encabezado(titulo, fila.Nombre);
            // The category's adjustment object is fetched once and captured by every callback
            // below, which write into it directly.
            var ajuste = _perfil.Ajuste(fila.Info.Clave);

            // Values stand for: null keeps the default, "<ninguno>" means no override, "<solido>"
            // a solid line, and the rest are pattern names from the document catalog.
            var opciones = new List<OpcionValor> { new(null, Lang.Get("CV_Default")), new("<ninguno>", Lang.Get("CV_NoOverride")), new("<solido>", Lang.Get("CV_SolidLine")) };
            opciones.AddRange(_patrones.Lineas.Select(n => new OpcionValor(n, n)));
            Combo(fila, Lang.Get("CV_Pattern"), opciones, corte ? ajuste.CortePatron : ajuste.LineaPatron,
                v => { if (corte) ajuste.CortePatron = v; else ajuste.LineaPatron = v; });

            // The swatch starts from the row's Grafico color, while a new pick is written into the
            // stored adjustment.
            SelectorColor(fila, corte ? fila.Grafico.CorteColor : fila.Grafico.LineaColor,
                hex => { if (corte) ajuste.CorteColor = hex; else ajuste.LineaColor = hex; });

            // Weight values: null keeps the default, "0" means no override, and "1" to "16" are
            // explicit weights.
            var grosores = new List<OpcionValor> { new(null, Lang.Get("CV_Default")), new("0", Lang.Get("CV_NoOverride")) };
            grosores.AddRange(Enumerable.Range(1, 16).Select(i => new OpcionValor(i.ToString(), i.ToString())));
            Combo(fila, Lang.Get("CV_Weight"), grosores, (corte ? ajuste.CorteGrosor : ajuste.LineaGrosor)?.ToString(),
                v =>
                {
                    // Every non-null value here is one of the numeric strings listed above, so
                    // parsing it yields 0 to 16.
                    int? g = v == null ? null : int.Parse(v);
                    if (corte) ajuste.CorteGrosor = g; else ajuste.LineaGrosor = g;
                });

            // Clearing resets only the three fields of the chosen kind, cut or projection; the
            // other kind keeps its values.
            BotonBorrar(fila, () =>
            {
                if (corte) { ajuste.CortePatron = null; ajuste.CorteColor = null; ajuste.CorteGrosor = null; }
                else { ajuste.LineaPatron = null; ajuste.LineaColor = null; ajuste.LineaGrosor = null; }
            });
        }

        /// <summary>Superficie y Relleno de corte: patrón y color.</summary>
        private void EditorRelleno(FilaCategoria fila, string titulo, bool corte)
        {
            Encabezado(titulo, fila.Nombre);
            var ajuste = _perfil.Ajuste(fila.Info.Clave);

            // Same special values as the line editor, with fill labels, and fill pattern names
            // from the catalog after them.
            var opciones = new List<OpcionValor> { new(null, Lang.Get("CV_Default")), new("<ninguno>", Lang.Get("CV_NoFill")), new("<solido>", Lang.Get("CV_SolidFill")) };
            opciones.AddRange(_patrones.Rellenos.Select(n => new OpcionValor(n, n)));
            Combo(fila, Lang.Get("CV_Pattern"), opciones, corte ? ajuste.CorteRelleno : ajuste.SuperficiePatron,
                v => { if (corte) ajuste.CorteRelleno = v; else ajuste.SuperficiePatron = v; });

            // As in the line editor, the shown color comes from Grafico while the pick goes into
            // the adjustment.
            SelectorColor(fila, corte ? fila.Grafico.CorteRellenoColor : fila.Grafico.SuperficieColor,
                hex => { if (corte) ajuste.CorteRellenoColor = hex; else ajuste.SuperficieColor = hex; });

            BotonBorrar(fila, () =>
            {
                if (corte) { ajuste.CorteRelleno = null; ajuste.CorteRellenoColor = null; }
                else { ajuste.SuperficiePatron = null; ajuste.SuperficieColor = null; }
            });
        }

        /// <summary>Transparencia: deslizador con su lectura en porcentaje.</summary>
        private void EditorTransparencia(FilaCategoria fila)
        {
            Encabezado(Lang.Get("CV_TransparencyTitle"), fila.Nombre);
            var ajuste = _perfil.Ajuste(fila.Info.Clave);

            var valor = new TextBlock { FontFamily = (FontFamily)FindResource("CvMono"), FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("CvLcdTinta"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var lcd = new Border { Child = valor, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            lcd.Style = (System.Windows.Style)FindResource("CvLcd");
            // Range 0–100 with steps of 1 and 10; clicking the track jumps straight to that point.
            var deslizador = new System.Windows.Controls.Slider
            {
                Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10, IsMoveToPointEnabled = true,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Value = Math.Max(0, fila.Grafico.Transparencia),          // un valor negativo se parte de cero
            };
            // Shows the starting value before any change; later updates come from ValueChanged.
            valor.Text = $"{(int)deslizador.Value} %";
            deslizador.ValueChanged += (_, _) =>
            {
                // Rounded to whole percent; a drag that stays on the same integer returns before
                // writing or flagging anything.
                int v = (int)Math.Round(deslizador.Value);
                valor.Text = $"{v} %";
                if (ajuste.Transparencia == v) return;
                ajuste.Transparencia = v;
                // Passing false, because transparency never moves the row to another channel.
                FilaCambio(fila, false);
            };
            var panel = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            panel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            panel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            panel.Children.Add(deslizador);
            System.Windows.Controls.Grid.SetColumn(lcd, 1);
            panel.Children.Add(lcd);
            EditorContenido.Children.Add(panel);

            // Setting null removes the stored transparency for this category.
            BotonBorrar(fila, () => ajuste.Transparencia = null);
        }

        private void Encabezado(string titulo, string categoria)
        {
            EditorContenido.Children.Add(BrushHelper.SetBrush(new TextBlock
            {
                Text = titulo, FontSize = 13, FontWeight = FontWeights.SemiBold,
            }, "Foreground", "MacOSText"));
            EditorContenido.Children.Add(BrushHelper.SetBrush(new TextBlock
            {
                Text = categoria, FontSize = 11, Margin = new Thickness(0, 1, 0, 12),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            }, "Foreground", "MacOSTextSecondary"));
        }

        /// <summary>
        /// Selected is the option whose Valor equals the current value, falling back to the first
        /// option, which is the default (null) entry in every list built here.
        /// </summary>
        private void Combo(FilaCategoria fila, string etiqueta, List<OpcionValor> opciones, string actual, Action<string> asignar)
        {
            var combo = new System.Windows.Controls.ComboBox
            {
                ItemsSource = opciones, Height = 28, FontSize = 12,
                SelectedItem = opciones.FirstOrDefault(o => o.Valor == actual) ?? opciones[0],
            };
            combo.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "MacOSComboBox");
            // Subscribed after the initial selection was set, so building the combo does not write
            // back into the adjustment.
            combo.SelectionChanged += (_, _) =>
            {
                // A selection change with no item selected is ignored.
                if (!(combo.SelectedItem is OpcionValor op)) return;
                asignar(op.Valor);
                FilaCambio(fila, false);
            };
            EditorContenido.Children.Add(Campo(etiqueta, combo));
        }

        private void SelectorColor(FilaCategoria fila, string actual, Action<string> asignar)
        {
            var muestra = new Border
            {
                Width = 26, Height = 18, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                BorderBrush = (System.Windows.Media.Brush)FindResource("CvLcdBorde"),
                Background = PincelesColorVistas.De(actual), Margin = new Thickness(0, 0, 8, 0),
            };
            // A null or empty color shows a dash instead of a hex value.
            var texto = BrushHelper.SetBrush(new TextBlock
            {
                Text = string.IsNullOrEmpty(actual) ? "—" : "#" + actual,
                FontFamily = (FontFamily)FindResource("CvMono"), FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            }, "Foreground", "MacOSText");
            var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(muestra);
            panel.Children.Add(texto);
            var boton = new Button
            {
                Content = panel, Height = 28, Padding = new Thickness(8, 0, 8, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            };
            boton.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SecondaryButton");
            boton.Click += (_, _) =>
            {
                // El selector de Windows abre otra ventana y el clic externo cerraría el popup a mitad.
                EditorPopup.StaysOpen = true;
                try
                {
                    // With no color yet, the dialog starts on the base color.
                    var hex = PedirColor(string.IsNullOrEmpty(actual) ? _perfil.ColorBase : actual);
                    if (hex == null) return;
                    // The captured current color is updated, so the next click in the same popup
                    // starts from the last pick.
                    actual = hex;
                    muestra.Background = PincelesColorVistas.De(hex);
                    texto.Text = "#" + hex;
                    asignar(hex);
                    FilaCambio(fila, false);
                }
                finally { EditorPopup.StaysOpen = false; }
            };
            EditorContenido.Children.Add(Campo(Lang.Get("CV_Color"), boton));
        }

        private void BotonBorrar(FilaCategoria fila, Action borrar)
        {
            var boton = new Button
            {
                Content = Lang.Get("CV_ClearOverrides"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Height = 28, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 12, 0, 0),
            };
            boton.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SecondaryButton");
            boton.Click += (_, _) =>
            {
                // Order: clear the fields, compact the profile, close the popup, then repaint the
                // row and mark the view pending.
                borrar();
                _perfil.Compactar();
                EditorPopup.IsOpen = false;
                FilaCambio(fila, false);
            };
            EditorContenido.Children.Add(boton);
        }

        private static FrameworkElement Campo(string etiqueta, FrameworkElement control)
        {
            var grilla = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            // A fixed 72-pixel label column keeps the controls of every field aligned.
            grilla.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(72) });
            grilla.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var lbl = BrushHelper.SetBrush(new TextBlock { Text = etiqueta, FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center },
                "Foreground", "MacOSTextSecondary");
            grilla.Children.Add(lbl);
            System.Windows.Controls.Grid.SetColumn(control, 1);
            grilla.Children.Add(control);
            return grilla;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Saved on every close, even without an apply.
            ColorProfileStorage.Save(_perfil);
            // Removes the handler added in the constructor; otherwise the application would keep
            // calling into this closed window.
            try { _uiApp.ViewActivated -= OnViewActivated; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("ColorVistas", "ColorVistasWindow.OnClosed", ex); }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down; the check and the catch keep a
            // late call from escaping.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                try { DragMove(); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("ColorVistas", "ColorVistasWindow.DragMove", ex); }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// The window has no system title bar, so these buttons stand in for the usual close and
        /// minimize controls.
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = System.Windows.WindowState.Minimized;
    }
}
