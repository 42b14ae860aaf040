/*
 * Decides whether this module may run, using a cached licence state that is kept encrypted in a
 * local file and refreshed from the cloud client when it can be reached. Public entry points first
 * call ReloadIfFileChanged, so writes made by other processes under the shared named mutex are
 * picked up. Every change goes through SaveCache, which advances the clock mark, recomputes the
 * SHA-256 seal and rewrites the file atomically. CheckAccessAsync runs the local checks before the
 * online ones and falls back to cached data for up to 30 days offline. IsGateOpen combines twelve
 * checks into a verdict cached for 30 seconds, and DecryptPayload opens sealed data only while
 * that gate is open. Sign-in, registration, demo and payment flows rebuild or update the cache and
 * then ask for a fresh licence token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;

namespace Licensing
{
    public class LicenseClient
    {
        /// <summary>
        /// Cloud client that makes every network call here; its CurrentRefreshToken is copied into
        /// the cache after sign-in, registration and each successful session refresh.
        /// </summary>
        private readonly FirebaseAuthClient _cloud;
        /// <summary>
        /// Module name checked by HasModule, ModuleMatches and the integrity tag; it also appears
        /// in log lines and tracking data.
        /// </summary>
        private readonly string _module;

        // Caché en memoria sincronizada con el disco.
        private LocalCache _cache;
        /// <summary>
        /// Name of the system-wide mutex that WithMutex opens, so every process using the same name
        /// serialises its reads, writes and deletes of the cache file.
        /// </summary>
        private const string CacheLockName = "EVVILIN_AuthCache_Lock_v1";
        // Último instante (UTC) en que se sincronizó `_cache` con su fichero. Se compara con
        // la fecha de modificación del fichero de caché para detectar cambios hechos por otro
        // proceso y recargar en consecuencia.
        private DateTime _cacheFileStampUtc;
        /// <summary>
        /// Upper bound on ResolveAccountAsync calls per IssueLicenseTokenAsync run; with the 700 ms
        /// linear back-off the waits between tries are 0, 700 and 1400 ms.
        /// </summary>
        private const int TokenIssueAttempts = 3;
        /// <summary>
        /// Number of extra ValidateLicenseAsync calls ValidateWithRetryAsync makes while the server
        /// still reports a pending validation.
        /// </summary>
        private const int ReintentosValidacion = 2;
        // Puerta de licencia por-módulo: el resultado de la evaluación se reutiliza durante GateTtl.
        private static readonly TimeSpan GateTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Last gate verdict. It is only meaningful while _gateStampUtc is set and younger than
        /// GateTtl.
        /// </summary>
        private bool _gateCached;
        /// <summary>
        /// Time of the last gate verdict; default(DateTime) means no verdict is held, which forces
        /// IsGateOpen to evaluate again on its next call.
        /// </summary>
        private DateTime _gateStampUtc;
        /// <summary>
        /// Guards _gateCached and _gateStampUtc together, so a reader never sees a verdict paired
        /// with another call's time stamp.
        /// </summary>
        private readonly object _gateLock = new object();
        // Intervalo mínimo entre renovaciones de la marca del reloj guardada en caché.
        private static readonly TimeSpan ClockMarkStep = TimeSpan.FromMinutes(10);
        // Último motivo de rechazo registrado, para no repetirlo en cada comprobación de la
        // puerta.
        private string _ultimoRechazo;

        /// <summary>
        /// Loads the cache straight away, so a freshly built client already reflects the file on
        /// disk; _cache stays null if the file is missing or unreadable.
        /// </summary>
        public LicenseClient(string module)
        {
            _module = module;
            _cloud = new FirebaseAuthClient();
            LoadCache();
        }

        /// <summary>
        /// Single entry point to TokenVerifier, which every licence-token check in this class goes
        /// through.
        /// </summary>
        private static TokenVerifier.TokenValidationResult VerifyLicenseToken(string token, string machineId) => TokenVerifier.ValidateToken(token, machineId);

        /// <summary>
        /// Runs the action while holding the named cache mutex, waiting at most 5 seconds. An
        /// abandoned mutex counts as acquired, because WaitOne throws AbandonedMutexException after
        /// it has granted ownership. The action runs after the wait either way. Exceptions from the
        /// action are logged and swallowed, so a caller such as LoadCache has to detect failure
        /// through its own state. The mutex is released only if it was owned, and it is always
        /// disposed.
        /// </summary>
        private static void WithMutex(Action action)
        {
            System.Threading.Mutex mtx = null;
            bool owned = false;
            try
            {
                mtx = new System.Threading.Mutex(false, CacheLockName);
                try { owned = mtx.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (System.Threading.AbandonedMutexException) { owned = true; }
                action();
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt694(), ex); }
            finally { if (mtx != null) { if (owned) { try { mtx.ReleaseMutex(); } catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt694(), ex); } } mtx.Dispose(); } }
        }

        /// <summary>
        /// Sólo recarga si el fichero cambió respecto a la última vez que se cargó.
        /// Así evitamos repetidas lecturas de disco durante un mismo proceso.
        /// </summary>
        private void ReloadIfFileChanged()
        {
            try
            {
                // A missing file leaves the in-memory cache untouched; DiscardCache and LoadCache
                // are the places that set it to null.
                if (!System.IO.File.Exists(CachePath)) return;
                DateTime stamp = System.IO.File.GetLastWriteTimeUtc(CachePath);
                // SaveCache stores the write time of its own write, so only a change made by
                // another writer gets past this comparison and triggers a reload.
                if (stamp == _cacheFileStampUtc) return;
                LoadCache();
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt695(), ex); }
        }

        /// <summary>
        /// Path shared with PayloadProtector, so the file it encrypts and this class's file
        /// locations, including the temporary sibling, always agree.
        /// </summary>
        private string CachePath => PayloadProtector.CachePath;

        // ==========================================
        // LÓGICA DE NEGOCIO
        // ==========================================

        public async Task<CheckResult> CheckAsync()
        {
            // Reloads before reading, because the two values captured below must come from the
            // freshest cache on disk.
            ReloadIfFileChanged();
            // Captured before CheckAccessAsync runs, because that call may discard or replace
            // _cache; the renewal reminder below still needs the demo flag and end date the user
            // had.
            bool isDemo = string.Equals(_cache?.LicenseType, StringTable.GetString235(), StringComparison.OrdinalIgnoreCase);
            // Fin de la licencia en caché, por si la comprobación no devuelve fecha.
            var endForVerify = _cache?.EndDate;

            CheckResult s = await CheckAccessAsync().ConfigureAwait(false);
            Logger.LogWarning(StringTable.StringAt471(),
                string.Format(StringTable.StringAt1166(), _module, s.Valid, s.NeedsAuth)
                + string.Format(StringTable.StringAt1167(), s.State, s.ComprobadoEnLinea)
                + (s.Valid ? StringTable.GetString170() : StringTable.GetString337() + s.Msg));
            // Runs whatever the outcome, so a normal check also pushes the stored clock mark
            // forward at most once every ClockMarkStep.
            RefreshClockMark();
            try
            {
                // A valid result clears the reminder's postpone flag. An invalid one shows the
                // renewal reminder, marking it expired only when the online check itself confirmed
                // expiry. The non-short-circuit | merges the result's demo flag with the one
                // captured before the check.
                if (s.Valid) UpdateReminder.ClearPostponeFlag();
                else UpdateReminder.ShowRenewalReminder(s.IsDemo | isDemo, s.EndDate ?? endForVerify, s.ComprobadoEnLinea && s.LicenseExpired);
            }
            catch (Exception ex)
            {
                Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt1168() + ex.Message);
            }
            return s;
        }

        private async Task<CheckResult> CheckAccessAsync()
        {
            try
            {
                ReloadIfFileChanged();
                // No cache or no mail means nobody is signed in on this machine; IsNew tells the
                // caller to show first-time authentication rather than an error.
                if (_cache == null || InputChecks.IsNullOrEmpty(_cache.Mail))
                    return new CheckResult { NeedsAuth = true, IsNew = true, Msg = StringTable.StringAt1169() };
                // A seal mismatch means the file no longer matches what SaveCache sealed,
                // including a change to the machine seed. The whole cache is deleted and a new
                // sign-in is required.
                if (!IsSecurityHashValid())
                {
                    DiscardCache(StringTable.StringAt1170());
                    return new CheckResult { NeedsAuth = true, Msg = StringTable.StringAt1171() };
                }
                // A clock that has gone backwards beyond the allowance denies access before any
                // date-based check below can be trusted.
                if (!IsClockTrustworthy(_cache))
                    return new CheckResult { Valid = false, NeedsAuth = true, State = ServiceState.Denied, Msg = StringTable.StringAt1172() };
                string machineId = MachineFingerprint.GetMachineId();
                // The cache is bound to the machine ID recorded when it was written, so a copied
                // cache file fails here with Denied.
                if (_cache.Sid != machineId)
                    return new CheckResult { Valid = false, NeedsAuth = true, State = ServiceState.Denied, Msg = StringTable.StringAt1173() };

                // Returns null when the licence token is valid and checking should continue;
                // otherwise its result, which may come from the server, ends the check.
                CheckResult session = await CheckSessionAsync(machineId);
                if (session != null) return session;

                // Past the cached end date, only the server can extend the licence, so the online
                // status decides. When the server is reachable and reports the licence valid, the
                // module list must still include this module.
                if (_cache.EndDate.HasValue && DateTime.UtcNow > _cache.EndDate.Value)
                {
                    CheckResult online = await GetOnlineStatusAsync();
                    if (online != null)
                    {
                        if (online.Valid)
                        {
                            if (!HasModule())
                                return new CheckResult { Valid = false, State = ServiceState.Denied, Msg = StringTable.StringAt1174() + _module + StringTable.StringAt1175() };
                            online.SessionHoursLeft = CalcSessionHoursLeft();
                        }
                        return online;
                    }
                    // No answer from the server after the end date yields an expired, Suspended
                    // result that does not ask for a new sign-in, since the credentials themselves
                    // are still in place.
                    bool isDemo = string.Equals(_cache.LicenseType, StringTable.GetString235(), StringComparison.OrdinalIgnoreCase);
                    return new CheckResult
                    {
                        Valid = false,
                        LicenseExpired = true,
                        NeedsAuth = false,
                        EndDate = _cache.EndDate,
                        State = ServiceState.Suspended,
                        IsDemo = isDemo,
                        LicenseType = Enum.TryParse(_cache.LicenseType, true, out LicenseType parsedType) ? parsedType : LicenseType.Unknown,
                        UpgradeUrl = StringTable.GetString244(),
                        Msg = isDemo ? StringTable.StringAt1177() : StringTable.StringAt1176(),
                    };
                }

                // The 720-hour local session is checked before any network call, so an expired
                // sign-in stops here even when offline.
                CheckResult local = CheckSessionLocal();
                if (local.SessionExpired) return local;

                // A reachable server overrides the cache. Blocking states and invalid results go
                // back as they are, and the rest are still filtered by module.
                CheckResult status = await GetOnlineStatusAsync();
                if (status != null)
                {
                    if (!status.Valid || status.State == ServiceState.Suspended || status.State == ServiceState.Denied || status.State == ServiceState.Removed)
                        return status;
                    if (!HasModule())
                        return new CheckResult { Valid = false, State = ServiceState.Denied, Msg = StringTable.StringAt1174() + _module + StringTable.StringAt1175() };
                    status.SessionHoursLeft = CalcSessionHoursLeft();
                    return status;
                }

                // Offline fallback: cached data is trusted for at most 30 days after the last
                // successful sync. For example, a LastSync 31.6 days ago gives 31.6 > 30, and the
                // message is formatted with 31.
                double offlineDays = (DateTime.UtcNow - _cache.LastSync).TotalDays;
                if (offlineDays > 30)
                    return new CheckResult { Valid = false, NeedsAuth = true, Msg = string.Format(StringTable.StringAt1178(), (int)offlineDays) };

                // BuildCachedResult turns an Active state whose end date has passed into
                // Suspended. Each blocking state is forced invalid here, whatever the cache says.
                CheckResult cached = BuildCachedResult();
                if (cached.State == ServiceState.Suspended || cached.State == ServiceState.Denied || cached.State == ServiceState.Removed)
                {
                    cached.Valid = false;
                    return cached;
                }
                if (!HasModule())
                    return new CheckResult { Valid = false, State = ServiceState.Denied, Msg = StringTable.StringAt1174() + _module + StringTable.StringAt1175() };
                cached.SessionHoursLeft = CalcSessionHoursLeft();
                return cached;
            }
            catch (Exception ex)
            {
                // Any exception becomes an invalid result without NeedsAuth, so an unexpected
                // failure does not send the user back to the sign-in screen.
                return new CheckResult { Valid = false, Msg = StringTable.StringAt1015() + ex.Message };
            }
        }

        /// <summary>
        /// Sessions last 720 hours (30 days) after LastLogin; without a LastLogin the session
        /// counts as expired. Example: a login 700.4 hours ago leaves (int)(720 − 700.4) = 19
        /// hours.
        /// </summary>
        private CheckResult CheckSessionLocal()
        {
            if (_cache == null || !_cache.LastLogin.HasValue)
                return new CheckResult { SessionExpired = true, NeedsAuth = true, Msg = StringTable.StringAt696() };
            double used = (DateTime.UtcNow - _cache.LastLogin.Value).TotalHours;
            const int sessionLimitHours = 720;
            if (used > sessionLimitHours)
                return new CheckResult { SessionExpired = true, NeedsAuth = true, SessionHoursLeft = 0, Msg = StringTable.StringAt697() };
            return new CheckResult { SessionExpired = false, SessionHoursLeft = (int)(sessionLimitHours - used) };
        }

        /// <summary>
        /// Same 720-hour rule as CheckSessionLocal, but it reads _cache once into a local and
        /// clamps at zero; after 725 hours it returns 0 rather than −5.
        /// </summary>
        private int CalcSessionHoursLeft()
        {
            var lc = _cache; if (lc == null || !lc.LastLogin.HasValue) return 0;
            double used = (DateTime.UtcNow - lc.LastLogin.Value).TotalHours;
            const int sessionLimitHours = 720; // 30 días
            var left = sessionLimitHours - used;
            return Math.Max(0, (int)left);
        }

        /// <summary>
        /// Seals the cache: SHA-256 over Uid, Sid, the end date, LastLogin, LastSeenUtc, Modules,
        /// the machine seed, and the revocation and clock-mark ticks when those are set, returned
        /// as Base64. Any change to one of these fields must be followed by SaveCache, which
        /// recomputes the seal; otherwise the next CheckAccessAsync sees a mismatch and discards
        /// the cache. A null cache gives GetString170's value.
        /// </summary>
        private string BuildSecurityHash()
        {
            if (_cache == null) return string.Empty;
            string seed = MachineFingerprint.GetSeed();
            string revoked = _cache.RevokedUtc.HasValue ? StringTable.StringAt698() + _cache.RevokedUtc.Value.Ticks.ToString() : StringTable.GetString170();
            string mark = _cache.ClockMarkUtc.HasValue ? StringTable.StringAt699() + _cache.ClockMarkUtc.Value.Ticks.ToString() : StringTable.GetString170();
            string rawData = string.Format(StringTable.StringAt700(), _cache.Uid, _cache.Sid, _cache.EndDate?.Ticks, _cache.LastLogin?.Ticks)
                + string.Format(StringTable.StringAt701(), _cache.LastSeenUtc?.Ticks, _cache.Modules, seed, revoked, mark);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                return Convert.ToBase64String(bytes);
            }
        }

        private bool IsSecurityHashValid()
        {
            // A cache with no seal is treated as invalid. LoadCache already drops such caches, so
            // this mainly covers a cache built in memory that was never saved.
            if (_cache == null) return false;
            if (InputChecks.IsNullOrEmpty(_cache.SecurityHash)) return false;
            string expectedHash = BuildSecurityHash();
            // Ordinal comparison of the two Base64 strings; a single changed input field gives a
            // different digest.
            return string.Equals(_cache.SecurityHash, expectedHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Rejects the clock if it has moved backwards more than 4 hours behind either the last
        /// trusted time (LastSeenUtc) or the last saved clock mark. Example: LastSeenUtc 12:00 and
        /// now 07:59 gives 07:59 &lt; 08:00, which is untrustworthy, while 08:30 passes. Forward
        /// jumps are not checked here.
        /// </summary>
        internal static bool IsClockTrustworthy(LocalCache c)
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan allowance = TimeSpan.FromHours(4);
            // 1) Retroceso: el reloj del sistema ha ido PARA ATRÁS más allá de la última comprobación
            // correcta.
            if (c.LastSeenUtc.HasValue && now < c.LastSeenUtc.Value - allowance) return false;
            // 1b) Marca de la estampa del reloj: el reloj va por detrás de la última marca registrada.
            if (c.ClockMarkUtc.HasValue && now < c.ClockMarkUtc.Value - allowance) return false;
            return true;
        }

        /// <summary>
        /// Besides the verifier's own result, the token's Uid must equal the cached Uid, so a valid
        /// token issued to another account on the same machine does not count.
        /// </summary>
        internal static bool IsLicenseTokenValid(LocalCache c, string machineId)
        {
            var ev = VerifyLicenseToken(c.LicenseToken, machineId);
            if (ev == null || !ev.Valid || ev.Payload == null) return false;
            return string.Equals(ev.Payload.Uid, c.Uid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Opens a sealed payload with the key carried in the licence token. It returns null on
        /// empty input, a closed gate, no usable key, or any decryption exception; callers get no
        /// error detail. A non-empty context is passed as additional authenticated data, so the
        /// same context must be given when opening as was bound when the payload was sealed.
        /// </summary>
        public byte[] DecryptPayload(byte[] data, string context, string kid = null)
        {
            try
            {
                if (data == null || data.Length == 0) return null;
                if (!IsGateOpen()) return null;
                byte[] key = GetPayloadKey(kid);
                if (key == null) return null;
                try
                {
                    byte[] aad = string.IsNullOrEmpty(context) ? null : Encoding.UTF8.GetBytes(context);
                    return SealedBox.Decrypt(data, key, aad);
                }
                finally
                {
                    // The key array is zeroed in finally, so the copy decoded from the token is
                    // wiped on both the success and the failure path.
                    Array.Clear(key, 0, key.Length);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Re-verifies the token instead of relying on the gate verdict, since the gate may be up
        /// to 30 seconds old. The key is the Base64 value in the payload's RefreshKey and must decode to
        /// exactly 32 bytes. A non-empty kid must match the payload's Kid, so payloads sealed under
        /// another key ID return null.
        /// </summary>
        private byte[] GetPayloadKey(string kid)
        {
            LocalCache c = _cache;
            if (c == null || InputChecks.IsNullOrEmpty(c.LicenseToken)) return null;
            var ev = VerifyLicenseToken(c.LicenseToken, MachineFingerprint.GetMachineId());
            if (ev == null || !ev.Valid || ev.Payload == null) return null;
            if (!string.Equals(ev.Payload.Uid, c.Uid, StringComparison.Ordinal)) return null;
            if (InputChecks.IsNullOrEmpty(ev.Payload.RefreshKey)) return null;
            if (!string.IsNullOrEmpty(kid) && !string.Equals(ev.Payload.Kid, kid, StringComparison.Ordinal)) return null;
            try
            {
                byte[] key = Convert.FromBase64String(ev.Payload.RefreshKey);
                return key.Length == 32 ? key : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the verdict of all twelve checks, cached for GateTtl. Example: a verdict taken
        /// at 10:00:00 is reused at 10:00:29 and evaluated again at 10:00:30. LoadCache, SaveCache
        /// and DiscardCache reset the stamp, so a cache change is judged on the next call without
        /// waiting for the TTL.
        /// </summary>
        public bool IsGateOpen()
        {
            try
            {
                ReloadIfFileChanged();
                lock (_gateLock)
                {
                    if (_gateStampUtc != default(DateTime) && DateTime.UtcNow - _gateStampUtc < GateTtl) return _gateCached;
                    CheckFlags flags = EvaluateChecks();
                    bool open = AllChecksPassed(flags);
                    // Logs the rejection before the verdict is stored; RecordGateResult
                    // deduplicates it against the previous rejection.
                    RecordGateResult(open, flags);
                    _gateCached = open;
                    _gateStampUtc = DateTime.UtcNow;
                    return open;
                }
            }
            catch
            {
                // Any exception during evaluation stores a closed verdict with a fresh stamp, so
                // the gate stays shut for a full TTL rather than retrying on every call.
                lock (_gateLock)
                {
                    _gateCached = false;
                    _gateStampUtc = DateTime.UtcNow;
                }
                return false;
            }
        }

        /// <summary>
        /// The order of this list, not the bit order in AllChecksPassed, decides which failure
        /// callers report, because DescribeFailure and PickDisplayReason look only at the first
        /// entry. Example: if both SidOk and TokenOk fail, the machine-ID entry comes first and its
        /// message is shown.
        /// </summary>
        internal static List<string> GetFailedChecks(CheckFlags flags)
        {
            var failed = new List<string>();
            if (!flags.HasCache) failed.Add(StringTable.StringAt702());
            if (!flags.NotRevoked) failed.Add(StringTable.StringAt703());
            if (!flags.SidOk) failed.Add(StringTable.StringAt704());
            if (!flags.NotExpired) failed.Add(StringTable.StringAt705());
            if (!flags.StatusActive) failed.Add(StringTable.StringAt706());
            if (!flags.ModuleOk) failed.Add(StringTable.StringAt707());
            if (!flags.SessionOk) failed.Add(StringTable.StringAt708());
            if (!flags.OfflineOk) failed.Add(StringTable.StringAt709());
            if (!flags.ClockOk) failed.Add(StringTable.StringAt710());
            if (!flags.TokenOk) failed.Add(StringTable.StringAt711());
            if (!flags.SecurityHashOk) failed.Add(StringTable.StringAt712());
            if (!flags.IntegrityOk) failed.Add(StringTable.StringAt713());
            return failed;
        }

        /// <summary>
        /// Maps the first failed-check label to its user message by comparing it with the same
        /// table strings GetFailedChecks adds; an unrecognised label gets a generic message, and an
        /// empty list gets GetString170's value.
        /// </summary>
        internal static string DescribeFailure(IReadOnlyList<string> fallan)
        {
            if (fallan == null || fallan.Count == 0) return StringTable.GetString170();
            string first = fallan[0];
            if (first == StringTable.StringAt702()) return StringTable.StringAt714();
            if (first == StringTable.StringAt703()) return StringTable.StringAt715();
            if (first == StringTable.StringAt704()) return StringTable.StringAt716();
            if (first == StringTable.StringAt705()) return StringTable.StringAt717();
            if (first == StringTable.StringAt706()) return StringTable.StringAt718();
            if (first == StringTable.StringAt707()) return StringTable.StringAt719();
            if (first == StringTable.StringAt708()) return StringTable.StringAt720();
            if (first == StringTable.StringAt709()) return StringTable.StringAt721();
            if (first == StringTable.StringAt710()) return StringTable.StringAt722();
            if (first == StringTable.StringAt711()) return StringTable.StringAt723();
            if (first == StringTable.StringAt712()) return StringTable.StringAt724();
            if (first == StringTable.StringAt713()) return StringTable.StringAt725();
            return StringTable.StringAt726();
        }

        /// <summary>
        /// For the revocation, status and token failures the server's stored reason is shown when
        /// it is not blank, since the server knows why the account was blocked. For every other
        /// failure, and when no server reason is stored, DescribeFailure supplies the message.
        /// </summary>
        internal static string PickDisplayReason(IReadOnlyList<string> fallan, string motivoServidor)
        {
            if (fallan == null || fallan.Count == 0) return StringTable.GetString170();
            string first = fallan[0];
            bool serverReason = first == StringTable.StringAt703() || first == StringTable.StringAt706() || first == StringTable.StringAt711();
            return serverReason && !InputChecks.IsNullOrWhiteSpace(motivoServidor) ? motivoServidor : DescribeFailure(fallan);
        }

        /// <summary>
        /// Computes the checks fresh rather than reading the gate cache, and returns null when
        /// nothing fails. When the token check fails first, a token failure reason that
        /// MapRevokedMessage recognises takes priority over the general mapping.
        /// </summary>
        public string GetFailureReason()
        {
            try
            {
                ReloadIfFileChanged();
                List<string> failed = GetFailedChecks(EvaluateChecks());
                if (failed.Count == 0) return null;
                if (failed[0] == StringTable.StringAt711())
                {
                    string mapped = MapRevokedMessage(GetTokenFailureReason());
                    if (mapped != null) return mapped;
                }
                return PickDisplayReason(failed, _cache?.MotivoServidor);
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt727(), ex);
                // When evaluation throws, the reason falls back to the message for a missing
                // cache.
                return DescribeFailure(new string[] { StringTable.StringAt702() });
            }
        }

        /// <summary>
        /// Returns the verifier's Reason only when it actually rejected the token; a valid token, a
        /// null verifier result and a null cache all give GetString170's value.
        /// </summary>
        private string GetTokenFailureReason()
        {
            LocalCache c = _cache;
            if (c == null) return StringTable.GetString170();
            var ev = VerifyLicenseToken(c.LicenseToken, MachineFingerprint.GetMachineId());
            if (ev != null && !ev.Valid) return ev.Reason ?? StringTable.GetString170();
            return StringTable.GetString170();
        }

        internal static string MapRevokedMessage(string reason)
        {
            // Recognises exactly one verifier reason; any other value gives null, so
            // GetFailureReason falls back to its general path.
            return reason == StringTable.StringAt497() ? StringTable.StringAt728() : null;
        }

        /// <summary>
        /// Logs each distinct set of failures once: the joined labels are compared with the last
        /// rejection logged, so a gate failing the same way every 30 seconds is not logged again.
        /// </summary>
        private void RecordGateResult(bool open, CheckFlags flags)
        {
            if (open)
            {
                // Clearing on success means the next rejection is logged even if it equals the one
                // before this open period.
                _ultimoRechazo = null;
                return;
            }
            List<string> failed = GetFailedChecks(flags);
            string joined = string.Join(StringTable.StringAt729(), failed);
            if (string.Equals(joined, _ultimoRechazo, StringComparison.Ordinal)) return;
            _ultimoRechazo = joined;
            Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt730() + _module + StringTable.StringAt731() + joined);
            // Only integrity or seal failures are sent to the usage tracker, and a tracker
            // exception is logged without changing the gate verdict.
            if (HasCriticalFailure(failed))
            {
                try
                {
                    UsageTracker.SendSecurityEvent(StringTable.StringAt732(), new Dictionary<string, string>
                    {
                        { StringTable.StringAt733(), _module ?? StringTable.GetString320() },
                        { StringTable.StringAt734(), joined },
                    });
                }
                catch (Exception ex) { Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt735(), ex); }
            }
        }

        internal static bool HasCriticalFailure(IReadOnlyList<string> failed)
        {
            if (failed == null) return false;
            for (int i = 0; i < failed.Count; i++)
            {
                if (failed[i] == StringTable.StringAt713() || failed[i] == StringTable.StringAt712()) return true;
            }
            return false;
        }

        /// <summary>
        /// Packs the twelve flags into bits 0 to 11 and requires all of them to be set; 4095 is
        /// 2^12 − 1, the value with those twelve bits set. Any false flag leaves its bit clear and
        /// fails the comparison.
        /// </summary>
        internal static bool AllChecksPassed(CheckFlags flags)
        {
            int mask = 0;
            mask |= Bit(flags.HasCache);
            mask |= Bit(flags.NotRevoked) << 1;
            mask |= Bit(flags.SecurityHashOk) << 2;
            mask |= Bit(flags.SidOk) << 3;
            mask |= Bit(flags.ClockOk) << 4;
            mask |= Bit(flags.NotExpired) << 5;
            mask |= Bit(flags.SessionOk) << 6;
            mask |= Bit(flags.OfflineOk) << 7;
            mask |= Bit(flags.TokenOk) << 8;
            mask |= Bit(flags.StatusActive) << 9;
            mask |= Bit(flags.ModuleOk) << 10;
            mask |= Bit(flags.IntegrityOk) << 11;
            return (mask & 4095) == 4095;
        }

        private static int Bit(bool value) => value ? 1 : 0;

        /// <summary>
        /// Returns default(CheckFlags) when there is no cache or no mail, so every flag is false
        /// and GetFailedChecks lists the missing-cache label first.
        /// </summary>
        private CheckFlags EvaluateChecks()
        {
            LocalCache c = _cache;
            if (c == null || InputChecks.IsNullOrEmpty(c.Mail)) return default(CheckFlags);
            string machineId = MachineFingerprint.GetMachineId();
            // Case-sensitive parse; the stored Status is written by ServiceState.ToString(), so
            // valid values round-trip. Unparseable text becomes default(ServiceState), which is
            // not Active.
            ServiceState state = Enum.TryParse(c.Status, out ServiceState parsed) ? parsed : default(ServiceState);
            var ev = VerifyLicenseToken(c.LicenseToken, machineId);
            bool tokenOk = ev != null && ev.Valid && ev.Payload != null && string.Equals(ev.Payload.Uid, c.Uid, StringComparison.Ordinal);
            // When the token is invalid, the token's state and module tests count as passed, so
            // the failure is reported once under TokenOk. The short-circuit also keeps ev.Payload,
            // which may be null then, from being dereferenced.
            bool tokenActive = !tokenOk || IsActiveState(ev.Payload.State);
            bool tokenModule = !tokenOk || ModuleMatches(ev.Payload.Modules, _module);
            return new CheckFlags
            {
                HasCache = true,
                NotRevoked = !c.RevokedUtc.HasValue,
                SecurityHashOk = IsSecurityHashValid(),
                SidOk = c.Sid == machineId,
                ClockOk = IsClockTrustworthy(c),
                NotExpired = !c.EndDate.HasValue || !(DateTime.UtcNow > c.EndDate.Value),
                SessionOk = !CheckSessionLocal().SessionExpired,
                OfflineOk = (DateTime.UtcNow - c.LastSync).TotalDays <= 30,
                TokenOk = tokenOk,
                StatusActive = state == ServiceState.Active && tokenActive,
                ModuleOk = HasModule() && tokenModule,
                IntegrityOk = IntegrityCheck.IsTagValid(2) && IntegrityCheck.IsTagValid(IntegrityCheck.TagFromName(_module)),
            };
        }

        /// <summary>
        /// Marks the cache revoked once, keeping the first time and reason if it is already
        /// revoked. The finally block stores a closed verdict with a fresh stamp even when saving
        /// fails. This comes after SaveCache's own gate reset, so the gate stays closed for a full
        /// TTL.
        /// </summary>
        public void Revoke(string reason = "revoked")
        {
            try
            {
                ReloadIfFileChanged();
                if (_cache != null && !_cache.RevokedUtc.HasValue)
                {
                    _cache.RevokedUtc = DateTime.UtcNow;
                    // A blank reason is replaced with a table value, so a stored revocation always
                    // has some reason text.
                    _cache.RevokedReason = string.IsNullOrWhiteSpace(reason) ? StringTable.StringAt736() : reason;
                    SaveCache();
                    Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt730() + _module + StringTable.StringAt737() + _cache.RevokedReason);
                }
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt738(), ex);
            }
            finally
            {
                lock (_gateLock)
                {
                    _gateCached = false;
                    _gateStampUtc = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Clears the time and the reason together; RevokedUtc feeds the seal, so callers follow
        /// this with SaveCache, as ApplyValidation and GetOnlineStatusAsync do.
        /// </summary>
        private void ClearRevocation()
        {
            if (_cache != null && (_cache.RevokedUtc.HasValue || !InputChecks.IsNullOrEmpty(_cache.RevokedReason)))
            {
                _cache.RevokedUtc = null;
                _cache.RevokedReason = StringTable.GetString170();
            }
        }

        // Invalida la puerta de licencia por-módulo: un cambio de caché debe verificarse ya,
        // no esperar al siguiente TTL.
        private void InvalidateGate()
        {
            lock (_gateLock) { _gateStampUtc = default(DateTime); _gateCached = false; }
        }

        /// <summary>
        /// SaveCache advances ClockMarkUtc, so saving is how the mark gets refreshed. Skipping it
        /// while the mark is younger than ClockMarkStep caps this at one write every 10 minutes;
        /// for example, a mark at 10:00 is left alone at 10:09 and rewritten at 10:10.
        /// </summary>
        private void RefreshClockMark()
        {
            try
            {
                LocalCache c = _cache;
                if (c == null) return;
                DateTime now = DateTime.UtcNow;
                if (c.ClockMarkUtc.HasValue && now - c.ClockMarkUtc.Value < ClockMarkStep) return;
                SaveCache();
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt739(), ex);
            }
        }

        /// <summary>
        /// A successful registration starts a brand-new cache for this machine, with no end date
        /// and the demo licence type, and saves it before any further call so that later steps have
        /// a sealed cache to update.
        /// </summary>
        public async Task<RegResult> RegisterAsync(string mail, string pass, string name, string tel = "", string org = "")
        {
            RegResult result = await _cloud.RegisterAsync(mail, pass, name, tel, org, default(CancellationToken));
            if (result.Ok)
            {
                var now = DateTime.UtcNow;
                _cache = new LocalCache
                {
                    Uid = result.Uid,
                    Mail = mail,
                    Sid = MachineFingerprint.GetMachineId(),
                    Status = StringTable.StringAt741(),
                    EndDate = null,
                    LastSync = now,
                    LastLogin = now,
                    Modules = StringTable.StringAt1198(),
                    LicenseType = StringTable.GetString235(),
                    Plan = StringTable.GetString235(),
                    RToken = _cloud.CurrentRefreshToken,
                    LastSeenUtc = now,
                };
                SaveCache();

                // Asks for a demo for this machine right after registration; a licence token is
                // requested only if the demo was granted.
                DemoResult demo = await _cloud.CheckDemoAsync(MachineFingerprint.GetMachineId(), default(CancellationToken)).ConfigureAwait(false);
                ApplyDemoResult(demo, now);
                if (demo.Granted) await IssueLicenseTokenAsync().ConfigureAwait(false);

                // A positive number of pending payment days means payments made before the account
                // existed were claimed. The licence is then validated again, and the count is
                // passed back in PendingClaimed.
                int pending = await _cloud.GetPaymentDaysAsync(null, null, default(CancellationToken)).ConfigureAwait(false);
                if (pending > 0)
                {
                    ValidationResult status = await _cloud.ValidateLicenseAsync(result.Uid, MachineFingerprint.GetMachineId(), default(CancellationToken)).ConfigureAwait(false);
                    if (status?.Valid ?? false)
                    {
                        ApplyValidation(status);
                        await IssueLicenseTokenAsync().ConfigureAwait(false);
                    }
                    result.PendingClaimed = pending;
                }
            }
            return result;
        }

        /// <summary>
        /// Needs a stored refresh token to re-authenticate before creating the subscription. Any
        /// failure, including a missing token, returns GetString170's value instead of throwing.
        /// </summary>
        public async Task<string> CreateCheckoutAsync(string plan, int seats = 1)
        {
            try
            {
                if (_cache == null || InputChecks.IsNullOrEmpty(_cache.RToken)) return StringTable.GetString170();
                await _cloud.RevalidateRefreshTokenAsync(_cache.RToken, default(CancellationToken)).ConfigureAwait(false);
                return await _cloud.CreateSubscriptionAsync(plan, seats, default(CancellationToken)).ConfigureAwait(false);
            }
            catch
            {
                return StringTable.GetString170();
            }
        }

        /// <summary>
        /// Re-authenticates only when a refresh token is stored, then asks for the demo and records
        /// the outcome in the cache.
        /// </summary>
        public async Task<DemoResult> StartDemoAsync()
        {
            if (_cache != null && !InputChecks.IsNullOrEmpty(_cache.RToken))
                await _cloud.RevalidateRefreshTokenAsync(_cache.RToken, default(CancellationToken)).ConfigureAwait(false);
            DemoResult demo = await _cloud.CheckDemoAsync(MachineFingerprint.GetMachineId(), default(CancellationToken)).ConfigureAwait(false);
            ApplyDemoResult(demo, DateTime.UtcNow);
            if (demo.Granted) await IssueLicenseTokenAsync().ConfigureAwait(false);
            return demo;
        }

        /// <summary>
        /// A network error leaves the cache exactly as it was. Otherwise the outcome is written,
        /// sealed and saved, with LastSync and LastSeenUtc set to the given time.
        /// </summary>
        private void ApplyDemoResult(DemoResult demo, DateTime now)
        {
            if (_cache == null || demo == null) return;
            if (demo.NetworkError) return;
            if (demo.Granted)
            {
                _cache.Status = StringTable.StringAt740();
                // A granted demo without a server end date lasts two hours from the given time;
                // for example, now = 10:00 UTC gives an end date of 12:00.
                _cache.EndDate = demo.EndDate ?? now.AddHours(2);
                _cache.LicenseType = StringTable.GetString235();
                _cache.Plan = StringTable.GetString235();
                _cache.MotivoServidor = StringTable.GetString170();
            }
            else
            {
                // A refused demo clears the end date and keeps the server's message as the stored
                // reason.
                _cache.Status = StringTable.StringAt741();
                _cache.EndDate = null;
                _cache.MotivoServidor = demo.Msg;
            }
            _cache.LastSync = now;
            _cache.LastSeenUtc = now;
            SaveCache();
        }

        /// <summary>
        /// Requests a licence token only while the cached Status reads as ServiceState.Active.
        /// Tries stop at the first token; the token is saved and the stored reason cleared. If none
        /// arrives, the last reason is logged and saved in its mapped form. Exceptions are logged,
        /// not thrown, so callers never fail on this step.
        /// </summary>
        private async Task IssueLicenseTokenAsync()
        {
            try
            {
                LocalCache cache = _cache;
                if (cache == null || !string.Equals(cache.Status, ServiceState.Active.ToString(), StringComparison.Ordinal)) return;
                string machineId = MachineFingerprint.GetMachineId();
                string reason = StringTable.GetString170();
                for (int attempt = 0; attempt < TokenIssueAttempts; attempt++)
                {
                    // Linear back-off: the second try waits 700 ms and the third 1400 ms.
                    if (attempt > 0) await Task.Delay(700 * attempt).ConfigureAwait(false);
                    var (token, motivo) = await _cloud.ResolveAccountAsync(machineId, default(CancellationToken)).ConfigureAwait(false);
                    if (!InputChecks.IsNullOrEmpty(token))
                    {
                        cache.LicenseToken = token;
                        cache.MotivoServidor = StringTable.GetString170();
                        SaveCache();
                        return;
                    }
                    reason = motivo;
                    // Only a blank reason or one of the two rejection values is retried; any other
                    // server reason ends the loop at once.
                    if (!IsRejectionReason(reason)) break;
                }
                Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt730() + _module + StringTable.StringAt1187() + reason + StringTable.StringAt825());
                cache.MotivoServidor = MapMotivoToMessage(reason);
                SaveCache();
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1188(), ex);
            }
        }

        internal static bool IsRejectionReason(string reason) =>
            InputChecks.IsNullOrWhiteSpace(reason) || reason == StringTable.StringAt742() || reason == StringTable.StringAt743();

        /// <summary>
        /// Maps a server reason code to a user message; several codes share a message, and an
        /// unrecognised code gets a generic one.
        /// </summary>
        internal static string MapMotivoToMessage(string motivo)
        {
            if (motivo == StringTable.StringAt744() || motivo == StringTable.StringAt745()) return StringTable.StringAt751();
            if (motivo == StringTable.GetString173()) return StringTable.GetString177();
            if (motivo == StringTable.GetString172()) return StringTable.GetString176();
            if (motivo == StringTable.GetString174()) return StringTable.GetString175();
            if (motivo == StringTable.StringAt746()) return StringTable.StringAt752();
            if (motivo == StringTable.GetString225()) return StringTable.StringAt717();
            if (motivo == StringTable.StringAt747()) return StringTable.StringAt753();
            if (motivo == StringTable.StringAt748()) return StringTable.StringAt754();
            if (motivo == StringTable.StringAt749() || motivo == StringTable.StringAt750()) return StringTable.StringAt755();
            return StringTable.StringAt756();
        }

        /// <summary>
        /// Returns null when the licence token is already valid, so CheckAccessAsync goes on.
        /// Otherwise it queries the server, which can issue a token, and checks again. A
        /// still-missing token with a valid account gives a Pending result, and with no server it
        /// gives Denied.
        /// </summary>
        private async Task<CheckResult> CheckSessionAsync(string currentSid)
        {
            if (_cache == null) return null;
            if (IsLicenseTokenValid(_cache, currentSid)) return null;
            CheckResult online = await GetOnlineStatusAsync();
            // GetOnlineStatusAsync may have discarded the cache on a revoked session or a removed
            // account, so this reports removal instead of dereferencing null.
            if (_cache == null)
                return new CheckResult { Valid = false, NeedsAuth = true, State = ServiceState.Removed, Msg = StringTable.StringAt1179() };
            if (IsLicenseTokenValid(_cache, currentSid)) return null;
            // The account is valid online but no usable token came back, so the result is Pending
            // with the stored server reason, or a default mapped message when none is stored.
            if (online != null && online.Valid)
            {
                Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt1180());
                return new CheckResult
                {
                    Valid = false,
                    NeedsAuth = false,
                    State = ServiceState.Pending,
                    EndDate = online.EndDate,
                    IsDemo = online.IsDemo,
                    Msg = InputChecks.IsNullOrWhiteSpace(_cache.MotivoServidor) ? MapMotivoToMessage(StringTable.StringAt742()) : _cache.MotivoServidor,
                };
            }
            if (online != null)
            {
                // An invalid online answer whose end date has passed is flagged expired and given
                // the upgrade link before it is returned.
                if (online.EndDate.HasValue && online.EndDate.Value < DateTime.UtcNow)
                {
                    online.LicenseExpired = true;
                    online.UpgradeUrl = StringTable.GetString244();
                }
                return online;
            }
            // Server unreachable and token invalid: a new sign-in is requested only when no token
            // is stored at all.
            return new CheckResult { Valid = false, NeedsAuth = InputChecks.IsNullOrEmpty(_cache.LicenseToken), State = ServiceState.Denied, Msg = StringTable.StringAt1181() };
        }

        /// <summary>
        /// Re-authenticates with the refresh token, claims pending payments (generally, then for
        /// the given payer if one is given), and validates the licence again. A valid answer is
        /// applied and a token requested. The returned Valid also requires the gate, so a
        /// server-side success whose local checks still fail reports the local failure reason.
        /// </summary>
        public async Task<CheckResult> VerifyPaymentAsync(string payerEmail = null, string paymentId = null)
        {
            try
            {
                if (_cache == null || InputChecks.IsNullOrEmpty(_cache.RToken))
                    return new CheckResult { Valid = false, NeedsAuth = true, Msg = StringTable.StringAt1195() };
                bool refreshed = await _cloud.RevalidateRefreshTokenAsync(_cache.RToken, default(CancellationToken)).ConfigureAwait(false);
                if (!refreshed)
                    return new CheckResult { Valid = false, Msg = StringTable.StringAt1196() };
                // The general claim always runs first; the payer-specific claim runs only when a
                // payer email is given.
                await _cloud.GetPaymentDaysAsync(null, null, default(CancellationToken)).ConfigureAwait(false);
                if (!InputChecks.IsNullOrWhiteSpace(payerEmail))
                    await _cloud.GetPaymentDaysAsync(payerEmail, paymentId, default(CancellationToken)).ConfigureAwait(false);
                ValidationResult status = await _cloud.ValidateLicenseAsync(_cache.Uid, MachineFingerprint.GetMachineId(), default(CancellationToken)).ConfigureAwait(false);
                if (status != null && status.Exists)
                {
                    if (status.Valid)
                    {
                        ApplyValidation(status);
                        await IssueLicenseTokenAsync().ConfigureAwait(false);
                    }
                    else if (_cache != null && !InputChecks.IsNullOrWhiteSpace(status.Msg))
                    {
                        _cache.MotivoServidor = status.Msg;
                        SaveCache();
                    }
                    bool valid = status.Valid && IsGateOpen();
                    int demoHours = 0;
                    if (status.IsDemo && status.EndDate.HasValue)
                        demoHours = Math.Max(0, (int)(status.EndDate.Value - DateTime.UtcNow).TotalHours);
                    var result = new CheckResult
                    {
                        Valid = valid,
                        State = status.State,
                        UserName = status.UserName,
                        EndDate = status.EndDate,
                        DaysLeft = status.DaysLeft,
                        IsDemo = status.IsDemo,
                        DemoHoursLeft = demoHours,
                        LicenseType = status.LicenseType,
                        Plan = status.Plan,
                    };
                    // The upgrade link is left out only for a valid licence that is not a demo.
                    result.UpgradeUrl = (!status.IsDemo && status.Valid) ? string.Empty : StringTable.GetString244();
                    result.ComprobadoEnLinea = true;
                    result.MotivoDemo = status.MotivoDemo;
                    result.Msg = !valid && status.Valid ? (GetFailureReason() ?? status.Msg) : status.Msg;
                    return result;
                }
                // An account the server is still setting up returns the server's message instead
                // of the generic failure.
                if (status != null && !InputChecks.IsNullOrWhiteSpace(status.Msg) && IsPendingValidation(status))
                    return new CheckResult { Valid = false, Msg = status.Msg };
                return new CheckResult { Valid = false, Msg = StringTable.StringAt1197() };
            }
            catch (Exception ex)
            {
                return new CheckResult { Valid = false, Msg = StringTable.StringAt1164() + ex.Message };
            }
        }

        public async Task SendPasswordResetAsync(string email)
        {
            await _cloud.SendPasswordResetAsync(email);
        }

        public async Task<AccessResult> LoginAsync(string mail, string pass)
        {
            AccessResult result = await _cloud.SignInAsync(mail, pass, default(CancellationToken));
            return await ApplyAccessAsync(result).ConfigureAwait(false);
        }

        public async Task<AccessResult> WaitForExternalLoginAsync()
        {
            // Waits up to three minutes for the external sign-in; known error codes map to
            // specific messages and any other to a generic one.
            GoogleSignIn.SignInResult signIn = await GoogleSignIn.SignInAsync(TimeSpan.FromMinutes(3), default(CancellationToken)).ConfigureAwait(false);
            if (!signIn.Ok)
            {
                string error = signIn.Error;
                string msg;
                if (error == StringTable.StringAt1061()) msg = StringTable.StringAt1190();
                else if (error == StringTable.StringAt1189()) msg = StringTable.StringAt1191();
                else if (error == StringTable.StringAt1087()) msg = StringTable.StringAt1192();
                else if (error == StringTable.StringAt1083()) msg = StringTable.StringAt1193();
                else msg = StringTable.StringAt1194();
                return AccessResult.Fail(msg);
            }
            AccessResult result = await _cloud.SignInWithGoogleAsync(signIn.IdToken, default(CancellationToken)).ConfigureAwait(false);
            return await ApplyAccessAsync(result).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports whether external sign-in is configured in AppConfig.
        /// </summary>
        public static bool GoogleSignInAvailable => AppConfig.GoogleSignInConfigured;

        /// <summary>
        /// Checks that the cloud client's current token is still accepted, without touching the
        /// cache.
        /// </summary>
        public Task<bool> PingCloudAsync() => _cloud.ValidateTokenAsync(default(CancellationToken));

        /// <summary>
        /// Failed sign-ins return untouched and leave the cache as it was. A success replaces the
        /// whole cache, so any state from the previous account is dropped except what
        /// CarryOverCache copies.
        /// </summary>
        private async Task<AccessResult> ApplyAccessAsync(AccessResult result)
        {
            if (!result.Ok || result.Status == null) return result;
            string machineId = MachineFingerprint.GetMachineId();
            // A server answer that is still pending is polled again before the new cache is built
            // from it.
            if (IsPendingValidation(result.Status))
                result.Status = await ValidateWithRetryAsync(result.Uid, machineId, result.Status).ConfigureAwait(false);

            // Kept so that a still-pending answer can inherit the licence fields of the same
            // account's previous cache.
            LocalCache previa = _cache;
            _cache = new LocalCache
            {
                Uid = result.Uid,
                Mail = result.Mail,
                Sid = MachineFingerprint.GetMachineId(),
                Status = result.Status.State.ToString(),
                EndDate = result.Status.EndDate,
                LastSync = DateTime.UtcNow,
                LastLogin = DateTime.UtcNow,
                Modules = result.Status.Modules,
                LicenseType = result.Status.LicenseType.ToString().ToLowerInvariant(),
                Plan = result.Status.Plan,
                RToken = _cloud.CurrentRefreshToken,
                LastSeenUtc = DateTime.UtcNow,
                MotivoServidor = result.Status.Valid ? StringTable.GetString170() : result.Status.Msg,
            };
            // Carry-over runs after the new cache is built and before it is saved, so the copied
            // fields are sealed together with the fresh sign-in data.
            if (IsPendingValidation(result.Status) && CarryOverCache(previa, _cache))
                Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt730() + _module + StringTable.StringAt1182());
            SaveCache();

            // Same claim-and-validate step as in RegisterAsync; a valid result replaces the
            // returned status and records the claimed days.
            int pending = await _cloud.GetPaymentDaysAsync(null, null, default(CancellationToken)).ConfigureAwait(false);
            if (pending > 0)
            {
                ValidationResult status = await _cloud.ValidateLicenseAsync(result.Uid, machineId, default(CancellationToken)).ConfigureAwait(false);
                if (status?.Valid ?? false)
                {
                    ApplyValidation(status);
                    result = new AccessResult { Ok = true, Uid = result.Uid, Mail = result.Mail, Status = status, PendingClaimed = pending };
                }
            }
            // A licence token is requested only for a valid status, whether from the sign-in or
            // from the validation after a claim.
            if (result.Status != null && result.Status.Valid)
                await IssueLicenseTokenAsync().ConfigureAwait(false);

            LocalCache cache = _cache;
            // Logs the saved status and whether the token now verifies, including the verifier's
            // reason when it does not.
            Logger.LogWarning(StringTable.StringAt471(), string.Concat(new string[]
            {
                StringTable.StringAt730(), _module, StringTable.StringAt1183(), cache?.Status, StringTable.StringAt1184(),
                cache != null && IsLicenseTokenValid(cache, machineId)
                    ? StringTable.StringAt1186()
                    : (StringTable.StringAt1185() + GetTokenFailureReason() + StringTable.GetString350()),
            }));
            return result;
        }

        /// <summary>
        /// Pending means the server has no licence record yet, does not call it valid, and reports
        /// the Pending state; all three must hold.
        /// </summary>
        internal static bool IsPendingValidation(ValidationResult status) =>
            status != null && !status.Exists && !status.Valid && status.State == ServiceState.Pending;

        /// <summary>
        /// Polls before each attempt, waiting 800 ms and then 1600 ms, and returns the first answer
        /// that is no longer pending. Exceptions are logged and the next attempt still runs; if
        /// every attempt stays pending, the original status is returned.
        /// </summary>
        private async Task<ValidationResult> ValidateWithRetryAsync(string uid, string sid, ValidationResult actual)
        {
            for (int attempt = 1; attempt <= ReintentosValidacion; attempt++)
            {
                await Task.Delay(800 * attempt).ConfigureAwait(false);
                try
                {
                    ValidationResult status = await _cloud.ValidateLicenseAsync(uid, sid, default(CancellationToken)).ConfigureAwait(false);
                    if (status != null && !IsPendingValidation(status)) return status;
                }
                catch (Exception ex)
                {
                    Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1199(), ex);
                }
            }
            Logger.LogInfo(StringTable.StringAt471(), string.Format(StringTable.StringAt1200(), _module, ReintentosValidacion));
            return actual;
        }

        /// <summary>
        /// Copies licence fields only from a previous cache of the same Uid that is not revoked and
        /// holds a licence token. LastLogin, LastSeenUtc, Mail and RToken stay as in the new cache.
        /// Example: a pending sign-in for the same account keeps the old end date, modules and
        /// token instead of losing access.
        /// </summary>
        internal static bool CarryOverCache(LocalCache previa, LocalCache target)
        {
            if (previa == null || target == null) return false;
            if (!string.Equals(previa.Uid, target.Uid, StringComparison.Ordinal)) return false;
            if (previa.RevokedUtc.HasValue) return false;
            if (InputChecks.IsNullOrEmpty(previa.LicenseToken)) return false;
            target.Status = previa.Status;
            target.EndDate = previa.EndDate;
            target.Modules = previa.Modules;
            target.LicenseType = previa.LicenseType;
            target.Plan = previa.Plan;
            target.LicenseToken = previa.LicenseToken;
            target.LastSync = previa.LastSync;
            return true;
        }

        /// <summary>
        /// Writes a validation result into the cache and saves it. It does not call the server
        /// again or request a token; the callers do that.
        /// </summary>
        private void ApplyValidation(ValidationResult status)
        {
            if (_cache == null || status == null) return;
            _cache.Status = status.State.ToString();
            _cache.EndDate = status.EndDate;
            _cache.Modules = status.Modules;
            _cache.LicenseType = status.LicenseType.ToString().ToLowerInvariant();
            _cache.Plan = status.Plan;
            _cache.LastSync = DateTime.UtcNow;
            DateTime serverNow = status.ServerTimeUtc ?? DateTime.UtcNow;
            // LastSeenUtc only moves forward, preferring server time. A stored 12:00 with a server
            // time of 11:58 stays 12:00, which keeps the rollback test in IsClockTrustworthy
            // anchored.
            if (!_cache.LastSeenUtc.HasValue || serverNow > _cache.LastSeenUtc.Value) _cache.LastSeenUtc = serverNow;
            if (status.Valid)
            {
                ClearRevocation();
                // A valid answer lifts any earlier revocation and stamps the clock mark with the
                // local time.
                _cache.ClockMarkUtc = DateTime.UtcNow;
            }
            _cache.MotivoServidor = status.Valid ? StringTable.GetString170() : status.Msg;
            SaveCache();
        }

        /// <summary>
        /// On-demand online refresh. It returns null both when the server cannot be reached and on
        /// an exception, so callers cannot tell the two apart.
        /// </summary>
        public async Task<CheckResult> RefreshAsync()
        {
            try
            {
                ReloadIfFileChanged();
                CheckResult result = await GetOnlineStatusAsync().ConfigureAwait(false);
                RefreshClockMark();
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null whenever the server cannot give an answer, meaning offline; callers then
        /// fall back to cached data. A non-null result means the server decided, and the cache has
        /// already been updated and saved.
        /// </summary>
        private async Task<CheckResult> GetOnlineStatusAsync()
        {
            try
            {
                if (_cache == null || InputChecks.IsNullOrEmpty(_cache.RToken)) return null;
                CloudRefreshState state = await _cloud.RefreshSessionAsync(_cache.RToken, default(CancellationToken)).ConfigureAwait(false);
                if (state == CloudRefreshState.Revoked)
                {
                    // Otro proceso puede haber renovado el token en disco: se reintenta con él.
                    string previousToken = _cache?.RToken;
                    ReloadIfFileChanged();
                    if (_cache != null && !InputChecks.IsNullOrEmpty(_cache.RToken) && !string.Equals(_cache.RToken, previousToken, StringComparison.Ordinal))
                        state = await _cloud.RefreshSessionAsync(_cache.RToken, default(CancellationToken)).ConfigureAwait(false);
                    // Still revoked: a licence token that verifies keeps the cache and counts as
                    // offline, and otherwise the cache is deleted and the account reported
                    // removed.
                    if (state == CloudRefreshState.Revoked)
                    {
                        if (_cache != null && IsLicenseTokenValid(_cache, MachineFingerprint.GetMachineId()))
                        {
                            Logger.LogWarning(StringTable.StringAt471(), StringTable.StringAt1201());
                            return null;
                        }
                        DiscardCache(StringTable.StringAt1202());
                        return new CheckResult { Valid = false, NeedsAuth = true, State = ServiceState.Removed, Msg = StringTable.StringAt1179() };
                    }
                }
                if (state != CloudRefreshState.Restored || _cache == null) return null;

                string machineId = MachineFingerprint.GetMachineId();
                ValidationResult status = await _cloud.ValidateLicenseAsync(_cache.Uid, machineId, default(CancellationToken)).ConfigureAwait(false);
                // Only a removal reported for an account with no record deletes the cache; any
                // other missing record is treated as no answer.
                if (status != null && !status.Exists && status.State == ServiceState.Removed)
                {
                    DiscardCache(StringTable.StringAt1203());
                    return new CheckResult { Valid = false, NeedsAuth = true, State = ServiceState.Removed, Msg = StringTable.StringAt1204() };
                }
                if (status == null || !status.Exists) return null;

                // LastLogin is read and written back explicitly, so an online refresh never
                // extends or resets the 720-hour session.
                DateTime? lastLogin = _cache.LastLogin;
                _cache.Status = status.State.ToString();
                _cache.EndDate = status.EndDate;
                _cache.LastSync = DateTime.UtcNow;
                _cache.Modules = status.Modules;
                _cache.LastLogin = lastLogin;
                _cache.RToken = _cloud.CurrentRefreshToken;
                DateTime serverNow = status.ServerTimeUtc ?? DateTime.UtcNow;
                if (!_cache.LastSeenUtc.HasValue || serverNow > _cache.LastSeenUtc.Value) _cache.LastSeenUtc = serverNow;
                if (status.Valid)
                {
                    ClearRevocation();
                    _cache.ClockMarkUtc = DateTime.UtcNow;
                }
                else if ((status.State == ServiceState.Suspended || status.State == ServiceState.Denied || status.State == ServiceState.Removed)
                         && !_cache.RevokedUtc.HasValue)
                {
                    _cache.RevokedUtc = DateTime.UtcNow;
                    _cache.RevokedReason = StringTable.StringAt1205() + status.State.ToString().ToLowerInvariant();
                }
                _cache.LicenseType = status.LicenseType.ToString().ToLowerInvariant();
                _cache.Plan = status.Plan;
                _cache.MotivoServidor = status.Valid ? StringTable.GetString170() : status.Msg;
                SaveCache();
                // Saved before the token request, because IssueLicenseTokenAsync reads the freshly
                // written Status.
                if (status.Valid) await IssueLicenseTokenAsync().ConfigureAwait(false);

                int demoHours = 0;
                if (status.IsDemo && status.EndDate.HasValue)
                    demoHours = Math.Max(0, (int)(status.EndDate.Value - DateTime.UtcNow).TotalHours);
                var result = new CheckResult
                {
                    Valid = status.Valid,
                    State = status.State,
                    UserName = status.UserName,
                    EndDate = status.EndDate,
                    DaysLeft = status.DaysLeft,
                    IsDemo = status.IsDemo,
                    DemoHoursLeft = demoHours,
                    LicenseType = status.LicenseType,
                    Plan = status.Plan,
                };
                result.UpgradeUrl = (!status.IsDemo && status.Valid) ? string.Empty : StringTable.GetString244();
                result.Msg = status.Msg;
                result.ComprobadoEnLinea = true;
                // Expiry is reported only when the server says invalid and the end date has
                // passed.
                result.LicenseExpired = !status.Valid && status.EndDate.HasValue && status.EndDate.Value < DateTime.UtcNow;
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a result from cached fields only. An Active state whose end date has passed
        /// becomes Suspended and invalid.
        /// </summary>
        private CheckResult BuildCachedResult()
        {
            if (_cache == null) return new CheckResult { Valid = false, NeedsAuth = true };
            ServiceState state = Enum.TryParse(_cache.Status, out ServiceState parsed) ? parsed : default(ServiceState);
            bool valid = state == ServiceState.Active;
            bool isDemo = string.Equals(_cache.LicenseType, StringTable.GetString235(), StringComparison.OrdinalIgnoreCase);
            int daysLeft = 0;
            int hoursLeft = 0;
            if (_cache.EndDate.HasValue)
            {
                TimeSpan remaining = _cache.EndDate.Value - DateTime.UtcNow;
                // Days round up, so 1.2 days left shows as 2, and negative values are clamped to 0
                // later; hours are truncated, so 5.9 shows as 5.
                daysLeft = (int)Math.Ceiling(remaining.TotalDays);
                hoursLeft = (int)remaining.TotalHours;
                if (remaining.TotalSeconds < 0 && valid)
                {
                    valid = false;
                    state = ServiceState.Suspended;
                }
            }
            return new CheckResult
            {
                Valid = valid,
                State = state,
                EndDate = _cache.EndDate,
                DaysLeft = Math.Max(0, daysLeft),
                IsDemo = isDemo,
                DemoHoursLeft = isDemo ? Math.Max(0, hoursLeft) : 0,
                Plan = _cache.Plan ?? StringTable.GetString170(),
                Msg = BuildStatusMessage(state, Math.Max(0, daysLeft)),
            };
        }

        /// <summary>
        /// Network-free quick check: it applies the same local rules as the gate, minus the
        /// integrity tags and revocation, and returns null on the first failure or any exception. A
        /// non-null result is always valid.
        /// </summary>
        public CheckResult TryGetValidResult()
        {
            try
            {
                ReloadIfFileChanged();
                if (_cache == null || InputChecks.IsNullOrEmpty(_cache.Mail)) return null;
                if (!IsSecurityHashValid()) return null;
                string machineId = MachineFingerprint.GetMachineId();
                if (_cache.Sid != machineId) return null;
                if (!IsClockTrustworthy(_cache)) return null;
                if (_cache.EndDate.HasValue && DateTime.UtcNow > _cache.EndDate.Value) return null;
                if (CheckSessionLocal().SessionExpired) return null;
                if ((DateTime.UtcNow - _cache.LastSync).TotalDays > 30) return null;
                if (!HasModule()) return null;
                if (!IsLicenseTokenValid(_cache, machineId)) return null;
                CheckResult result = BuildCachedResult();
                if (!result.Valid) return null;
                result.SessionHoursLeft = CalcSessionHoursLeft();
                return result;
            }
            catch
            {
                return null;
            }
        }

        private bool HasModule() => HasModule(_module);

        internal bool HasModule(string module)
        {
            if (_cache == null) return false;
            return ModuleMatches(_cache.Modules, module);
        }

        /// <summary>
        /// The list is split on ',' and ';', each entry is trimmed, and entries are compared
        /// without case. Example: "A; b ,C" grants module "B". One whole-list value and one entry
        /// value grant every module unless AppConfig.StandaloneProduct is set. A null list is read
        /// as GetString170's value.
        /// </summary>
        internal static bool ModuleMatches(string modulos, string module)
        {
            string list = modulos ?? StringTable.GetString170();
            if (list.Trim().ToUpperInvariant() == StringTable.StringAt757() && !AppConfig.StandaloneProduct) return true;
            string[] entries = list.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string name = entry.Trim();
                if (name.Equals(module, StringComparison.OrdinalIgnoreCase)) return true;
                if (!AppConfig.StandaloneProduct && name.Equals(StringTable.GetString14(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static bool IsActiveState(string state)
        {
            // Trims and lowercases before comparing, so state text differing only in case or
            // surrounding spaces still matches one of the four active values.
            string s = (state ?? StringTable.GetString170()).Trim().ToLowerInvariant();
            return s == StringTable.GetString222() || s == StringTable.GetString223() || s == StringTable.GetString224() || s == StringTable.GetString230();
        }

        private void LoadCache()
        {
            // Invalidated first, so no gate verdict taken on the previous cache survives a reload,
            // even if the load fails.
            InvalidateGate();
            try
            {
                byte[] fileBytes = null;
                WithMutex(() =>
                {
                    // Only the read takes place under the mutex. An exception here is swallowed by
                    // WithMutex and leaves fileBytes null, which loads as no cache.
                    if (File.Exists(CachePath)) fileBytes = File.ReadAllBytes(CachePath);
                });
                if (fileBytes == null)
                {
                    _cache = null;
                    return;
                }
                try
                {
                    // The stamp is recorded before decrypting, so a file that cannot be decrypted
                    // is not read again until it changes.
                    _cacheFileStampUtc = File.GetLastWriteTimeUtc(CachePath);
                }
                catch (Exception ex)
                {
                    Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt758(), ex);
                }
                string json;
                try
                {
                    json = DecryptCache(fileBytes);
                }
                catch
                {
                    Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt759());
                    _cache = null;
                    return;
                }
                // Deserialises with the source-generated JSON metadata for LocalCache; a cache
                // without a seal is dropped here rather than kept unsealed.
                _cache = JsonSerializer.Deserialize(json, CoreJsonContext.Default.LocalCache);
                if (_cache != null && InputChecks.IsNullOrEmpty(_cache.SecurityHash))
                {
                    _cache = null;
                    return;
                }
            }
            catch
            {
                _cache = null;
            }
        }

        // Escritura segura: fichero temporal y reemplazo atómico bajo el mutex de la caché.
        private void SaveCache()
        {
            // Takes a local copy so the lambda writes the same object that was sealed, even if
            // _cache is reassigned meanwhile.
            LocalCache cache = _cache;
            if (cache == null) return;
            DateTime now = DateTime.UtcNow;
            // The mark only moves forward; it is set before the seal is computed because its ticks
            // are part of the hashed string.
            if (!cache.ClockMarkUtc.HasValue || now > cache.ClockMarkUtc.Value) cache.ClockMarkUtc = now;
            cache.SecurityHash = BuildSecurityHash();
            WithMutex(() =>
            {
                try
                {
                    string dir = Path.GetDirectoryName(CachePath);
                    if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    string json = JsonSerializer.Serialize(cache, CoreJsonContext.Default.LocalCache);
                    byte[] data = EncryptCache(json);
                    string tmp = CachePath + StringTable.StringAt768();
                    File.WriteAllBytes(tmp, data);
                    // The new file goes to a temporary sibling first, then File.Replace swaps it
                    // in, or File.Move creates the target when none exists, so a reader never sees
                    // a half-written cache.
                    if (File.Exists(CachePath)) File.Replace(tmp, CachePath, null);
                    else File.Move(tmp, CachePath);
                    try
                    {
                        // Recording our own write time stops ReloadIfFileChanged from reloading a
                        // file this process just wrote.
                        _cacheFileStampUtc = File.GetLastWriteTimeUtc(CachePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1165(), ex);
                    }
                }
                catch
                {
                    // A failed write only tries to remove the temporary file, leaving the previous
                    // cache file in place; nothing reports the failure to the caller.
                    try
                    {
                        File.Delete(CachePath + StringTable.StringAt768());
                    }
                    catch (Exception ex)
                    {
                        Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1165(), ex);
                    }
                }
            });
            // Resets the gate after every save, so the next IsGateOpen judges the new contents at
            // once.
            InvalidateGate();
        }

        private static byte[] EncryptCache(string json) => PayloadProtector.Encrypt(json);

        private static string DecryptCache(byte[] data) => PayloadProtector.Decrypt(data);

        /// <summary>
        /// Drops the in-memory cache and resets the stamp before deleting, so a file that another
        /// process writes later is seen as new and loaded.
        /// </summary>
        private void DiscardCache(string reason)
        {
            Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt730() + _module + StringTable.StringAt760() + reason);
            _cache = null;
            _cacheFileStampUtc = default(DateTime);
            InvalidateGate();
            WithMutex(DeleteCacheFiles);
        }

        /// <summary>
        /// Builds the status message from the state and the days left; any remaining session hours
        /// are formatted into the Active messages.
        /// </summary>
        private string BuildStatusMessage(ServiceState state, int daysLeft)
        {
            int hours = CalcSessionHoursLeft();
            string session = hours > 0 ? string.Format(StringTable.StringAt761(), hours) : StringTable.GetString170();
            switch (state)
            {
                case ServiceState.Active:
                    // With days left the message states the count; otherwise it uses the
                    // alternative Active wording around the session text.
                    return daysLeft > 0
                        ? string.Format(StringTable.StringAt763(), daysLeft, session)
                        : StringTable.StringAt762() + session + StringTable.StringAt456();
                case ServiceState.Pending:
                    return StringTable.StringAt764();
                case ServiceState.Denied:
                    return StringTable.StringAt765();
                case ServiceState.Suspended:
                    return StringTable.StringAt766();
                case ServiceState.Removed:
                    return StringTable.GetString253();
                default:
                    return StringTable.GetString254();
            }
        }

        /// <summary>
        /// A null cache gives an empty LicenseInfo. Pendiente is set only when a mail is stored and
        /// Status is exactly the text of ServiceState.Pending.
        /// </summary>
        public LicenseInfo GetLicenseInfo()
        {
            if (_cache == null) return new LicenseInfo();
            return new LicenseInfo
            {
                IsDemo = string.Equals(_cache.LicenseType, StringTable.GetString235(), StringComparison.OrdinalIgnoreCase),
                Email = _cache.Mail,
                LicenseEndDate = _cache.EndDate,
                Pendiente = !InputChecks.IsNullOrEmpty(_cache.Mail) && string.Equals(_cache.Status, ServiceState.Pending.ToString(), StringComparison.Ordinal),
                Motivo = _cache.MotivoServidor ?? StringTable.GetString170(),
            };
        }

        /// <summary>
        /// Each delete has its own try, so failing to remove the main file does not stop the
        /// temporary sibling from being removed.
        /// </summary>
        private void DeleteCacheFiles()
        {
            try
            {
                if (File.Exists(CachePath)) File.Delete(CachePath);
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt767(), ex);
            }
            try
            {
                if (File.Exists(CachePath + StringTable.StringAt768())) File.Delete(CachePath + StringTable.StringAt768());
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt767(), ex);
            }
        }

        /// <summary>
        /// One flag per gate check; default(CheckFlags) has every flag false, and EvaluateChecks
        /// returns that when there is no signed-in cache.
        /// </summary>
        internal struct CheckFlags
        {
            public bool HasCache;
            public bool NotRevoked;
            public bool SecurityHashOk;
            public bool SidOk;
            public bool ClockOk;
            public bool NotExpired;
            public bool SessionOk;
            public bool OfflineOk;
            public bool TokenOk;
            public bool StatusActive;
            public bool ModuleOk;
            public bool IntegrityOk;
        }
    }
}
