/*
 * Opens the GridN8 tool window after preparing its data in a fixed order. It checks the service,
 * captures the active document and its title, builds a settings path for this Revit version,
 * offers default settings for that file, and collects model elements from a fixed list of category
 * names. The results go into public static fields, so every run overwrites them, even when the
 * existing window is only brought back to the front. Each preparation step logs and rethrows, and
 * OpenFromUiApp turns directory, permission and other failures into a TaskDialog, a message for
 * Revit and Result.Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Addin.BrickPlacement;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.Models.GridN8;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.GridN8
{
    // ------------------------------------------------------------
    // Código Principal
    // ------------------------------------------------------------

    /// <summary>
    /// Comando principal para la exportación de niveles de documento
    /// Implementa IExternalCommand para integración con Revit
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        #region Propiedades Estáticas

        /// <summary>
        /// Documento activo de Revit
        /// </summary>
        public static Document doc = null;

        /// <summary>
        /// Título del documento
        /// </summary>
        public static string titulo = string.Empty;

        /// <summary>
        /// Ruta del archivo JSON de configuración
        /// </summary>
        public static string jsonPath = string.Empty;

        /// <summary>
        /// Lista de elementos de Revit
        /// </summary>
        public static List<Element> elementos = new List<Element>();

        // ------------------------------------------------------------
        // Ventana ÚNICA en memoria
        // ------------------------------------------------------------
        private static GridN8Window _currentWindow = null;
        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Ejecuta el comando principal
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The busy indicator covers the whole open, including the settings file and element
            // collection. It is released on return and on any exception.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string localMessage;
                // OpenFromUiApp is public, so it can be called with any UIApplication; Execute
                // only adapts its out message to the ref message Revit passes in.
                var result = OpenFromUiApp(commandData.Application, out localMessage);
                // Only a non-empty message replaces Revit's, so on success or cancel the incoming
                // message is left untouched.
                if (!string.IsNullOrEmpty(localMessage))
                    message = localMessage;
                return result;
            }
        }

        /// <summary>
        /// Abre la herramienta desde el UIApplication
        /// </summary>
        /// <param name="uiApp">Aplicación de Revit</param>
        /// <param name="message">Mensaje de salida</param>
        /// <returns>Resultado de la operación</returns>
        public Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            // The service check runs before the try block and before any static field is touched.
            // If the portal still leaves the service inactive, the command returns Cancelled and
            // doc, jsonPath and elementos keep their earlier values.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            try
            {
                // The timed operation is disposed on every way out, including the rethrown
                // exceptions, before the catch clauses below run.
                using (Log2.BeginTimedOperation("Ejecución de comando GridN8"))
                {
                    // 1. Inicializar documento
                    InitializeDocument(uiApp);

                    // 2. Configurar paths
                    ConfigureJsonPath(uiApp);

                    // 3. Inicializar configuración JSON
                    InitializeJsonConfiguration();

                    // 4. Obtener categorías integradas
                    var builtInCategoriesName = GetBuiltInCategories();

                    // 5. Cargar elementos del documento
                    LoadDocumentElements(builtInCategoriesName);

                    // 6. Mostrar interfaz de usuario
                    ShowUserInterface();

                    Log2.Info2("Comando ejecutado exitosamente");
                    return Result.Succeeded;
                }
            }
            catch (DirectoryNotFoundException dirEx)
            {
                // The step methods rethrow with a bare throw, so the original exception type
                // reaches these clauses. Directory and permission errors get dialogs that name
                // jsonPath; anything else goes to the general handler.
                return HandleDirectoryNotFoundException(dirEx, ref message);
            }
            catch (UnauthorizedAccessException accessEx)
            {
                return HandleUnauthorizedAccessException(accessEx, ref message);
            }
            catch (Exception ex)
            {
                return HandleGeneralException(ex, ref message);
            }
        }

        #endregion

        #region Métodos de Inicialización

        /// <summary>
        /// Inicializa el documento de Revit
        /// </summary>
        private void InitializeDocument(UIApplication uiApp)
        {
            try
            {
                // A null uiApp, no active UI document, or a UI document without a Document stops
                // the run here. In that case doc keeps whatever an earlier run stored.
                ArgumentGuard.RequireNotNull(uiApp, "uiApp");

                var uiDoc = uiApp.ActiveUIDocument;
                ArgumentGuard.RequireNotNull(uiDoc, "uiDoc");
                ArgumentGuard.RequireNotNull(uiDoc.Document, "Document");

                doc = uiDoc.Document;
                // Within this class titulo only prefixes log lines, including the element count
                // written by LoadDocumentElements.
                titulo = RevitExtensions.GetTitleWithoutExtension(doc);

                Log2.Info2($" Documento: {titulo}");
            }
            catch (Exception ex)
            {
                Log2.Error3("Error al inicializar documento", ex);
                throw;
            }
        }

        /// <summary>
        /// Configura la ruta del archivo JSON
        /// </summary>
        private void ConfigureJsonPath(UIApplication uiApp)
        {
            try
            {
                // Keeps the first four characters of the Revit version number as the folder name.
                // A shorter string makes Substring throw ArgumentOutOfRangeException, which
                // reaches the general handler.
                string revitVersion = uiApp.Application.VersionNumber.Substring(0, 4);

                // The path sits under the machine-wide common application data folder, with one
                // folder per Revit version, so all users on the machine share one file. Writing
                // there can need elevated rights, which matches the Administrator advice in the
                // handlers below.
                jsonPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Autodesk", "Revit", "Addins", revitVersion,
                    "PrineRa", "GridN8.json");

                Log2.Info2($" Ruta JSON: {jsonPath}");
            }
            catch (Exception ex)
            {
                Log2.Error3("Error al configurar ruta JSON", ex);
                throw;
            }
        }

        /// <summary>
        /// Inicializa la configuración del archivo JSON
        /// </summary>
        private void InitializeJsonConfiguration()
        {
            try
            {
                // The defaults are rebuilt on every run, with category names read from the current
                // document. They are handed to SaveJsonIfMissing with jsonPath, so this step must
                // run after ConfigureJsonPath.
                var defaultConfig = new DataJson
                {
                    Check_OneParameter = "Si",
                    Check_TwoParameter = "No",
                    CB_HV = "Comentarios",
                    CB_H = "Eje Horizontal",
                    CB_V = "Eje Vertical",
                    Columna_Longitud = 30,
                    Formato_SoloEjes = "Si",
                    Categorias = GetDefaultCategoryNames()
                };

                JsonFileHelper.SaveJsonIfMissing(jsonPath, defaultConfig);
                Log2.Info2($" Archivo JSON verificado/creado");
            }
            catch (Exception ex)
            {
                Log2.Error3("Error al inicializar configuración JSON", ex);
                throw;
            }
        }

        /// <summary>
        /// Obtiene los nombres de las categorías por defecto
        /// </summary>
        private static List<string> GetDefaultCategoryNames()
        {
            // Reads the static doc, so it must run after InitializeDocument; the names are
            // whatever the document reports for each category.
            var categoriesList = new List<string>();

            var categories = new[]
            {
                BuiltInCategory.OST_StructuralColumns,    // Pilares estructurales
                BuiltInCategory.OST_StructuralFraming,    // Armazón estructural
                BuiltInCategory.OST_StructuralFoundation, // Cimentación estructural
                BuiltInCategory.OST_Walls,                // Muros
                BuiltInCategory.OST_Floors,               // Suelos
                BuiltInCategory.OST_Columns               // Pilares arquitectónicos
            };

            if (doc != null)
            {
                foreach (BuiltInCategory bic in categories)
                {
                    try
                    {
                        // Each category is looked up on its own, so a failing lookup is logged and
                        // skipped without losing the others.
                        var category = Category.GetCategory(doc, bic);
                        if (category != null && !string.IsNullOrEmpty(category.Name))
                        {
                            // A name is added once even if two categories report it, and the list
                            // keeps the order of the array above.
                            if (!categoriesList.Contains(category.Name))
                                categoriesList.Add(category.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("GridN8", "PushButton.GetDefaultCategoryNames", ex);
                    }
                }
            }

            // When doc is null or no lookup gave a name, a fixed set of Spanish names is used, so
            // Categorias is never empty.
            if (categoriesList.Count == 0)
            {
                categoriesList.AddRange(new[]
                {
                    "Armazón estructural", "Cimentación estructural", "Muros",
                    "Pilares", "Pilares estructurales", "Suelos"
                });
            }

            return categoriesList;
        }

        /// <summary>
        /// Obtiene las categorías BuiltIn disponibles
        /// </summary>
        private List<string> GetBuiltInCategories()
        {
            // Builds a new list of BuiltInCategory member names as strings on each call.
            // LoadDocumentElements requires the list to be non-empty and passes the strings
            // unchanged to ElementExtractor.
            return new List<string>
            {
                "OST_ShaftOpening", "OST_DuctAccessory", "OST_PipeAccessory", "OST_Coupler",
                "OST_VibrationManagement", "OST_DuctInsulations", "OST_PipeInsulations",
                "OST_DuctLinings", "OST_ElectricalFixtures", "OST_PlumbingFixtures",
                "OST_Parking", "OST_Areas", "OST_FabricAreas", "OST_Rebar",
                "OST_MEPAncillaryFraming", "OST_StructuralFraming", "OST_CableTray",
                "OST_StairsRailing", "OST_MEPAnalyticalBus", "OST_Wire",
                "OST_StructuralTendons", "OST_BridgeCables", "OST_FabricationContainment",
                "OST_Roads", "OST_StructuralFoundation", "OST_MEPAnalyticalWaterLoop",
                "OST_ElectricalCircuit", "OST_VerticalCirculation", "OST_DuctCurves",
                "OST_FlexDuctCurves", "OST_StructConnections", "OST_ElectricalLoadSet",
                "OST_MechanicalEquipmentSet", "OST_BridgeAbutments", "OST_Roofs",
                "OST_AudioVisualDevices", "OST_FireAlarmDevices", "OST_CommunicationDevices",
                "OST_MechanicalControlDevices", "OST_DataDevices", "OST_LightingDevices",
                "OST_SecurityDevices", "OST_TelephoneDevices", "OST_DetailComponents",
                "OST_Site", "OST_Entourage", "OST_PlumbingEquipment",
                "OST_FoodServiceEquipment", "OST_ZoneEquipment", "OST_MedicalEquipment",
                "OST_ElectricalEquipment", "OST_SpecialityEquipment", "OST_MechanicalEquipment",
                "OST_Stairs", "OST_BridgeFraming", "OST_TemporaryStructure", "OST_RebarShape",
                "OST_ElectricalPowerSource", "OST_Rooms", "OST_MEPAnalyticalTransferSwitch",
                "OST_ExpansionJoints", "OST_LightingFixtures", "OST_FabricReinforcement",
                "OST_PlaceHolderDucts", "OST_PlaceHolderPipes", "OST_Mass", "OST_Furniture",
                "OST_GenericModel", "OST_CurtainWallMullions", "OST_Casework", "OST_Walls",
                "OST_CurtainWallPanels", "OST_Hardscape", "OST_Parts", "OST_Columns",
                "OST_StructuralColumns", "OST_BridgePiers", "OST_BridgeBearings",
                "OST_FireProtection", "OST_Doors", "OST_Ramps", "OST_FabricationDuctwork",
                "OST_AreaRein", "OST_PathRein", "OST_CurtainGrids",
                "OST_FabricationDuctworkStiffeners", "OST_StructuralStiffener", "OST_Sprinklers",
                "OST_Signage", "OST_SwitchSystem", "OST_MEPAnalyticalAirLoop", "OST_DuctSystem",
                "OST_FurnitureSystems", "OST_CurtaSystem", "OST_PipingSystem",
                "OST_StructuralFramingSystem", "OST_Toposolid", "OST_FabricationHangers",
                "OST_Floors", "OST_BridgeDecks", "OST_Ceilings", "OST_DuctTerminal",
                "OST_NurseCallDevices", "OST_Topography", "OST_CableTrayRun", "OST_ConduitRun",
                "OST_ElectricalAnalyticalTransformer", "OST_PipeCurves",
                "OST_FabricationPipework", "OST_FlexPipeCurves", "OST_Conduit",
                "OST_CableTrayFitting", "OST_DuctFitting", "OST_PipeFitting",
                "OST_ConduitFitting", "OST_Planting", "OST_Windows", "OST_StructuralTruss"
            };
        }

        /// <summary>
        /// Carga los elementos del documento
        /// </summary>
        private void LoadDocumentElements(List<string> builtInCategoriesName)
        {
            try
            {
                // Needs doc from InitializeDocument and a category list with at least one entry.
                ArgumentGuard.RequireNotNull(doc, "doc");
                ArgumentGuard.RequireNotEmpty(builtInCategoriesName, "builtInCategoriesName");

                // Replaces the shared elementos list rather than adding to it, so elements from an
                // earlier run or another document are dropped.
                elementos = ElementExtractor.GetElementsByCategoryNames(doc, builtInCategoriesName);

                Log2.Info2($"{titulo} Elementos recuperados: {elementos.Count}");
            }
            catch (Exception ex)
            {
                Log2.Error3("Error al cargar elementos del documento", ex);
                throw;
            }
        }

        /// <summary>
        /// Muestra la interfaz de usuario
        /// </summary>
        private void ShowUserInterface()
        {
            try
            {
                // Si ya existe una ventana viva, la traemos al frente (NO permitimos múltiples)
                if (_currentWindow != null && _currentWindow.IsLoaded)
                {
                    // An open window is reused: it is activated and restored if minimized, and no
                    // second window is created. The static fields were still refreshed by the
                    // steps before this one.
                    _currentWindow.Activate();
                    if (_currentWindow.WindowState == System.Windows.WindowState.Minimized)
                        _currentWindow.WindowState = System.Windows.WindowState.Normal;

                    Log2.Info2(" Ventana existente reactivada");
                    return;
                }

                // Crear una NUEVA ventana en memoria (no se persiste)
                var window = new GridN8Window();
                // The reference is stored before Show, so any later run finds it. IsLoaded becomes
                // true once WPF has loaded the window.
                _currentWindow = window;

                // Al cerrar, limpiamos la referencia (no guardamos nada en disco)
                window.Closed += (s, e) => _currentWindow = null;

                // Show is modeless, so the command returns Succeeded while the window stays open.
                // The Closed handler clears the static reference, so the next run after closing
                // builds a new window.
                window.Show();
                Log2.Info2(" Interfaz de usuario mostrada");
            }
            catch (Exception ex)
            {
                Log2.Error3("Error al mostrar interfaz de usuario", ex);
                throw;
            }
        }

        #endregion

        #region Manejo de Excepciones

        /// <summary>
        /// Maneja excepciones de directorio no encontrado
        /// </summary>
        private Result HandleDirectoryNotFoundException(DirectoryNotFoundException ex, ref string message)
        {
            // Sets the message for Revit and also shows a modal error TaskDialog that includes
            // jsonPath, then reports Failed.
            message = "Error: No se pudo crear el directorio para el archivo de configuración.\n\n" + ex.Message;
            Log2.Error3("Error de directorio no encontrado", ex);

            TaskDialog td = new TaskDialog("Error - GridN8");
            td.MainInstruction = "No se pudo crear el directorio de configuración";
            td.MainContent = $"Ruta: {jsonPath}\n\nError: {ex.Message}\n\n" +
                            "Intente ejecutar Revit como Administrador.";
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.MainIcon = TaskDialogIcon.TaskDialogIconError;
            td.Show();

            return Result.Failed;
        }

        /// <summary>
        /// Maneja excepciones de acceso no autorizado
        /// </summary>
        private Result HandleUnauthorizedAccessException(UnauthorizedAccessException ex, ref string message)
        {
            // Same pattern as the directory case, but with a warning icon and steps for the user
            // about permissions on jsonPath.
            message = "Error: No tiene permisos para crear archivos en la ubicación especificada.\n\n" + ex.Message;
            Log2.Error3("Error de permisos de acceso", ex);

            TaskDialog td = new TaskDialog("Error de Permisos - GridN8");
            td.MainInstruction = "Permisos insuficientes";
            td.MainContent = $"No se pudo escribir en:\n{jsonPath}\n\n" +
                            "Soluciones:\n" +
                            "1. Ejecute Revit como Administrador\n" +
                            "2. Verifique los permisos de la carpeta";
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            td.Show();

            return Result.Failed;
        }

        /// <summary>
        /// Maneja excepciones generales
        /// </summary>
        private Result HandleGeneralException(Exception ex, ref string message)
        {
            // Logged as Critical rather than Error. The dialog shows the exception type and keeps
            // the stack trace in the expanded section.
            message = "Error inesperado al iniciar GridN8: " + ex.Message;
            Log2.Critical2("Error inesperado en ejecución del comando", ex);

            TaskDialog td = new TaskDialog("Error - GridN8");
            td.MainInstruction = "Ocurrió un error inesperado";
            td.MainContent = $"Mensaje: {ex.Message}\n\nTipo: {ex.GetType().Name}";
            td.ExpandedContent = $"Stack Trace:\n{ex.StackTrace}";
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.MainIcon = TaskDialogIcon.TaskDialogIconError;
            td.Show();

            return Result.Failed;
        }

        #endregion
    }
}
