/*
 * Service contracts for quantity takeoff: scanners that collect category settings per discipline,
 * logging, shared parameter creation, schedule building and settings storage.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MelmeBex.Models.Cuantificacion
{
    public interface IElementScanner
    {
        DisciplinaType Disciplina { get; }
        /// <summary>
        /// Both arguments are optional; the default token can never be cancelled, so such a scan
        /// runs to the end.
        /// </summary>
        List<CategoriaConfig> Escanear(IProgress<string> progress = null, CancellationToken cancellation = default);
    }

    public interface ILogService
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message, Exception ex = null);
        void Debug(string message);
        void Flush();
    }

    public interface IParameterManager
    {
        /// <summary>
        /// CrearParametros and CrearTabla return Result-wrapped outcomes that callers inspect.
        /// </summary>
        Result<ParameterCreationResult> CrearParametros(List<ParametroConfig> parametros);
        bool FaltanVinculos(List<ParametroConfig> parametros);
    }

    public interface IScheduleBuilder
    {
        Result<ScheduleResultInfo> CrearTabla(ScheduleConfig config);
    }

    public interface ISettingsRepository
    {
        AppSettings CargarSettings();
        void GuardarSettings(AppSettings settings);
    }
}
