/*
 * Restore puts back what Save wrote for the window: each entry's key is the control's prefix plus
 * its name, so an entry is applied only to a named control of the matching kind. A missing or
 * unreadable file leaves the controls as they are.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using App.Resources;

namespace Core
{
    public static partial class ControlStateStore
    {
        /// <summary>
        /// Entries are applied only when their JSON kind fits the control. Controls named in
        /// reservados, and named controls of any other kind, are left alone.
        /// </summary>
        private static void Restore(FrameworkElement ventana, string clave, HashSet<string> reservados)
        {
            Dictionary<string, JsonElement> valores;
            // Any exception while finding, reading or parsing the file (for example malformed
            // JSON) returns before any control is touched.
            try
            {
                string ruta = StatePath(clave);
                if (!File.Exists(ruta)) return;
                valores = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(ruta));
            }
            catch { return; }
            // A file holding only the JSON literal null deserializes to a null dictionary.
            if (valores == null) return;

            foreach (FrameworkElement control in NamedDescendants(ventana))
            {
                if (reservados.Contains(control.Name)) continue;
                switch (control)
                {
                    case System.Windows.Controls.PasswordBox:
                        continue;
                    // A read-only TextBox matches no case, so its text is kept.
                    case System.Windows.Controls.TextBox e when !e.IsReadOnly:
                        if (valores.TryGetValue(ResourceStrings.GetString24() + control.Name, out var texto) && texto.ValueKind == JsonValueKind.String) e.Text = texto.GetString();
                        break;
                    case System.Windows.Controls.ComboBox e:
                        // An editable ComboBox takes the text entry first. Without one, the
                        // selection entry is matched against each item's ToString(), and no match
                        // leaves the selection unchanged.
                        if (e.IsEditable && valores.TryGetValue(ResourceStrings.GetString24() + control.Name, out var editable) && editable.ValueKind == JsonValueKind.String) e.Text = editable.GetString();
                        else if (valores.TryGetValue(ResourceStrings.GetString25() + control.Name, out var elegido) && elegido.ValueKind == JsonValueKind.String)
                            foreach (object item in e.Items) if (item?.ToString() == elegido.GetString()) { e.SelectedItem = item; break; }
                        break;
                    // This case must stay above ToggleButton, because RadioButton derives from
                    // ToggleButton. Only the key's presence counts: a missing key never unchecks
                    // the button.
                    case System.Windows.Controls.RadioButton e:
                        if (valores.ContainsKey(ResourceStrings.GetString26() + control.Name)) e.IsChecked = true;
                        break;
                    case System.Windows.Controls.Primitives.ToggleButton e:
                        // A JSON true or false sets the state. Any other kind, such as null, makes
                        // the button indeterminate.
                        if (valores.TryGetValue(ResourceStrings.GetString27() + control.Name, out var marcado))
                            e.IsChecked = marcado.ValueKind == JsonValueKind.True ? true : marcado.ValueKind == JsonValueKind.False ? false : (bool?)null;
                        break;
                    case System.Windows.Controls.Slider e:
                        // WPF coerces the stored number into the slider's Minimum–Maximum range.
                        if (valores.TryGetValue(ResourceStrings.GetString28() + control.Name, out var valor) && valor.ValueKind == JsonValueKind.Number) e.Value = valor.GetDouble();
                        break;
                }
            }
        }
    }
}
