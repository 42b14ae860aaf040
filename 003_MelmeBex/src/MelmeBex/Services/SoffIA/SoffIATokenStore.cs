/*
 * Keeps the tokens given to paired phones in memory, keyed by their exact text, and enforces
 * expiry on the desktop side. Emitir records a token, EsValido checks it on each use and extends
 * its idle window, and Purgar sweeps out expired entries; all three work on one shared concurrent
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Services.SoffIA
{
    /// <summary>
    /// Permisos (tokens) emitidos tras el emparejamiento de los móviles
    /// SoffIA-Voice (vista de campo). Emparejarse de nuevo expide un
    /// permiso nuevo.
    ///
    /// CADUCIDAD (la decide el DESKTOP, no el móvil):
    /// - inactividad: 8 h sin usarse → se limpia;
    /// - techo: 3 días desde el emparejamiento, usándose o no.
    /// La expiración se registra en el log del Desktop.
    /// </summary>
    internal sealed class SoffIATokenStore
    {
        /// <summary>
        /// Ordinal comparison means a token must match character for character, with no case or
        /// culture folding.
        /// </summary>
        private readonly ConcurrentDictionary<string, Permiso> _vivos =
            new ConcurrentDictionary<string, Permiso>(StringComparer.Ordinal);

        private sealed class Permiso
        {
            internal string DeviceId = "";
            internal DateTime Emitido;
            internal DateTime Ultimo;
        }

        /// <summary>
        /// Both limits are checked against UTC with a strict greater-than, so a token idle for
        /// exactly 8 hours is still accepted. Example: a token issued at hour 0 and used every 7
        /// hours never goes idle, but it fails once 72 hours have passed.
        /// </summary>
        internal static readonly TimeSpan Inactividad = TimeSpan.FromHours(8);
        internal static readonly TimeSpan Maxima = TimeSpan.FromDays(3);

        internal int Cuantos => _vivos.Count;

        /// <summary>
        /// Registra el token del emparejamiento junto con el identificador
        /// del móvil. Un token ya registrado se reemplaza.
        /// </summary>
        internal void Emitir(string token, string deviceId)
        {
            DateTime ahora = DateTime.UtcNow;
            // Issuing an existing token again resets both timestamps, so its 3-day ceiling
            // restarts from now.
            _vivos[token] = new Permiso
            {
                DeviceId = deviceId ?? "",
                Emitido = ahora,
                Ultimo = ahora
            };
        }

        internal bool EsValido(string token)
        {
            string _;
            return EsValido(token, out _);
        }

        /// <summary>
        /// Comprueba el permiso, lo purga si ha caducado y, si sigue vivo,
        /// renueva la inactividad y devuelve el equipo al que pertenece.
        /// </summary>
        internal bool EsValido(string token, out string deviceId)
        {
            deviceId = "";
            if (string.IsNullOrEmpty(token)) return false;
            Permiso p;
            if (!_vivos.TryGetValue(token, out p)) return false;
            DateTime ahora = DateTime.UtcNow;
            // The first check that finds an entry expired removes it, so later checks fail on the
            // missing key.
            if (ahora - p.Ultimo > Inactividad || ahora - p.Emitido > Maxima)
            {
                _vivos.TryRemove(token, out _);
                Diagnostics2.ErrorLogger.LogException(
                    "SoffIA",
                    "Permiso caducado para el equipo " + p.DeviceId);
                return false;
            }
            // El móvil sigue vivo: renueva la inactividad.
            p.Ultimo = ahora;
            deviceId = p.DeviceId;
            return true;
        }

        /// <summary>Pasada periódica: purga permisos caducados.</summary>
        internal int Purgar()
        {
            DateTime ahora = DateTime.UtcNow;
            // Applies the same two rules as EsValido but neither logs nor renews Ultimo; the
            // number returned is the count of keys judged expired.
            var muertos = _vivos
                .Where(par => ahora - par.Value.Ultimo > Inactividad
                           || ahora - par.Value.Emitido > Maxima)
                .Select(par => par.Key).ToList();
            foreach (string t in muertos) _vivos.TryRemove(t, out _);
            return muertos.Count;
        }

        internal void Revocar(string token)
        {
            if (!string.IsNullOrEmpty(token)) _vivos.TryRemove(token, out _);
        }

        /// <summary>
        /// Clearing drops every token at once, so each phone must pair again before EsValido
        /// accepts it.
        /// </summary>
        internal void Vaciar() => _vivos.Clear();

        /// <summary>
        /// Equipos (hardwareId) que tienen un permiso registrado, sin repetir.
        /// </summary>
        internal IReadOnlyList<string> Equipos() =>
            _vivos.Values.Select(p => p.DeviceId).Distinct().ToList();
    }
}
