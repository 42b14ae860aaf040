/*
 * Points the application's shared-parameter setting at a new empty file in the temp folder,
 * creating one group there, so that definitions can be created with GUIDs chosen by the caller.
 * Dispose sets the application back to the previous file and deletes the temporary one, so the
 * setting stays redirected until the instance is disposed. Nombres swaps listed characters for
 * underscores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal sealed class ArchivoCompartidoTemporal : IDisposable
    {
        private readonly Application _app;
        private readonly string _original;
        private readonly string _ruta;
        /// <summary>
        /// Stays null if any constructor step throws, and then every Definicion call returns null.
        /// </summary>
        private readonly DefinitionGroup? _grupo;

        public ArchivoCompartidoTemporal(Application app)
        {
            _app = app;
            // A null filename is kept as an empty string, and Dispose writes that back.
            _original = app.SharedParametersFilename ?? "";
            _ruta = Path.Combine(Path.GetTempPath(), "cjvb_fam_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(_ruta, "");   // archivo compartido vacío pero válido
                // The empty file must exist and be assigned before OpenSharedParameterFile is
                // called, since that call reads the assigned file.
                app.SharedParametersFilename = _ruta;
                _grupo = app.OpenSharedParameterFile()?.Groups.Create("Evvilin");
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "ArchivoCompartidoTemporal", ex); }
        }

        private readonly Dictionary<Guid, ExternalDefinition> _cache = new Dictionary<Guid, ExternalDefinition>();

        /// <summary>
        /// Definición con GUID FIJADO, cacheada por GUID (una instancia por parámetro).
        /// </summary>
        public ExternalDefinition? Definicion(ParamDto p, Guid guid)
        {
            if (_grupo == null) return null;
            // A repeated GUID returns the first definition even if p differs, so the first
            // ParamDto wins.
            if (_cache.TryGetValue(guid, out var cached)) return cached;
            try
            {
                var opc = PuenteEscrituraParametros.Opciones(p);
                // The caller's GUID replaces whatever GUID the options object holds.
                opc.GUID = guid;
                var def = (ExternalDefinition)_grupo.Definitions.Create(opc);
                _cache[guid] = def;
                return def;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "ArchivoCompartidoTemporal.Definicion", ex);
                return null;
            }
        }

        public void Dispose()
        {
            // Each step has its own try, so a failed restore still lets the temporary file be
            // deleted.
            try { _app.SharedParametersFilename = _original; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "ArchivoCompartidoTemporal.Restaurar", ex); }
            try { File.Delete(_ruta); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "ArchivoCompartidoTemporal.Borrar", ex); }
        }
    }

    internal static class Nombres
    {
        private const string Prohibidos = "\\:{}[]|;<>?`~";

        public static string Limpio(string? nombre)
        {
            // Null, empty or all-whitespace names all return the default name.
            if (string.IsNullOrWhiteSpace(nombre)) return "Evvilin";
            // Each listed character becomes an underscore, then outer spaces are trimmed, e.g. "
            // a:b " gives "a_b".
            var limpio = new string(nombre.Select(c => Prohibidos.IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim();
            return limpio.Length == 0 ? "Evvilin" : limpio;
        }
    }
}
