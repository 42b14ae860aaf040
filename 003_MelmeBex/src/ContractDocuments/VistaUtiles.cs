/*
 * Saves the values of a WPF window's named input controls to a per-user JSON file and puts them
 * back the next time that window type loads. It also holds the subscription state and the way to
 * open the subscription portal. AttachPersistence wires Restore to Loaded and Persist to Closing
 * or Unloaded. Both walk the logical tree through Descendants and build keys from a per-kind
 * prefix plus the control's Name. StatePath derives the file name from the root's type name, so
 * every instance of one window type shares one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using App.Resources;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;

namespace ContractDocuments
{
    /// <summary>
    /// Persistencia en disco del estado de los controles con nombre de una ventana.
    /// Cada Load de la ventana pinta el estado guardado del último uso y cada cierre
    /// persiste el estado actual. La clave del fichero es el nombre del tipo raíz.
    /// </summary>
    public static class ControlStatePersistence
    {
        /// <summary>
        /// Folder under the roaming application-data directory, built from two string-table
        /// segments; it is created only when Persist has something to write.
        /// </summary>
        private static readonly string StateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.DecodedString210(), StringTable.GetString428());

        /// <summary>
        /// Indented output keeps the saved file readable; Restore does not depend on the
        /// formatting.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Enlaza persistence al Window: lee el JSON al cargar y lo escribe al cerrar.
        /// Solo persiste controles con `Name` y propiedad serializable conocida.
        /// </summary>
        /// <param name="root">Window o Page o UserControl raíz.</param>
        /// <param name="exclude">Controles por nombre que NO se persisten</param>
        public static void AttachPersistence(
            FrameworkElement root,
            params string[] exclude)
        {
            // A null root is ignored silently, so no handlers are attached.
            if (root == null) return;
            var key = root.GetType().Name;
            // Exclusion ignores case, so "Ruta" in exclude also skips a control named "RUTA"; a
            // null exclude array is treated as empty.
            var skip = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Restore runs on every Loaded, so this must be attached before the root loads or the
            // first restore is missed; any failure is logged and never reaches the UI.
            root.Loaded += (_, _) =>
            {
                try { Restore(root, key, skip); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9147(), ex); }
            };

            // Closing se dispara también con el botón X y con Alt+F4.
            if (root is System.Windows.Window win)
            {
                // Persist runs before the window closes, while its controls still hold their
                // values.
                win.Closing += (_, _) =>
                {
                    try { Persist(root, key, skip); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9147(), ex); }
                };
            }
            else
            {
                // Si el root no es una Window (es un UserControl/Page hosted), engancha Unloaded
                root.Unloaded += (_, _) =>
                {
                    // A failure while saving is logged and does not stop the unload.
                    try { Persist(root, key, skip); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString9147(), ex); }
                };
            }
        }

        // ──────────────────────────────────────────────────────────────
        // IMPLEMENTACIÓN
        // ──────────────────────────────────────────────────────────────

        private static void Persist(FrameworkElement parent, string key, HashSet<string> skip)
        {
            // Keys are a per-kind prefix plus the control Name, so a TextBox named "Ruta" is
            // stored as prefix + "Ruta"; a repeated Name makes the later control overwrite the
            // earlier entry.
            var dict = new Dictionary<string, object>();

            foreach (var child in Descendants(parent))
            {
                if (skip.Contains(child.Name)) continue;

                switch (child)
                {
                    // PasswordBox content is never written to disk.
                    case PasswordBox:
                        break;

                    // Read-only TextBoxes match no case and are not saved.
                    case TextBox tb when !tb.IsReadOnly:
                        dict[StringTable.GetCachedString4195() + child.Name] = tb.Text;
                        break;

                    case ComboBox cb:
                        // An editable ComboBox shares the TextBox prefix and stores its text. A
                        // non-editable one stores its selected item's ToString under its own
                        // prefix, and nothing when no item is selected.
                        if (cb.IsEditable) dict[StringTable.GetCachedString4195() + child.Name] = cb.Text;
                        else if (cb.SelectedItem is not null) dict[StringTable.GetCachedString4196() + child.Name] = cb.SelectedItem.ToString()!;
                        break;

                    // This case must stay before the ToggleButton case, since a RadioButton is a
                    // ToggleButton too; only checked buttons are stored, always as true.
                    case RadioButton rb:
                        if (rb.IsChecked == true) dict[StringTable.ResourceString2217() + child.Name] = true;
                        break;

                    // Covers the other ToggleButton kinds; a null IsChecked is written as JSON
                    // null.
                    case System.Windows.Controls.Primitives.ToggleButton tg:
                        dict[StringTable.GetCachedString4021() + child.Name] = tg.IsChecked;
                        break;

                    case Slider sl:
                        dict[StringTable.GetCachedString4197() + child.Name] = sl.Value;
                        break;
                }
            }

            // With nothing to save, no file is written and an older file for this key is left
            // unchanged.
            if (dict.Count == 0) return;

            // CreateDirectory does nothing if the folder exists; the whole file is replaced on
            // every save.
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(StatePath(key), JsonSerializer.Serialize(dict, JsonOpts));
        }

        private static void Restore(FrameworkElement parent, string key, HashSet<string> skip)
        {
            var path = StatePath(key);
            // With no saved state, the controls keep the values they were given before Loaded.
            if (!File.Exists(path)) return;

            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            // A file holding JSON null or an empty object restores nothing.
            if (dict == null || dict.Count == 0) return;

            foreach (var child in Descendants(parent))
            {
                if (skip.Contains(child.Name)) continue;

                // Each control has its own try, so one bad value is logged and the remaining
                // controls are still restored.
                try
                {
                    switch (child)
                    {
                        case TextBox tb when !tb.IsReadOnly:
                            // A value whose JSON kind differs from what Persist writes is skipped
                            // rather than converted.
                            if (dict.TryGetValue(StringTable.GetCachedString4195() + child.Name, out var txt) && txt.ValueKind == JsonValueKind.String)
                                tb.Text = txt.GetString();
                            break;

                        case ComboBox cb:
                            if (cb.IsEditable)
                            {
                                if (dict.TryGetValue(StringTable.GetCachedString4195() + child.Name, out var ctxt) && ctxt.ValueKind == JsonValueKind.String)
                                    cb.Text = ctxt.GetString();
                            }
                            else if (dict.TryGetValue(StringTable.GetCachedString4196() + child.Name, out var csel) && csel.ValueKind == JsonValueKind.String)
                            {
                                var wanted = csel.GetString();
                                // Matching uses ToString equality, so the items must already be in
                                // the list when Loaded fires; if no item matches the saved text,
                                // the selection is unchanged.
                                var match = cb.Items.Cast<object>().FirstOrDefault(i => i?.ToString() == wanted);
                                if (match != null) cb.SelectedItem = match;
                            }
                            break;

                        case RadioButton rb:
                            // Only a stored true checks a button, and WPF then unchecks the other
                            // buttons in its group; a button missing from the file is left as it
                            // is.
                            if (dict.TryGetValue(StringTable.ResourceString2217() + child.Name, out var rval) && rval.ValueKind == JsonValueKind.True)
                                rb.IsChecked = true;
                            break;

                        case System.Windows.Controls.Primitives.ToggleButton tg:
                            // A stored null, or any other non-boolean value, keeps the current
                            // IsChecked instead of clearing it.
                            if (dict.TryGetValue(StringTable.GetCachedString4021() + child.Name, out var tval))
                                tg.IsChecked = tval.ValueKind switch
                                {
                                    JsonValueKind.True => true,
                                    JsonValueKind.False => false,
                                    _ => tg.IsChecked
                                };
                            break;

                        case Slider sl:
                            if (dict.TryGetValue(StringTable.GetCachedString4197() + child.Name, out var sval) && sval.ValueKind == JsonValueKind.Number)
                            {
                                var d = sval.GetDouble();
                                // Out-of-range values are dropped: with Minimum 0 and Maximum 10,
                                // a saved 12 leaves the slider where it is.
                                if (d >= sl.Minimum && d <= sl.Maximum) sl.Value = d;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4198(), ex);
                }
            }
        }

        private static string StatePath(string root)
        {
            // Each invalid file-name character becomes '_', and then the string-table suffix is
            // appended.
            foreach (var c in Path.GetInvalidFileNameChars())
                root = root.Replace(c, '_');
            return Path.Combine(StateFolder, root + StringTable.GetString1468());
        }

        /// <summary>
        /// Depth-first recursive walk; unnamed elements are not yielded, but their children are
        /// still visited, so named controls inside an unnamed Grid are found.
        /// </summary>
        private static IEnumerable<FrameworkElement> Descendants(DependencyObject root)
        {
            // Uso LogicalTreeHelper en vez de VisualTreeHelper porque VisualTreeHelper requiere
            // layout pasado (children.Count==0 antes de Loaded) y nunca recorre children lógicos.
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                // Logical children can be plain strings or other non-DependencyObjects, which are
                // skipped.
                if (child is not DependencyObject d) continue;
                if (d is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                    yield return fe;
                foreach (var grand in Descendants(d))
                    yield return grand;
            }
        }
    }

    /// <summary>
    /// Acceso al estado de la suscripción y al portal de suscripción.
    /// </summary>
    public partial class ServicePortalHost
    {
        private static Diagnostics2.ServiceCore _systemCore;
        /// <summary>
        /// Holds null until Configure or a non-null portal result assigns it, despite the null!
        /// annotation.
        /// </summary>
        private static CheckResult _serviceStatus = null!;

        private const string MODULE_NAME = "VistaUtiles";

        private static Action? _showSuitePortal;

        /// <summary>
        /// ¿Está activa la suscripción?
        /// </summary>
        public static bool IsServiceActive => (_systemCore != null) && _systemCore.IsSubscriptionActive();

        /// <summary>
        /// Resultado de la última verificación de licencia.
        /// </summary>
        public static CheckResult ServiceStatus
        {
            get => _serviceStatus;
            private set => _serviceStatus = value;
        }

        /// <summary>
        /// Abre el portal de suscripción.
        /// Si hay una acción configurada, la invoca; si no, abre el portal de forma
        /// directa y guarda su resultado.
        /// </summary>
        public static void ShowServicePortal()
        {
            // When Configure supplied a delegate, it takes over entirely and ServiceStatus is not
            // updated here.
            if (_showSuitePortal != null)
            {
                _showSuitePortal();
            }
            else
            {
                // Fallback path: opens the portal with _systemCore, and ShowDialog blocks until
                // the portal closes.
                var portal = new ServicePortal(
                    _systemCore,
                    StringTable.DecodedString272(),
                    false);
                portal.ShowDialog();
                // A null Result keeps the previous ServiceStatus.
                if (portal.Result != null)
                    ServiceStatus = portal.Result;
            }
        }

        /// <summary>
        /// Configura el núcleo de servicios, el estado inicial y la acción que abre el portal.
        /// </summary>
        public static void Configure(Diagnostics2.ServiceCore core, CheckResult status, Action showPortal)
        {
            // All three values are replaced on each call, so a later Configure overrides an
            // earlier one.
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showPortal;
        }
    }
}
