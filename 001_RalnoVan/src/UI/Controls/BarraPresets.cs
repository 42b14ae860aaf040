/*
 * A preset toolbar for configuration windows: an editable combo lists saved preset names for the
 * connected type, beside save, load, delete and clear buttons and a hidden warning line. Nothing
 * acts until Conectar receives a ConexionPresets, whose delegates read the window's current
 * configuration, apply a loaded or blank one, and optionally wrap that in a batch. Conectar also
 * builds an AsistenteSugerencia over the window's fields for required-field checks and hints.
 * Every change to stored presets goes through PresetsConfig and then Refrescar, which reloads the
 * names and reselects the affected one; Estado keeps buttons and placeholder in step with the
 * typed text.
 */
using RalnoVan.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace RalnoVan.UI.Controls;

/// <summary>Cómo se conecta la barra a una ventana de configuración.</summary>
public sealed class ConexionPresets
{
    /// <summary>Tipo del objeto de configuración (determina dónde se guardan los presets).</summary>
    public Type Tipo { get; set; } = typeof(object);

    /// <summary>Ventana donde vive la configuración; <c>null</c> usa la ventana que contiene la barra.</summary>
    public Window? Ventana { get; set; }

    /// <summary>Lee lo seleccionado en la ventana como objeto de <see cref="Tipo"/>.</summary>
    public Func<object?>? Leer { get; set; }

    /// <summary>Vuelca un preset en la ventana.</summary>
    public Action<object>? Aplicar { get; set; }

    /// <summary>Objeto en blanco para "Limpiar", con los valores por defecto de la ventana.</summary>
    public Func<object>? Nueva { get; set; }

    /// <summary>Nombre que se propone al guardar; <c>null</c> usa la etiqueta genérica.</summary>
    public Func<string>? Nombre { get; set; }

    /// <summary>Campos que vigila el asistente de campos obligatorios.</summary>
    public IEnumerable<Control> Campos { get; set; } = Array.Empty<Control>();

    /// <summary>Controles de la UI a no volver obligatorios (p. ej. "material").</summary>
    public IEnumerable<string> Excluir { get; set; } = Array.Empty<string>();

    /// <summary>Pista <c>ⓘ Tab</c> por campo: valor y dónde estaba.</summary>
    public Func<IDictionary<Control, Sugerido>>? Sugerir { get; set; }

    /// <summary>Envoltura para aplicar presets por lotes (ven como un único deshacer).</summary>
    public Action<Action>? Lote { get; set; }
}

/// <summary>
/// Barra de gestión de presets: combo editable con el historial y guardar / cargar / eliminar / limpiar.
/// Se guarda por forma; cada preset guarda todos los valores y, al cargarlo, los recupera en su lugar.
/// </summary>
public sealed class BarraPresets : Border
{
    /// <summary>
    /// Null until Conectar; every action returns early while it is null.
    /// </summary>
    private ConexionPresets? _conexion;
    private AsistenteSugerencia? _asistente;
    /// <summary>
    /// Kept apart from the combo text so that pressing Enter after editing a chosen name renames
    /// that preset instead of saving a new one.
    /// </summary>
    private string? _seleccionado;   // preset que está seleccionado o acaba de cargarse
    /// <summary>
    /// Setting ItemsSource and SelectedItem inside Refrescar raises SelectionChanged; the flag
    /// makes Seleccion skip those events so only Refrescar sets _seleccionado then.
    /// </summary>
    private bool _refrescando;       // mientras se rellena el historial, ignorar SelectionChanged

    private readonly ComboBox   _combo     = new();
    private readonly Button     _cargar    = new();
    private readonly Button     _guardar   = new();
    private readonly Button     _eliminar  = new();
    private readonly Button     _limpiar   = new();
    /// <summary>
    /// Replaced on every Refrescar and shared as the combo's ItemsSource; lookups use
    /// List.Contains, so names must match exactly, case included.
    /// </summary>
    private List<string>        _nombres   = new();

    private readonly TextBlock _marcador = new();
    private readonly TextBlock _aviso = new();

    public BarraPresets()
    {
        // Tarjeta del tema compacto.
        SetResourceReference(StyleProperty, "MacOSCardCompactStyle");
        Padding = new Thickness(5);

        // El combo es editable y sin búsqueda de texto; se gobierna solo el texto.
        _combo.IsEditable = true;
        _combo.IsTextSearchEnabled = false;
        _combo.VerticalAlignment = VerticalAlignment.Center;
        _combo.SetResourceReference(StyleProperty, "ProfessionalComboBoxStyle");
        // Sin el estilo de ítem del tema (fondo blanco propio) la lista de presets quedaba con fondo claro y texto
        // blanco en temas oscuros: ilegible. El ítem sigue al tema y el contenido baja a MacOS*.
        _combo.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ProfessionalComboBoxItemStyle");
        _combo.SelectionChanged += (_, _) => Seleccion();
        // TextChanged from the combo's inner text box bubbles up here, so Estado runs on every
        // keystroke.
        _combo.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((_, _) => Estado()));
        // PreviewKeyDown tunnels, so Enter is seen before the editable combo or the window reacts
        // to it.
        _combo.PreviewKeyDown += TeclaCombo;

        // Marcador visible mientras el combo está vacío. Solo orienta: Guardar crea el preset con el texto
        // del combo, no edita el cargado.
        _marcador.Text = Lang.Get("Preset_EnSesion");
        _marcador.SetResourceReference(StyleProperty, "MarcadorPreset");
        var entrada = new Grid();
        entrada.Children.Add(_combo);
        // Added after the combo in the same cell, so the placeholder is drawn on top of it.
        entrada.Children.Add(_marcador);

        Boton(_guardar,  "IconoGuardar", "MacOSBlue",   "Btn_SavePreset", Guardar);
        Boton(_cargar,   "IconoAbrir",   "MacOSOrange", "Btn_LoadPreset", Cargar);
        Boton(_eliminar, "IconoEliminar","MacOSRed",    "Preset_Delete",  Eliminar);
        Boton(_limpiar,  "IconoEscoba",  "MacOSGreen",  "Preset_Clear",   Limpiar);

        var fila = new Grid();
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        fila.Children.Add(entrada);
        // Column 0 holds the entry, column 1 is a 4-pixel gap, and the buttons take auto columns
        // from 2 onward in save, load, delete, clear order.
        int col = 2;
        foreach (Button b in new[] { _guardar, _cargar, _eliminar, _limpiar })
        {
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(b, col++);
            fila.Children.Add(b);
        }

        // Aviso de selección heterogénea: oculto hasta que AvisarMezcla lo rellena.
        _aviso.TextWrapping = TextWrapping.Wrap;
        _aviso.FontSize = 11;
        _aviso.Margin = new Thickness(2, 5, 2, 1);
        _aviso.Visibility = Visibility.Collapsed;
        _aviso.SetResourceReference(TextBlock.ForegroundProperty, "MacOSOrange");

        var pila = new StackPanel();
        pila.Children.Add(fila);
        pila.Children.Add(_aviso);
        Child = pila;
        // Run once before any connection so load and delete start disabled and the placeholder
        // shows.
        Estado();
    }

    /// <summary>
    /// Avisa con una línea informativa si lo seleccionado es heterogéneo (secciones distintas).
    /// </summary>
    private void AvisarMezcla(Window? ventana)
    {
        try
        {
            // Reads a public property named Elemento by reflection; windows without it, or whose
            // value is not a ContextoElemento, get no warning.
            object? elemento = ventana?.GetType().GetProperty("Elemento")?.GetValue(ventana);
            if (elemento is not ContextoElemento ctx) return;
            IReadOnlyList<string> secciones = ctx.SeccionesSeleccion;
            if (secciones.Count < 2) return;

            // At most four section names are listed; six sections A to F give "A, B, C, D, ..."
            // with 6 as the count argument.
            string resumen = string.Join(", ", secciones.Take(4)) + (secciones.Count > 4 ? ", ..." : "");
            // The message key depends on whether the connected type is in ConArmadoAutomatico.
            bool armadoAuto = _conexion is not null && ConArmadoAutomatico.Contains(_conexion.Tipo);
            _aviso.Text = string.Format(
                Lang.Get(armadoAuto ? "Sug_Mezcla" : "Sug_MezclaSinAuto"), secciones.Count, resumen);
            _aviso.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Failures are only logged at debug level, so the warning can never stop the window
            // from loading.
            Helpers.Log.Debug("BarraPresets.AvisarMezcla: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void Boton(Button boton, string icono, string color, string clave, Action accion)
    {
        var trazo = new Path();
        trazo.SetResourceReference(Path.DataProperty, icono);
        trazo.SetResourceReference(StyleProperty, "IconoTrazoPreset");
        boton.Content = trazo;
        boton.ToolTip = Lang.Get(clave);
        boton.SetResourceReference(StyleProperty, "BotonIconoPreset");
        boton.SetResourceReference(Control.ForegroundProperty, color);
        boton.Click += (_, _) => accion();
    }

    /// <summary>Asistente de campos obligatorios de esta barra (<c>null</c> hasta <see cref="Conectar"/>).</summary>
    public AsistenteSugerencia? Asistente => _asistente;

    /// <summary>Conecta la barra a su ventana y refresca el historial. Sin esto, no hace nada.</summary>
    public void Conectar(ConexionPresets conexion)
    {
        _conexion = conexion;
        // Window.GetWindow finds a window only once the bar is in its tree; with no window found,
        // no assistant is created but the preset list still loads.
        Window? ventana = conexion.Ventana ?? Window.GetWindow(this);
        if (ventana is not null)
        {
            _asistente = new AsistenteSugerencia(ventana);
            if (conexion.Lote is not null) _asistente.Lote = conexion.Lote;
            // Explicitly given fields are registered first, then those Descubrir finds in the
            // window, passing this bar and the Excluir names.
            _asistente.Campos(conexion.Campos);
            _asistente.Campos(AsistenteSugerencia.Descubrir(ventana, this, conexion.Excluir));
            if (conexion.Sugerir is not null) _asistente.Sugerir(conexion.Sugerir);
            // Avisa de una selección heterogénea (mezcla de secciones) al cargar la ventana.
            ventana.Loaded += (_, _) => AvisarMezcla(ventana);
        }
        // Starts with an empty combo and nothing selected.
        Refrescar(null);
    }

    /// <summary>True si el asistente ve todos los hechos que necesita; sin conexión siempre deja pasar.</summary>
    public bool ListoParaGenerar() => _asistente?.ListoParaGenerar() ?? true;

    /// <summary>True si quedó un campo obligatorio vacío.</summary>
    public bool HayVacios => _asistente?.HayVacios() ?? false;

    /// <summary>Recarga el combo desde el historial de esta forma. <paramref name="elegir"/> lo deja seleccionado si existe.</summary>
    private void Refrescar(string? elegir)
    {
        if (_conexion is null) return;
        // The flag is reset in finally so an exception from PresetsConfig.Nombres cannot leave
        // selection changes ignored.
        _refrescando = true;
        try
        {
            _nombres = PresetsConfig.Nombres(_conexion.Tipo);
            _combo.ItemsSource = _nombres;
            // The requested name is selected only if it is in the reloaded list; otherwise text
            // and _seleccionado are cleared.
            if (elegir is not null && _nombres.Contains(elegir))
            { _combo.SelectedItem = elegir; _seleccionado = elegir; }
            else { _combo.SelectedIndex = -1; _combo.Text = ""; _seleccionado = null; }
        }
        finally { _refrescando = false; }
        Estado();
    }

    /// <summary>Elegir un preset del historial lo deja seleccionado para borrarlo tal cual, aunque se corrija el texto.</summary>
    private void Seleccion()
    {
        if (_refrescando) return;
        // A selection cleared to null keeps the previous _seleccionado; only a string item
        // replaces it.
        if (_combo.SelectedItem is string nombre) _seleccionado = nombre;
        Estado();
    }

    /// <summary>
    /// Trimmed, so "  Viga  " matches a preset named "Viga".
    /// </summary>
    private string Texto => (_combo.Text ?? "").Trim();

    /// <summary>El preset cuyo nombre es exactamente lo escrito, si existe.</summary>
    private string? Actual
    {
        // Unlike _seleccionado, this follows the typed text on every keystroke.
        get { string texto = Texto; return _nombres.Contains(texto) ? texto : null; }
    }

    private void Estado()
    {
        // Load and delete need an exact existing name; save stays enabled and checks its own
        // conditions on click.
        bool hay = Actual is not null;
        _cargar.IsEnabled = hay;
        _eliminar.IsEnabled = hay;
        _combo.ToolTip = Texto.Length > 0 ? Texto : null;
        _marcador.Visibility = Texto.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Enter en el combo: carga el preset escrito si existe; si no, renombra el seleccionado o guarda uno nuevo.
    /// El Enter no llega a la ventana.
    /// </summary>
    private void TeclaCombo(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Return) return;
        e.Handled = true;
        string texto = Texto;
        // Empty text does nothing, though the key is still marked handled.
        if (texto.Length == 0) return;
        // Order matters: an existing name loads; otherwise a still-existing selected preset is
        // renamed to the text, e.g. load "Viga A", type "Viga B", press Enter; otherwise a new
        // preset is saved.
        if (_nombres.Contains(texto)) { Cargar(); return; }
        if (_seleccionado is not null && _nombres.Contains(_seleccionado)) Renombrar(_seleccionado, texto);
        else Guardar();
    }

    private void Guardar()
    {
        // Without a Leer delegate, saving does nothing.
        if (_conexion?.Leer is null) return;
        if (!ListoParaGenerar()) return;   // no guarda un preset que carga vacíos

        // Name choice: the typed text if non-empty and not already a preset, else the window's
        // proposal, else the generic label, each cleaned by NombreValido and skipped if empty;
        // typing an existing name therefore saves under the proposal rather than overwriting it.
        string escrito = Texto;
        // Se usa el nombre escrito si no es ya un preset; si no, el que propone la ventana o la etiqueta
        // genérica. Al nombre se le añade la fecha.
        string basura = escrito.Length > 0 && !_nombres.Contains(escrito)
            ? NombresPreset.NombreValido(escrito)
            : "";
        if (basura.Length == 0) basura = NombresPreset.NombreValido(_conexion.Nombre?.Invoke());
        if (basura.Length == 0) basura = Lang.Get("Preset_Label");
        // The stored name is built from the chosen one and the current time, so it differs from
        // what was typed and Refrescar selects the stored name.
        string guardar = NombresPreset.NombreSugerido(basura, DateTime.Now);

        object? configuracion = _conexion.Leer();
        // If Leer returns null or the save fails, the combo is left as it was and the typed text
        // remains.
        if (configuracion is not null && PresetsConfig.Guardar(configuracion, _conexion.Tipo, guardar))
            Refrescar(guardar);
    }

    /// <summary>Renombra un preset conservando sus valores; el nombre nuevo lleva la fecha.</summary>
    private void Renombrar(string viejo, string texto)
    {
        if (_conexion is null) return;
        // A name that cleans down to empty aborts the rename and the old name stays.
        string basura = NombresPreset.NombreValido(texto);
        if (basura.Length == 0) return;
        string guardar = NombresPreset.NombreSugerido(basura, DateTime.Now);
        // On failure nothing is refreshed, so the edited text stays in the combo.
        if (PresetsConfig.Renombrar(_conexion.Tipo, viejo, guardar)) Refrescar(guardar);
    }

    private void Cargar()
    {
        if (_conexion?.Aplicar is null) return;
        // Loads the exactly typed name, not _seleccionado.
        string? nombre = Actual;
        if (nombre is null) return;

        // A null result stops before the window or the selection is touched; otherwise the preset
        // is applied through Lote when one is set, or directly.
        object? cargado = PresetsConfig.Cargar(_conexion.Tipo, nombre);
        if (cargado is null) return;
        _seleccionado = nombre;   // tras cargar, el preset queda seleccionado (borrar tal cual sin reescribirlo)

        // Dentro de un lote de deshacer si lo hay.
        (_conexion.Lote ?? (cambios => cambios()))(() => _conexion.Aplicar(cargado));
        // Recomputed so the buttons match the combo text after applying.
        Estado();
    }

    private void Eliminar()
    {
        if (_conexion is null) return;
        string? nombre = Actual;
        if (nombre is null) return;

        // The preset name is placed into the confirmation message; cancelling leaves everything
        // unchanged.
        bool confirmar = UI.Views.EvvilinDialog.Confirm(
            Lang.Get("Preset_DeleteTitle"),
            string.Format(Lang.Get("Preset_DeleteConfirm"), nombre),
            Lang.Get("Preset_Delete"), Lang.Get("Btn_Cancel"));
        if (!confirmar) return;
        // The result is not checked; Refrescar then empties the combo either way.
        PresetsConfig.Eliminar(_conexion.Tipo, nombre);
        Refrescar(null);
    }

    private void Limpiar()
    {
        if (_conexion is null) return;
        // Vuelve la forma a sus valores por defecto y olvida lo cargado.
        if (_conexion.Aplicar is not null && _conexion.Nueva is not null)
        {
            // A fresh default object is built on every clear; with Aplicar or Nueva missing, the
            // fields stay untouched but the assistant and combo are still reset.
            object nueva = _conexion.Nueva();
            (_conexion.Lote ?? (cambios => cambios()))(() => _conexion.Aplicar(nueva));
        }
        _asistente?.Limpiar();   // un estado anterior (la pista resaltada) no debe sobrevivir a un botón de limpieza
        // Clears the text and _seleccionado, so a later Enter saves a new preset instead of
        // renaming one.
        Refrescar(null);
    }

    /// <summary>Modelos con armado automático.</summary>
    private static readonly HashSet<Type> ConArmadoAutomatico = new()
    {
        typeof(Models.ColumnRebarConfig),
        typeof(Models.RoundColumnRebarConfig),
        typeof(Models.BeamRebarConfig),
        typeof(Models.FootingRebarConfig),
        typeof(Models.SlabRebarConfig),
        typeof(Models.WallRebarConfig)
    };
}
