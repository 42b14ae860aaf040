/*
 * Answers fixed chat commands about the active Revit document by looking up the command text,
 * ignoring case, in a table of callbacks that each build a short text reply. Counts come from
 * FilteredElementCollector queries on the document that is active when the command runs, so
 * replies always reflect the current model. Every reply method checks for an open document first
 * and returns a short fallback text if there is none. The class also holds an AI helper, a code
 * executor and the external event pair it was built with, and it owns a cancellation source that
 * Dispose cancels once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio de integración de IA para Revit - Versión simplificada con Gemini Flash.
    /// </summary>
    public class RevitAIService : IDisposable
    {
        #region Fields
        private readonly AIRevitService _aiService;
        private readonly CodeExecutionService _codeExecutionService;
        private readonly UIApplication _uiApp;
        private readonly RevitExternalEventHandler _eventHandler;
        private readonly ExternalEvent _externalEvent;
        private readonly bool _aiEnabled;
        /// <summary>
        /// Maps each command word to a callback rather than a stored string, so nothing is counted
        /// until that command is actually invoked.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _quickCommands;
        private readonly StructuredLogger _logger;
        /// <summary>
        /// Owned by this instance; Dispose cancels it and then disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        private bool _isDisposed;
        #endregion

        #region Constructor
        /// <summary>
        /// Throws ArgumentNullException if any of the three Revit objects is null, so the reply
        /// methods never need to check _uiApp for null.
        /// </summary>
        public RevitAIService(UIApplication uiApp, RevitExternalEventHandler eventHandler, ExternalEvent externalEvent)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _logger = StructuredLogger.Instance;
            _cts = new CancellationTokenSource();

            // Inicializar servicio de IA simplificado
            _logger.Info("AI enabled with Gemini Flash (único proveedor)");
            // Both constructor arguments are passed as null.
            _aiService = new AIRevitService(null, null);
            // This is the only place _aiEnabled is set, so every AI-dependent text in help,
            // commands and status always takes its enabled branch.
            _aiEnabled = true;

            _codeExecutionService = new CodeExecutionService();
            // Built last, after the fields the callbacks read have been assigned.
            _quickCommands = InitializeQuickCommands();
        }
        #endregion

        #region Quick Commands
        private Dictionary<string, Func<string>> InitializeQuickCommands()
        {
            // The indexer initializer plus OrdinalIgnoreCase means "Muros" and "MUROS" find the
            // same entry, and a repeated key would silently replace the earlier one instead of
            // throwing.
            return new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["version"] = () => "Revit " + _uiApp.Application.VersionNumber,
                ["documento"] = () => GetDocumentName(),
                ["proyecto"] = () => GetProjectInfo(),
                ["niveles"] = () => CountLevels(),
                ["muros"] = () => CountWalls(),
                ["puertas"] = () => CountDoors(),
                ["ventanas"] = () => CountWindows(),
                ["habitaciones"] = () => CountRooms(),
                ["total"] = () => CountAllElements(),
                ["estado"] = () => GetProjectStatus(),
                ["warnings"] = () => CountWarnings(),
                ["ayuda"] = () => GetHelp(),
                ["comandos"] = () => GetAvailableCommands()
            };
        }

        /// <summary>
        /// Returns the active document's Title, or "No document" when no document is open and
        /// ActiveUIDocument is null.
        /// </summary>
        private string GetDocumentName()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            return doc != null ? doc.Title : "No document";
        }

        private string GetProjectInfo()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No active document";

            // PathName can be an empty string, for example when the project has never been saved,
            // which leaves the Path line blank.
            return $"Project: {doc.Title}\nPath: {doc.PathName}\nRevit: {_uiApp.Application.VersionNumber}";
        }

        private string CountLevels()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            var levels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Level));
            // GetElementCount counts inside the collector without materializing a list of Level
            // elements.
            int count = levels.GetElementCount();
            return $"Levels: {count}";
        }

        private string CountWalls()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            // OfClass(Wall) returns only placed walls, because wall types belong to a different
            // class.
            var walls = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Wall));
            int count = walls.GetElementCount();
            return $"Walls: {count}";
        }

        private string CountDoors()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            // Doors, windows and rooms are selected by category, which also matches their types,
            // so WhereElementIsNotElementType is needed to count only placed instances.
            var doors = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType();
            int count = doors.GetElementCount();
            return $"Doors: {count}";
        }

        private string CountWindows()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            var windows = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType();
            int count = windows.GetElementCount();
            return $"Windows: {count}";
        }

        private string CountRooms()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            var rooms = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType();
            int count = rooms.GetElementCount();
            return $"Rooms: {count}";
        }

        /// <summary>
        /// Returns a per-category breakdown rather than a single sum; levels are left out and only
        /// appear in the status text.
        /// </summary>
        private string CountAllElements()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            int walls = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Wall)).GetElementCount();
            int doors = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType().GetElementCount();
            int windows = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType().GetElementCount();
            int rooms = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().GetElementCount();

            return $"Total Elements:\n" +
                   $"Walls: {walls}\n" +
                   $"Doors: {doors}\n" +
                   $"Windows: {windows}\n" +
                   $"Rooms: {rooms}";
        }

        private string GetProjectStatus()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No active document";

            // CountAllElements looks up the active document again, and its multi-line text is
            // embedded here unchanged, so the status reply contains a nested "Total Elements"
            // block.
            return $"Project Status\n" +
                   $"Document: {doc.Title}\n" +
                   $"{CountAllElements()}\n" +
                   $"Levels: {new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level)).GetElementCount()}\n" +
                   $"Warnings: {doc.GetWarnings().Count}";
        }

        private string CountWarnings()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            if (doc == null) return "No document";

            // GetWarnings returns the document's current failure messages, so the count changes as
            // the user edits or resolves warnings.
            var warnings = doc.GetWarnings();
            return $"Warnings: {warnings.Count}";
        }

        private string GetHelp()
        {
            return "Revit AI Assistant\n\n" +
                   "Quick commands:\n" +
                   "- version, documento, proyecto\n" +
                   "- niveles, muros, puertas, ventanas\n" +
                   "- estado, warnings, total\n\n" +
                   (_aiEnabled ? "AI enabled - Use natural language" : "Configure GEMINI_API_KEY for AI");
        }

        private string GetAvailableCommands()
        {
            // Keys are joined with a comma and no space, for example "version,documento,proyecto".
            var commands = string.Join(",", _quickCommands.Keys);
            return $"Available commands:\n{commands}\n\n" +
                   (_aiEnabled ? "+ Unlimited AI commands" : "");
        }
        #endregion

        #region Public Methods
        public bool IsAIEnabled => _aiEnabled;

        /// <summary>
        /// Works without an open document and reports "None", so it can be shown before any project
        /// is loaded.
        /// </summary>
        public string GetStatus()
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            return $"{(_aiEnabled ? "AI ENABLED (Gemini)" : "LOCAL MODE (Quick commands)")}\n" +
                   $"Document: {doc?.Title ?? "None"}\n" +
                   $"Revit: {_uiApp.Application.VersionNumber}\n" +
                   $"Quick commands: {_quickCommands.Count}";
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // Makes repeated calls a no-op, which prevents a second Cancel or Dispose on a
            // CancellationTokenSource that has already been disposed.
            if (_isDisposed) return;

            _cts.Cancel();
            _cts.Dispose();

            _isDisposed = true;
            _logger.Info("RevitAIService disposed");
        }
        #endregion
    }
}
