/*
 * Holds the English text table and a store that saves the values of named WPF controls per window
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
using System.Windows.Markup;

namespace Evvilin.Structural.Localization
{
    /// <summary>
    /// Strings de idioma: inglés.
    /// </summary>
    internal static class LangEn
    {
        /// <summary>
        /// Lookups must match the key exactly, because the dictionary uses the default ordinal,
        /// case-sensitive comparer. Values with {0} or {1} are composite format strings: "{0} bars
        /// coloured in {1} values" formatted with 12 and 3 gives "12 bars coloured in 3 values".
        /// With the index-initializer form, a repeated key overwrites the earlier entry instead of
        /// throwing. The property has no setter, but the dictionary it returns can still be
        /// changed.
        /// </summary>
        public static Dictionary<string, string> Strings { get; } = new()
        {
        ["Common_CloseWindow"]                    = "Close window",
        ["Common_Collapse"]                       = "Collapse/Expand",
        ["Common_Configuration"]                  = "Configuration",
        ["Common_Minimize"]                       = "Minimize",
        ["Common_MinimizeWindow"]                 = "Minimize window",
        ["Common_Ready"]                          = "Ready",
        ["Common_Type"]                           = "Type:",
        ["RebarColor_BarParameter"]               = "Parameter",
        ["RebarColor_ClickToChangeColor"]         = "Change colour",
        ["RebarColor_CopyConfig"]                 = "Copy configuration",
        ["RebarColor_DeleteConfig"]               = "Delete configuration",
        ["RebarColor_Instance"]                   = "Instance",
        ["RebarColor_KeepOverrides"]              = "Remove the colours on close",
        ["RebarColor_ReadyToApply"]               = "Ready",
        ["RebarColor_RefreshParams"]              = "Refresh parameters",
        ["RebarColor_SaveConfig"]                 = "Save configuration",
        ["RebarColor_Title"]                      = "Advanced rebar colour",
        ["RebarColor_EnSesion"]                   = "<In session>",
        ["RebarColor_Tipo"]                       = "Type",
        ["RebarColor_ColValue"]                   = "Value",
        ["RebarColor_ColCount"]                   = "Bars",
        ["RebarColor_ColColor"]                   = "Colour",
        ["RebarColor_Aplicar"]                    = "Apply",
        ["RebarColor_Restablecer"]                = "Reset",
        ["RebarColor_Valores"]                    = "{0} values",
        ["RebarColor_Aplicados"]                  = "{0} bars coloured in {1} values",
        ["RebarColor_Restablecidas"]              = "{0} bars without colour",
        ["RebarColor_Cargada"]                    = "Configuration \"{0}\" loaded",
        ["RebarColor_Guardada"]                   = "Configuration \"{0}\" saved",
        ["RebarColor_Copiada"]                    = "Copied as \"{0}\"",
        ["RebarColor_Eliminada"]                  = "Configuration \"{0}\" deleted",
        ["RebarColor_SufijoCopia"]                = "copy",
        ["RebarColor_Tx"]                         = "CJ: advanced rebar colour",
        ["RebarColor_TxRestablecer"]              = "CJ: remove rebar colour",
        ["RC_SinAceroVisible"]                    = "There is no visible rebar in \"{0}\". Turn it on with On/Off and apply again.",
        ["RC_SinProyecto"]                        = "Open a project to colour its rebar.",
        ["RC_SinBarras"]                          = "There is no rebar in the model.",
        ["RC_SinParametros"]                      = "The bars have no parameters of this kind.",
        ["RC_SinValores"]                         = "The parameter \"{0}\" has no values in the bars.",
        ["RC_SinValores_Corto"]                   = "There are no values to colour.",
        ["RC_SeleccionaValores"]                  = "Check at least one value to colour.",
        ["RC_VistaNoAdmite"]                      = "The view \"{0}\" does not allow graphic overrides.",
        ["RC_NoSeAplico"]                         = "Revit did not confirm the change; the view was left as it was.",
        ["RC_NadaQueGuardar"]                     = "There are no values to save.",
        ["RC_EligeConfiguracion"]                 = "Choose a saved configuration.",
        ["RecorColum_AllColumns"]                 = "All",
        ["RecorColum_AllColumnsTip"]              = "Select all columns in the model",
        ["RecorColum_Analyze"]                    = "Analyze",
        ["RecorColum_AnalyzeTip"]                 = "Analyze beam-column intersections",
        ["RecorColum_Beams"]                      = "Beams",
        ["RecorColum_Column"]                     = "Column",
        ["RecorColum_ColumnSelection"]            = "Column Selection",
        ["RecorColum_ColumnsToCut"]               = "Columns to cut:",
        ["RecorColum_ExecuteCut"]                 = "Execute Cut",
        ["RecorColum_ExecuteCutTip"]              = "Execute the cutting operation",
        ["RecorColum_IntersectionAnalysis"]       = "Intersection Analysis",
        ["RecorColum_NoBeamsIntersecting"]        = "No beams intersecting:",
        ["RecorColum_NoColumnsSelected"]          = "No columns selected",
        ["RecorColum_Result"]                     = "Result",
        ["RecorColum_SelectColumnsPrompt"]        = "Select structural columns to cut (rectangle)",
        ["RecorColum_SelectToBegin"]              = "Select columns to begin",
        ["RecorColum_Status"]                     = "Status",
        ["RecorColum_Subtitle"]                   = "Column Trimming",
        ["RecorColum_Title"]                      = "TELBEVEL SAC",
        ["RecorColum_TopLevel"]                   = "Top Level",
        ["RecorColum_TotalAnalyzed"]              = "Total analyzed:",
        ["RecorColum_WithErrors"]                 = "With errors:",
        ["SI_ActionTaken"]                        = "Action Taken",
        ["SI_AutoCorrection"]                     = "Auto-Correction",
        ["SI_BIMQuality"]                         = "BIM Quality",
        ["SI_BIMQualityResults"]                  = "BIM Quality Results",
        ["SI_Connections"]                        = "Connections",
        ["SI_CorrectionResults"]                  = "Correction Results",
        ["SI_Diameter"]                           = "Diameter",
        ["SI_Dimensions"]                         = "Dimensions",
        ["SI_Duplicates"]                         = "Duplicates",
        ["SI_Element"]                            = "Element",
        ["SI_ExtractAnalyzeRebar"]                = "Extract and analyze reinforcement from the model",
        ["SI_ExtractRebar"]                       = "Extract Rebar",
        ["SI_Foundations"]                        = "Foundations",
        ["SI_Levels"]                             = "Levels",
        ["SI_Location"]                           = "Location",
        ["SI_Materials"]                          = "Materials",
        ["SI_Message"]                            = "Message",
        ["SI_Nomenclature"]                       = "Nomenclature",
        ["SI_Parameters"]                         = "Parameters",
        ["SI_Problem"]                            = "Problem",
        ["SI_Quantity"]                           = "Quantity",
        ["SI_RebarScheduleByDiameter"]            = "Rebar Schedule by Diameter",
        ["SI_Recommendation"]                     = "Recommendation",
        ["SI_ReinforcementAnalysis"]              = "Reinforcement Analysis",
        ["SI_Run"]                                = "Run",
        ["SI_RunQA"]                              = "Run QA Check",
        ["SI_RunValidation"]                      = "Run Validation",
        ["SI_Severity"]                           = "Severity",
        ["SI_Status"]                             = "Status",
        ["SI_StructuralValidation"]               = "Structural Validation",
        ["SI_Title"]                              = "Structural Intelligence",
        ["SI_TotalLength"]                        = "Total Length",
        ["SI_TotalWeight"]                        = "Total Weight",
        ["SI_ValidationResults"]                  = "Validation Results",
        ["Zapata_BarDiameter"]                    = "Bar Diameter",
        ["Zapata_BottomSteel"]                    = "Bottom Steel",
        ["Zapata_Brand"]                          = "EVVILIN",
        ["Zapata_CoverAndSpacing"]                = "Cover & Spacing",
        ["Zapata_CoverCm"]                        = "Cover (cm)",
        ["Zapata_IncludeHooks"]                   = "End legs",
        ["Zapata_NormPreset"]                     = "Normative Preset",
        ["Zapata_PlaceSteel"]                     = "Place Steel",
        ["Zapata_PlanView"]                       = "Plan View",
        ["Zapata_SectionView"]                    = "Section View",
        ["Zapata_SelectFootingPrompt"]            = "Select a structural footing",
        ["Zapata_SpacingXCm"]                     = "Spacing X (cm)",
        ["Zapata_SpacingYCm"]                     = "Spacing Y (cm)",
        ["Zapata_SteelLayers"]                    = "Steel Layers",
        ["Zapata_Subtitle"]                       = "Footing Rebar",
        ["Zapata_TopSteel"]                       = "Top Steel",
        };
    }
}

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
