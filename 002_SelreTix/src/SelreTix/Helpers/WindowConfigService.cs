/*
 * Saves the values of a WPF window's named controls to one indented JSON file per root type, under
 * the roaming application-data folder, and writes them back the next time that type loads. Attach
 * is the only entry point. It hooks Restore to Loaded and Save to Closing (for windows) or
 * Unloaded (for other elements), and both handlers share the type-name key and the skip set. Save
 * and Restore walk the same preorder list from NamedControls and use the same kind-prefixed keys.
 * A control's value round-trips only while its name and its kind of control stay the same between
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SelreTix.Helpers
{
    public static class WindowConfigService
    {
        /// <summary>Carpeta estable en ApplicationData (roaming).</summary>
        private static readonly string StateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreTix", "ui_state");

        /// <summary>JSON indentado para poder revisarlo a mano.</summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Conecta guardar/restaurar el estado de los controles con nombre de la ventana.
        /// exclude = nombres de controles cuyo valor no se guarda.
        /// </summary>
        public static void Attach(FrameworkElement root, params string[] exclude)
        {
            if (root == null) return;
            // clave: nombre del tipo
            string key = root.GetType().Name;
            // The key is the runtime type name, so every instance of one window type shares a
            // single file and the last one saved wins. Skip names match case-insensitively, and a
            // null exclude array skips nothing.
            HashSet<string> skip = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            root.Loaded += (_, _) => Restore(root, key, skip);
            // A Window saves on Closing, before its content is torn down; any other element saves
            // on Unloaded.
            if (root is Window w) w.Closing += (_, _) => Save(root, key, skip);
            else root.Unloaded += (_, _) => Save(root, key, skip);
        }

        private static void Save(FrameworkElement root, string key, HashSet<string> skip)
        {
            Dictionary<string, object?> dict = new Dictionary<string, object?>();
            // Controls with the same Name in different name scopes produce the same key, so the
            // later one in preorder overwrites the earlier in the dictionary.
            foreach (FrameworkElement fe in NamedControls(root))
            {
                if (skip.Contains(fe.Name)) continue;
                switch (fe)
                {
                    case PasswordBox:
                        // las contraseñas nunca se guardan
                        continue;
                    // Each key carries a one-letter kind prefix (t text, c selected item, r radio,
                    // b toggle, d slider), so Restore reads an entry back only into the matching
                    // kind of control.
                    case TextBox tb:
                        // los de solo lectura se omiten
                        if (tb.IsReadOnly) continue;
                        dict["t:" + fe.Name] = tb.Text;
                        continue;
                    case ComboBox cb:
                        // An editable ComboBox stores its typed text under the text prefix. A
                        // fixed one stores the ToString of its selected item, and stores nothing
                        // when no item is selected.
                        if (cb.IsEditable) dict["t:" + fe.Name] = cb.Text;
                        else if (cb.SelectedItem != null) dict["c:" + fe.Name] = cb.SelectedItem.ToString();
                        continue;
                    // RadioButton derives from ToggleButton, so this case must stay above the
                    // ToggleButton case or radios would be saved as plain toggles. Unchecked
                    // radios write nothing, so each group leaves a single true entry.
                    case RadioButton rb:
                        // solo se guarda el seleccionado
                        if (rb.IsChecked == true) dict["r:" + fe.Name] = true;
                        continue;
                    case ToggleButton t:
                        // Also covers CheckBox; an indeterminate toggle serializes as JSON null.
                        dict["b:" + fe.Name] = t.IsChecked;
                        continue;
                    case Slider s:
                        dict["d:" + fe.Name] = s.Value;
                        continue;
                    default:
                        continue;
                }
            }

            // When there is nothing to save, no file is written and any file from an earlier
            // session is left as it was.
            if (dict.Count == 0) return;

            // CreateDirectory does nothing if the folder already exists, so it can run on every
            // save.
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(PathFor(key), JsonSerializer.Serialize(dict, JsonOpts));
        }

        private static void Restore(FrameworkElement root, string key, HashSet<string> skip)
        {
            string path = PathFor(key);
            // With no saved state yet, the controls keep their XAML defaults.
            if (!File.Exists(path)) return;

            Dictionary<string, JsonElement>? dict;

            // An unreadable or malformed file is logged and ignored, so nothing is thrown out of
            // the Loaded handler.
            try
            {
                dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Log.Debug($"WindowConfigService.Restore: {ex.GetType().Name}: {ex.Message}");

                return;
            }

            if (dict == null || dict.Count == 0) return;

            foreach (FrameworkElement fe in NamedControls(root))
            {
                if (skip.Contains(fe.Name)) continue;

                // Each control is restored inside its own try, so one bad value skips only that
                // control.
                try
                {
                    switch (fe)
                    {
                        case PasswordBox:
                            continue;
                        case TextBox tb:
                            if (tb.IsReadOnly) continue;
                            // A value of the wrong JSON kind is ignored and the control keeps its
                            // current text.
                            if (dict.TryGetValue("t:" + fe.Name, out JsonElement t) && t.ValueKind == JsonValueKind.String) tb.Text = t.GetString();

                            continue;
                        case ComboBox cb:
                            if (cb.IsEditable)
                            {
                                if (dict.TryGetValue("t:" + fe.Name, out JsonElement ct) && ct.ValueKind == JsonValueKind.String) cb.Text = ct.GetString();
                            }
                            else if (dict.TryGetValue("c:" + fe.Name, out JsonElement cs) && cs.ValueKind == JsonValueKind.String)
                            {
                                string wanted = cs.GetString()!;
                                // Items are matched by their ToString text. For example, a saved
                                // "110" selects the first item whose ToString is "110"; if no item
                                // matches, the current selection stays.
                                object? item = cb.Items.Cast<object>().FirstOrDefault(i => i?.ToString() == wanted);
                                if (item != null) cb.SelectedItem = item;
                            }

                            continue;
                        // Only a stored true checks the radio, and WPF's group logic then unchecks
                        // its siblings. Radios without an entry are never cleared here.
                        case RadioButton rb:
                            // solo se marca; nunca se desmarca
                            if (dict.TryGetValue("r:" + fe.Name, out JsonElement r) && r.ValueKind == JsonValueKind.True) rb.IsChecked = true;
                            continue;
                        case ToggleButton tbn:
                            // A stored true or false is applied. A null value (saved from an
                            // indeterminate toggle) or any other kind keeps the current IsChecked.
                            if (dict.TryGetValue("b:" + fe.Name, out JsonElement b)) tbn.IsChecked = b.ValueKind == JsonValueKind.True ? true : b.ValueKind == JsonValueKind.False ? false : tbn.IsChecked;

                            continue;
                        case Slider s:
                            if (dict.TryGetValue("d:" + fe.Name, out JsonElement d) && d.ValueKind == JsonValueKind.Number)
                            {
                                double v = d.GetDouble();
                                // Out-of-range values are dropped, not clamped: a stored 12 with
                                // Maximum 10 leaves the slider unchanged.
                                if (v >= s.Minimum && v <= s.Maximum) s.Value = v;
                            }

                            continue;
                        default:
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"WindowConfigService.Restore: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static string PathFor(string key)
        {
            // Every character that is invalid in a file name becomes an underscore; on Windows, a
            // key "A:B" maps to "A_B.json" under StateFolder.
            foreach (char ch in Path.GetInvalidFileNameChars()) key = key.Replace(ch, '_');

            return Path.Combine(StateFolder, key + ".json");
        }

        /// <summary>Recorre el árbol lógico en preorden y devuelve los elementos con nombre.</summary>
        private static IEnumerable<FrameworkElement> NamedControls(DependencyObject root)
        {
            // Logical children can be plain objects such as content strings, hence the
            // DependencyObject check. Recursion continues below unnamed elements too, while
            // template parts are not in the logical tree and are never visited.
            foreach (object? child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is not DependencyObject dep) continue;
                if (dep is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name)) yield return fe;
                foreach (FrameworkElement nested in NamedControls(dep)) yield return nested;
            }
        }
    }
}
