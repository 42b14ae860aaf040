/*
 * Lowercased chat input is routed through several Try handlers, and each returns true once it has
 * consumed a request so the caller can stop routing. Work that touches the model always takes one
 * shared path. A handler stores a lambda in _externalEventHandler.RevitAction, raises
 * _externalEvent, and then awaits WaitForRevitActionResultAsync with a timeout. Because that
 * action slot and its result are shared, each caller must assign the action before Raise and await
 * it before the next one starts. Workflows run their steps one after another for this reason.
 * Destructive command codes get one confirmation dialog first, and the window is hidden while a
 * suite module's own window is open.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Maps the enum to the command-code strings used elsewhere in the chat. Any enum value not
        /// listed here gives null, so callers have to treat null as having no command code. Some
        /// codes differ from the enum name; for example, TagAllElements gives "TAG_WALLS".
        /// </summary>
        private static string MapCommandTypeToCode(RevitCommandType commandType)
        {
            return commandType switch
            {
                // Architecture
                RevitCommandType.CreateWall => "CREATE_WALLS",
                RevitCommandType.CreateDoor => "CREATE_DOORS",
                RevitCommandType.CreateWindow => "CREATE_WINDOWS",
                RevitCommandType.CreateFloor => "CREATE_FLOORS",
                RevitCommandType.CreateColumn => "CREATE_COLUMNS",
                RevitCommandType.CreateCeiling => "CREATE_CEILINGS",
                RevitCommandType.CreateBeam => "CREATE_BEAMS",
                RevitCommandType.CreateRoom => "CREATE_ROOMS",
                RevitCommandType.CreateLevel => "CREATE_LEVELS",
                RevitCommandType.CreateGrid => "CREATE_GRIDS",
                RevitCommandType.CreateRoof => "CREATE_ROOFS",
                RevitCommandType.CreateStairs => "CREATE_STAIRS",

                // Structure
                RevitCommandType.CreateFoundation => "CREATE_FOUNDATIONS",
                RevitCommandType.CreateRebar => "CREATE_REBAR",

                // MEP
                RevitCommandType.CreatePipe => "CREATE_PIPES",
                RevitCommandType.CreateDuct => "CREATE_DUCTS",
                RevitCommandType.CreateConduit => "CREATE_CONDUITS",
                RevitCommandType.PlaceElectricalFixture => "PLACE_ELECTRICAL_FIXTURES",
                RevitCommandType.PlaceLightingFixture => "PLACE_LIGHTING_FIXTURES",
                RevitCommandType.PlacePlumbingFixture => "PLACE_PLUMBING_FIXTURES",
                RevitCommandType.PlaceMechanicalEquipment => "PLACE_MECHANICAL_EQUIPMENT",
                RevitCommandType.CreateElectricalPanel => "CREATE_ELECTRICAL_PANELS",

                // Annotation & Documentation
                RevitCommandType.TagAllElements => "TAG_WALLS",
                RevitCommandType.TagAllInView => "TAG_ALL_IN_VIEW",
                RevitCommandType.DimensionWalls => "DIM_WALLS",
                RevitCommandType.DimensionAllWallsAndGrids => "DIMENSION_ALL_WALLS_AND_GRIDS",

                // Modeling
                RevitCommandType.PurgeUnused => "PURGE_UNUSED",
                RevitCommandType.FindWarnings => "FIND_WARNINGS",

                // IO
                RevitCommandType.BatchPrint => "BATCH_PRINT",
                RevitCommandType.ExportDwgBatch => "EXPORT_DWG",
                RevitCommandType.ExportPdfBatch => "EXPORT_PDF",
                RevitCommandType.ExportIfc => "EXPORT_IFC",
                RevitCommandType.ExportNavisworks => "EXPORT_NAVISWORKS",
                RevitCommandType.ExportToExcel => "EXPORT_TO_EXCEL",

                // Data
                RevitCommandType.RenumberDoors => "RENUMBER_DOORS",
                RevitCommandType.RenumberWindows => "RENUMBER_WINDOWS",
                RevitCommandType.RenumberRooms => "RENUMBER_ROOMS",

                // Element Tools
                RevitCommandType.DeleteSelection => "DELETE_SELECTION",
                RevitCommandType.RotateElements => "ROTATE_ELEMENTS",
                RevitCommandType.MoveElements => "MOVE_ELEMENTS",
                RevitCommandType.CopyElements => "COPY_ELEMENTS",
                RevitCommandType.CopyToLevels => "COPY_TO_LEVELS",
                RevitCommandType.WorksetAssign => "WORKSET_ASSIGN",
                RevitCommandType.CheckLevels => "CHECK_LEVELS",

                // Utilities
                RevitCommandType.SmartScheduler => "CREATE_SCHEDULE",
                RevitCommandType.ModelHealthCheck => "MODEL_HEALTH_CHECK",
                RevitCommandType.ClashDetection => "DETECT_CLASHES",
                RevitCommandType.RoomAreaReport => "ROOM_AREA_REPORT",
                RevitCommandType.WallAreaCalculate => "WALL_AREA_CALCULATE",
                RevitCommandType.SyncCentralModel => "SYNC_CENTRAL_MODEL",
                RevitCommandType.ViewTemplates => "APPLY_VIEW_TEMPLATE",

                // Visualization
                RevitCommandType.UnhideAll => "UNHIDE_ALL",

                _ => null
            };
        }

        #region Logging y Utilidades

        private void LogError(Exception ex, string context)
        {
            // Passes the exception on to the shared logger, always under the "Chat" category, with
            // the caller's context text.
            Diagnostics2.ErrorLogger.LogException("Chat", context, ex);
        }

        private void ShowCatalogMenu()
        {
            // Opens the start screen of the chip catalogue: the bundles menu.
            ShowBundlesMenu();
        }

        /// <summary>
        /// True when the input starts with a question/explanation word (espanol or
        /// ingles) -> conversational answer. False -> treated as a CAD command
        /// that should resolve to a Revit command or a workflow.
        /// </summary>
        private bool IsInformationalQuestion(string inputLower)
        {
            // Empty or whitespace input is never a question, so it falls through to command
            // handling.
            if (string.IsNullOrWhiteSpace(inputLower)) return false;
            // Leading inverted question marks, spaces and tabs are removed first, so "¿qué es..."
            // is tested as "qué es...". Only the start of the string is checked against
            // InformationalOpeners.
            string trimmed = inputLower.TrimStart('¿', ' ', '\t');
            return InformationalOpeners.Any(op => trimmed.StartsWith(op));
        }

        private string MapTextToCommandCode(string commandText)
        {
            // Null or blank text gives null rather than a failed lookup on a null key.
            if (string.IsNullOrWhiteSpace(commandText)) return null;

            // The lookup is one exact key after trimming; no fuzzy or partial match is tried, so
            // any text that isn't a key returns null.
            if (DirectCommandMapping.TryGetValue(commandText.Trim(), out string commandCode))
                return commandCode;

            return null;
        }

        private string ConvertTextToBundleCode(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Uppercases first, then turns spaces into underscores and adds the prefix. For
            // example, "muros basicos" becomes "BUNDLE_MUROS_BASICOS".
            string normalized = text.ToUpperInvariant();
            normalized = normalized.Replace(" ", "_").Replace("Á", "A").Replace("É", "E")
                .Replace("Í", "I").Replace("Ó", "O").Replace("Ú", "U");
            return $"BUNDLE_{normalized}";
        }

        /// <summary>True if the command's name contains a destructive marker
        /// (writes a worksets list, renumbers, rebars, deletes…).</summary>
        private bool RequiresConfirmation(string commandCode)
        {
            // Null or empty codes never ask for confirmation.
            if (string.IsNullOrEmpty(commandCode)) return false;
            // The code is uppercased but the markers are not, so a match is a case-sensitive
            // substring test against DestructiveCommandMarkers. A marker containing lowercase
            // letters could never match.
            return DestructiveCommandMarkers.Any(m => commandCode.ToUpperInvariant().Contains(m));
        }

        /// <summary>UI-thread confirmation dialog for a destructive command.
        /// Yes lets the command run; No cancels so the model stays untouched.
        /// Caller MUST be on the UI thread.</summary>
        private bool ConfirmDestructiveAction(string displayText, RevitContext context)
        {
            // Builds the dialog text in a fixed order: intro, the action text indented, an
            // optional selected-element count, then the undo hint and the continue question.
            var msg = new System.Text.StringBuilder();
            msg.AppendLine(Localization.Lang.Get("Chat_ConfirmIntro"));
            msg.AppendLine();
            msg.AppendLine($"    {displayText}");
            msg.AppendLine();
            // The selected-count line is added only when AdditionalInfo is non-null and at least
            // one element is selected.
            if (context?.AdditionalInfo != null && context.SelectedElementCount > 0)
                msg.AppendLine(string.Format(Localization.Lang.Get("Chat_ConfirmSelected"), context.SelectedElementCount));
            msg.AppendLine();
            msg.AppendLine(Localization.Lang.Get("Chat_ConfirmUndoHint"));
            msg.AppendLine(Localization.Lang.Get("Chat_ConfirmContinue"));
            // Returns the dialog's answer directly, so a false return is what the workflow runner
            // treats as a cancel.
            return ConfirmDialog.Show(Localization.Lang.Get("Chat_ConfirmAction"), msg.ToString(), false);
        }
        #endregion

        /// <summary>
        /// Opens a feature of the rebar add-in by type name, through the shared reflection path
        /// below.
        /// </summary>
        private static void InvokeRebarCommand(string typeName, UIApplication app)
            => InvokeExternalCommand("RalnoVan", typeName, app);

        /// <summary>
        /// Same as above, for the MEP add-in assembly.
        /// </summary>
        private static void InvokeMepCommand(string typeName, UIApplication app)
            => InvokeExternalCommand("SelreTix", typeName, app);

        /// <summary>Finds a loaded add-in assembly by name and calls the static
        /// OpenFromUiApp method of the given type.</summary>
        private static void InvokeExternalCommand(string assemblyName, string typeName, UIApplication app)
        {
            // Matches the loaded assembly by exact simple name and takes the first one found in
            // the current AppDomain. Nothing is loaded from disk here, so the add-in must already
            // be loaded.
            var asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == assemblyName);
            // A missing assembly and a missing type or method both throw InvalidOperationException
            // with a user-facing message. Callers can show ex.Message as it is.
            if (asm == null) throw new InvalidOperationException($"El complemento {assemblyName} no está cargado en Revit. Verifica que esté instalado y activo.");
            var type = asm.GetType(typeName);
            var method = type?.GetMethod("OpenFromUiApp", BindingFlags.Public | BindingFlags.Static);
            if (method == null) throw new InvalidOperationException($"Esa función no está disponible en {assemblyName}.");
            // The static method is called with two arguments, the UIApplication and null. Any
            // exception thrown inside it comes back wrapped by reflection in a
            // TargetInvocationException.
            method.Invoke(null, new object[] { app, null });
        }

        /// <summary>Clears the stored chat memory, the router conversation and
        /// the visible messages when the user asks for a fresh start.</summary>
        private bool TryMemoryCommand(string inputLower)
        {
            // A request counts as a trigger when its normalized form equals a trigger exactly, or
            // when the raw lowercase text contains the trigger anywhere.
            string normalized = NormalizeModuleRequest(inputLower);
            if (!MemoryResetTriggers.Any(t => normalized == t || inputLower.Contains(t))) return false;

            // Clears in order: the stored memory, then the router conversation (skipped when there
            // is no router), then the visible messages. The confirmation reply is added last, so
            // it is the first message of the fresh view.
            ChatMemoryStore.Clear();
            _router?.ResetConversation();
            ClearAllMessages();
            AddBotResponse("Memoria reiniciada. Empezamos una conversación nueva desde cero.");
            SpeakSafely("Listo, empezamos de nuevo.");
            return true;
        }

        /// <summary>Lists the direct actions, workflows, chains and modules the
        /// chat can run.</summary>
        private bool TryShowSkillsCatalog(string inputLower)
        {
            // Uses the same trigger rule as the memory reset: an exact normalized match or a
            // substring of the raw text.
            string normalized = NormalizeModuleRequest(inputLower);
            if (!SkillsCatalogTriggers.Any(t => normalized == t || inputLower.Contains(t))) return false;

            var catalog = new StringBuilder();
            catalog.AppendLine("Soy el cerebro de la suite. Coordino a todo el equipo de especialistas y ejecuto acciones directas en Revit. Esto es lo que puedo hacer:");
            catalog.AppendLine();
            catalog.AppendLine("ACCIONES DIRECTAS (las hago yo al instante):");
            catalog.AppendLine("• crear muros / puertas / ventanas / columnas / pisos / niveles / habitaciones");
            catalog.AppendLine("• crear tablas, leyendas, vistas 3D, secciones, vistas por nivel");
            catalog.AppendLine("• etiquetar, acotar, contar elementos, reporte de áreas");
            catalog.AppendLine("• detectar interferencias, salud del modelo, ver advertencias, purgar");
            catalog.AppendLine();
            catalog.AppendLine("EJECUCIÓN AUTOMÁTICA (sin abrir ventanas, en segundos):");
            catalog.AppendLine("• \"coloca aceros en todas las zapatas\" (acepta barra y espaciamiento: \"acero de 5/8 cada 20\")");
            catalog.AppendLine("• \"coloca estribos en todas las vigas\" (confinamiento automático + resto configurable)");
            catalog.AppendLine();
            catalog.AppendLine("MULTI-TRABAJOS EN CADENA (varios pasos de una sola orden):");
            // Only the first trigger of each workflow is listed, so every Workflows entry needs at
            // least one trigger.
            foreach (var wf in Workflows) catalog.AppendLine($"• \"{wf.Item1[0]}\"");
            catalog.AppendLine();
            catalog.AppendLine("FLUJOS ENTRE ESPECIALISTAS (equipo coordinado, uno tras otro):");
            // Each chain likewise shows its first trigger, so SuiteChains entries must not have
            // empty trigger arrays.
            foreach (var chain in SuiteChains) catalog.AppendLine($"• \"{chain.Item1[0]}\"");
            catalog.AppendLine();
            catalog.AppendLine("EQUIPO DE ESPECIALISTAS (di el nombre y lo abro; me oculto y vuelvo al cerrar):");
            // Shows each module's display name (Item3) and its first alias (Item2[0]), which is
            // the exact phrase TryOpenSuiteModuleAsync accepts after normalizing.
            foreach (var module in SuiteModules) catalog.AppendLine($"• {module.Item3}  —  di: \"{module.Item2[0]}\"");
            catalog.AppendLine();
            catalog.AppendLine("Pídemelo por texto, por voz o por llamada. Trabajo en equipo para tu proyecto.");
            AddBotResponse(catalog.ToString());
            SpeakSafely("Soy el cerebro de la suite. Puedo crear elementos, ejecutar trabajos automáticos, cadenas de varios pasos, y convocar a más de veinte especialistas. Dime qué necesitas.");
            // Records the catalog request with the router so later conversation turns know it
            // happened.
            _router?.RecordActionOutcome("El usuario consultó el catálogo de skills del copiloto.");
            return true;
        }

        /// <summary>Places stirrups in every beam through the ExternalEvent,
        /// using the bar and spacing found in the request.</summary>
        private async Task<bool> TryAutoStirrupVigasAsync(string inputLower)
        {
            // Any trigger appearing anywhere in the text starts the run. No confirmation dialog is
            // shown on this path.
            if (!AutoStirrupTriggers.Any(t => inputLower.Contains(t))) return false;

            // Spacing and bar are both optional. When they are missing they stay null, and
            // ExecuteStirrupPlacement is called with nulls.
            double? spacing = ExtractSpacingCm(inputLower);
            string barHint = ExtractBarHint(inputLower);
            // The "0.#" format keeps at most one decimal. For example, 20 shows as "20", 20.5 as
            // "20.5" and 12.75 as "12.8".
            AddBotResponse("Colocando estribos en todas las vigas"
                + (barHint != null ? ", barra " + barHint : "")
                + (spacing.HasValue ? $", resto cada {spacing:0.#} cm" : "") + ".");
            SpeakSafely("Coloco los estribos en todas las vigas.");
            UpdateProgressStatus("Colocando estribos en vigas...");
            // The action must be assigned before Raise, because the handler runs whatever lambda
            // sits in the shared slot when Revit calls it.
            _externalEventHandler.RevitAction = app => ExecuteStirrupPlacement(app, spacing, barHint);
            _externalEvent.Raise();
            try
            {
                // Waits up to five minutes for the string result. A timeout or a failure from
                // Revit arrives as an exception and ends up in the catch below.
                string outcome = await _externalEventHandler.WaitForRevitActionResultAsync<string>(TimeSpan.FromMinutes(5));
                AddBotResponse("OK: " + outcome);
                SpeakSafely(outcome, true);
                _router?.RecordActionOutcome(outcome);
            }
            catch (Exception ex)
            {
                AddBotResponse("No pude colocar los estribos: " + ex.Message);
                SpeakSafely("No pude colocar los estribos.");
            }
            // Returns true even on failure, because the request was recognised and the error has
            // already been reported, so routing stops here.
            return true;
        }

        /// <summary>Places reinforcement in every footing through the
        /// ExternalEvent, using the bar and spacing found in the request.</summary>
        private async Task<bool> TryAutoRebarZapatasAsync(string inputLower)
        {
            // Same flow as the stirrup handler, but with the footing triggers and
            // ExecuteFootingRebar.
            if (!AutoRebarTriggers.Any(t => inputLower.Contains(t))) return false;

            double? spacing = ExtractSpacingCm(inputLower);
            string barHint = ExtractBarHint(inputLower);
            // Builds the acknowledgement from whatever the request contained. For example, "acero
            // de 5/8 cada 20" reads "…, barra 5/8, espaciamiento cada 20 cm."
            string intro = "Refuerzo automático de zapatas en marcha"
                + (barHint != null ? ", barra " + barHint : "")
                + (spacing.HasValue ? $", espaciamiento cada {spacing:0.#} cm" : "") + ".";
            AddBotResponse(intro);
            SpeakSafely("Coloco el acero en todas las zapatas.");
            UpdateProgressStatus("Colocando acero en zapatas...");
            // The spacing and bar hint are captured in the lambda, so the values parsed here are
            // the ones the Revit-side code receives.
            _externalEventHandler.RevitAction = app => ExecuteFootingRebar(app, spacing, barHint);
            _externalEvent.Raise();
            try
            {
                string outcome = await _externalEventHandler.WaitForRevitActionResultAsync<string>(TimeSpan.FromMinutes(5));
                AddBotResponse("OK: " + outcome);
                SpeakSafely(outcome, true);
                _router?.RecordActionOutcome(outcome);
            }
            catch (Exception ex)
            {
                AddBotResponse("No pude reforzar las zapatas: " + ex.Message);
                SpeakSafely("No pude reforzar las zapatas.");
            }
            // True whether or not the placement worked, so the request is never passed to another
            // handler.
            return true;
        }

        /// <summary>Reads "cada N" (comma or dot decimals) as a spacing in cm.</summary>
        private static double? ExtractSpacingCm(string input)
        {
            // Only the first "cada" followed by a number is used. A comma or a dot may separate
            // the decimals.
            var match = Regex.Match(input, @"cada\s+(\d+(?:[.,]\d+)?)");
            if (!match.Success) return null;
            // The comma is turned into a dot and the text parsed with the invariant culture, so
            // "cada 12,5" gives 12.5 whatever the machine's locale is.
            return double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value) ? value : (double?)null;
        }

        /// <summary>Reads an imperial bar size or "de N mm" from the request.</summary>
        private static string ExtractBarHint(string input)
        {
            // The sizes are tried in this fixed list order, not in the order they appear in the
            // text. A text holding both "1/2" and "5/8" therefore returns "1/2".
            foreach (string bar in new[] { "3/8", "1/2", "5/8", "3/4", "1\"" })
                if (input.Contains(bar)) return bar;
            // When no imperial size is present, falls back to a number in millimetres. For
            // example, "barra de 12 mm" gives "12", returned as digits only.
            var mm = Regex.Match(input, @"de\s+(\d+)\s*mm");
            return mm.Success ? mm.Groups[1].Value : null;
        }

        /// <summary>Trim surrounding punctuation, drop "por favor", strip one
        /// leading verb or article and collapse double spaces.</summary>
        private static string NormalizeModuleRequest(string input)
        {
            // Surrounding whitespace is trimmed first, then the listed punctuation at either end.
            string t = input.Trim().Trim('¿', '?', '¡', '!', '.', ',');
            // Replacing "por favor" with a space can leave double spaces, which the loop below
            // collapses.
            t = t.Replace("por favor", " ");
            string[] leading = { "abrir ", "abre ", "el ", "la ", "los ", "las " };
            // At most one leading word is removed, because of the break. For example, "abre el
            // modulo por favor?" becomes "el modulo" and not "modulo".
            foreach (var l in leading)
                if (t.StartsWith(l, StringComparison.Ordinal))
                {
                    t = t.Substring(l.Length);
                    break;
                }
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            return t.Trim();
        }

        /// <summary>Opens the suite module the user named, hiding the chat
        /// while the module window is open.</summary>
        private async Task<bool> TryOpenSuiteModuleAsync(string inputLower)
        {
            // Aliases need an exact match with the normalized text, while triggers match as
            // substrings of the raw text. The first module in SuiteModules order that passes
            // either test wins.
            string normalized = NormalizeModuleRequest(inputLower);
            foreach ((string[] triggers, string[] aliases, string name, string opened,
                      Action<UIApplication> open) module in SuiteModules)
            {
                bool aliasMatch = module.aliases.Any(a => normalized == a);
                bool triggerMatch = module.triggers.Any(t => inputLower.Contains(t));
                if (!aliasMatch && !triggerMatch) continue;

                AddBotResponse(module.opened);
                SpeakSafely(module.opened, true);
                // The visible-window snapshot is taken before hiding, so any window present now is
                // never taken for the module's new window.
                var windowsBefore = GetOpenWpfWindows();
                // The chat hides before the module opens and is shown again only when the module
                // window closes, or when no new window could be found.
                Hide();
                _externalEventHandler.RevitAction = app =>
                {
                    try
                    {
                        module.open(app);
                        // Reports "ok" or the exception to the waiting task. Without either call,
                        // the wait below would run until its timeout.
                        _externalEventHandler.SetRevitActionResult("ok");
                    }
                    catch (Exception ex)
                    {
                        _externalEventHandler.SetRevitActionError(ex);
                    }
                };
                _externalEvent.Raise();
                try
                {
                    // Waits up to ten minutes for the open call itself, not for the module window
                    // to close.
                    await _externalEventHandler.WaitForRevitActionResultAsync<object>(TimeSpan.FromMinutes(10));
                    // The module window is taken to be the first visible window that was not in
                    // the earlier snapshot.
                    var moduleWindow = GetOpenWpfWindows()
                        .FirstOrDefault(w => !windowsBefore.Contains(w));
                    if (moduleWindow != null)
                    {
                        // Once a module window exists, restoring the chat is left to
                        // OnModuleClosed when that window closes.
                        moduleWindow.Closed += (s, args) => OnModuleClosed(module.name);
                    }
                    else
                    {
                        // When no new window appeared, the module may have opened nothing visible,
                        // so the chat is brought back straight away.
                        Show();
                        Activate();
                        AddBotResponse($"Módulo {module.name} listo. Trabajando en equipo: pídeme el siguiente paso.");
                    }
                    SpeakSafely($"{module.name} listo.");
                    _router?.RecordActionOutcome($"Módulo {module.name} abierto desde el chat.");
                }
                catch (Exception ex)
                {
                    // Any failure, including a timeout, shows the chat again so the user isn't
                    // left without the window.
                    Show();
                    Activate();
                    AddBotResponse($"No pude abrir {module.name}: {ex.Message}");
                    SpeakSafely($"No pude abrir {module.name}.");
                }
                return true;
            }
            return false;
        }

        /// <summary>Snapshot every visible WPF window currently open
        /// (the modules' own dialogs and our ChatWindow). Used before/after
        /// opening a module to find the newly created module window.</summary>
        private static List<Window> GetOpenWpfWindows()
        {
            // Lists only windows whose root visual is a WPF Window and is visible at the moment of
            // the call. Hidden windows are left out.
            var windows = new List<Window>();
            // PresentationSource.CurrentSources covers the presentation sources open in the
            // current AppDomain.
            foreach (PresentationSource ps in PresentationSource.CurrentSources)
                if (ps?.RootVisual is Window w && w.IsVisible) windows.Add(w);
            return windows;
        }

        /// <summary>
        /// Open a module through the ExternalEvent and wait until the window it
        /// created (the first visible window that wasn't open before) closes.
        /// </summary>
        private async Task OpenModuleAndAwaitCloseAsync((string[] triggers, string[] aliases, string name,
                                                         string opened, Action<UIApplication> open) module)
        {
            // Snapshot before opening, compared after the open call below to find the new window.
            var windowsBefore = GetOpenWpfWindows();
            // This task completes when the module window closes, or right away if no window
            // appeared.
            var closeTcs = new TaskCompletionSource<bool>();

            _externalEventHandler.RevitAction = app =>
            {
                try
                {
                    module.open(app);
                    _externalEventHandler.SetRevitActionResult("ok");
                }
                catch (Exception ex)
                {
                    _externalEventHandler.SetRevitActionError(ex);
                }
            };
            _externalEvent.Raise();
            // No try here, so a failed open or a ten-minute timeout propagates to the caller, and
            // the close wait is never reached.
            await _externalEventHandler.WaitForRevitActionResultAsync<object>(TimeSpan.FromMinutes(10));

            var moduleWindow = GetOpenWpfWindows()
                .FirstOrDefault(w => !windowsBefore.Contains(w));
            // TrySetResult lets both branches complete the same task without throwing if it is
            // already completed.
            if (moduleWindow != null) moduleWindow.Closed += (s, e) => closeTcs.TrySetResult(true);
            else closeTcs.TrySetResult(true);

            // Returns only after the module window has closed, so callers can chain the next step
            // behind it.
            await closeTcs.Task;
        }

        /// <summary>
        /// Detect multi-work commands and run the whole sequence, unattended.
        /// Executes each step through the same ExternalEvent → Revit-UI path as
        /// a single command, sequentially, and reports a per-step summary. Only
        /// asks for confirmation (one dialog) when a step is destructive.
        /// </summary>
        private async Task<bool> TryExecuteWorkflowAsync(string inputLower)
        {
            // Workflows are tried in order, and the first one with a trigger anywhere in the text
            // runs. Later matches are ignored.
            foreach ((string[] triggers, string label, (string code, string human)[] steps) wf in Workflows)
            {
                if (!wf.triggers.Any(t => inputLower.Contains(t))) continue;

                // One confirmation up front if ANY step mutates the model.
                bool hasDestructive = wf.steps.Any(s => RequiresConfirmation(s.code));
                // The dialog appears only if at least one step's code holds a destructive marker.
                // Saying no ends the request with nothing executed.
                if (hasDestructive && !ConfirmDestructiveAction(wf.label, GetCurrentRevitContext()))
                {
                    AddSystemMessage("Flujo cancelado. No se modificó el modelo.");
                    SpeakSafely("Flujo cancelado.");
                    // Returns true on cancel, so the input isn't routed to another handler
                    // afterwards.
                    return true;
                }

                var plan = new StringBuilder();
                plan.AppendLine($"PLAN — {wf.label}:");
                // The plan is numbered from 1, matching the "Paso i/n" progress text below.
                for (int i = 0; i < wf.steps.Length; i++) plan.AppendLine($"{i + 1}. {wf.steps[i].human}");
                AddBotResponse(plan.ToString());
                SpeakSafely($"Perfecto. Ejecuto {wf.label} en {wf.steps.Length} pasos.");

                // Run every step. Sum the real counts reported by each step's
                // result so the completion summary reports ACTUAL work done
                // (elements created/modified) instead of a bare OK/FAIL ticker.
                int ok = 0, fail = 0;
                int created = 0, modified = 0, affected = 0;
                var detail = new StringBuilder();
                for (int i = 0; i < wf.steps.Length; i++)
                {
                    // The second tuple item is the human-readable text; it is used both for
                    // progress and for the result lines.
                    var (code, label) = wf.steps[i];
                    UpdateProgressStatus($"Paso {i + 1}/{wf.steps.Length}: {label}");
                    try
                    {
                        // Every step runs with an empty parameter dictionary, so steps get no
                        // values from the user's text.
                        var r = await ExecuteCommandViaExternalEventAsync(code,
                            new Dictionary<string, object>());
                        // Counts are added only for successful steps. A failed step adds to fail
                        // and contributes nothing to the totals.
                        if (r.Success)
                        {
                            ok++;
                            created += r.CreatedCount;
                            modified += r.ModifiedCount;
                            affected += r.AffectedCount;
                        }
                        else
                        {
                            fail++;
                        }
                        // A blank message becomes "OK" or "sin resultado", depending on success,
                        // so every line has text.
                        string msg = string.IsNullOrWhiteSpace(r.Message)
                            ? (r.Success ? "OK" : "sin resultado") : r.Message;
                        detail.AppendLine($"{(r.Success ? "✓" : "✗")} {label}: {CompactMessage(msg)}");
                    }
                    catch (Exception ex)
                    {
                        // An exception fails only this step; the loop carries on with the next
                        // one.
                        fail++;
                        detail.AppendLine($"✗ {label}: {CompactMessage(ex.Message)}");
                    }
                }

                // Honest multi-step summary: "completado (x/n pasos)" + the
                // real elements created/modified/processed by the run. Falls
                // back to the per-step lines so the user still sees detail.
                var summary = new StringBuilder();
                // Example: three steps where the second fails gives "completado (2/3 pasos
                // exitosos)", followed by one ✓ line, one ✗ line and another ✓ line.
                summary.AppendLine($"{wf.label} — completado ({ok}/{wf.steps.Length} pasos exitosos)");
                // Total lines that are zero are left out, so a run that changed nothing shows only
                // the step count and the detail lines.
                if (created > 0) summary.AppendLine($"Elementos creados: {created}");
                if (modified > 0) summary.AppendLine($"Elementos modificados: {modified}");
                if (affected > 0) summary.AppendLine($"Elementos procesados: {affected}");
                summary.AppendLine();
                summary.Append(detail);
                AddBotResponse(summary.ToString());
                SpeakSafely($"{wf.label} completado. {ok} de {wf.steps.Length} pasos exitosos.");
                // The router records the same totals in one line, zero values included, for later
                // conversation turns.
                _router?.RecordActionOutcome($"{wf.label}: {ok}/{wf.steps.Length} pasos OK. Creados {created}, modificados {modified}, procesados {affected}.");
                return true;
            }
            return false;
        }

        /// <summary>Single line, max 160 chars — keeps the per-step readout from
        /// blowing out into a wall of text on long DataResult messages.</summary>
        private static string CompactMessage(string s)
        {
            // Line breaks become spaces and repeated spaces are collapsed before the length check.
            string t = s.Replace("\r", " ").Replace("\n", " ").Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            // Texts over 160 characters keep their first 160 characters plus an ellipsis. A
            // 200-character message comes out 161 characters long.
            return t.Length <= 160 ? t : t.Substring(0, 160) + "…";
        }

        private string GetDisciplineFromCommandCode(string commandCode)
        {
            // The checks run in this order and the first match wins. "CREATE_BEAMS" and
            // "CREATE_GRIDS" both give structure.
            if (commandCode.Contains("STRUCTURAL") || commandCode.Contains("COLUMN") ||
                commandCode.Contains("BEAM") || commandCode.Contains("FOUNDATION") || commandCode.Contains("GRID"))
                return "DISCIPLINE_STRUCTURE";

            // "CREATE_ELECTRICAL_PANELS" and "PLACE_LIGHTING_FIXTURES" reach this branch. A code
            // that also contained a structural word would have returned structure already.
            if (commandCode.Contains("ELECTRICAL") || commandCode.Contains("LIGHTING") ||
                commandCode.Contains("SWITCH") || commandCode.Contains("PANEL"))
                return "DISCIPLINE_ELECTRICAL";

            if (commandCode.Contains("PLUMBING") || commandCode.Contains("SANITAR"))
                return "DISCIPLINE_PLUMBING";

            // For example, "PLACE_MECHANICAL_EQUIPMENT" lands here.
            if (commandCode.Contains("MECHANICAL") || commandCode.Contains("HVAC") ||
                commandCode.Contains("DIFFUSER"))
                return "DISCIPLINE_MECHANICAL";

            // Anything unmatched, such as "CREATE_WALLS" or "EXPORT_PDF", counts as architecture.
            return "DISCIPLINE_ARCHITECTURE";
        }

        private async Task<bool> ProcessSpecialCommand(string inputLower, AIStateManager aiState)
        {
            // Most checks are exact matches on the whole lowercased input, so extra words stop
            // them from matching.
            if (inputLower == "conjor")
                return await HandleConjorCommand();

            if (inputLower == "set")
                return await HandleSetCommand(aiState);

            if (inputLower == "not")
                return await HandleNotCommand(aiState);

            if (inputLower == "status" || inputLower == "estado")
                return await HandleStatusCommand(aiState);

            if (inputLower == "cache")
                return await HandleCacheCommand();

            if (inputLower == "ratelimit" || inputLower == "limit")
                return await HandleRateLimitCommand();

            // Prefix match: anything after "lang " is passed on as part of the input.
            if (inputLower.StartsWith("lang "))
                return await HandleLanguageCommand(inputLower);

            // The voice-configuration phrases match anywhere in the text, unlike the exact checks
            // around them.
            if (inputLower.Contains("configurar voz") || inputLower.Contains("azure speech") ||
                inputLower.Contains("python voice") || inputLower.Contains("config voz"))
                return await HandleAzureSpeechConfigCommand();

            if (inputLower == "vz")
                return await HandleActivateVoiceCommand();

            if (inputLower == "zv")
                return await HandleDeactivateVoiceCommand();

            // False means no special command matched, so the caller goes on to its other handlers.
            return false;
        }
    }
}
