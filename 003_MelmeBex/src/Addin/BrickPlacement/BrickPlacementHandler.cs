/*
 * Runs a brick placement inside a Revit external event. Execute resets state, then runs a retry
 * loop around a single BrickLayout.BuildSlab call. Cancellation and unexpected exceptions become a
 * failed PlacementReport, and every run ends by logging and invoking OnCompleted. The caller sets
 * Placer and the callbacks before raising the event, and Cancel2 can be called meanwhile. Progress
 * from the placer is forwarded to OnProgress and OnBrickProgress, and listener exceptions are
 * logged and swallowed so they never abort placement.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.UI;
using App.Resources;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// IExternalEventHandler para colocar ladrillos de forma segura
    /// Permite ejecutar operaciones de Revit fuera del contexto modal del diálogo
    /// </summary>
    public class BrickPlacementHandler : IExternalEventHandler
    {
        #region Properties
        
        public BrickLayout Placer { get; set; }
        public PlacementReport Result { get; private set; }
        public bool IsCompleted { get; private set; }
        public bool IsCancelled { get; private set; }
        public Action<PlacementReport> OnCompleted { get; set; }
        public Action<string> OnProgress { get; set; }
        public Action<int, int> OnBrickProgress { get; set; }
        /// <summary>
        /// This counts extra attempts: with the default 3, ExecuteSinglePlacement runs at most 4
        /// times.
        /// </summary>
        public int MaxRetries { get; set; } = 3;
        public int RetryDelayMs { get; set; } = 1000;
        /// <summary>
        /// The timeout is measured from the start of Execute and checked only before each attempt,
        /// so a BuildSlab call already running is never interrupted.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 300;
        
        #endregion
        
        #region Private Fields
        
        /// <summary>
        /// The token source is recreated by every Reset and is checked only at the top of each
        /// retry iteration.
        /// </summary>
        private CancellationTokenSource _cancellationSource;
        private int _currentRetry;
        private DateTime _startTime;
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// This only sets flags; the running loop notices them before its next attempt and then
        /// throws, which Execute turns into a cancelled report.
        /// </summary>
        public void Cancel2()
        {
            IsCancelled = true;
            _cancellationSource?.Cancel();
            Logger2.LogWarning("Operación cancelada por el usuario", null);
        }
        
        public void Reset()
        {
            IsCompleted = false;
            IsCancelled = false;
            Result = null;
            _currentRetry = 0;
            // The previous token source is disposed before being replaced, so only one is ever
            // held.
            _cancellationSource?.Dispose();
            _cancellationSource = new CancellationTokenSource();
        }
        
        #endregion
        
        #region IExternalEventHandler Implementation
        
        public void Execute(UIApplication uiApp)
        {
            // Because Execute starts with Reset, a Cancel2 made before the event runs is cleared
            // and has no effect.
            Reset();
            _startTime = DateTime.Now;
            
            Logger2.StartOperation("BrickPatternPlacer", 
                new Dictionary<string, object>
                {
                    ["MaxRetries"] = MaxRetries,
                    ["TimeoutSeconds"] = TimeoutSeconds
                });
            
            try
            {
                ExecuteWithRetry(uiApp);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is handled separately from other errors so the report says the user
                // cancelled rather than showing an error.
                HandleCancellation();
            }
            catch (Exception ex)
            {
                HandleUnexpectedError(ex);
            }
            finally
            {
                // Running this in finally means OnCompleted fires on every path: success, timeout,
                // cancellation or unexpected error.
                HandleCompletion();
            }
        }
        
        public string GetName() => "BrickPatternPlacer_ExternalEventHandler";
        
        #endregion
        
        #region Private Methods
        
        private void ExecuteWithRetry(UIApplication uiApp)
        {
            Exception lastException = null;
            
            // The loop counter is a field, so HandleCompletion can log how many retries were used.
            for (_currentRetry = 0; _currentRetry <= MaxRetries; _currentRetry++)
            {
                // CHECK: Verificar cancelación o timeout
                if (IsCancelled || _cancellationSource?.Token.IsCancellationRequested == true)
                {
                    throw new OperationCanceledException();
                }
                
                // A timeout returns normally instead of throwing, so Execute treats it as an
                // ordinary failed completion.
                if ((DateTime.Now - _startTime).TotalSeconds > TimeoutSeconds)
                {
                    Result = new PlacementReport 
                    { 
                        Success = false, 
                        ErrorMessage = $"Timeout excedido ({TimeoutSeconds}s)" 
                    };
                    Logger2.LogWarning($"Timeout al procesar (>{TimeoutSeconds}s)", null);
                    return;
                }
                
                try
                {
                    // Esperar antes de reintentar (excepto el primero)
                    if (_currentRetry > 0)
                    {
                        Logger2.LogInfo($"Reintentando ({_currentRetry}/{MaxRetries})...");
                        ReportProgress($"Reintentando ({_currentRetry}/{MaxRetries})...");
                        // The sleep blocks the thread running the external event for the whole
                        // delay, 1000 ms by default.
                        System.Threading.Thread.Sleep(RetryDelayMs);
                    }
                    
                    ExecuteSinglePlacement(uiApp);
                    
                    // Éxito - salir del bucle
                    if (Result != null && Result.Success)
                    {
                        Logger2.LogInfo($"Éxito en intento {_currentRetry + 1}");
                        return;
                    }
                    
                    // Any report returned without an exception ends the loop, so a failed report
                    // is never retried; only thrown exceptions lead to another attempt.
                    Logger2.LogWarning("Resultado no exitoso", null);
                    return;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Revit's own cancellation is rethrown as the System exception so Execute's
                    // cancellation handler catches it.
                    throw new OperationCanceledException();
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    Logger2.LogWarning($"Intento {_currentRetry + 1} falló: {ex.Message}", null);
                    
                    // No reintentar ciertos tipos de errores
                    if (!ShouldRetry(ex))
                    {
                        Logger2.LogError(ex, "Error no recuperable");
                        // Errors that must not be retried leave the loop early and fall through to
                        // the final failure report below.
                        break;
                    }
                }
            }
            
            // Si llegamos aquí sin éxito, marcar error final
            if (Result == null || !Result.Success)
            {
                // The message of the last exception caught becomes the report's error; the generic
                // text is used only when no exception was recorded.
                Result = new PlacementReport 
                { 
                    Success = false, 
                    ErrorMessage = lastException?.Message ?? "Error desconocido después de reintentos" 
                };
                Logger2.LogError(lastException, $"Falló después de {MaxRetries + 1} intentos");
            }
        }
        
        private void ExecuteSinglePlacement(UIApplication uiApp)
        {
            // A missing placer yields a failed report without throwing, so it is not retried.
            if (Placer == null)
            {
                Result = new PlacementReport 
                { 
                    Success = false, 
                    ErrorMessage = "Placer es null" 
                };
                Logger2.LogWarning("Placer es null - no se puede ejecutar", null);
                return;
            }
            
            // Asignar el contexto de Revit y progreso
            Placer.UIApplication = uiApp;
            // The placer is rewired on every attempt, and its three-argument progress is routed
            // through the overload that also feeds OnBrickProgress.
            Placer.OnProgress = (p, t, m) => ReportProgress(p, t, m);
            
            ReportProgress("Iniciando colocación de ladrillos...");
            
            // Ejecutar la colocación
            Result = Placer.BuildSlab();
            
            if (Result.Success)
            {
                Logger2.LogInfo("Placement exitoso: " + Result.BuildSummary());
                Logger2.LogMetric(
                    "BrickPatternPlacer_Execution", 
                    Result.Duration.TotalMilliseconds, 
                    new Dictionary<string, object>
                    {
                        ["BricksPlaced"] = Result.BricksPlaced,
                        ["BricksCut"] = Result.BricksCut,
                        ["RebarsPlaced"] = Result.RebarsPlaced
                    }
                );
            }
            else
            {
                Logger2.LogWarning("Placement falló: " + Result.ErrorMessage, null);
            }
        }
        
        private void HandleCancellation()
        {
            IsCancelled = true;
            Result = new PlacementReport 
            { 
                Success = false, 
                ErrorMessage = "Operación cancelada por el usuario" 
            };
            Logger2.LogInfo("Operación cancelada");
        }
        
        private void HandleUnexpectedError(Exception ex)
        {
            Result = new PlacementReport
            {
                Success = false,
                ErrorMessage = "Error inesperado: " + ex.Message
            };
            Logger2.LogCritical("Error inesperado en ExternalEvent: " + ex.Message, ex);
        }
        
        private void HandleCompletion()
        {
            // IsCompleted is set before the callback, so code inside OnCompleted already sees it
            // as true.
            IsCompleted = true;
            var totalDuration = DateTime.Now - _startTime;
            
            Logger2.EndOperation("BrickPatternPlacer", Result?.Success ?? false, 
                new Dictionary<string, object>
                {
                    [StringTable.GetCachedString930()] = $"Finalizado en {totalDuration.TotalSeconds:F2}s",
                    ["Retries"] = _currentRetry,
                    ["WasCancelled"] = IsCancelled
                });
            
            // Llamar callback en UI thread
            NotifyCompletion();
        }
        
        private void NotifyCompletion()
        {
            bool callbackStarted = false;
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // A callback raised off the WPF UI thread is marshalled onto it; with no WPF
                // application, or when already on that thread, it is called directly.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => { callbackStarted = true; OnCompleted?.Invoke(Result); });
                }
                else
                {
                    callbackStarted = true;
                    OnCompleted?.Invoke(Result);
                }
            }
            catch (Exception ex)
            {
                Logger2.LogWarning("Error al notificar completación: " + ex.Message, null);
                if (callbackStarted) return;
                // Intento directo como fallback
                try
                {
                    // If marshalling fails, the callback is tried once more on the current thread,
                    // and any error from that try is only logged.
                    OnCompleted?.Invoke(Result);
                }
                catch (Exception fallbackEx)
                {
                    ErrorLogger.LogException("Ladrillo", "Fallback OnCompleted falló: ", fallbackEx);
                }
            }
        }
        
        private void ReportProgress(string message)
        {
            try
            {
                OnProgress?.Invoke(message);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Ladrillo", "Error al reportar progreso: ", ex);
            }
        }
        
        /// <summary>
        /// The message goes to OnProgress first; a failing OnBrickProgress is logged at debug level
        /// only.
        /// </summary>
        private void ReportProgress(int current, int total, string message)
        {
            ReportProgress(message);
            try
            {
                OnBrickProgress?.Invoke(current, total);
            }
            catch (Exception ex)
            {
                Logger2.LogDebug("Error en OnBrickProgress: " + ex.Message);
            }
        }
        
        private bool ShouldRetry(Exception ex)
        {
            // No reintentar errores de argumento, errores de validación, etc.
            if (ex is ArgumentNullException) return false;
            if (ex is ArgumentException) return false;
            // An InvalidOperationException whose message contains "objetivo" is treated as
            // permanent and is not retried.
            if (ex is InvalidOperationException && ex.Message.Contains("objetivo")) return false;
            
            // Reintentar errores transitorios de Revit
            if (ex is Autodesk.Revit.Exceptions.InvalidOperationException) return true; // Puede ser transitorio
            
            // Reintentar si parece transitorio por el mensaje
            if (ex.Message.Contains("bloqueado") || ex.Message.Contains("locked")) return true;
            if (ex.Message.Contains("regenerating") || ex.Message.Contains("regenerando")) return true;
            
            // Only the argument exceptions and the "objetivo" case above stop retries; every other
            // exception returns true, including those matched by message.
            return true; // Por defecto reintentar
        }
        
        #endregion
    }
}
