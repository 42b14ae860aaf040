/*
 * Queues one frame or wall job and runs it when Revit raises the external event. Submit, or either
 * RequestPortico overload, validates the request and stores it under a lock, replacing any request
 * not yet run. Execute takes the stored request and dispatches on Mode to PorticoBuilder or
 * WallBuilder. It logs a header and the result, then hands the result to the matching callback.
 * Exceptions become a failure result for that callback, and the request it ran is always cleared
 * afterwards (a newer one submitted meanwhile stays), so each submission runs at most once.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using MelmeBex.Localization;

namespace ViewTemplateDefaults
{
    public class PorticoEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Pending request, written by Submit and read then cleared by Execute, always under
        /// _configLock.
        /// </summary>
        private RunRequest _config;
        private readonly object _configLock = new object();

        public void Submit(RunRequest request)
        {
            if (request == null) throw new ArgumentNullException(StringTable.GetString1507());
            if (request.Parameters == null)
                throw new ArgumentException(StringTable.GetString4892(), StringTable.GetString1507());
            if (request.Document == null)
                throw new ArgumentException(StringTable.GetString4893(), StringTable.GetString1507());
            // Each mode must carry its own callback, so the result of the chosen mode has a
            // receiver.
            if (request.Mode == WallMode.BasicWalls && request.WallCallback == null)
                throw new ArgumentException(StringTable.GetString4894(), StringTable.GetString1507());
            if (request.Mode == WallMode.CompletePortico && request.PorticoCallback == null)
                throw new ArgumentException(StringTable.GetString4895(), StringTable.GetString1507());

            // Only the latest request is kept. A second Submit before Execute replaces the first
            // without running it.
            lock (_configLock)
            {
                _config = request;
            }
        }

        /// <summary>
        /// The overload is picked by callback type, and a WallResult2 callback selects BasicWalls.
        /// </summary>
        public void RequestPortico(PorticoParameters parameters, Document doc, Action<WallResult2> callback)
        {
            Submit(new RunRequest
            {
                Parameters = parameters,
                Document = doc,
                Mode = WallMode.BasicWalls,
                WallCallback = callback
            });
        }

        /// <summary>
        /// A BuildResult callback selects CompletePortico.
        /// </summary>
        public void RequestPortico(PorticoParameters parameters, Document doc, Action<BuildResult> callback)
        {
            Submit(new RunRequest
            {
                Parameters = parameters,
                Document = doc,
                Mode = WallMode.CompletePortico,
                PorticoCallback = callback
            });
        }

        public void Execute(UIApplication app)
        {
            RunRequest config;
            // The request is copied under the lock, so the job runs without holding it.
            lock (_configLock)
            {
                config = _config;
            }

            // An event raised with nothing submitted, or raised again after a run, only logs a
            // warning.
            if (config == null)
            {
                Logger.Warning(Lang.Get(StringTable.GetString4896()));
                return;
            }

            try
            {
                LogHeader(config.Mode);
                switch (config.Mode)
                {
                    case WallMode.CompletePortico:
                        RunPortico(config);
                        break;
                    case WallMode.BasicWalls:
                        RunWalls(config);
                        break;
                    // Any other mode is logged as a failure, but ReportFailure has no callback to
                    // call for it.
                    default:
                        ReportFailure(config, string.Format(StringTable.GetString4897(), config.Mode));
                        break;
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, config);
            }
            finally
            {
                // Cleared in finally, so a failed run isn't repeated on the next event.
                lock (_configLock)
                {
                    if (ReferenceEquals(_config, config))
                        _config = null;
                }
            }
        }

        private void RunPortico(RunRequest request)
        {
            // Runs the full frame build and passes its BuildResult to PorticoCallback after
            // logging it.
            var builder = new PorticoBuilder(request.Document, null);
            BuildResult result = builder.BuildPorticos(request.Parameters);
            LogResult(result);
            request.PorticoCallback?.Invoke(result);
        }

        private void RunWalls(RunRequest request)
        {
            var builder = new WallBuilder(request.Document);
            WallResult2 result = builder.Build(request.Parameters);
            LogResult(result);
            request.WallCallback?.Invoke(result);
        }

        /// <summary>
        /// Builds a failure result of the type that the mode's callback expects.
        /// </summary>
        private void ReportFailure(RunRequest request, string message)
        {
            Logger.Error(StringTable.GetString4898() + message);
            if (request.Mode == WallMode.BasicWalls)
                request.WallCallback?.Invoke(WallResult2.Failure(message));
            else if (request.Mode == WallMode.CompletePortico)
                request.PorticoCallback?.Invoke(BuildResult.Failure(message));
        }

        /// <summary>
        /// The exception text is wrapped in the localized error format before it reaches the
        /// callback.
        /// </summary>
        private void HandleException(Exception ex, RunRequest request)
        {
            Logger.Error(ex, StringTable.GetString4899());
            ReportFailure(request, string.Format(Lang.Get(StringTable.GetString4824()), ex.Message));
        }

        private void LogHeader(WallMode mode)
        {
            Logger.Info(StringTable.GetString4900());
            Logger.Info(StringTable.GetString4901() + DescribeMode(mode));
            Logger.Info(StringTable.GetString4900());
        }

        /// <summary>
        /// On success, logs the counts of frames, columns, beams, walls and ids. On failure, logs
        /// the message and each error. Both overloads end with the same separator line.
        /// </summary>
        private void LogResult(BuildResult result)
        {
            if (result.Success)
            {
                Logger.Info(string.Format(StringTable.GetString4902(), result.PorticosDetected));
                Logger.Info(string.Format(StringTable.GetString4903(), result.ColumnsCreated));
                Logger.Info(string.Format(StringTable.GetString4904(), result.BeamsCreated));
                Logger.Info(string.Format(StringTable.GetString4905(), result.WallsCreated));
                Logger.Info(string.Format(StringTable.GetString4906(), result.CreatedElementIds.Count));
            }
            else
            {
                Logger.Warning(result.Message ?? StringTable.DecodedString195());
                if (result.Errors.Count > 0)
                {
                    Logger.Warning(string.Format(StringTable.GetString4907(), result.Errors.Count));
                    foreach (string error in result.Errors)
                        Logger.Warning(StringTable.GetString4908() + error);
                }
            }
            Logger.Info(StringTable.GetString4900());
        }

        /// <summary>
        /// Same as the BuildResult overload, but WallResult2 carries no column or beam counts.
        /// </summary>
        private void LogResult(WallResult2 result)
        {
            if (result.Success)
            {
                Logger.Info(string.Format(StringTable.GetString4902(), result.PorticosDetected));
                Logger.Info(string.Format(StringTable.GetString4905(), result.WallsCreated));
                Logger.Info(string.Format(StringTable.GetString4906(), result.CreatedElementIds.Count));
            }
            else
            {
                Logger.Warning(result.Message ?? StringTable.DecodedString195());
                if (result.Errors.Count > 0)
                {
                    Logger.Warning(string.Format(StringTable.GetString4907(), result.Errors.Count));
                    foreach (string error in result.Errors)
                        Logger.Warning(StringTable.GetString4908() + error);
                }
            }
            Logger.Info(StringTable.GetString4900());
        }

        private string DescribeMode(WallMode mode)
        {
            switch (mode)
            {
                case WallMode.BasicWalls:
                    return StringTable.GetString4909();
                case WallMode.CompletePortico:
                    return StringTable.GetString4910();
            }
            // Fallback description for modes other than the two known ones.
            return StringTable.GetString4911();
        }

        /// <summary>
        /// Name that Revit uses to identify this external event handler.
        /// </summary>
        public string GetName() => StringTable.GetString4912();
    }
}
