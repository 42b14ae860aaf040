/*
 * External event handler of the contracts window (Commands.Contratos opens it with the window and
 * disposes it when the window closes). RequestDetection and RequestGenerate queue one request and
 * raise the event; Execute runs in Revit's API context: a detection measures the model with
 * ContractModelBuilder and reports it, with the project information, through Detected; a
 * generation builds the ContractDocument with ContractBuilder, writes it as PDF and reports the
 * path (or the error) through Completed.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Diagnostics2;
using Finishes;
using MelmeBex.Models.Contratos;

namespace ContractDocuments
{
    public sealed class ContractSource : IExternalEventHandler, IDisposable
    {
        private readonly object _lock = new object();
        private ExternalEvent? _event;
        private bool _detectar;
        private ContratoResolved? _generar;

        public event Action<ContratoModelData, ProjectInfo2?>? Detected;
        public event Action<OperationResult>? Completed;

        public void Initialize()
        {
            if (_event == null) _event = ExternalEvent.Create(this);
        }

        public void RequestDetection()
        {
            lock (_lock) _detectar = true;
            _event?.Raise();
        }

        public void RequestGenerate(ContratoResolved resuelto)
        {
            lock (_lock) _generar = resuelto ?? throw new ArgumentNullException(nameof(resuelto));
            _event?.Raise();
        }

        public void Execute(UIApplication app)
        {
            bool detectar;
            ContratoResolved? generar;
            lock (_lock)
            {
                detectar = _detectar; _detectar = false;
                generar = _generar; _generar = null;
            }
            var doc = app?.ActiveUIDocument?.Document;

            if (detectar && doc != null)
            {
                try
                {
                    var data = new ContractModelBuilder().BuildContractModel(doc);
                    var pi = doc.ProjectInformation;
                    var info = pi == null ? null : new ProjectInfo2 { NombreObra = pi.Name ?? "", Propietario = pi.ClientName ?? "", Direccion = pi.Address ?? "" };
                    Detected?.Invoke(data, info);
                }
                catch (Exception ex) { ErrorLogger.LogException("Contratos", "ContractSource.Detect", ex); }
            }

            if (generar != null) Completed?.Invoke(Generate(generar));
        }

        /// <summary>
        /// Builds and writes the contract; without a path it goes to Documents under the work's
        /// name. A file that can't be replaced (open in a viewer) fails with REMOVE_FILE.
        /// </summary>
        public static OperationResult Generate(ContratoResolved resuelto)
        {
            try
            {
                var ruta = resuelto.Config.OutputPath;
                if (string.IsNullOrWhiteSpace(ruta))
                {
                    var nombre = string.IsNullOrWhiteSpace(resuelto.Datos.NombreObra) ? "Contrato" : "Contrato_" + resuelto.Datos.NombreObra.Trim();
                    nombre = new string(nombre.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                    ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), nombre + ".pdf");
                }
                if (File.Exists(ruta))
                {
                    try { File.Delete(ruta); }
                    catch (IOException) { return OperationResult.Fail("REMOVE_FILE"); }
                    catch (UnauthorizedAccessException) { return OperationResult.Fail("REMOVE_FILE"); }
                }
                var documento = new ContractBuilder().Build(resuelto);
                ContractPdfRenderer.Render(documento, ruta!);
                return OperationResult.Ok(ruta!);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Contratos", "ContractSource.Generate", ex);
                return OperationResult.Fail(ex.Message);
            }
        }

        public string GetName() => "Contratos";

        public void Dispose()
        {
            _event?.Dispose();
            _event = null;
        }
    }
}
