/*
 * Connects to the analysis program over COM. Connect first attaches to a process already running
 * under the product's name. Otherwise it checks the executable path and tries the helper route:
 * CreateObject followed by ApplicationStart. If that fails, it launches the process itself and
 * polls for up to 90 seconds until it can attach. Every route calls AsegurarModelo once it
 * succeeds, and failures are kept in LastError or recorded through Anotar. ReadModelInfo fills
 * VersionString and ModelPath from _sapModel, and SafeReleaseComObjects ends the link, so
 * _sapModel must not be used after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Ciclo de vida de la conexión COM con ETABS.
    /// 
    /// Con el helper de la API de CSI el objeto COM se obtiene en dos pasos:
    /// CreateObject(ruta del .exe) y luego ApplicationStart(). Véase CsiProducto.
    /// </summary>
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        /// <summary>
        /// Lee la versión y la ruta del modelo. Son llamadas informativas: cualquier
        /// falla se limita a no rellenar el dato.
        /// </summary>
        private void ReadModelInfo()
        {
            // Each call has its own try, so a failed GetVersion still lets ModelPath be read.
            try
            {
                var version = string.Empty;
                double mPatch = 0;
                // A return of 0 means success; any other value leaves VersionString as it was.
                if (((dynamic)_sapModel).GetVersion(ref version, ref mPatch) == 0)
                {
                    VersionString = version;
                }
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Debug($"GetVersion error: {ex.Message}");
            }

            try
            {
                // A null filename becomes an empty string, while an exception leaves ModelPath
                // unchanged.
                ModelPath = (string)((dynamic)_sapModel).GetModelFilename(true) ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Modelo sin guardar o instancia aún no lista: el enlace sigue siendo válido.
                RevitETABSLogger.Debug($"GetModelFilename error: {ex.Message}");
            }
        }

        /// <summary>
        /// Libera los objetos COM retenidos.
        /// </summary>
        private void SafeReleaseComObjects()
        {
            // Only _etabsObject is released; _sapModel is simply cleared along with it.
            Liberar(_etabsObject, nameof(ETABSConnectionService) + "." + nameof(SafeReleaseComObjects));
            _etabsObject = null;
            _sapModel = null;
        }

        private static void Liberar(object objeto, string origen = nameof(ETABSConnectionService) + "." + nameof(Liberar))
        {
            // The IsComObject test applies to what Desenvolver returns, so null or non-COM results
            // return quietly and release errors are logged rather than thrown.
            objeto = CsiDinamico.Desenvolver(objeto);
            if (objeto == null || !Marshal.IsComObject(objeto)) return;
            try
            {
                Marshal.ReleaseComObject(objeto);
            }
            catch (Exception ex)
            {
                RevitETABSLogger.DebugException("RevitETABS", origen, ex);
            }
        }

        public bool Connect(string etabsPath, Action<string> onProgress)
        {
            // Reset so that LastError and _intentos describe only this attempt.
            LastError = string.Empty;
            _intentos.Clear();

            try
            {
                // Con el proceso ya en marcha se adjunta a la instancia existente.
                if (Process.GetProcessesByName(_producto.Proceso).Length > 0)
                    return Connect();

                // The path is only checked when no process is running, because attaching never
                // needs it.
                if (string.IsNullOrWhiteSpace(etabsPath) || !File.Exists(etabsPath))
                {
                    LastError = $"No se encontró el ejecutable de {_producto.Nombre} en '{etabsPath}'.";
                    return false;
                }

                // Si la ruta no apunta a <Proceso>.exe, se busca en la misma carpeta.
                var nombre = Path.GetFileNameWithoutExtension(etabsPath);
                // The name comparison ignores case. For example, if the user picked Launcher.exe,
                // the path switches to <Proceso>.exe in the same folder when that file exists;
                // otherwise the call fails with a hint to use Examinar.
                if (!string.Equals(nombre, _producto.Proceso, StringComparison.OrdinalIgnoreCase))
                {
                    var carpeta = Path.GetDirectoryName(etabsPath);
                    // GetDirectoryName can give null or empty for a root path, and in that case
                    // there is no alternative to try.
                    var principal = string.IsNullOrEmpty(carpeta)
                        ? null
                        : Path.Combine(carpeta, _producto.Proceso + ".exe");
                    if (principal != null && File.Exists(principal))
                    {
                        etabsPath = principal;
                    }
                    else
                    {
                        LastError = $"'{nombre}.exe' no es el ejecutable principal de {_producto.Nombre}. Elija {_producto.Proceso}.exe con Examinar.";
                        return false;
                    }
                }

                onProgress?.Invoke($"Iniciando {_producto.Nombre}...");

                // Any helper failure, including a missing helper, falls through to launching the
                // process directly.
                if (IniciarConHelper(etabsPath))
                    return true;

                return IniciarProceso(etabsPath, onProgress);
            }
            catch (Exception ex)
            {
                // This catches failures outside the two start routes, since IniciarConHelper
                // handles its own exceptions.
                LastError = ex.Message;
                RevitETABSLogger.Error($"Conexión con {_producto.Nombre} ({etabsPath}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Arranque mediante el helper de la API de CSI: CreateObject y luego
        /// ApplicationStart.
        /// </summary>
        private bool IniciarConHelper(string ruta)
        {
            // A null helper means the CSI helper is not registered, so this route is abandoned.
            dynamic helper = CreateCsiHelper();
            if (helper == null)
            {
                Anotar("helper de la API de CSI no registrado");
                return false;
            }

            object creado = null;
            bool entregado = false;
            try
            {
                creado = (object)helper.CreateObject(ruta);
                dynamic csi = CsiDinamico.Envolver(creado);
                if (csi == null)
                {
                    Anotar("CreateObject sin instancia");
                    return false;
                }

                // Any non-zero return counts as a failed start.
                int retorno = csi.ApplicationStart();
                if (retorno != 0)
                {
                    Anotar($"ApplicationStart devolvió {retorno}");
                    return false;
                }

                // If binding fails, TryBind has already recorded the reason, so this returns
                // without adding a note.
                if (!TryBind(csi, "CreateObject"))
                    return false;
                // From here on the instance belongs to the link.
                entregado = true;

                // Runs only after a successful bind, so the model is prepared on a live link.
                AsegurarModelo();
                return true;
            }
            catch (Exception ex)
            {
                Anotar("CreateObject: " + ex.Message);
                return false;
            }
            finally
            {
                if (!entregado && creado != null)
                    Liberar(creado, nameof(ETABSConnectionService) + "." + nameof(IniciarConHelper));
                Liberar((object)helper, nameof(ETABSConnectionService) + "." + nameof(IniciarConHelper));
            }
        }

        private bool IniciarProceso(string ruta, Action<string> onProgress)
        {
            RevitETABSLogger.Info($"Iniciando {_producto.Nombre}: {ruta}");
            try
            {
                // Shell execution starts the file the way opening it from Explorer would; if it
                // throws, no polling happens.
                Process.Start(new ProcessStartInfo { FileName = ruta, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LastError = $"No se pudo iniciar {_producto.Proceso}.exe: {ex.Message}";
                return false;
            }

            const int espera = 90; // segundos
            var cronometro = Stopwatch.StartNew();
            int ultimaBarra = -1;

            // With a 1.5 s pause per pass, the 90 s limit allows about 60 attach attempts.
            while (cronometro.ElapsedMilliseconds < espera * 1000)
            {
                // The process-name check comes first, so no attach is tried before the process
                // exists.
                if (Process.GetProcessesByName(_producto.Proceso).Length > 0 && TryAttachRunning())
                {
                    AsegurarModelo();
                    return true;
                }

                // Whole seconds are truncated, so successive passes report 0, 1, 3, 4, 6 and so
                // on, skipping some values.
                var segundos = (int)(cronometro.ElapsedMilliseconds / 1000);
                // Mensaje sólo al pasar de segundo entero, para no inundar el resumen.
                if (segundos != ultimaBarra)
                {
                    ultimaBarra = segundos;
                    // The sign-in check is only made from 10 s onward, which keeps early messages
                    // plain.
                    onProgress?.Invoke(segundos >= 10 && EsperaInicioDeSesion()
                        ? $"{_producto.Nombre} espera el inicio de sesión de CSI: inicie sesión en su ventana ({segundos} s)"
                        : $"Esperando a {_producto.Nombre}... ({segundos} s)");
                }

                Thread.Sleep(1500);
            }

            // Sin éxito en ninguno de los caminos. Si el proceso sigue en marcha pero no
            // se pudo adjuntar, MensajeAdjuntar arma el mensaje.
            LastError = Process.GetProcessesByName(_producto.Proceso).Length > 0
                ? MensajeAdjuntar()
                : $"{_producto.Nombre} no llegó a abrirse en {espera} s (¿licencia o diálogo de inicio?).";
            // By this point LastError tells apart a process that is running but could not be
            // attached from one that never appeared.
            RevitETABSLogger.Error(LastError);
            return false;
        }
    }
}
