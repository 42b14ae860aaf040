/*
 * Drives a Revit panel that groups the elements of a category by the values of one parameter,
 * lists the groups with a colour each, and asks the core to colour, isolate, select or reset them.
 * Every model call is queued on the PuenteRevit bridge with a lambda that receives the
 * UIApplication, and results come back through EnLaInterfaz to Mostrar or Avisar on the UI thread.
 * Mostrar rebuilds the combos and rows from each ResultadoEscaneo while _cargando mutes the
 * selection handlers, so filling a combo never queues a new scan. Static fields keep the last
 * choices and hand-picked colours across openings. The last active document key guards every
 * action against running on a model other than the one listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using RalnoVan.Localization;
using AppCor = RalnoVan.Core.Coloreado.Coloreador;
using AlcanceCor = RalnoVan.Core.Coloreado.AlcanceColoreado;
using Modo = RalnoVan.Core.Coloreado.ModoColoreado;
using PeticionCor = RalnoVan.Core.Coloreado.PeticionEscaneo;
using ResultadoCor = RalnoVan.Core.Coloreado.ResultadoEscaneo;
using ResultadoApl = RalnoVan.Core.Coloreado.ResultadoColoreado;

namespace RalnoVan.UI.Views;

/// <summary>
/// Colorizador de elementos: pinta la vista según un parámetro de instancia
/// para localizar a simple vista distintos tipos, orígenes o estados.
///
/// NO programa transacciones: todo el trabajo sobre el modelo va por el
/// bridge. NO conserva el UIDocument entre aperturas.
/// </summary>
public partial class ColorizadorWindow : Window
{
    /// <summary>
    /// Grey given to groups flagged SinValor; hand-picked colours never apply to them.
    /// </summary>
    private static readonly (byte, byte, byte) ColorSinValor = (150, 150, 150);
    /// <summary>
    /// These statics outlive the window, so the next opening restores scope, mode and half-tone;
    /// category and parameter are updated by each scan, the rest on close.
    /// </summary>
    private static AlcanceCor _ultAlcance = AlcanceCor.VistaActiva;
    private static long _ultCategoria = -1;
    private static string? _ultParametro;
    private static Modo _ultModo = Modo.Elementos;
    private static bool _ultMedioTono;

    // Colores elegidos a mano, por parámetro y texto de fila.
    private static readonly Dictionary<string, (byte, byte, byte)> ColoresPropios =
        new Dictionary<string, (byte, byte, byte)>(StringComparer.Ordinal);

    /// <summary>
    /// Bridge that runs queued work with access to Revit; disposed in AlCerrar.
    /// </summary>
    private readonly PuenteRevit _eventos;
    /// <summary>
    /// Set once by Escuchar; non-null means ViewActivated is already subscribed.
    /// </summary>
    private UIApplication? _app;
    /// <summary>
    /// Filtered view over _filas; the grid and the "select all" logic both read through it.
    /// </summary>
    private System.ComponentModel.ICollectionView? _vista;
    private ParametroColoreable? _parametro;
    private List<FilaColor> _filas = new List<FilaColor>();
    private string _documento = string.Empty;
    /// <summary>
    /// True while code fills controls, so SelectionChanged handlers skip the rescans they would
    /// trigger on user edits.
    /// </summary>
    private bool _cargando;
    /// <summary>
    /// True during a bulk check change, so per-row notifications don't recompute the header box
    /// once per row.
    /// </summary>
    private bool _masivo;
    /// <summary>
    /// Whether colours are currently applied; palette and hand-colour changes re-apply only while
    /// this is set.
    /// </summary>
    private bool _aplicado;
    private bool _cerrada;

    public ColorizadorWindow()
    {
        InitializeComponent();

        // Guard raised before setting selected values, because each assignment fires a
        // SelectionChanged handler.
        _cargando = true;
        CmbAlcance.ItemsSource = new[]
        {
            new KeyValuePair<AlcanceCor, string>(
                AlcanceCor.VistaActiva, Lang.Get("Colz_AlcanceVista")),
            new KeyValuePair<AlcanceCor, string>(
                AlcanceCor.Modelo, Lang.Get("Colz_AlcanceModelo")),
            new KeyValuePair<AlcanceCor, string>(
                AlcanceCor.Seleccion, Lang.Get("Colz_AlcanceSeleccion"))
        };
        CmbAlcance.SelectedValue = _ultAlcance;

        // Partes por defecto = 5 (cinco colores de la gama).
        CmbPartes.ItemsSource = Enumerable.Range(3, 10).ToList();
        // The list holds 3 to 12; the boxed 5 matches its item by value.
        CmbPartes.SelectedItem = 5;

        CmbPaleta.ItemsSource = new[]
        {
            new KeyValuePair<PaletaColores, string>(
                PaletaColores.Vivos, Lang.Get("Colz_PaletaVivos")),
            new KeyValuePair<PaletaColores, string>(
                PaletaColores.Suaves, Lang.Get("Colz_PaletaSuaves")),
            new KeyValuePair<PaletaColores, string>(
                PaletaColores.Degradado, Lang.Get("Colz_PaletaDegradado"))
        };
        CmbPaleta.SelectedValue = PaletaColores.Vivos;

        CmbModo.ItemsSource = new[]
        {
            new KeyValuePair<Modo, string>(Modo.Elementos, Lang.Get("Colz_ModoElementos")),
            new KeyValuePair<Modo, string>(Modo.Filtros, Lang.Get("Colz_ModoFiltros"))
        };
        CmbModo.SelectedValue = _ultModo;
        ChkMedioTono.IsChecked = _ultMedioTono;

        // Rangos se activa solo si el parámetro escogido es NUMÉRICO.
        ChkRangos.IsEnabled = false;
        CmbPartes.IsEnabled = false;

        _cargando = false;

        // Sitúa la ventana pegada al borde derecho del área de trabajo,
        // centrada en vertical.
        var area = SystemParameters.WorkArea;
        // Example: a work area 1920 wide by 1040 high gives Left = 1920 - 440 - 24 = 1456 and Top
        // = (1040 - 640) / 2 = 200; Math.Max keeps both inside the area on small screens.
        Left = Math.Max(area.Left, area.Right - Width - 24);
        Top = Math.Max(area.Top, area.Top + (area.Height - Height) / 2);

        _eventos = PuenteRevit.Crear();
        _eventos.TrabajoFallido += (_, ex) =>
            EnLaInterfaz(() => Avisar(string.Format(Lang.Get("Colz_Error"), ex.Message), "error"));
        // The first full scan waits for Loaded, since the handlers also refuse to scan before
        // IsLoaded.
        Loaded += (_, _) => Pedir(NivelEscaneo.Todo);
        Closed += AlCerrar;
    }

    // ----------------------------------------------------------------------
    // Construcción de peticiones
    // ----------------------------------------------------------------------

    private AlcanceCor Alcance =>
        CmbAlcance.SelectedValue is AlcanceCor a ? a : AlcanceCor.VistaActiva;

    /// <summary>
    /// Falls back to Elementos when nothing is selected.
    /// </summary>
    private Modo ModoElegido =>
        CmbModo.SelectedValue is Modo m ? m : Modo.Elementos;

    private PaletaColores Paleta =>
        CmbPaleta.SelectedValue is PaletaColores p ? p : PaletaColores.Vivos;

    /// <summary>
    /// Reads the controls into a request; empty combos fall back to the last remembered category
    /// and parameter, and Partes defaults to 5.
    /// </summary>
    private PeticionCor Peticion(NivelEscaneo nivel)
    {
        return new PeticionCor()
        {
            Nivel = nivel,
            Alcance = Alcance,
            Categoria = (CmbCategoria.SelectedItem as CategoriaColoreable)?.Id ?? _ultCategoria,
            Parametro = (CmbParametro.SelectedItem as ParametroColoreable)?.Clave ?? _ultParametro,
            Rangos = ChkRangos.IsChecked == true,
            Partes = CmbPartes.SelectedItem is int p ? p : 5
        };
    }

    // Toda llamada a Revit sale por aquí desde el hilo de la interfaz.
    // _eventos notifica el resultado al hilo de la interfaz.
    private void Pedir(NivelEscaneo nivel)
    {
        // Built here, before queuing, so the queued lambda uses a snapshot and never reads WPF
        // controls.
        var peticion = Peticion(nivel);
        _eventos.Pedir("escanear", app =>
        {
            Escuchar(app);
            var r = AppCor.Escanear(app, peticion);
            // The document key is taken alongside the scan so Mostrar records which model the rows
            // belong to.
            var doc = ClaveDocumento(app.ActiveUIDocument?.Document);
            EnLaInterfaz(() => Mostrar(r, doc));
        });
    }

    /// <summary>
    /// Replaces all list state from a scan result; a null Categorias or Parametros list leaves that
    /// combo untouched, which is how narrower scan levels keep the upper choices.
    /// </summary>
    private void Mostrar(ResultadoCor r, string documento)
    {
        _cargando = true;
        try
        {
            _documento = documento;
            // Fresh rows have not been applied yet, so later palette changes don't re-apply
            // automatically.
            _aplicado = false;

            if (r.Categorias != null)
            {
                CmbCategoria.ItemsSource = r.Categorias;
                CmbCategoria.SelectedItem = r.Categorias.FirstOrDefault(c => c.Id == r.Categoria);
            }
            if (r.Parametros != null)
                CmbParametro.ItemsSource = r.Parametros;
            if (r.Parametro != null && CmbParametro.ItemsSource is IEnumerable<ParametroColoreable> parametros)
                CmbParametro.SelectedItem = parametros.FirstOrDefault(p => p.Clave == r.Parametro.Clave);

            _parametro = r.Parametro;
            _ultCategoria = r.Categoria;
            // A result without a parameter keeps the previous key so the next request can still
            // name it.
            _ultParametro = r.Parametro?.Clave ?? _ultParametro;

            // Rangos solo para numérico; y nunca marcado por sí solo.
            bool numerico = r.Escaneo.Numerico;
            // Unchecking only when non-numeric means a numeric result keeps whatever the user
            // chose.
            if (!numerico) ChkRangos.IsChecked = false;
            ChkRangos.IsEnabled = numerico;
            CmbPartes.IsEnabled = numerico && ChkRangos.IsChecked == true;

            // Los colores puestos a mano pertenecen a un parámetro y se
            // conservan mientras siga siendo el mismo.
            foreach (var vieja in _filas)
                vieja.PropertyChanged -= Fila_PropertyChanged;
            // Old rows are unsubscribed above so discarded rows can no longer trigger header
            // updates.
            _filas = r.Escaneo.Grupos.Select(g => new FilaColor(g)).ToList();
            foreach (var fila in _filas)
                fila.PropertyChanged += Fila_PropertyChanged;

            // Colours are assigned before the grid sees the rows.
            Colorear();

            // The filter is attached to the new view each time, because a new list gives a new
            // default view.
            _vista = CollectionViewSource.GetDefaultView(_filas);
            _vista.Filter = Pasa;
            DgValores.ItemsSource = _vista;
            ActualizarTodos();

            // The "no elements" text shows only when the scan had no error; an error goes to
            // Avisar instead.
            TxtVacio.Text = r.Error.Length == 0 && _filas.Count == 0 ? Lang.Get("Colz_SinElementos") : string.Empty;
            TxtVacio.Visibility = TxtVacio.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (r.Error.Length > 0) Avisar(r.Error, "error");
        }
        finally
        {
            _cargando = false;
        }
    }

    // Asigna color a cada fila. Los grupos ordinarios alternan dentro de su
    // paleta; los que no tienen valor van aparte, en gris.
    private void Colorear()
    {
        // Example: rows [A, no value, B] give ordinarios = 2; A takes palette index 0 of 2, the
        // middle row turns grey, B takes index 1 of 2, so grey rows never shift the palette
        // spread.
        var paleta = Paleta;
        int ordinarios = _filas.Count(f => !f.Grupo.SinValor);

        int indice = 0;
        foreach (var fila in _filas)
        {
            if (fila.Grupo.SinValor)
                fila.Pintar(ColorSinValor);
            else
            {
                // Lo que el usuario pintó a mano manda sobre la paleta.
                fila.Pintar(ColoresPropios.TryGetValue(ClaveColor(fila), out var propio)
                    ? propio
                    : Paletas.ColorDe(paleta, indice, ordinarios));
                // Advances even when a hand colour was used, so other rows keep their palette
                // positions.
                indice++;
            }
        }
    }

    // Un color propio es de la fila dentro de su parámetro.
    private string ClaveColor(FilaColor f) => (_parametro?.Clave ?? string.Empty) + "|" + f.Texto;

    // Identidad del modelo. Path vacío —modelo sin guardar— se identifica
    // por su título.
    private static string ClaveDocumento(Document? doc) =>
        doc == null ? string.Empty
        : string.IsNullOrEmpty(doc.PathName) ? doc.Title
        : doc.PathName;

    // Observación solo-vista: no abre transacción ni toca el modelo.
    private void Escuchar(UIApplication app)
    {
        // Subscribes only on the first queued scan, since the UIApplication is first reachable
        // inside the bridge lambda.
        if (_app != null) return;
        _app = app;
        try
        {
            _app.ViewActivated += AlActivarVista;
        }
        catch (Exception ex)
        {
            RalnoVan.Helpers.Log.Debug("Colorizador ViewActivated: " + ex.Message);
        }
    }

    /// <summary>
    /// Unsubscription happens lazily here on the first activation after closing, and clears _app.
    /// </summary>
    private void AlActivarVista(object? sender, ViewActivatedEventArgs e)
    {
        if (_cerrada)
        {
            try
            {
                if (_app != null) _app.ViewActivated -= AlActivarVista;
            }
            catch (Exception ex)
            {
                RalnoVan.Helpers.Log.Debug("Colorizador ViewActivated fuera: " + ex.Message);
            }
            _app = null;
            return;
        }
        // Se rescanea si el alcance es la vista activa o si cambió el modelo.
        if (Alcance == AlcanceCor.VistaActiva || ClaveDocumento(e.Document) != _documento)
            EnLaInterfaz(() => Pedir(NivelEscaneo.Todo));
    }

    /// <summary>
    /// Matches the trimmed search text anywhere in the row text using the current culture, ignoring
    /// case and accents, so "camara" finds "Cámara"; an empty search shows every row.
    /// </summary>
    private bool Pasa(object o)
    {
        string busca = TxtBuscar.Text.Trim();
        if (busca.Length == 0) return true;
        return o is FilaColor f &&
            System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                f.Texto, busca, System.Globalization.CompareOptions.IgnoreCase |
                                System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
    }

    /// <summary>
    /// Before the first Mostrar there is no view, so the raw list is used.
    /// </summary>
    private IEnumerable<FilaColor> Visibles() =>
        _vista?.Cast<FilaColor>() ?? _filas;

    private List<FilaColor> Marcadas() =>
        Visibles().Where(f => f.Marcado).ToList();

    // Los tres estados de sel: todos, ninguno o algunos.
    private void ActualizarTodos()
    {
        // Example: 0 visible or 0 marked gives false, 3 of 3 gives true, 1 of 3 gives null, the
        // indeterminate state.
        var visibles = Visibles().ToList();
        int marcadas = visibles.Count(f => f.Marcado);
        ChkTodos.IsChecked = visibles.Count == 0 || marcadas == 0
            ? false
            : marcadas == visibles.Count ? true : (bool?)null;
    }

    private void Fila_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Los cambios masivos se resumen al final.
        if (!_masivo && e.PropertyName == nameof(FilaColor.Marcado)) ActualizarTodos();
    }

    // ----------------------------------------------------------------------
    // Uso de la lista
    // ----------------------------------------------------------------------

    private void ChkTodos_Click(object sender, RoutedEventArgs e)
    {
        // Only rows passing the search filter are checked or unchecked; hidden rows keep their
        // state.
        bool marcar = ChkTodos.IsChecked == true;
        _masivo = true;
        foreach (var f in Visibles()) f.Marcado = marcar;
        _masivo = false;
        ActualizarTodos();
    }

    private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder overlay shows only while the box is empty.
        PhBuscar.Visibility = TxtBuscar.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Refreshing the filter changes which rows count as visible, so the header box is
        // recomputed.
        _vista?.Refresh();
        ActualizarTodos();
    }

    // ----------------------------------------------------------------------
    // Cabecera: alcance, categoría, parámetro, rangos, partes
    // ----------------------------------------------------------------------

    private void CmbAlcance_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A scope change needs a full scan because categories depend on which elements are in
        // scope.
        if (!_cargando && IsLoaded) Pedir(NivelEscaneo.Todo);
    }

    // Cambiar de categoría o cambiar de parámetro rescantan distinto.
    private void CmbCategoria_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A new category needs a new parameter list; a new parameter only needs its values
        // regrouped.
        if (!_cargando && IsLoaded) Pedir(NivelEscaneo.Parametros);
    }

    private void CmbParametro_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_cargando && IsLoaded) Pedir(NivelEscaneo.Valores);
    }

    private void ChkRangos_Click(object sender, RoutedEventArgs e)
    {
        // Enabling ranges switches to the gradient palette and disabling returns to the vivid one.
        bool rangos = ChkRangos.IsChecked == true;
        CmbPartes.IsEnabled = rangos;
        // Guarded so the palette handler doesn't clear hand colours or re-apply for this automatic
        // switch.
        _cargando = true;
        CmbPaleta.SelectedValue = rangos ? PaletaColores.Degradado : PaletaColores.Vivos;
        _cargando = false;
        Pedir(NivelEscaneo.Valores);
    }

    private void CmbPartes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The number of parts only matters while ranges are on.
        if (!_cargando && IsLoaded && ChkRangos.IsChecked == true) Pedir(NivelEscaneo.Valores);
    }

    /// <summary>
    /// A palette change discards the hand-picked colours of the current parameter only, so the new
    /// palette shows fully; other parameters keep theirs.
    /// </summary>
    private void CmbPaleta_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_cargando || !IsLoaded) return;
        string prefijo = (_parametro?.Clave ?? string.Empty) + "|";
        foreach (var clave in ColoresPropios.Keys.Where(k => k.StartsWith(prefijo, StringComparison.Ordinal)).ToList())
            ColoresPropios.Remove(clave);
        Colorear();
        // Si ya estaba aplicado, se vuelve a aplicar con los colores nuevos.
        if (_aplicado) Aplicar(avisarVacio: false);
    }

    private void BtnEscanear_Click(object sender, RoutedEventArgs e) => Pedir(NivelEscaneo.Todo);

    // ----------------------------------------------------------------------
    // Filas: muestra, solo, seleccionar, aislar
    // ----------------------------------------------------------------------

    // Clic en la muestra: el selector de color de Windows, abierto completo
    // y con los colores de las primeras filas como personalizados.
    private void Muestra_Click(object sender, RoutedEventArgs e)
    {
        // The sender is the button inside the row template, and its DataContext is the row.
        if ((sender as FrameworkElement)?.DataContext is not FilaColor fila) return;
        var actual = fila.Grupo.Color;
        using var dialogo = new System.Windows.Forms.ColorDialog()
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(actual.Item1, actual.Item2, actual.Item3),
            CustomColors = _filas.Take(16)
                .Select(f => f.Grupo.Color.Item1 | (f.Grupo.Color.Item2 << 8) | (f.Grupo.Color.Item3 << 16))
                .ToArray()
        };
        // Owning the dialog by this window's handle keeps it modal over the panel.
        var propietario = new Propietario(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (dialogo.ShowDialog(propietario) != System.Windows.Forms.DialogResult.OK) return;
        var color = dialogo.Color;
        var elegido = ((byte)color.R, (byte)color.G, (byte)color.B);
        fila.Pintar(elegido);
        // Stored under parameter and row text, so a rescan of the same parameter gives the row
        // back this colour through Colorear.
        ColoresPropios[ClaveColor(fila)] = elegido;
        // Re-applied only if the row is part of what gets applied, i.e. marked.
        if (_aplicado && fila.Marcado) Aplicar(avisarVacio: false);
    }

    // Único punto de entrada a Revit para las acciones de la ventana: siempre
    // en el hilo correcto y devolviendo el resultado a la interfaz.
    private void EnRevit(string nombre, Func<UIApplication, (string Texto, string Tono)> accion)
    {
        // The document key check runs inside the bridge, against the model active when the work
        // actually runs.
        _eventos.Pedir(nombre, app =>
        {
            var doc = ClaveDocumento(app.ActiveUIDocument?.Document);
            // If the active model changed since the list was built, the action is dropped: the
            // list is rescanned for the new model and a warning replaces the action's message.
            if (doc != _documento)
            {
                var r = AppCor.Escanear(app, Peticion(NivelEscaneo.Todo));
                EnLaInterfaz(() =>
                {
                    Mostrar(r, doc);
                    Avisar(Lang.Get("Colz_ModeloCambio"), "warn");
                });
                return;
            }
            var (texto, tono) = accion(app);
            EnLaInterfaz(() => Avisar(texto, tono));
        });
    }

    private void Solo_Click(object sender, RoutedEventArgs e)
    {
        // The row's own button isolates that group alone, whether or not it is marked.
        if ((sender as FrameworkElement)?.DataContext is FilaColor fila) Aislar([fila]);
    }

    private void BtnAislar_Click(object sender, RoutedEventArgs e) => Aislar(Marcadas());

    private void Aislar(List<FilaColor> filas)
    {
        if (filas.Count == 0)
        {
            Avisar(Lang.Get("Colz_NadaMarcado"), "warn");
            return;
        }
        // Element ids of all given groups are flattened into one list taken before queuing.
        var ids = filas.SelectMany(f => f.Grupo.Ids).ToList();
        EnRevit("aislar", app =>
        {
            var doc = app.ActiveUIDocument;
            // The core reports failure through the out text; an empty text means success and n is
            // the count used in the status.
            int n = AppCor.AislarEnVista(doc, ids, out var error);
            return error.Length > 0
                ? (error, "error")
                : (string.Format(Lang.Get("Colz_EstadoAislado"), Paletas.Numero(n), doc.ActiveView.Name), "ok");
        });
    }

    // Simple clic solo marca la casilla; el doble clic manda a ver el grupo.
    private void BtnSeleccionar_Click(object sender, RoutedEventArgs e) => Seleccionar(Marcadas(), mostrar: false);

    /// <summary>
    /// Finds the row that holds the clicked element; double-clicks on the header or empty space
    /// match no row and do nothing.
    /// </summary>
    private void DgValores_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(DgValores, e.OriginalSource as DependencyObject) is DataGridRow fila2 &&
            fila2.Item is FilaColor fila)
            Seleccionar([fila], mostrar: true);
    }

    private void Seleccionar(List<FilaColor> filas, bool mostrar)
    {
        if (filas.Count == 0)
        {
            Avisar(Lang.Get("Colz_NadaMarcado"), "warn");
            return;
        }
        var ids = filas.SelectMany(f => f.Grupo.Ids).ToList();
        EnRevit("seleccionar", app =>
        {
            // mostrar is true only from a double-click on a row.
            int n = AppCor.Seleccionar(app.ActiveUIDocument, ids, mostrar);
            return (string.Format(Lang.Get("Colz_EstadoSeleccion"), Paletas.Numero(n)), "ok");
        });
    }

    // ----------------------------------------------------------------------
    // Colorear: aplicar, restablecer
    // ----------------------------------------------------------------------

    private void BtnAplicar_Click(object sender, RoutedEventArgs e) => Aplicar(avisarVacio: true);

    private void Aplicar(bool avisarVacio = true)
    {
        // Marked rows among those visible under the search filter are the ones applied.
        var marcadas = Marcadas();
        var parametro = _parametro;
        // Automatic re-applies pass avisarVacio false, so they stay silent when nothing is marked.
        if (marcadas.Count == 0 || parametro == null)
        {
            if (avisarVacio) Avisar(Lang.Get("Colz_NadaMarcado"), "warn");
            return;
        }
        // Groups, mode and half-tone are captured here so the queued work uses the choices at
        // click time.
        var grupos = marcadas.Select(f => f.Grupo).ToList();
        var modo = ModoElegido;
        bool medioTono = ChkMedioTono.IsChecked == true;

        EnRevit("aplicar", app =>
        {
            ResultadoApl r = AppCor.Aplicar(app.ActiveUIDocument, grupos, parametro, modo, medioTono);
            if (r.Error.Length > 0) return (r.Error, "error");
            _aplicado = true;
            // The status names filters when filters were created, otherwise the count of coloured
            // elements.
            string texto = r.Filtros > 0
                ? string.Format(Lang.Get("Colz_EstadoFiltros"), r.Filtros, r.Vista)
                : string.Format(Lang.Get("Colz_EstadoAplicado"), Paletas.Numero(r.Elementos), r.Vista);
            if (r.PorElemento > 0) texto += " " + string.Format(Lang.Get("Colz_EstadoPorElemento"), r.PorElemento);
            if (r.Plantilla.Length > 0) texto += " " + string.Format(Lang.Get("Colz_EstadoPlantilla"), r.Plantilla);
            // Per-element overrides or a template name in the result turn the message into a
            // warning.
            return (texto, r.Plantilla.Length > 0 || r.PorElemento > 0 ? "warn" : "ok");
        });
    }

    private void BtnRestablecer_Click(object sender, RoutedEventArgs e)
    {
        // Reset covers every listed row's elements, marked or not.
        var ids = _filas.SelectMany(f => f.Grupo.Ids).ToList();
        EnRevit("restablecer", app =>
        {
            var doc = app.ActiveUIDocument;
            string error = AppCor.Restablecer(doc, ids);
            if (error.Length > 0) return (error, "error");
            _aplicado = false;
            return (string.Format(Lang.Get("Colz_EstadoRestablecido"), doc.ActiveView.Name), "ok");
        });
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

    private void AlCerrar(object? sender, EventArgs e)
    {
        _cerrada = true;
        // Category and parameter are already saved by each Mostrar; only the other choices are
        // saved here.
        _ultAlcance = Alcance;
        _ultModo = ModoElegido;
        _ultMedioTono = ChkMedioTono.IsChecked == true;
        foreach (var fila in _filas)
            fila.PropertyChanged -= Fila_PropertyChanged;
        // Disposed last, after the rows no longer notify the window.
        _eventos.Dispose();
    }

    // Los resultados correctos van al título; avisos y errores, a un diálogo.
    private void Avisar(string texto, string tono)
    {
        if (tono == "ok") Title = Lang.Get("Colz_Titulo") + " — " + texto;
        else EvvilinDialog.Show(Lang.Get("Colz_Titulo"), texto);
    }

    // Traslada un trabajo contra el modelo hasta el hilo de la interfaz.
    private void EnLaInterfaz(Action accion)
    {
        // Runs inline when already on the UI thread, otherwise queues without waiting; failures
        // here are logged rather than thrown back to the caller.
        try
        {
            if (Dispatcher.CheckAccess()) accion();
            else Dispatcher.BeginInvoke(accion);
        }
        catch (Exception ex)
        {
            RalnoVan.Helpers.Log.Debug("Colorizador EnLaInterfaz: " + ex.Message);
        }
    }

    // Dueño para los cuadros nativos de Windows Forms.
    private sealed class Propietario : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Wraps the WPF window handle so Windows Forms dialogs can take it as their owner.
        /// </summary>
        public Propietario(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
    }
}
