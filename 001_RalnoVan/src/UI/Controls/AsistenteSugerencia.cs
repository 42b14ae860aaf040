/*
 * Proposes values for the empty fields of a WPF window and writes them in. Fields are registered
 * through Campos, often from the logical-tree walk in Descubrir. Limpiar snapshots each field's
 * value into _porDefecto and then empties the fields, and Sugerencias merges the injected
 * calculator's results with those snapshots. Focus changes queue Actualizar on the dispatcher,
 * which shows a PistaSugerencia adorner on the focused empty field. Tab or Aplicar writes every
 * suggestion in one Lote call, with _aplicando set so change handling is skipped. ListoParaGenerar
 * frames missing active fields with MarcaVacio adorners, which Cambio and Aplicar remove once the
 * fields are filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Windows = System.Windows;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Controls
{
    /// <summary>Capa de ayuda para las ventanas: muestra valores sugeridos en los
    /// campos vacíos y los aplica.</summary>
    /// <remarks>
    /// Al limpiar, la ventana guarda el valor que traía cada campo y lo vacía; ese
    /// valor se ofrece después como sugerencia donde no haya otra calculada.
    ///
    /// Al llegar a un campo vacío se muestra una pista con el valor sugerido: Tab lo
    /// inserta, y <see cref="Aplicar"/> rellena todos los vacíos a la vez.
    ///
    /// Funciona con TextBox, ComboBox y ToggleButton.
    /// </remarks>
    public sealed class AsistenteSugerencia
    {
        /// <summary>
        /// Owns the key and focus events that drive the hint; ancestor walks in CampoEnfocado stop
        /// at this window.
        /// </summary>
        private readonly Window _ventana;
        /// <summary>
        /// Stays null until Sugerir is called; until then only the snapshot defaults are offered.
        /// </summary>
        private Func<IDictionary<Control, Sugerido>>? _calcular;
        /// <summary>
        /// Registration order matters: it decides the write order in Aplicar and which missing
        /// field ListoParaGenerar focuses first.
        /// </summary>
        private readonly List<Control> _campos = new();
        /// <summary>
        /// Gives the duplicate check in Campos and the membership test in CampoEnfocado.
        /// </summary>
        private readonly HashSet<Control> _registrados = new();
        /// <summary>Campos que el usuario ha tocado: se respeta su elección.</summary>
        private readonly HashSet<Control> _tocados = new();
        /// <summary>Los valores que traía la ventana al limpiar, para ofrecerlos
        /// como sugerencia donde no haya otra.</summary>
        private readonly Dictionary<Control, object?> _porDefecto = new();
        /// <summary>
        /// At most one frame per control, so Marcar never stacks two adorners on the same field.
        /// </summary>
        private readonly Dictionary<Control, MarcaVacio> _marcas = new();
        /// <summary>
        /// Set by Limpiar and cleared by a successful Aplicar; plain toggles are only written while
        /// it is true.
        /// </summary>
        private bool _limpio;
        /// <summary>
        /// True while the helper writes fields itself, so Cambio ignores the change events those
        /// writes raise.
        /// </summary>
        private bool _aplicando;
        /// <summary>
        /// The single hint currently on screen, or null when none is shown.
        /// </summary>
        private PistaSugerencia? _pista;

        /// <summary>Ejecuta una escritura por lotes para que solo se redibuje
        /// una vez. Lo inyecta la ventana; por defecto escribe directamente.</summary>
        public Action<Action> Lote { get; set; } = cambios => cambios();

        public AsistenteSugerencia(Window ventana)
        {
            _ventana = ventana;

            // Tab completa el campo sugerido. Previsualizado, antes que los
            // KeyDown de la ventana.
            ventana.PreviewKeyDown += Teclas;

            // La pista se recalcula al entrar y al salir del foco, en el dispatcher.
            ventana.AddHandler(Keyboard.GotKeyboardFocusEvent,
                (Windows.Input.KeyboardFocusChangedEventHandler)((_, _) => Pendiente()), true);
            // The trailing true also delivers focus events that a control has already marked
            // handled. Leaving a field re-evaluates too, because focus may land outside every
            // registered field.
            ventana.AddHandler(Keyboard.LostKeyboardFocusEvent,
                (Windows.Input.KeyboardFocusChangedEventHandler)((_, _) => Pendiente()), true);
            // Switching to another window drops the hint; the next focus event rebuilds it.
            ventana.Deactivated += (_, _) => QuitarPista();
            // Moving the window asks the hint to render again.
            ventana.LocationChanged += (_, _) => _pista?.InvalidateVisual();
        }

        /// <summary>¿Hay campos registrados?</summary>
        public bool HayCampos => _campos.Count > 0;

        /// <summary>Registra campos <b>sin quitar lo que ya estuviera registrado</b>;
        /// los repetidos y los null se ignoran. Sirve también para los campos
        /// añadidos en runtime, que <see cref="Descubrir"/> no encuentra.</summary>
        public void Campos(IEnumerable<Control> campos)
        {
            foreach (var campo in campos)
            {
                // Add returns false for a control that is already registered, so registering the
                // same field twice never attaches a second set of handlers.
                if (campo is null || !_registrados.Add(campo)) continue;
                _campos.Add(campo);
                switch (campo)
                {
                    // Programmatic text changes also reach Cambio; Cambio filters out the helper's
                    // own writes through _aplicando.
                    case TextBox t:
                        t.TextChanged += (_, _) => Cambio(campo); break;
                    case ComboBox c:
                        c.SelectionChanged += (_, _) => Cambio(campo);
                        // editable: el texto no dispara SelectionChanged
                        c.AddHandler(TextBoxBase.TextChangedEvent,
                            new TextChangedEventHandler((_, _) => Cambio(campo)));
                        break;
                    // Being in _tocados keeps Aplicar from overwriting a plain toggle until the
                    // next Limpiar clears the set.
                    case ToggleButton b:
                        // Click: solo cuenta como tocado lo que marca el usuario.
                        b.Click += (_, _) => { _tocados.Add(campo); Cambio(campo); };
                        break;
                }
            }
        }

        /// <summary>Función que calcula las sugerencias para los campos vacíos.</summary>
        public void Sugerir(Func<IDictionary<Control, Sugerido>> calcular) => _calcular = calcular;

        /// <summary>Campos con nombre de una ventana, excluyendo la barra, los
        /// UserControl, los nombres de <see cref="Vistas"/> y los de
        /// <paramref name="excluir"/>.</summary>
        public static List<Control> Descubrir(Window ventana, DependencyObject barra, IEnumerable<string>? excluir)
        {
            // Builds a new set so the caller's exclusions never touch the static Vistas; names are
            // compared case-sensitively.
            var fuera = new HashSet<string>(Vistas, StringComparer.Ordinal);
            if (excluir != null) foreach (var e in excluir) fuera.Add(e);
            var salida = new List<Control>();
            // Only the window's Content is walked; when Content is not a DependencyObject the
            // result is empty.
            if (ventana.Content is DependencyObject raiz) Buscar(raiz, barra, fuera, salida);
            return salida;
        }

        /// <summary>Nombres que no llevan sugerencia: los campos de vista, capa,
        /// alcance y cotas.</summary>
        private static readonly HashSet<string> Vistas = new(StringComparer.Ordinal)
        {
            "CmbBeamView", "CmbLayer", "CmbScope", "CmbView", "ChkDims"
        };

        // ---------------------------------------------------------------- estado

        /// <summary>¿Queda algún campo activo sin rellenar?</summary>
        public bool HayVacios() => _campos.Any(c => Activo(c) && Vacio(c));

        /// <summary>Guarda el valor actual de cada campo como valor por defecto y
        /// vacía los campos para que los rellene la sugerencia.</summary>
        public void Limpiar()
        {
            // The snapshot is taken before emptying. A TextBox holding "200" is stored as "200", a
            // ComboBox at index 2 as the int 2, and a checked CheckBox as true.
            _porDefecto.Clear();
            foreach (var c in _campos) _porDefecto[c] = Leer(c);
            // Keeps Cambio from reacting to every field being emptied inside the batch.
            _aplicando = true;
            try
            {
                // Por lotes: vaciar muchos campos sin redibujar cada vez.
                Lote(() => { foreach (var c in _campos) Vaciar(c); });
            }
            finally
            {
                _aplicando = false;
            }
            // Enables writing plain toggles, forgets earlier user clicks, clears old frames and
            // refreshes the hint for the now-empty focused field.
            _limpio = true;
            _tocados.Clear();
            QuitarMarcas();
            Pendiente();
        }

        /// <summary>Rellena los campos sugeridos que sigan vacíos.</summary>
        public bool Aplicar()
        {
            var sug = Sugerencias();
            // A false result tells Teclas to let Tab move focus normally.
            if (sug.Count == 0) return false;
            var cambios = new List<(Control C, object? V)>();
            // Los toggles, primero.
            foreach (var c in _campos.OrderBy(c => c is ToggleButton ? 0 : 1))
            {
                if (!sug.TryGetValue(c, out var s)) continue;
                // Los toggles (salvo los radios) solo se ponen si se limpió y el
                // usuario no los ha tocado; el resto, si está vacío.
                bool pon = c is ToggleButton and not RadioButton
                    ? _limpio && !_tocados.Contains(c)
                    : Vacio(c);
                // For example, after Limpiar an unclicked CheckBox gets its snapshot false written
                // back, while a TextBox where the user typed "150" is skipped because it is not
                // empty.
                if (pon) cambios.Add((c, s.Valor));
            }
            if (cambios.Count == 0) return false;

            // Keeps Cambio quiet while the batch writes.
            _aplicando = true;
            try
            {
                // Por lotes: con muchos campos cambiando pintaría un frame por cada uno.
                Lote(() => { foreach (var (c, v) in cambios) Poner(c, v); });
            }
            finally
            {
                _aplicando = false;
            }
            // Later calls leave plain toggles alone until the next Limpiar.
            _limpio = false;
            QuitarPista();
            // Quita el marco de los campos que ya se han rellenado.
            foreach (var c in _marcas.Keys.ToList()) if (!Vacio(c)) QuitarMarca(c);
            return true;
        }

        /// <summary>Devuelve true si todos los campos activos están rellenos. Si
        /// falta alguno, marca los vacíos y lleva el foco al primero.</summary>
        public bool ListoParaGenerar()
        {
            // Disabled or collapsed fields never block generation.
            var vacios = _campos.Where(c => Activo(c) && Vacio(c)).ToList();
            if (vacios.Count == 0) return true;

            // Si está en una pestaña oculta, muéstrala.
            var primero = vacios[0];
            // Only the nearest TabItem above the field is selected.
            if (Ancestro<TabItem>(primero) is { } tab)
                tab.IsSelected = true;

            // Deferred to Loaded priority, after pending layout and render work, so the newly
            // shown tab has its adorner layer; Marcar skips any field that still has none.
            _ventana.Dispatcher.BeginInvoke(Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                foreach (var c in vacios) Marcar(c);
                primero.Focus();
                Keyboard.Focus(primero);
                // Shows the hint on the first missing field when a suggestion exists for it.
                Pendiente();
            }));
            return false;
        }

        // ----------------------------------------------------------- confirmación

        private void Cambio(Control campo)
        {
            // Si el usuario tecleó en un campo vacío, quita el marco de "falta".
            if (_aplicando) return;
            // A field that is still empty keeps its frame.
            if (!Vacio(campo)) QuitarMarca(campo);
            Pendiente();
        }

        private void Teclas(object sender, KeyEventArgs e)
        {
            // Shift+Tab and other modified Tabs keep their normal meaning.
            if (e.Key != Key.Tab || Keyboard.Modifiers != ModifierKeys.None) return;
            // Without a visible hint, Tab behaves as usual.
            if (_pista is null) return;
            var campo = CampoEnfocado();
            // Clears a stale hint left on a field that is no longer empty or no longer focused.
            if (campo is null || !Vacio(campo)) { QuitarPista(); return; }
            // Fills every empty suggested field, not only the focused one. The key is consumed
            // only when something was written, so focus stays on the filled field; otherwise Tab
            // moves on.
            if (Aplicar()) e.Handled = true;
        }

        /// <summary>Recalcula la pista en el dispatcher, cuando el foco ya se ha
        /// movido.</summary>
        private void Pendiente() => _ventana.Dispatcher.BeginInvoke(
            Windows.Threading.DispatcherPriority.Input, new Action(Actualizar));

        /// <summary>
        /// Decides whether the focused field gets a hint and reuses the existing adorner when
        /// possible.
        /// </summary>
        private void Actualizar()
        {
            var campo = CampoEnfocado();
            // Filled, disabled or collapsed fields never show a hint.
            if (campo is null || !Vacio(campo) || !Activo(campo)) { QuitarPista(); return; }

            var sug = Sugerencias();
            // No hint appears for a field that has neither a calculated nor a default suggestion.
            if (!sug.TryGetValue(campo, out var s)) { QuitarPista(); return; }

            // Misma pista sobre el mismo campo: solo cambia la sugerencia.
            if (_pista is not null && ReferenceEquals(_pista.AdornedElement, campo)) { _pista.Cambiar(s); return; }

            QuitarPista();
            var capa = AdornerLayer.GetAdornerLayer(campo);
            // With no adorner layer above the field, no hint is shown.
            if (capa is null) return;
            _pista = new PistaSugerencia(campo, s, _ventana);
            capa.Add(_pista);
        }

        private void QuitarPista()
        {
            if (_pista is null) return;
            // The layer is looked up again from the adorned element, which can differ from the
            // layer of the field that now has focus.
            AdornerLayer.GetAdornerLayer(_pista.AdornedElement)?.Remove(_pista);
            _pista = null;
        }

        /// <summary>El campo registrado que tiene el foco, subiendo por ancestros
        /// (el foco puede caer en un hijo interno del control).</summary>
        private Control? CampoEnfocado()
        {
            // Climbs logical parents, then visual parents, from the focused element.
            for (DependencyObject? o = Keyboard.FocusedElement as DependencyObject;
                 o is not null; o = Padre(o))
            {
                if (o is Control c && _registrados.Contains(c)) return c;
                // An element whose chain reaches the helper's window without meeting a registered
                // field gets no hint.
                if (ReferenceEquals(o, _ventana)) return null;
            }
            return null;
        }

        // ----------------------------------------------------------- operaciones

        private Dictionary<Control, Sugerido> Sugerencias()
        {
            IDictionary<Control, Sugerido>? heredados = null;
            try
            {
                // Recomputed on every call, so suggestions follow the current state of the window.
                heredados = _calcular?.Invoke();
            }
            catch (Exception ex)
            {
                // Las sugerencias son un extra: un fallo aquí no debe llegar a
                // la ventana; se deja constancia y se continúa con los valores por defecto.
                Log.Warn("AsistenteSugerencia: " + ex.Message);
            }
            // For example, the calculator returns txtA→12 and the snapshot holds txtA "10", txtB
            // "" and chk false. The result is txtA 12, plus chk false labelled with
            // Sug_PorDefecto; txtB is dropped as empty. Calculated entries with a null key or a
            // null Valor are dropped too.
            var dict = new Dictionary<Control, Sugerido>();
            if (heredados != null)
            {
                foreach (var kv in heredados)
                    if (kv.Key != null && kv.Value?.Valor != null) dict[kv.Key] = kv.Value;
            }
            // Los valores por defecto solo cubren los campos sin sugerencia calculada.
            foreach (var kv in _porDefecto)
                if (!dict.ContainsKey(kv.Key) && kv.Value is not null && !EsVacio(kv.Value))
                    dict[kv.Key] = new Sugerido(kv.Value, Lang.Get("Sug_PorDefecto"));
            return dict;
        }

        /// <summary>
        /// A negative int counts as empty, matching the -1 no-selection index; bools and other
        /// types are never empty, so a snapshot false is still offered.
        /// </summary>
        private static bool EsVacio(object valor) =>
            valor is string s ? string.IsNullOrWhiteSpace(s)
          : valor is int i ? i < 0
          : false;

        private void Marcar(Control campo)
        {
            if (_marcas.ContainsKey(campo)) return;
            // Fields with no adorner layer are left unframed.
            if (AdornerLayer.GetAdornerLayer(campo) is not { } capa) return;
            var marco = new MarcaVacio(campo);
            capa.Add(marco);
            _marcas[campo] = marco;
        }

        private void QuitarMarca(Control campo)
        {
            if (!_marcas.TryGetValue(campo, out var marco)) return;
            // The entry is removed from _marcas even if no layer is found anymore.
            AdornerLayer.GetAdornerLayer(campo)?.Remove(marco);
            _marcas.Remove(campo);
        }

        private void QuitarMarcas()
        {
            // Copies the keys because QuitarMarca removes each entry.
            foreach (var campo in _marcas.Keys.ToList()) QuitarMarca(campo);
        }

        // --------------------------------------------------------- valores

        /// <summary>Vacío = nada escrito ni elegido. Un RadioButton está vacío si
        /// ninguno de su grupo está marcado; los demás toggles nunca.</summary>
        internal static bool Vacio(Control campo) => campo switch
        {
            TextBox t => string.IsNullOrWhiteSpace(t.Text),
            ComboBox c => c.SelectedIndex < 0 && string.IsNullOrWhiteSpace(c.Text),
            RadioButton r => !Grupo(r).Any(x => x.IsChecked == true),
            _ => false,
        };

        /// <summary>
        /// A ComboBox gives its index when an item is selected, otherwise its typed text, so Poner
        /// can later restore it as an index or as a text match.
        /// </summary>
        private static object? Leer(Control campo) => campo switch
        {
            TextBox t => t.Text,
            ComboBox c => c.SelectedIndex >= 0 ? c.SelectedIndex : c.Text ?? "",
            ToggleButton b => b.IsChecked == true,
            _ => null,
        };

        /// <summary>Deja el campo sin valor: índice -1 en los combos, texto vacío
        /// en lo editable y sin marca en los toggles; el resto queda como está.</summary>
        private static void Vaciar(Control campo)
        {
            // Clearing a RadioButton with IsChecked false can leave its whole group empty as Vacio
            // sees it.
            switch (campo)
            {
                case TextBox t: t.Text = ""; break;
                // Text is reset only on editable combos; setting the index to -1 alone clears the
                // selection.
                case ComboBox c: c.SelectedIndex = -1; if (c.IsEditable) c.Text = ""; break;
                case ToggleButton b: b.IsChecked = false; break;
            }
        }

        private static void Poner(Control campo, object? valor)
        {
            // Null values leave the field unchanged.
            if (valor is null) return;
            switch (campo)
            {
                case TextBox t:
                    t.Text = Texto(valor);
                    break;
                case ComboBox c:
                    // An out-of-range index is ignored and the combo stays empty.
                    if (valor is int idx) { if (idx >= 0 && idx < c.Items.Count) c.SelectedIndex = idx; }
                    else
                    {
                        var s = Texto(valor);
                        // The first item whose ToString matches exactly is selected; if none
                        // matches, a non-editable combo stays empty.
                        for (int i = 0; i < c.Items.Count; i++)
                            if (string.Equals(c.Items[i]?.ToString(), s, StringComparison.Ordinal))
                            { c.SelectedIndex = i; return; }
                        if (c.IsEditable) c.Text = s;
                    }
                    break;
                case ToggleButton b:
                    // Non-bool values leave a toggle unchanged.
                    if (valor is bool v) b.IsChecked = v;
                    break;
            }
        }

        /// <summary>
        /// Uses invariant culture, so the decimal separator is always a dot: 12.5 gives "12.5",
        /// 1.23456 gives "1.235" and 200.0 gives "200".
        /// </summary>
        internal static string Texto(object? valor) => valor switch
        {
            null => "",
            double d => d.ToString("0.###", CultureInfo.InvariantCulture),
            float f => f.ToString("0.###", CultureInfo.InvariantCulture),
            IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
            _ => valor.ToString() ?? "",
        };

        /// <summary>Lo que se mostraría si se aplica, como texto (o null si el
        /// índice no casa con un ítem del ComboBox).</summary>
        internal static string? Fantasma(Control campo, object? valor)
        {
            if (valor is null) return null;
            switch (campo)
            {
                case TextBox:
                    return Texto(valor);
                // An index shows the item's text: index 1 over items A and B gives "B". Other
                // values show as formatted by Texto.
                case ComboBox c:
                    if (valor is int idx) return idx >= 0 && idx < c.Items.Count
                        ? c.Items[idx]?.ToString() : null;
                    return Texto(valor);
                // Toggles have no text preview.
                default:
                    return null;
            }
        }

        private static IEnumerable<RadioButton> Grupo(RadioButton r)
        {
            // A RadioButton without a logical parent forms a group of one.
            if (LogicalTreeHelper.GetParent(r) is not { } padre) return new[] { r };
            // Only siblings under the same logical parent are compared; a null GroupName counts as
            // "".
            return LogicalTreeHelper.GetChildren(padre).OfType<RadioButton>()
                .Where(x => string.Equals(x.GroupName ?? "", r.GroupName ?? "", StringComparison.Ordinal));
        }

        /// <summary>Un control activo es aquel visible y habilitado en toda la
        /// cadena de padres hasta la ventana.</summary>
        internal static bool Activo(Control campo)
        {
            for (DependencyObject? o = campo; o is not null; o = Padre(o))
            {
                // Hidden, unlike Collapsed, still counts as active.
                if (o is UIElement ui && (!ui.IsEnabled || ui.Visibility == Visibility.Collapsed)) return false;
                if (o is Window) return true;
            }
            // A control not attached under a Window counts as active when nothing in its chain is
            // disabled or collapsed.
            return true;
        }

        /// <summary>El padre lógico; si no lo hay, el visual.</summary>
        private static DependencyObject? Padre(DependencyObject hijo) =>
            LogicalTreeHelper.GetParent(hijo)
            ?? (hijo is Visual or Visual3D ? VisualTreeHelper.GetParent(hijo) : null);

        private static T? Ancestro<T>(DependencyObject hijo) where T : DependencyObject
        {
            // Starts from the parent, so the node itself never matches.
            for (var o = Padre(hijo); o is not null; o = Padre(o))
                if (o is T t) return t;
            return null;
        }

        private static void Buscar(DependencyObject nodo, DependencyObject barra,
            HashSet<string> fuera, List<Control> salida)
        {
            // Only the logical tree is walked; purely visual children are not visited.
            foreach (var hijo in LogicalTreeHelper.GetChildren(nodo).OfType<DependencyObject>())
            {
                // The bar and everything inside it are skipped.
                if (ReferenceEquals(hijo, barra)) continue;
                // UserControls are skipped with all their content, since there is no recursion
                // into them.
                if (hijo is UserControl) continue;
                // Unnamed controls and read-only TextBoxes are left out. Toggles other than
                // CheckBox and RadioButton are not discovered, but they can still be registered
                // through Campos.
                if (hijo is Control c && !string.IsNullOrEmpty(c.Name) && !fuera.Contains(c.Name)
                    && (c is TextBox { IsReadOnly: false } or ComboBox or CheckBox or RadioButton))
                    salida.Add(c);
                // Recursion also enters controls that were just added, and controls that did not
                // match.
                Buscar(hijo, barra, fuera, salida);
            }
        }
    }
}
