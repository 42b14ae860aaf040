/*
 * Adds ribbon commands to Navisworks that exchange requests and state with a peer application
 * through BridgeChannel. ExecuteCommand dispatches each command id to a handler, and
 * CanExecuteCommand enables buttons only while a BridgeApp.Revit live state can be read. Each
 * sending handler first checks that live state, builds a BridgeCommand addressed from
 * BridgeApp.Navisworks to BridgeApp.Revit, and reports the outcome in a message box. NavisChoques
 * reads clash tests by reflection and flattens them into ChoqueNavis records. NavisPuente maps
 * Navisworks model items to numeric element ids through a cached index, which serves selection and
 * clash export in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Evvilin.Bridge;

namespace LanviRen.TELVIVIO
{
    /// <summary>
    /// Ribbon inside Navisworks (Plugin + Command must share the same assembly/appid).
    /// The ribbon is declared in EvvilinRibbon.xaml, so we do not need a TabAtCreationAttribute,
    /// which can break the build with newer Navisworks SDKs.
    /// </summary>
    [Plugin("LanviRen", "TELVIVIO",
        DisplayName = "EVVILIN",
        ToolTip = "Puente EVVILIN entre Revit y Navisworks")]
    [RibbonLayout("EvvilinRibbon.xaml")]
    [RibbonTab("ID_EvvilinTab", DisplayName = "EVVILIN")]
    [Command("ID_EvvilinRefresh", DisplayName = "Actualizar desde Revit",
        ToolTip = "Consulta el estado actual del modelo de Revit")]
    [Command("ID_EvvilinLiveOn", DisplayName = "Reanudar LiveSync",
        ToolTip = "Reanuda el envío continuo de cambios desde Revit")]
    [Command("ID_EvvilinLiveOff", DisplayName = "Pausar LiveSync",
        ToolTip = "Pausa el envío continuo para que el equipo no se ralentice")]
    [Command("ID_EvvilinExport", DisplayName = "Exportar NWC desde Revit",
        ToolTip = "Pide a Revit regenerar el archivo de coordinación NWC")]
    [Command("ID_EvvilinStatus", DisplayName = "Panel EVVILIN",
        ToolTip = "Muestra el estado del puente y la actividad reciente")]
    [Command("ID_EvvilinShowRevit", DisplayName = "Mostrar en Revit",
        ToolTip = "Selecciona y enfoca en Revit los elementos elegidos aquí")]
    [Command("ID_EvvilinVista", DisplayName = "Vista en Revit",
        ToolTip = "Crea en Revit una vista 3D con la cámara actual; con elementos seleccionados, también su caja de sección")]
    [Command("ID_EvvilinClashes", DisplayName = "Choques a Revit",
        ToolTip = "Envía a Revit los choques del Clash Detective para resolverlos allí, elemento por elemento")]
    [Command("ID_EvvilinSelSync", DisplayName = "Selección compartida", CanToggle = true,
        ToolTip = "Lo que se selecciona aquí se selecciona en Revit y al revés")]
    public class EvvilinRibbonPlugin : CommandHandlerPlugin
    {
        // Routes a ribbon command id to its handler and always returns 0. Any exception thrown by
        // a handler is caught here and shown as an error box, so a failed command never propagates
        // into the host. Unknown ids fall through the switch and do nothing.
        public override int ExecuteCommand(string commandId, params string[] parameters)
        {
            try
            {
                switch (commandId)
                {
                    // Refresh and Status both show the same status dialog.
                    case "ID_EvvilinRefresh":
                        ShowRevitStatus();
                        break;
                    case "ID_EvvilinLiveOn":
                        SendToRevit(BridgeVerb.EnableLiveSync, "Se pidió a Revit reanudar el LiveSync.");
                        break;
                    case "ID_EvvilinLiveOff":
                        SendToRevit(BridgeVerb.DisableLiveSync,
                            "Se pidió a Revit pausar el LiveSync. Los cambios quedarán en cola.");
                        break;
                    case "ID_EvvilinExport":
                        SendToRevit(BridgeVerb.ExportCoordination, "Se pidió a Revit regenerar el NWC de coordinación.");
                        break;
                    case "ID_EvvilinStatus":
                        ShowRevitStatus();
                        break;
                    case "ID_EvvilinShowRevit":
                        MostrarEnRevit();
                        break;
                    case "ID_EvvilinClashes":
                        EnviarChoques();
                        break;
                    case "ID_EvvilinVista":
                        EnviarVista();
                        break;
                    // Flips the shared-selection flag only; the ribbon then picks up the new
                    // checked state and caption from CanExecuteCommand.
                    case "ID_EvvilinSelSync":
                        NavisPuente.SeleccionCompartida = !NavisPuente.SeleccionCompartida;
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("EVVILIN: " + ex.Message, "EVVILIN Bridge",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return 0;
        }

        // Runs whenever the host refreshes the ribbon, so the live-state read below happens on
        // each refresh.
        public override CommandState CanExecuteCommand(string commandId)
        {
            // Status and Refresh stay enabled even when no peer state exists, so the user can
            // still open the dialog that explains the peer is unavailable.
            if (commandId == "ID_EvvilinStatus" || commandId == "ID_EvvilinRefresh")
            {
                return new CommandState(true);
            }

            // The toggle is always enabled; its checked mark and caption both mirror
            // NavisPuente.SeleccionCompartida, so a press is visible on the next refresh.
            if (commandId == "ID_EvvilinSelSync")
            {
                return new CommandState(true) { IsChecked = NavisPuente.SeleccionCompartida, OverrideDisplayName = NavisPuente.SeleccionCompartida ? "Selección compartida: sí" : "Selección compartida: no" };
            }

            // Every other command needs a peer, and a null live state means there is none.
            var hasRevit = BridgeChannel.ReadLiveState(BridgeApp.Revit) != null;
            return new CommandState(hasRevit);
        }

        // Makes sure the channel folders exist and publishes this host's own state before reading
        // the peer's, so the peer can see this plugin even when the user only asked for status.
        private void ShowRevitStatus()
        {
            BridgeChannel.EnsureFolders();
            PublishOwnState();

            var state = BridgeChannel.ReadLiveState(BridgeApp.Revit);
            if (state == null)
            {
                MessageBox.Show(
                    "Revit no está disponible.\n\nAbra Revit con un proyecto y ejecute el puente EVVILIN (pestaña Evvilin) para habilitar la sincronización.",
                    "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // An unsaved peer model has an empty path and is shown as "(sin guardar)"; otherwise
            // only the file name is shown, e.g. a path ending in "Torre.rvt" shows "Torre.rvt".
            var model = string.IsNullOrWhiteSpace(state.ModelPath) ? "(sin guardar)" : Path.GetFileName(state.ModelPath);
            MessageBox.Show(
                $"Revit {state.HostVersion}\n\nModelo:      {model}\nTiempo real: {(state.LiveSyncPara(BridgeApp.Navisworks) ? "Activo" : "En pausa")}\n" +
                $"Pendientes:  {state.PendingChanges}\n" +
                $"Vinculados:  {state.MappedElements}\n" +
                $"Actualizado: {state.UpdatedUtc.ToLocalTime():HH:mm:ss}",
                "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        // Sends the ids of the current selection with focus requested. A return of 0 means no
        // selected item, or any of its ancestors, carried a positive element id, so nothing was
        // sent.
        private static void MostrarEnRevit()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || BridgeChannel.ReadLiveState(BridgeApp.Revit) == null)
            {
                MessageBox.Show("Revit no está disponible en este momento.", "EVVILIN Bridge",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (NavisPuente.EnviarSeleccionARevit(doc, enfocar: true) == 0)
            {
                MessageBox.Show(
                    "Seleccione elementos que vengan de Revit (exportados con Element ID).",
                    "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Crea en Revit una vista 3D con la cámara actual y, si hay elementos
        /// seleccionados, su envolvente como caja de sección.
        /// </summary>
        private static void EnviarVista()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || BridgeChannel.ReadLiveState(BridgeApp.Revit) == null)
            {
                MessageBox.Show("Revit no está disponible en este momento.", "EVVILIN Bridge",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Metros para Revit.
            var viewpoint = doc.CurrentViewpoint.Value;
            // Factor from document units to metres. If the conversion throws, it stays 1.0, which
            // treats the model units as metres. Example: for a model in millimetres the factor is
            // 0.001, so a camera X of 12500 becomes 12.5.
            var aMetros = 1.0;
            try
            {
                aMetros = UnitConversion.ScaleFactor(doc.Units, Autodesk.Navisworks.Api.Units.Meters);
            }
            catch
            {
            }

            // The view name defaults to "Navisworks" and is replaced only by a non-blank display
            // name of the current saved viewpoint.
            var nombre = "Navisworks";
            try
            {
                var vistaGuardada = doc.SavedViewpoints.CurrentSavedViewpoint;
                if (vistaGuardada != null && !string.IsNullOrWhiteSpace(vistaGuardada.DisplayName))
                {
                    nombre = vistaGuardada.DisplayName;
                }
            }
            catch
            {
            }

            // Commas and pipes are replaced by spaces, e.g. "Nivel 1,Norte|A" becomes "Nivel 1
            // Norte A".
            nombre = nombre.Replace(',', ' ').Replace('|', ' ');
            var pos = viewpoint.Position;
            var rot = viewpoint.Rotation;
            // Focal distance stays 0 when the viewpoint has none or reading it fails; otherwise it
            // is scaled to metres like the position.
            var distFocal = 0.0;
            try
            {
                if (viewpoint.HasFocalDistance)
                {
                    distFocal = viewpoint.FocalDistance * aMetros;
                }
            }
            catch
            {
            }

            // Position is scaled to metres but the four rotation components are passed unscaled,
            // since a rotation carries no length units. The boolean is true only for a perspective
            // projection.
            var vista = VistaNavis.DesdeCamara(
                nombre,
                pos.X * aMetros, pos.Y * aMetros, pos.Z * aMetros,
                rot.A, rot.B, rot.C, rot.D,
                viewpoint.Projection == ViewpointProjection.Perspective, distFocal);

            // Caja de sección: la envolvente de los elementos seleccionados.
            try
            {
                // The section box is the bounding box of the whole selection, scaled to metres.
                // With no selection, or an empty box, CajaMin and CajaMax stay unset and the view
                // is sent without a box. Any failure here is swallowed, so the view is still sent.
                var selection = doc.CurrentSelection.SelectedItems;
                if (selection != null && selection.Count > 0)
                {
                    var caja = selection.BoundingBox();
                    if (caja != null && !caja.IsEmpty)
                    {
                        vista.CajaMin = new[] { caja.Min.X * aMetros, caja.Min.Y * aMetros, caja.Min.Z * aMetros };
                        vista.CajaMax = new[] { caja.Max.X * aMetros, caja.Max.Y * aMetros, caja.Max.Z * aMetros };
                    }
                }
            }
            catch
            {
            }

            var command = new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = BridgeApp.Navisworks,
                Verb = BridgeVerb.ImportResults,
            };

            // Copies every key produced by APayload into the command's payload; a key that is
            // already present is overwritten.
            foreach (var par in vista.APayload())
            {
                command.Payload[par.Key] = par.Value;
            }

            // An empty or null id from Send means the command did not reach the channel. The
            // success text mentions the section box only when CajaMin was set above.
            var id = BridgeChannel.Send(command);
            MessageBox.Show(
                string.IsNullOrEmpty(id)
                    ? "No se pudo enviar la vista al canal."
                    : $"Vista «{nombre}» enviada a Revit" + (vista.CajaMin != null ? " con la caja de sección de lo seleccionado." : "."),
                "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        // Guards run in order: an active document and a peer must exist, then the clash component
        // must load. Only after that are clashes read and sent.
        private static void EnviarChoques()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null || BridgeChannel.ReadLiveState(BridgeApp.Revit) == null)
            {
                MessageBox.Show("Revit no está disponible en este momento.", "EVVILIN Bridge",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!NavisChoques.Disponible(doc))
            {
                MessageBox.Show(
                    "Este Navisworks no tiene Clash Detective (se necesita Navisworks Manage).",
                    "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // The count encodes three outcomes: negative when saving or sending failed, 0 when no
            // unresolved clash has two resolvable element ids, otherwise the number sent.
            // sinIdRevit counts unresolved clashes skipped because one of their items lacks an id,
            // and it is reported only alongside a positive count.
            var enviados = NavisChoques.EnviarARevit(doc, out var sinIdRevit);
            MessageBox.Show(
                enviados < 0
                    ? "No se pudo dejar la lista de choques en el canal."
                    : enviados == 0
                        ? "No hay choques vigentes entre elementos de Revit. Ejecute las pruebas en Clash Detective."
                        : $"{enviados} choques enviados a Revit (pestaña Choques de la ventana Revit ↔ Navisworks)." +
                          (sinIdRevit > 0 ? $"\n\n{sinIdRevit} choques no se enviaron porque sus elementos no vienen de Revit." : ""),
                "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        // Sends a verb with no payload, except for ExportCoordination. Folders are ensured before
        // the live-state read so the channel paths exist for both the read and the send.
        private void SendToRevit(BridgeVerb verb, string okMessage)
        {
            BridgeChannel.EnsureFolders();
            var hasRevit = BridgeChannel.ReadLiveState(BridgeApp.Revit) != null;
            if (!hasRevit)
            {
                MessageBox.Show("Revit no está disponible en este momento.", "EVVILIN Bridge",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var command = new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = BridgeApp.Navisworks,
                Verb = verb,
            };

            // The output folder is added only for exports, and only when the open document has
            // been saved, so an export from an unsaved document carries no outputFolder key.
            if (verb == BridgeVerb.ExportCoordination)
            {
                var folder = CurrentModelFolder();
                if (!string.IsNullOrEmpty(folder))
                {
                    command.Payload["outputFolder"] = folder;
                }
            }

            var id = BridgeChannel.Send(command);
            MessageBox.Show(string.IsNullOrEmpty(id) ? "No se pudo enviar la orden al canal." : okMessage,
                "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        // Returns the folder of the active document's file, or an empty string when there is no
        // document, no file name, or any error. Callers treat empty as "no folder".
        private static string CurrentModelFolder()
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null || string.IsNullOrEmpty(doc.FileName))
                {
                    return string.Empty;
                }

                return Path.GetDirectoryName(doc.FileName) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Announces this host on the channel with its product name, process id and model path.
        // Failures are swallowed so a status request still goes on to read the peer.
        private static void PublishOwnState()
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                BridgeChannel.PublishState(new BridgeHostState
                {
                    App = BridgeApp.Navisworks,
                    HostVersion = Autodesk.Navisworks.Api.Application.Version?.RuntimeProductName ?? string.Empty,
                    ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                    ModelPath = doc?.FileName ?? string.Empty,
                    StatusText = "Complemento cargado",
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Lee el Clash Detective del documento activo por reflexión (así el Bridge arranca
    /// también en ediciones de Navisworks sin Clash y el SDK no se ata a su versión).
    /// </summary>
    internal static class NavisChoques
    {
        /// <summary>
        /// Cached GetClash method found by reflection; it stays null when the clash component
        /// cannot be found.
        /// </summary>
        private static System.Reflection.MethodInfo _getClash;
        /// <summary>
        /// Set before the lookup starts, so the lookup runs once per process; if it fails,
        /// _getClash stays null and the lookup is not repeated.
        /// </summary>
        private static bool _buscado;

        /// <summary>
        /// Huella del conjunto de pruebas: cambia cuando cambian sus nombres, estados,
        /// última ejecución o número de resultados de primer nivel.
        /// </summary>
        public static string Firma(Autodesk.Navisworks.Api.Document doc)
        {
            // Each test adds one segment "name|status|last run|child count;", so two tests give
            // two segments, and any change to those values changes the string.
            var firma = new System.Text.StringBuilder();
            foreach (var prueba in Pruebas(doc))
            {
                firma.Append(Prop(prueba, "DisplayName")).Append('|')
                    .Append(Prop(prueba, "Status")).Append('|')
                    .Append(Prop(prueba, "LastRun")).Append('|')
                    .Append(Hijos(prueba).Count()).Append(';');
            }

            return firma.ToString();
        }

        /// <summary>
        /// Todos los choques vigentes cuyos dos elementos vienen de Revit.
        /// Los que llevan solo elementos propios de Navisworks se cuentan aparte.
        /// </summary>
        public static System.Collections.Generic.List<ChoqueNavis> Leer(Autodesk.Navisworks.Api.Document doc, out int sinIdRevit)
        {
            // Example trace: a test with three results, one Resolved, one whose second item has no
            // id, and one valid, returns one record and sets sinIdRevit to 1.
            sinIdRevit = 0;
            var resultado = new System.Collections.Generic.List<ChoqueNavis>();
            var aMetros = 1.0;
            try
            {
                aMetros = Autodesk.Navisworks.Api.UnitConversion.ScaleFactor(doc.Units, Autodesk.Navisworks.Api.Units.Meters);
            }
            catch
            {
            }

            foreach (var prueba in Pruebas(doc))
            {
                var nombrePrueba = Prop(prueba, "DisplayName");
                // Resultados flattens nested result groups, so the clashes inside groups are
                // included too.
                foreach (var choque in Resultados(prueba))
                {
                    var status = Prop(choque, "Status");
                    // Resolved results are skipped without being counted; any other status,
                    // including empty, is kept.
                    if (string.Equals(status, "Resolved", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Each clash item is resolved through its ancestors, so a geometry node under
                    // an element still yields that element's id. A missing item, or one of another
                    // type, gives 0.
                    var idA = IdRevit(Valor(choque, "Item1") as ModelItem);
                    var idB = IdRevit(Valor(choque, "Item2") as ModelItem);
                    if (idA <= 0 || idB <= 0)
                    {
                        sinIdRevit++;
                        continue;
                    }

                    var distancia = 0.0;
                    try
                    {
                        // Distance is converted with the invariant culture and scaled to metres. A
                        // missing or non-numeric value throws, is caught, and leaves 0.
                        distancia = Convert.ToDouble(Valor(choque, "Distance"), System.Globalization.CultureInfo.InvariantCulture) * aMetros;
                    }
                    catch
                    {
                    }

                    resultado.Add(new ChoqueNavis
                    {
                        Prueba = nombrePrueba,
                        Nombre = Prop(choque, "DisplayName"),
                        Estado = status,
                        DistanciaM = distancia,
                        IdA = idA,
                        IdB = idB,
                        Guid = Prop(choque, "Guid"),
                    });
                }
            }

            return resultado;
        }

        /// <summary>Envía la lista a Revit por el canal. Devuelve el número enviado (-1 si no pudo).</summary>
        public static int EnviarARevit(Autodesk.Navisworks.Api.Document doc, out int sinIdRevit)
        {
            // Reads the clashes, saves them with ClashPayload, and sends only the saved path plus
            // kind "clashes". A zero-clash list is still saved and sent, and then 0 is returned.
            var choques = Leer(doc, out sinIdRevit);
            var ruta = ClashPayload.Save(choques);
            if (string.IsNullOrEmpty(ruta))
            {
                return -1;
            }

            var id = BridgeChannel.Send(new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = BridgeApp.Navisworks,
                Verb = BridgeVerb.ImportResults,
                Payload = { ["resultsPath"] = ruta, ["kind"] = "clashes" },
            });

            // Returns -1 if the save gave no path or the send gave no id, otherwise the number of
            // records in the saved list.
            return string.IsNullOrEmpty(id) ? -1 : choques.Count;
        }

        /// <summary>
        /// El SDK de choques es un ensamblado aparte (Autodesk.Navisworks.Clash.dll)
        /// que el complemento no siempre carga: se busca por reflexión y, si no está,
        /// el Bridge funciona igual salvo este envío.
        /// </summary>
        public static bool Disponible(Autodesk.Navisworks.Api.Document doc)
        {
            // True only when GetClash could be found and returned a non-null object for this
            // document.
            return DocumentoClash(doc) != null;
        }

        /// <summary>
        /// El Clash Detective vive en Autodesk.Navisworks.Clash.dll, un ensamblado aparte
        /// que el complemento no siempre carga: por reflexión (opcional, o el complemento no arranca).
        /// </summary>
        private static object DocumentoClash(Autodesk.Navisworks.Api.Document doc)
        {
            try
            {
                if (!_buscado)
                {
                    _buscado = true;
                    // Prefers an already loaded copy of the assembly and only then tries to load
                    // it by name. A load failure leaves ensamblado null, so the later steps yield
                    // null instead of throwing.
                    var ensamblado = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Autodesk.Navisworks.Clash");
                    if (ensamblado == null)
                    {
                        try
                        {
                            ensamblado = System.Reflection.Assembly.Load("Autodesk.Navisworks.Clash");
                        }
                        catch
                        {
                        }
                    }

                    var tipo = ensamblado?.GetType("Autodesk.Navisworks.Api.Clash.DocumentExtensions");
                    // Looks for the public static GetClash that takes exactly one Document.
                    _getClash = tipo?.GetMethod(
                        "GetClash",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null,
                        new[] { typeof(Autodesk.Navisworks.Api.Document) },
                        null);
                }

                // Called on each use with the current document; an exception from the invoke is
                // caught and gives null.
                return _getClash?.Invoke(null, new object[] { doc });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks clash object, then TestsData, then Tests. A null at any step gives an empty
        /// sequence, so callers loop zero times when the clash component is absent.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<object> Pruebas(Autodesk.Navisworks.Api.Document doc)
        {
            var clash = DocumentoClash(doc);
            var datos = clash == null ? null : Valor(clash, "TestsData");
            return Enumerar(datos == null ? null : Valor(datos, "Tests"));
        }

        private static System.Collections.Generic.IEnumerable<object> Hijos(object item)
        {
            return Enumerar(Valor(item, "Children"));
        }

        /// <summary>
        /// Recurses by runtime type name: ClashResult items are yielded, ClashResultGroup items are
        /// opened, and every other child type is ignored.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<object> Resultados(object nodo)
        {
            foreach (var hijo in Hijos(nodo))
            {
                var tipo = hijo.GetType().Name;
                if (tipo == "ClashResult")
                {
                    yield return hijo;
                }
                else if (tipo == "ClashResultGroup")
                {
                    foreach (var dentro in Resultados(hijo))
                    {
                        yield return dentro;
                    }
                }
            }
        }

        /// <summary>
        /// Anything null or not enumerable gives an empty sequence, and null elements are dropped,
        /// so callers never see a null item.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<object> Enumerar(object coleccion)
        {
            if (coleccion is System.Collections.IEnumerable lista)
            {
                foreach (var elemento in lista)
                {
                    if (elemento != null)
                    {
                        yield return elemento;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a public instance property by name. A missing property or a throwing getter both
        /// return null.
        /// </summary>
        private static object Valor(object obj, string propiedad)
        {
            try
            {
                return obj.GetType().GetProperty(propiedad, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(obj, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Text form of a property using the invariant culture; a missing value becomes an empty
        /// string.
        /// </summary>
        private static string Prop(object obj, string propiedad)
        {
            return Convert.ToString(Valor(obj, propiedad), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>Id de Revit de un ModelItem, aunque el elemento seleccionado sea una geometría hija.</summary>
        private static long IdRevit(Autodesk.Navisworks.Api.ModelItem item)
        {
            return item == null ? 0L : NavisPuente.IdDe(item);
        }
    }

    /// <summary>
    /// Puente con la selección de Navisworks: enviar a Revit lo seleccionado y resaltar
    /// aquí lo que se pida. Identifica cada elemento por el Element ID de Revit que el exportador
    /// mete en los NWC (categoría LcRevitId).
    /// Si faltara esa categoría se usa el Element ID que Navisworks vuelca de Revit.
    /// </summary>
    internal static class NavisPuente
    {
        /// <summary>
        /// Category and internal property names searched first for the element id.
        /// </summary>
        private const string Categoria = "LcRevitId";
        private const string Propiedad = "LcOaNat64AttributeValue";

        /// <summary>
        /// Maps an element id to every model item carrying it, since several items can share one
        /// id.
        /// </summary>
        private static System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<Autodesk.Navisworks.Api.ModelItem>> _indice;
        private static Autodesk.Navisworks.Api.Document _documentoIndice;
        /// <summary>
        /// Starts at -1 so it can never match a real model count, which forces the first build.
        /// </summary>
        private static int _modelosIndice = -1;

        /// <summary>Cuando es cierto, lo seleccionado aquí se resalta también en Revit.</summary>
        public static bool SeleccionCompartida { get; set; } = true;

        /// <summary>
        /// Ids que Revit pidió seleccionar aquí la última vez.
        /// </summary>
        public static System.Collections.Generic.HashSet<long> RecibidaDeRevit { get; private set; } = new System.Collections.Generic.HashSet<long>();

        /// <summary>
        /// Drops the cached index so the next lookup rebuilds it, even when the document and model
        /// count are unchanged.
        /// </summary>
        public static void Invalidar()
        {
            _indice = null;
        }

        /// <summary>
        /// Reuses the cached index only for the same document object with the same number of
        /// models; any other change to the models goes unnoticed until Invalidar is called.
        /// </summary>
        private static System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<Autodesk.Navisworks.Api.ModelItem>> Indice(Autodesk.Navisworks.Api.Document doc)
        {
            var modelos = doc.Models.Count;
            if (_indice != null && ReferenceEquals(doc, _documentoIndice) && modelos == _modelosIndice)
            {
                return _indice;
            }

            var nuevo = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<Autodesk.Navisworks.Api.ModelItem>>();
            foreach (var item in Buscar(doc, true))
            {
                Agregar(nuevo, item);
            }

            // The display-name search runs only when the internal-name search produced no usable
            // id, so the two sources are never mixed in one index.
            if (nuevo.Count == 0)
            {
                foreach (var item in Buscar(doc, false))
                {
                    Agregar(nuevo, item);
                }
            }

            _indice = nuevo;
            _documentoIndice = doc;
            _modelosIndice = modelos;
            return nuevo;
        }

        /// <summary>
        /// Searches the whole document for items that have the chosen property. A failing search
        /// returns an empty collection, which lets Indice fall back or end with an empty index.
        /// </summary>
        private static Autodesk.Navisworks.Api.ModelItemCollection Buscar(Autodesk.Navisworks.Api.Document doc, bool porNombreInterno)
        {
            var busqueda = new Autodesk.Navisworks.Api.Search();
            busqueda.Selection.SelectAll();
            busqueda.SearchConditions.Add(porNombreInterno
                ? Autodesk.Navisworks.Api.SearchCondition.HasPropertyByName(Categoria, Propiedad)
                : Autodesk.Navisworks.Api.SearchCondition.HasPropertyByDisplayName("Element ID", "Value"));
            try
            {
                return busqueda.FindAll(doc, false);
            }
            catch
            {
                return new Autodesk.Navisworks.Api.ModelItemCollection();
            }
        }

        /// <summary>
        /// Items without a positive id are skipped; an id seen again appends to its existing list.
        /// </summary>
        private static void Agregar(System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<Autodesk.Navisworks.Api.ModelItem>> indice, Autodesk.Navisworks.Api.ModelItem item)
        {
            var id = IdPropio(item);
            if (id <= 0)
            {
                return;
            }

            if (!indice.TryGetValue(id, out var lista))
            {
                indice[id] = lista = new System.Collections.Generic.List<Autodesk.Navisworks.Api.ModelItem>();
            }

            lista.Add(item);
        }

        /// <summary>
        /// Reads the id from the internal property, or else from the "Element ID" display property,
        /// and keeps only its digit characters. Example: "12,345" becomes "12345", then 12345. No
        /// digits, or a number too large for a long, makes the parse fail and gives 0.
        /// </summary>
        private static long IdPropio(Autodesk.Navisworks.Api.ModelItem item)
        {
            try
            {
                var dato = item.PropertyCategories.FindPropertyByName(Categoria, Propiedad)
                    ?? item.PropertyCategories.FindPropertyByDisplayName("Element ID", "Value");
                if (dato == null)
                {
                    return 0;
                }

                var digitos = new string(dato.Value.ToDisplayString().Where(char.IsDigit).ToArray());
                return long.TryParse(digitos, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id)
                    ? id
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Walks from the item up through its ancestors and returns the first positive id, so a
        /// nested geometry node resolves to the nearest tagged ancestor. It returns 0 when no level
        /// has one.
        /// </summary>
        internal static long IdDe(Autodesk.Navisworks.Api.ModelItem item)
        {
            foreach (var actual in item.AncestorsAndSelf)
            {
                var id = IdPropio(actual);
                if (id > 0)
                {
                    return id;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns distinct ids in selection order; items without an id are skipped, and any
        /// failure keeps the ids gathered so far.
        /// </summary>
        public static System.Collections.Generic.List<long> IdsSeleccionados(Autodesk.Navisworks.Api.Document doc)
        {
            var ids = new System.Collections.Generic.List<long>();
            try
            {
                foreach (var item in doc.CurrentSelection.SelectedItems)
                {
                    var id = IdDe(item);
                    if (id > 0 && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch
            {
            }

            return ids;
        }

        /// <summary>Selecciona (y opcionalmente enfoca) los elementos pedidos. Devuelve cuántos se encontraron.</summary>
        public static int Seleccionar(Autodesk.Navisworks.Api.Document doc, System.Collections.Generic.IEnumerable<long> ids, bool enfocar)
        {
            // The ids are materialised once because they are used three times. RecibidaDeRevit
            // holds only the requested ids found here, the ones the selection will show.
            var lista = ids.ToList();

            var indice = Indice(doc);
            RecibidaDeRevit = new System.Collections.Generic.HashSet<long>(lista.Where(indice.ContainsKey));
            var encontrados = new Autodesk.Navisworks.Api.ModelItemCollection();
            foreach (var id in lista)
            {
                if (indice.TryGetValue(id, out var items))
                {
                    foreach (var item in items)
                    {
                        encontrados.Add(item);
                    }
                }
            }

            // Replaces the current selection even when nothing matched, which leaves the selection
            // empty.
            doc.CurrentSelection.CopyFrom(encontrados);
            if (enfocar && encontrados.Count > 0)
            {
                try
                {
                    doc.ActiveView.FocusOnCurrentSelection();
                }
                catch
                {
                }
            }

            // Counts requested ids present in the index, not selected items. Example: ids 10, 20
            // and 30, where 10 maps to two items and 30 to one, select three items and return 2.
            return lista.Count(id => indice.ContainsKey(id));
        }

        /// <summary>Devuelve los elementos de Navisworks que corresponden a esos ids (para vistas, secciones, etc.).</summary>
        public static Autodesk.Navisworks.Api.ModelItemCollection ItemsDe(Autodesk.Navisworks.Api.Document doc, System.Collections.Generic.IEnumerable<long> ids)
        {
            var indice = Indice(doc);
            var coleccion = new Autodesk.Navisworks.Api.ModelItemCollection();
            foreach (var id in ids)
            {
                if (indice.TryGetValue(id, out var items))
                {
                    foreach (var item in items)
                    {
                        coleccion.Add(item);
                    }
                }
            }

            return coleccion;
        }

        /// <summary>Manda a Revit lo seleccionado aquí para que lo resalte. Devuelve cuántos ids se enviaron.</summary>
        public static int EnviarSeleccionARevit(Autodesk.Navisworks.Api.Document doc, bool enfocar)
        {
            // With no id in the selection nothing is sent and 0 is returned, which MostrarEnRevit
            // uses to show its hint.
            var ids = IdsSeleccionados(doc);
            if (ids.Count == 0)
            {
                return 0;
            }

            // Ids travel as one comma-joined string, e.g. "101,202", and mode is "focus" or
            // "select". The id returned by Send is not checked, so the count below is returned
            // even if sending failed.
            BridgeChannel.Send(new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = BridgeApp.Navisworks,
                Verb = BridgeVerb.SelectElements,
                Payload =
                {
                    ["elementIds"] = string.Join(",", ids),
                    ["mode"] = enfocar ? "focus" : "select",
                },
            });

            return ids.Count;
        }
    }
}
