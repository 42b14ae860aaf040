/*
 * Adjusts two files that Revit reads at startup. LocalizarNombresDeMenu rewrites the menu Text of
 * each listed command in every existing .addin manifest into the active language.
 * EnsureKeyboardShortcuts merges the listed key sequences into the user's KeyboardShortcuts.xml.
 * Both work from the same table of command ids, key sequences and Lang keys, find their files by
 * the running version number, write only when something changed, and log failures instead of
 * throwing. The merge keeps Revit's native shortcuts: a file holding only this add-in's items is
 * replaced by the default set or deleted.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using RalnoVan.Localization;
using RalnoVan.VelteTec.Logging;

namespace RalnoVan.VelteTec;

internal static partial class AtajosVelteTec
{
    /// <summary>
    /// Each entry pairs a command id with its key sequence and the Lang key of its name; ids are
    /// compared case-insensitively throughout.
    /// </summary>
    private static readonly (string Guid, string Shortcuts, string Key)[] VelteTecShortcuts =
    {
        ("7f3a1c2d-5b6e-4a89-9c0d-1e2f3a4b5c6d", "SAZ", "Cmd_SAZ"),
        ("2b8e6d14-7c3f-4d2a-8e5b-3f1a9c7d2e64", "SSC", "Cmd_SSC"),
        ("9d4c2e71-6a8b-4f33-b12c-7e5d8a1f3c09", "SCR", "Cmd_SCR"),
        ("4e1b7f92-3c6d-4a85-9b0e-2f8a6c1d5e47", "STG", "Cmd_STG"),
        ("1a2b3c4d-5e6f-4789-a0b1-c2d3e4f5a6b7", "SWR", "Cmd_SWR"),
        ("6f5e4d3c-2b1a-4908-8776-655443322110", "SNC", "Cmd_SNC"),
        ("3c7d9e21-8b4a-4f16-a5c2-9d1e6b3f8a40", "SDT", "Cmd_SDT"),
        ("5a2f8c63-1d4e-4b97-8e03-7c6a2d9f4b18", "SSH", "Cmd_SSH"),
        ("8e1c5b47-2a6f-4d38-9b71-4f0e3c8a2d95", "SQA", "Cmd_SQA"),
        ("2d9f4a18-6c3e-4b57-8a20-1e7d5c9b3f86", "SDM", "Cmd_SDM"),
    };

    /// <summary>
    /// Gives the CommandName of a newly added shortcut item: the localized name after a fixed
    /// prefix.
    /// </summary>
    private static string NombreExterno(string clave) => "External Tools:" + Lang.Get(clave);

    /// <summary>
    /// Reescribe el bloque &lt;Text&gt; de cada &lt;AddIn&gt; de nuestros comandos en el archivo
    /// .addin con el texto del idioma activo; surte efecto al reiniciar Revit. Hay un par de
    /// manifiestos posibles (AppData y ProgramData): se actualizan todos los que existan. Los fallos
    /// se registran y no bloquean la carga.
    /// </summary>
    public static void LocalizarNombresDeMenu(UIControlledApplication application)
    {
        var version = application.ControlledApplication.VersionNumber;
        foreach (var ruta in RutasDelManifiesto(version))
        {
            try
            {
                // A missing candidate is skipped, and each path has its own try, so a failure on
                // one still lets the next be processed.
                if (!File.Exists(ruta)) continue;
                var doc = XDocument.Load(ruta);
                if (doc.Root == null) continue;
                var cambio = false;
                foreach (var item in VelteTecShortcuts)
                {
                    // The AddIn element is matched by its AddInId text, case-insensitively;
                    // commands with no entry or no Text element are left alone.
                    var addIn = doc.Root.Elements("AddIn")
                        .FirstOrDefault(e => string.Equals((string?)e.Element("AddInId"), item.Guid,
                            StringComparison.OrdinalIgnoreCase));
                    var text = addIn?.Element("Text");
                    if (text == null) continue;
                    var loc = Lang.Get(item.Key);
                    // Empty texts and texts beginning with "[" are never written into the
                    // manifest.
                    if (string.IsNullOrEmpty(loc) || loc.StartsWith("[")) continue;
                    // An equal text doesn't count as a change, so a manifest already in the active
                    // language is not saved again.
                    if (text.Value == loc) continue;
                    text.Value = loc;
                    cambio = true;
                }
                if (!cambio) continue;
                doc.Save(ruta);
                Logger.Instance.Information(nameof(AtajosVelteTec),
                    "Nombres del menu traducidos en " + ruta + " (surte efecto al reiniciar Revit)");
            }
            catch (Exception ex)
            {
                // No bloquea la carga: el menú queda en el idioma del manifiesto.
                Logger.Instance.Warning(nameof(AtajosVelteTec),
                    "No se pudo traducir " + ruta + ": " + ex.Message);
            }
        }
    }

    /// <summary>Rutas candidatas del manifiesto .addin de este add-in: ProgramData (admin) y AppData.</summary>
    private static IEnumerable<string> RutasDelManifiesto(string version)
    {
        // ProgramData is yielded before AppData; both paths are returned whether or not they
        // exist, and the caller checks.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "Revit", "Addins", version, "RalnoVan.addin");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Addins", version, "RalnoVan.addin");
    }

    /// <summary>
    /// Garantiza que KeyboardShortcuts.xml del perfil de usuario contenga los atajos de
    /// <see cref="VelteTecShortcuts"/>. Revit lee ese archivo sólo al arrancar, por eso el alta es best-effort
    /// y no impide que el add-in siga cargando si el archivo está bloqueado o sin escritura.
    /// </summary>
    public static void EnsureKeyboardShortcuts(UIControlledApplication application)
    {
        var version = application.ControlledApplication.VersionNumber;
        // The shortcut file sits in a version-named profile folder, not in the Addins folders used
        // for the manifests.
        var keyboardPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Autodesk Revit " + version, "KeyboardShortcuts.xml");

        // Holds this add-in's command ids, used to tell its items apart from Revit's own.
        var ourGuids = new HashSet<string>(VelteTecShortcuts.Select(s => s.Guid), StringComparer.OrdinalIgnoreCase);
        XDocument? doc = null;

        if (File.Exists(keyboardPath))
        {
            // An unreadable file stops the whole registration and is left untouched.
            try { doc = XDocument.Load(keyboardPath); }
            catch (Exception ex)
            {
                Logger.Instance.Warning(nameof(AtajosVelteTec),
                    "No se pudo leer KeyboardShortcuts.xml; se omite el auto-registro: " + ex.Message);
                return;
            }

            // Counts items whose CommandId is not ours; an item with no CommandId counts as
            // native, and a missing root gives 0.
            var conAtajosNativos = doc.Root?.Elements("ShortcutItem")
                .Count(e => !ourGuids.Contains((string?)e.Attribute("CommandId") ?? string.Empty)) ?? 0;

            // Zero native items means the file holds only our items or nothing. It is replaced in
            // memory by the default set when that loads; otherwise it is deleted so Revit falls
            // back to its own shortcuts.
            if (conAtajosNativos == 0)
            {
                var defaultShortcuts = TryLoadDefaultShortcuts(version);
                if (defaultShortcuts != null) doc = defaultShortcuts;
                else
                {
                    try
                    {
                        File.Delete(keyboardPath);
                        Logger.Instance.Information(nameof(AtajosVelteTec),
                            "Se eliminó un KeyboardShortcuts.xml que sólo contenía atajos de ZalneNix; " +
                            "se restauran todos los atajos nativos de Revit.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warning(nameof(AtajosVelteTec),
                            "No se pudo eliminar el KeyboardShortcuts.xml parcial: " + ex.Message);
                    }
                    // After the delete attempt, nothing is registered in this run.
                    return;
                }
            }
        }
        else
        {
            // Without a file, registration goes ahead only on top of the default set, so no file
            // is created that holds this add-in's shortcuts alone.
            var defaultShortcuts = TryLoadDefaultShortcuts(version);
            if (defaultShortcuts == null)
            {
                Logger.Instance.Information(nameof(AtajosVelteTec),
                    "KeyboardShortcuts.xml no existe y no se encontró el set nativo por defecto; " +
                    "se omite el auto-registro de atajos para preservar los atajos nativos de Revit.");
                return;
            }
            doc = defaultShortcuts;
        }

        var root = doc.Root;
        // Only a root named Shortcuts is edited.
        if (root == null || root.Name != "Shortcuts") return;

        var cambio = false;
        foreach (var item in VelteTecShortcuts)
        {
            var existente = root.Elements("ShortcutItem")
                .FirstOrDefault(e => string.Equals((string?)e.Attribute("CommandId"), item.Guid,
                    StringComparison.OrdinalIgnoreCase));

            if (existente == null)
            {
                // A missing item is added with our key sequence and a fixed Paths value.
                root.Add(new XElement("ShortcutItem",
                    new XAttribute("CommandName", NombreExterno(item.Key)),
                    new XAttribute("CommandId", item.Guid),
                    new XAttribute("Shortcuts", item.Shortcuts),
                    new XAttribute("Paths", "Add-Ins>External")));
                cambio = true;
                continue;
            }

            // An existing item keeps its keys if it has any, so a key the user changed survives;
            // only an empty or missing Shortcuts attribute is filled in.
            if (string.IsNullOrEmpty((string?)existente.Attribute("Shortcuts")))
            {
                // Si el alta anterior creó el ítem pero no llegó a guardar la tecla,
                // se completa sin tocar nada más del archivo del usuario.
                existente.SetAttributeValue("Shortcuts", item.Shortcuts);
                cambio = true;
            }
        }

        // No change means no write, so the file keeps its timestamp and formatting.
        if (!cambio) return;

        try
        {
            // The folder may not exist yet when the document came from the default set.
            Directory.CreateDirectory(Path.GetDirectoryName(keyboardPath)!);
            SaveShortcutsRevitStyle(doc, keyboardPath);
            Logger.Instance.Information(nameof(AtajosVelteTec),
                "Atajos VelteTec fusionados en " + keyboardPath + " sin afectar los atajos nativos de Revit.");
        }
        catch (Exception ex)
        {
            Logger.Instance.Warning(nameof(AtajosVelteTec),
                "No se pudo guardar KeyboardShortcuts.xml: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes with no XML declaration, as UTF-8 without a byte order mark, indented with two spaces
    /// and with CRLF line ends.
    /// </summary>
    private static void SaveShortcutsRevitStyle(XDocument doc, string path)
    {
        // Clearing the declaration on the document as well means neither it nor the writer emits
        // one.
        doc.Declaration = null;
        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\r\n"
        };
        // The using declaration disposes the writer at the end of the method, which flushes and
        // closes the file.
        using var xw = XmlWriter.Create(path, settings);
        doc.Save(xw);
    }
}
