/*
 * Shared types for quantity takeoff: a material class list, default waste fractions, unit labels,
 * and the service contracts that extract quantities from the open model by discipline, summarise
 * them and export the results. An orchestrator contract runs every discipline with an optional
 * filter, progress reporting and cancellation. Each discipline service offers extraction methods
 * that take an optional filter, and summary methods that fold the extracted elements into a
 * summary object. Document access and element refresh are kept as separate contracts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Addin.BrickPlacement;

namespace MelmeBex.Models.Metrados
{
    #region Enumeraciones
    /// <summary>
    /// Otro is the zero member, so an unset material class reads as Otro.
    /// </summary>
    public enum ClaseMaterial
    {
        Otro,
        Concreto,
        Mamposteria,
        Tarrajeo,
        Pintura,
        Ceramico,
        Porcelanato,
        Madera,
        Vinilico,
        CementoPulido,
        Piedra,
        Metal,
        Vidrio,
        Drywall,
        Aislante,
        Contrapiso
    }
    #endregion

    #region Constantes
    /// <summary>
    /// These values are fractions, not percentages: 0.05 stands for 5 % and 0.10 for 10 %. The
    /// regional IWasteFactors contract exposes the same ten names.
    /// </summary>
    public static class FactoresDesperdicio
    {
        public const double Concreto = 0.05;
        public const double Acero = 0.05;
        public const double Encofrado = 0.10;
        public const double Ladrillo = 0.05;
        public const double Mortero = 0.10;
        public const double Tarrajeo = 0.05;
        public const double Pintura = 0.10;
        public const double Ceramico = 0.05;
        public const double Porcelanato = 0.07;
        public const double MaderaPiso = 0.10;
    }
    #endregion

    #region Interfaz metrados por disciplina (extracción desde el modelo)
    // Contrato común de los orquestadores de metrado (concreto, acero, encofrado, albañilería, acabados,
    // carpintería, instalaciones).

    /// <summary>Orquestador de la extracción completa de metrados del documento activo.</summary>
    public interface IMetradosOrchestrator
    {
        /// <summary>
        /// Extrae y agrega metrados de todas las disciplinas aplicando el filtro opcional.
        /// Bloqueante; reporta avance por <paramref name="progress"/> si se provee.
        /// </summary>
        Result2<MetradosCompletoDto> ExtraerTodo(
            FiltroMetradoDto filtro = null,
            IProgress<ProgressInfo> progress = null,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>Variante asíncrona de <see cref="ExtraerTodo"/>.</summary>
        Task<Result2<MetradosCompletoDto>> ExtraerTodoAsync(
            FiltroMetradoDto filtro = null,
            IProgress<ProgressInfo> progress = null,
            CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>Acceso a concreto: extracción de elementos estructurales de concreto y resumen por tipo.</summary>
    public interface IConcretoService
    {
        /// <summary>
        /// The filter defaults to null, so callers may leave it out.
        /// </summary>
        IEnumerable<ElementoConcreto> ExtraerElementos(FiltroMetradoDto filtro = null);
        /// <summary>
        /// This method takes elements that were already extracted, so extraction and summarising
        /// can be run separately and the extracted list can be reused.
        /// </summary>
        ResumenConcretoDto ObtenerResumen(IEnumerable<ElementoConcreto> elementos);

        // Por categoría (extracción granular consumida por los pasos/vistas de concreto)
        IEnumerable<ElementoConcreto> ExtraerColumnas(FiltroMetradoDto filtro = null);
        /// <summary>
        /// Each per-category extractor takes the same optional filter as ExtraerElementos.
        /// </summary>
        IEnumerable<ElementoConcreto> ExtraerVigas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoConcreto> ExtraerLosas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoConcreto> ExtraerPlacas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoConcreto> ExtraerZapatas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoConcreto> ExtraerEscaleras(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoConcreto> ExtraerOtros(FiltroMetradoDto filtro = null);
    }

    /// <summary>Acceso a acero: varillas, mallas y perfiles estructurales.</summary>
    public interface IAceroService
    {
        IEnumerable<ElementoAcero> ExtraerElementos(FiltroMetradoDto filtro = null);

        /// <summary>
        /// The steel summary can also take the concrete summary and the filter as extra inputs.
        /// Both are optional and default to null.
        /// </summary>
        ResumenAceroDto ObtenerResumen(IEnumerable<ElementoAcero> elementos,
                                         ResumenConcretoDto resumenConcreto = null,
                                         FiltroMetradoDto filtro = null);

        /// <summary>
        /// Bars, meshes and profiles each have their own extractor, and all of them take the same
        /// optional filter.
        /// </summary>
        IEnumerable<ElementoAcero> ExtraerVarillas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoAcero> ExtraerMallas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoAcero> ExtraerPerfiles(FiltroMetradoDto filtro = null);
    }

    /// <summary>Acceso a encofrado: extracción de elementos encofrados y resumen según el número de usos.</summary>
    public interface IEncofradoService
    {
        IEnumerable<ElementoEncofrado> ExtraerElementos(FiltroMetradoDto filtro = null);

        /// <summary>
        /// numeroUsos defaults to 1 when the caller passes no reuse count.
        /// </summary>
        ResumenEncofradoDto ObtenerResumen(IEnumerable<ElementoEncofrado> elementos,
                                           int numeroUsos = 1,
                                           FiltroMetradoDto filtro = null);

        /// <summary>
        /// Unlike the other methods, this takeoff takes no filter and returns a concrete List of
        /// rows.
        /// </summary>
        List<EncofradoTakeoffRowDto> ExtraerTakeoffDesdeModelo();
    }

    /// <summary>Acceso a albañilería: extracción de muros/particiones y resumen por material.</summary>
    public interface IAlbanileriaService
    {
        IEnumerable<ElementoAlbanileria> ExtraerElementos(FiltroMetradoDto filtro = null);
        ResumenAlbanileriaDto ObtenerResumen(IEnumerable<ElementoAlbanileria> elementos);
    }

    /// <summary>Acceso a acabados: tarrajeos, pinturas y pisos.</summary>
    public interface IAcabadosService
    {
        /// <summary>
        /// Reports where the finishes data comes from, as an origin object.
        /// </summary>
        OrigenAcabadosDto ObtenerOrigen();

        IEnumerable<ElementoTarrajeo> ExtraerTarrajeo(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoPintura> ExtraerPintura(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoPiso> ExtraerPisos(FiltroMetradoDto filtro = null);

        /// <summary>
        /// There are two summary paths. ObtenerResumen takes only a filter and so gathers the
        /// elements itself, while Resumir works on lists the caller has already extracted.
        /// </summary>
        ResumenAcabadosDto ObtenerResumen(FiltroMetradoDto filtro = null);
        ResumenAcabadosDto Resumir(
            List<ElementoTarrajeo> tarrajeos,
            List<ElementoPintura> pinturas,
            List<ElementoPiso> pisos);
    }

    /// <summary>Acceso a carpintería: puertas, ventanas y muebles (resumen agrupado por categoría).</summary>
    public interface ICarpinteriaService
    {
        IEnumerable<ElementoCarpinteria> ExtraerPuertas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoCarpinteria> ExtraerVentanas(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoCarpinteria> ExtraerMuebles(FiltroMetradoDto filtro = null);

        /// <summary>
        /// All three groups are optional and default to null, so a caller can, for example,
        /// summarise doors only.
        /// </summary>
        ResumenCarpinteriaDto ObtenerResumen(
            IEnumerable<ElementoCarpinteria> puertas = null,
            IEnumerable<ElementoCarpinteria> ventanas = null,
            IEnumerable<ElementoCarpinteria> muebles = null);
    }

    /// <summary>Acceso a instalaciones: sanitarias y eléctricas.</summary>
    public interface IInstalacionesService
    {
        IEnumerable<ElementoSanitario> ExtraerSanitarios(FiltroMetradoDto filtro = null);
        IEnumerable<ElementoElectrico> ExtraerElectricos(FiltroMetradoDto filtro = null);

        /// <summary>
        /// Both the sanitary and the electrical inputs are optional and default to null.
        /// </summary>
        ResumenInstalacionesDto ObtenerResumen(
            IEnumerable<ElementoSanitario> sanitarios = null,
            IEnumerable<ElementoElectrico> electricos = null);
    }

    /// <summary>Exportación de metrados a Excel, PDF, S10, CSV, FIEBDC-3 e IFC.</summary>
    public interface IExportacionService
    {
        /// <summary>
        /// Every export format has the same shape: a configuration, the data typed as object, and
        /// an operation result in return. Because the data is object, the compiler does not check
        /// what is passed, and each exporter has to handle whatever types it receives.
        /// </summary>
        ResultadoOperacionDto ExportarExcel(ConfiguracionExportacionDto config, object datos);
        ResultadoOperacionDto ExportarPdf(ConfiguracionExportacionDto config, object datos);
        ResultadoOperacionDto ExportarS10(ConfiguracionExportacionDto config, object datos);
        ResultadoOperacionDto ExportarCsv(ConfiguracionExportacionDto config, object datos);
        ResultadoOperacionDto ExportarFiebdc3(ConfiguracionExportacionDto config, object datos);
        ResultadoOperacionDto ExportarIfc(ConfiguracionExportacionDto config, object datos);
    }

    /// <summary>Facade de los métodos de uso frecuente sobre el modelo activo de Revit.</summary>
    public interface IRevitDocumentService
    {
        /// <summary>
        /// Element ids cross this contract as long values rather than Revit ElementId, so callers
        /// need no Revit types to use it.
        /// </summary>
        IEnumerable<NivelDto> ObtenerNiveles();
        void SeleccionarElementos(IEnumerable<long> elementIds);
        void AislarElementos(IEnumerable<long> elementIds);
        string ObtenerNombreProyecto();
    }

    /// <summary>Elemento de metrado que puede refrescar sus datos.</summary>
    public interface IMetradoRefrescable
    {
        /// <summary>
        /// Implemented by takeoff items that can reload their own values.
        /// </summary>
        void RefrescarDatos();
    }
    #endregion

    /// <summary>
    /// Unit labels for counted items: und for units, pza for pieces and glb for global.
    /// </summary>
    public static class Unidades
    {
        public const string Unidad = "und";
        public const string Pieza = "pza";
        public const string Global = "glb"; // Global
    }
}
