/*
 * A store that saves the values of named WPF controls per window
 * type as indented JSON. Attach runs once per window and captures two things for later handlers: a
 * key equal to the window's type name, and a case-insensitive set of excluded names. Loaded then
 * calls Restore. Closing (for windows) or Unloaded (for other elements) calls Save. Save walks the
 * logical tree through NamedDescendants, turns each supported control into an entry keyed by a
 * prefix plus the control name, and writes the whole set to one file per key. The folder path and
 * serializer options are the only shared static state.
 */
using App.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Core
{
    /// <summary>Guarda y restaura el valor de los controles con nombre de una ventana.</summary>
    public static partial class ControlStateStore
    {
        /// <summary>
        /// Engancha el guardado y la restauración al árbol lógico de la ventana. Ponlo una vez, tras InitializeComponent().
        /// Los controles cuyo nombre esté en <paramref name="exclude"/> no se guardan.
        /// </summary>
        public static void Attach(FrameworkElement ventana, params string[] exclude)
        {
            // A null element gets no handlers, so nothing is saved or restored for it.
            if (ventana == null) return;

            // Cada ventana guarda bajo el nombre de su tipo.
            string clave = ventana.GetType().Name;
            // Because the key is the type name, every instance of the same window type shares one
            // file, and the last one saved wins. The null check covers a caller that passes null
            // explicitly for the params array. Names are compared ignoring case, so excluding
            // "txtNota" also skips "TXTNOTA".
            HashSet<string> reservados = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Restore receives the same key and exclusion set that Save uses, so both work on the
            // same file and skip the same names. In WPF, Loaded can fire more than once, and each
            // firing calls Restore again.
            ventana.Loaded += (sender, args) => Restore(ventana, clave, reservados);

            // Guarda al cerrar: Closing en las ventanas, Unloaded en el resto.
            Window win = ventana as Window;
            // Every Closing event triggers a save, even if another handler later cancels the
            // close. Unloaded can fire repeatedly, and each time it rewrites the file. Calling
            // Attach twice subscribes a second set of handlers.
            if (win != null) win.Closing += (sender, args) => Save(ventana, clave, reservados);
            else ventana.Unloaded += (sender, args) => Save(ventana, clave, reservados);
        }

        /// <summary>
        /// Evaluated once, when the class is first used. It joins the roaming application-data
        /// directory with two segments from ResourceStrings, and every window's file sits directly
        /// inside it.
        /// </summary>
        private static readonly string StateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResourceStrings.GetString31(), ResourceStrings.GetString32());
        /// <summary>
        /// One options instance is reused for every write. Indentation changes only the layout of
        /// the file, not its content.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };

        // Guarda el valor de cada control con nombre en el archivo de la ventana.
        private static void Save(FrameworkElement ventana, string clave, HashSet<string> reservados)
        {
            // The dictionary is rebuilt on every save, so the file holds only what is found now.
            // Entries for removed or renamed controls disappear from it.
            Dictionary<string, object> valores = new Dictionary<string, object>();
            // Only logical-tree elements are visited, so controls generated from templates or item
            // templates are never saved.
            foreach (FrameworkElement control in NamedDescendants(ventana))
            {
                if (reservados.Contains(control.Name)) continue;
                // The order of cases matters. RadioButton derives from ToggleButton, so its case
                // must come first to get its own prefix and rule. Controls that match no case
                // store nothing. If two controls share a name under the same prefix, the one
                // visited later overwrites the earlier entry.
                switch (control)
                {
                    case System.Windows.Controls.PasswordBox:         // nunca se guarda
                        continue;
                    // Editable text boxes use the same key prefix as editable combo boxes.
                    case System.Windows.Controls.TextBox e:
                        if (e.IsReadOnly) continue;               // las que la propia ventana rellena
                        valores[ResourceStrings.GetString24() + control.Name] = e.Text;
                        break;
                    // An editable combo stores its typed text. Otherwise the selected item's
                    // ToString is stored, which for objects without their own ToString is just the
                    // type name. With no selection, no entry is written.
                    case System.Windows.Controls.ComboBox e:
                        if (e.IsEditable) valores[ResourceStrings.GetString24() + control.Name] = e.Text;
                        else if (e.SelectedItem != null) valores[ResourceStrings.GetString25() + control.Name] = e.SelectedItem.ToString();
                        break;
                    // Only a checked radio button is written, as true. In a group of three,
                    // exactly one entry appears, and the unchecked buttons leave no trace.
                    case System.Windows.Controls.RadioButton e:
                        if (e.IsChecked == true) valores[ResourceStrings.GetString26() + control.Name] = true;
                        break;
                    // IsChecked is a nullable bool. Checked stores true, unchecked stores false,
                    // and the indeterminate state of a three-state CheckBox stores a JSON null.
                    case System.Windows.Controls.Primitives.ToggleButton e:
                        valores[ResourceStrings.GetString27() + control.Name] = e.IsChecked;
                        break;
                    // The raw double Value is stored, without rounding to ticks.
                    case System.Windows.Controls.Slider e:
                        valores[ResourceStrings.GetString28() + control.Name] = e.Value;
                        break;
                }
            }
            // Because of this early return, a window whose controls are all excluded, read-only or
            // unsupported keeps whatever file an earlier save left behind.
            if (valores.Count == 0) return;                            // nada que guardar: ni tocar disco
            // Creates the folder the first time; if it already exists, nothing changes.
            Directory.CreateDirectory(StateFolder);
            // The whole file is replaced. Object values are serialized by their runtime type, so
            // they come out as JSON strings, booleans, numbers or null. Disk and permission errors
            // are not caught here and surface in the event handler that called Save.
            File.WriteAllText(StatePath(clave), System.Text.Json.JsonSerializer.Serialize(valores, JsonOpts));
        }

        // Ruta del archivo de estado de la ventana, sin los caracteres que el sistema de archivos no acepta.
        private static string StatePath(string clave)
        {
            // Each character the file system rejects becomes '_', and a key without such
            // characters passes through unchanged. The file name is the cleaned key plus a suffix
            // from ResourceStrings.
            foreach (char invalido in Path.GetInvalidFileNameChars()) clave = clave.Replace(invalido, '_');
            return Path.Combine(StateFolder, clave + ResourceStrings.GetString30());
        }

        /// <summary>Controles con nombre del árbol lógico, en profundidad.</summary>
        private static IEnumerable<FrameworkElement> NamedDescendants(DependencyObject root)
        {
            // Walks the tree in pre-order: a named element is yielded before anything inside it,
            // and the root itself is never yielded. For example, an unnamed Grid holding
            // StackPanel "panel", which holds TextBox "txt", yields panel and then txt.
            foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(root))
            {
                // Logical children can be plain objects such as content strings; they have no
                // subtree and are skipped.
                if (!(child is DependencyObject hijo)) continue;
                if (child is FrameworkElement named && !string.IsNullOrEmpty(named.Name)) yield return named;
                // Unnamed elements are not yielded but are still searched, so named controls
                // inside unnamed panels are found. The recursion is as deep as the tree.
                foreach (FrameworkElement nested in NamedDescendants(hijo)) yield return nested;
            }
        }
    }
}
