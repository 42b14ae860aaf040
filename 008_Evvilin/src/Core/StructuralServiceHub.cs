// ============================================================
// Service principal del sistema de inteligencia estructural
// ============================================================

using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    /// <summary>
    /// One hub per process holds a single document service plus helpers built over it; call
    /// Initialize before reading DocumentService or any getter that passes it on, or they throw.
    /// </summary>
    public sealed class StructuralServiceHub : IDisposable
    {
        // ============================================
        // SINGLETON
        // ============================================
        private static StructuralServiceHub _instance;
        /// <summary>
        /// Shared lock object used only by the Instance getter when it first creates the hub.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// The constructor is private, so the Instance property is the only way code outside the
        /// class obtains a hub.
        /// </summary>
        private StructuralServiceHub()
        {
        }

        public static StructuralServiceHub Instance
        {
            get
            {
                // The first check skips the lock once the hub exists; the second check, inside the
                // lock, stops two threads that both saw null from each creating a hub.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new StructuralServiceHub();
                    }
                }
                return _instance;
            }
        }

        // ============================================
        // SERVICIOS INTERNOS
        // ============================================
        private IRevitDocumentService _documentService;
        private IStructuralElementService _elementService;
        private IStructuralValidationService _validationService;
        private IReinforcementAnalysisService _reinforcementService;
        private IBimQualityService _bimQualityService;
        private IReportExportService _reportService;
        private IStructuralCorrectionService _correctionService;

        // ============================================
        // INICIALIZACIÓN
        // ============================================

        /// <summary>
        /// Inicializa el servicio con los datos del comando externo.
        /// </summary>
        public void Initialize(ExternalCommandData commandData)
        {
            // Hands the command's UIApplication to the other overload; commandData itself must not
            // be null.
            Initialize(commandData.Application);
        }

        /// <summary>
        /// Inicializa el servicio con la aplicación Revit.
        /// </summary>
        public void Initialize(UIApplication uiApp)
        {
            FileLogger.WriteInfo("StructuralIntelligenceService.Initialize - Inicio");

            // Limpiar servicios previos
            _elementService = null;
            // Clearing the cached helpers means those built on the previous document service are
            // rebuilt on next read against the new one; the validator and quality helpers are
            // cleared too though they take no document service.
            _validationService = null;
            _reinforcementService = null;
            _bimQualityService = null;
            _reportService = null;
            _correctionService = null;

            // Inicializar DocumentService (punto de acceso central)
            _documentService = new RevitDocumentService();
            // A new document service is created on every call and initialized with uiApp before
            // the log line below reads its project name.
            _documentService.Initialize(uiApp);

            FileLogger.WriteInfo($"StructuralIntelligenceService.Initialize - Servicio listo para documento: {_documentService.NombreProyecto}");
        }

        // ============================================
        // PUNTOS DE ACCESO A SERVICIOS
        // ============================================

        public IRevitDocumentService DocumentService
        {
            get
            {
                // This throws until Initialize has run, and again after Dispose clears the field;
                // every getter that passes DocumentService into a constructor fails the same way.
                if (_documentService == null)
                    throw new InvalidOperationException("Service not initialized. Call Initialize() first.");
                return _documentService;
            }
        }

        public IStructuralElementService ElementService
        {
            get
            {
                // Each helper is created on first read and the same object is returned afterwards
                // until Initialize, Dispose or Reset clears the field.
                if (_elementService == null)
                    _elementService = new StructuralElementService(DocumentService);
                return _elementService;
            }
        }

        public IStructuralValidationService ValidationService
        {
            get
            {
                // The validator is built without the document service, so this getter works even
                // before Initialize.
                if (_validationService == null)
                    _validationService = new StructuralValidator();
                return _validationService;
            }
        }

        public IReinforcementAnalysisService ReinforcementService
        {
            get
            {
                if (_reinforcementService == null)
                    _reinforcementService = new ReinforcementAnalysisService(DocumentService);
                return _reinforcementService;
            }
        }

        public IBimQualityService BimQualityService
        {
            get
            {
                // The quality helper also takes no document service and can be read before
                // Initialize.
                if (_bimQualityService == null)
                    _bimQualityService = new QualityCheckService();
                return _bimQualityService;
            }
        }

        public IReportExportService ReportService
        {
            get
            {
                if (_reportService == null)
                    _reportService = new ReportExportService(DocumentService);
                return _reportService;
            }
        }

        public IStructuralCorrectionService CorrectionService
        {
            get
            {
                // Reading ValidationService here creates the validator if needed, so the
                // correction helper shares the very instance the ValidationService getter returns.
                if (_correctionService == null)
                    _correctionService = new StructuralCorrectionService(DocumentService, ValidationService);
                return _correctionService;
            }
        }

        // ============================================
        // LIMPIEZA
        // ============================================

        private bool _disposed = false;

        public void Dispose()
        {
            // Later calls return at once, so the release log line is written only once per hub.
            if (_disposed) return;

            _disposed = true;

            // Liberar servicios
            _documentService = null;
            // Only the hub's references are dropped here; afterwards DocumentService throws and
            // the other getters build new helpers.
            _elementService = null;
            _validationService = null;
            _reinforcementService = null;
            _bimQualityService = null;
            _reportService = null;
            _correctionService = null;

            FileLogger.WriteInfo("StructuralIntelligenceService - Servicios liberados");
        }

        public static void Reset()
        {
            // Disposes the current hub, if any, and forgets it, so the next Instance read builds a
            // fresh hub that must be initialized again.
            _instance?.Dispose();
            _instance = null;
        }
    }
}
