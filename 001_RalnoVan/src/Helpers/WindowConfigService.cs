/*
 * Saves the user-editable values of a window or other element to one JSON file per element type
 * and puts them back on the next load. Attach hooks Restore to Loaded, and hooks Save to Closing
 * for windows or to Unloaded for other elements. Both share the same file key and exclusion set.
 * Save walks the logical tree for named elements and writes one entry per control, keyed by a type
 * prefix plus the control name. Restore reads the file back as raw JSON elements and applies an
 * entry only when both its prefix and its JSON kind fit the control now holding that name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Recuerda lo que el usuario marcó, escribió o eligió en una ventana entre
    /// ejecuciones del plugin.
    ///
    /// Qué recuerda: texto de los `TextBox` editables, texto o selección de los
    /// `ComboBox`, el `RadioButton` marcado, marcas de `CheckBox` y demás
    /// `ToggleButton` (`bool?`) y el valor de los `Slider`. Las contraseñas
    /// nunca se guardan. El estado vive en un JSON por tipo de ventana.
    ///
    /// Fallo silencioso: si el JSON está corrupto o no valida contra la forma
    /// actual de la ventana, se deja el estado por defecto del XAML y sin
    /// excepción. Una ventana rota no debe impedir la siguiente llamada a Attach.
    ///
    /// Enganche: basta con pasar la raíz de la ventana; la clave via <c>GetType().Name</c> va sola.
    /// </summary>
    public static class WindowConfigService
    {
        /// <summary>
        /// Per-user roaming application data folder. It is created on the first save that has
        /// something to write.
        /// </summary>
        private static readonly string StateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalnoVan", "ui_state");

        /// <summary>
        /// Indentation is only for readability. Reading needs no options because values come back
        /// as JsonElement.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        /// <summary>
        /// Enlaza una ventana para que recuerde el estado de sus hijos. Lee el
        /// estado guardado al cargar y lo vuelca al cerrar. Los controles de
        /// nombre vacío y los <paramref name="exclude"/> quedan fuera.
        /// </summary>
        public static void Attach(FrameworkElement root, params string[] exclude)
        {
            if (root is null) return;
            // The key is the simple type name. All instances of a type share one file, and so do
            // same-named types in different namespaces.
            var key = root.GetType().Name;
            // Exclusions are matched ignoring case. A null array becomes an empty set.
            var skip = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Each Attach adds new handlers, so attaching the same element twice restores and
            // saves twice.
            root.Loaded += (_, _) => Restore(root, key, skip);
            // Windows save on Closing, while their tree is still intact. Other elements save on
            // Unloaded.
            if (root is Window window) window.Closing += (_, _) => Save(root, key, skip);
            else root.Unloaded += (_, _) => Save(root, key, skip);
        }

        // ──────────────────────────────────────────────────────────
        //  Implementación
        // ──────────────────────────────────────────────────────────

        // Persistimos lo que el usuario puede tocar: texto, selección, marcas y deslizadores.
        // Cada valor lleva un prefijo según el tipo de control.
        private static void Save(FrameworkElement root, string key, HashSet<string> skip)
        {
            // A prefix records which kind of control wrote each value. For example, a TextBox
            // named Foo writes "t:Foo", and a Slider later given that name ignores the entry
            // because it only reads "d:Foo".
            var state = new Dictionary<string, object?>();
            foreach (var c in NamedControls(root))
            {
                if (skip.Contains(c.Name)) continue;
                switch (c)
                {
                    case PasswordBox _:
                        // Las contraseñas nunca se guardan.
                        break;
                    // Read-only text boxes are left out on both save and restore.
                    case TextBox t when !t.IsReadOnly:
                        state["t:" + c.Name] = t.Text;
                        break;
                    // Editable combos share the t: prefix with text boxes. A non-editable combo
                    // stores the ToString of its selected item, and writes nothing when no item is
                    // selected.
                    case ComboBox cb:
                        // Combo editable: lo escrito vale. Si no, la selección.
                        if (cb.IsEditable) state["t:" + c.Name] = cb.Text;
                        else if (cb.SelectedItem is not null) state["c:" + c.Name] = cb.SelectedItem.ToString();
                        break;
                    // RadioButton derives from ToggleButton, so this case must come first.
                    // Otherwise radios would be saved as b: entries and restored unchecked as
                    // well.
                    case RadioButton r:
                        // Solo el marcado — los demás del grupo se quedan por defecto al reabrir.
                        if (r.IsChecked == true) state["r:" + c.Name] = true;
                        break;
                    // IsChecked is a bool?, so an indeterminate CheckBox is written as JSON null.
                    case ToggleButton b: // CheckBox incluido
                        state["b:" + c.Name] = b.IsChecked;
                        break;
                    case Slider s:
                        state["d:" + c.Name] = s.Value;
                        break;
                }
            }
            // With no eligible controls, the file is neither created nor overwritten, so an older
            // file stays as it was.
            if (state.Count == 0) return;

            Directory.CreateDirectory(StateFolder);
            // The whole file is replaced, so entries for controls that no longer exist are
            // dropped.
            File.WriteAllText(PathFor(key), JsonSerializer.Serialize(state, JsonOpts));
        }

        // Cada tipo de control lee sólo la clave con su prefijo.
        private static void Restore(FrameworkElement root, string key, HashSet<string> skip)
        {
            var path = PathFor(key);
            // No saved file yet: the XAML defaults stay.
            if (!File.Exists(path)) return;
            Dictionary<string, JsonElement>? state;
            // Content that is not a JSON object throws here, and the whole file is ignored.
            try { state = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)); }
            catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"WindowConfigService.Restore: {ex.GetType().Name}: {ex.Message}"); return; }
            // A literal null or an empty object also leaves the defaults.
            if (state is null || state.Count == 0) return;

            foreach (var c in NamedControls(root))
            {
                if (skip.Contains(c.Name)) continue;
                // Each control is guarded on its own, so one bad value does not stop the rest.
                try
                {
                    switch (c)
                    {
                        case TextBox t when !t.IsReadOnly:
                            if (state.TryGetValue("t:" + c.Name, out var ts) && ts.ValueKind == JsonValueKind.String)
                                t.Text = ts.GetString();
                            break;
                        case ComboBox cb:
                            if (cb.IsEditable)
                            {
                                if (state.TryGetValue("t:" + c.Name, out var tt) && tt.ValueKind == JsonValueKind.String)
                                    cb.Text = tt.GetString();
                            }
                            else if (state.TryGetValue("c:" + c.Name, out var cs) && cs.ValueKind == JsonValueKind.String)
                            {
                                var wanted = cs.GetString();
                                // Matches by ToString against the current items, and the first
                                // match wins. If the saved text no longer appears, the default
                                // selection stays.
                                var found = cb.Items.Cast<object>().FirstOrDefault(i => i?.ToString() == wanted);
                                if (found is not null) cb.SelectedItem = found;
                            }
                            break;
                        case RadioButton r:
                            // Only true is applied. WPF grouping unchecks the other radios in the
                            // same group.
                            if (state.TryGetValue("r:" + c.Name, out var rs) && rs.ValueKind == JsonValueKind.True)
                                r.IsChecked = true;
                            break;
                        case ToggleButton b:
                            // A saved null or any non-boolean kind keeps the current value, so an
                            // indeterminate box is not restored as indeterminate.
                            if (state.TryGetValue("b:" + c.Name, out var bs))
                                b.IsChecked = bs.ValueKind switch
                                {
                                    JsonValueKind.True => true,
                                    JsonValueKind.False => false,
                                    _ => b.IsChecked,
                                };
                            break;
                        case Slider s:
                            if (state.TryGetValue("d:" + c.Name, out var ds) && ds.ValueKind == JsonValueKind.Number)
                            {
                                var v = ds.GetDouble();
                                // Out-of-range values are dropped. For example, a saved 150 on a
                                // slider now limited to 0 to 100 leaves its default.
                                if (v >= s.Minimum && v <= s.Maximum) s.Value = v;
                            }
                            break;
                    }
                }
                catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"WindowConfigService.Restore: {ex.GetType().Name}: {ex.Message}"); /* estado corrupto de una clave: la ignoramos, no fatal */ }
            }
        }

        private static string PathFor(string key)
        {
            // Characters not allowed in file names become underscores, so the key "a:b" maps to
            // "a_b.json".
            foreach (var c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
            return Path.Combine(StateFolder, key + ".json");
        }

        /// <summary>
        /// Recorre el árbol lógico y devuelve todo elemento con nombre.
        /// </summary>
        private static IEnumerable<FrameworkElement> NamedControls(DependencyObject root)
        {
            // Recursion descends into every logical child, named or not, so controls nested in
            // unnamed panels are found. Strings and other non-DependencyObject children are
            // skipped.
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is not DependencyObject dep) continue;
                if (dep is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                    yield return fe; // el propio control
                foreach (var nested in NamedControls(dep))
                    yield return nested;
            }
        }
    }
}
