/*
 * Signs users in by password or Google, registers new accounts, restores sessions from a saved
 * refresh token, and turns the user's stored license document into a ValidationResult for the
 * current machine. Every sign-in path stores the returned tokens through StoreTokens in the
 * instance fields; each later call runs EnsureFreshTokenAsync and sends the id token as an
 * authorization header. License checks read the document, compare its comma-separated Hwid list
 * with the machine id, and bind the machine through ExchangeSidAsync when it is missing. A pending
 * license is then offered a demo through CheckDemoAsync. Most methods catch their own errors and
 * return a failure value rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;

namespace Licensing;

/// <summary>
/// One instance holds one signed-in session, so concurrent callers share its token fields; only the
/// refresh inside EnsureFreshTokenAsync is serialized.
/// </summary>
internal sealed class FirebaseAuthClient : IDisposable
{
    private const string SignUpEndpoint =
        "https://identitytoolkit.googleapis.com/v1/accounts:signUp";
    private const string SignInEndpoint =
        "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword";
    private const string SignInIdpEndpoint =
        "https://identitytoolkit.googleapis.com/v1/accounts:signInWithIdp";
    private const string DeleteEndpoint =
        "https://identitytoolkit.googleapis.com/v1/accounts:delete";
    private const string RefreshEndpoint =
        "https://securetoken.googleapis.com/v1/token";

    private const string FirestoreBaseUrl =
        "https://firestore.googleapis.com/v1/projects/{0}/databases/(default)/documents";

    // ── Campos de Firestore ───────────────────────────────────
    private const string FieldUserId = "UserId";
    private const string FieldEmail = "Email";
    private const string FieldFullName = "FullName";
    private const string FieldPhone = "Phone";
    private const string FieldCompany = "Company";
    private const string FieldHwid = "Hwid";
    private const string FieldSeats = "Seats";
    private const string FieldState = "State";
    private const string FieldProducts = "Products";
    private const string FieldRegisterDate = "RegisterDate";
    private const string FieldExpiration = "ExpirationDate";
    private const string FieldType = "Type";
    private const string FieldPlan = "Plan";

    private const string FsString = "stringValue";
    private const string FsTimestamp = "timestampValue";

    /// <summary>
    /// Tokens are refreshed this many minutes before they expire, so a request never goes out with
    /// a token that lapses while in flight.
    /// </summary>
    private const int TokenRefreshMarginMinutes = 5;
    /// <summary>
    /// Fallback lifetime in seconds when a response's expiry field is missing or not numeric.
    /// </summary>
    private const int DefaultTokenLifetimeSeconds = 3600;

    /// <summary>
    /// One static client serves every instance and is never disposed here; the 30-second timeout
    /// covers every request this class sends.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    // Emails desechables/temporales — rechazados al registrar.
    private static readonly HashSet<string> DisposableDomains =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.GetString255(), StringTable.GetString256(), StringTable.GetString257(),
            StringTable.GetString258(), StringTable.GetString259(), StringTable.GetString260(),
            StringTable.GetString261(), StringTable.GetString262(), StringTable.GetString263(),
            StringTable.GetString264(), StringTable.GetString265(), StringTable.GetString266(),
            StringTable.GetString267(), StringTable.GetString268(), StringTable.GetString269(),
            StringTable.GetString270(), StringTable.GetString271(), StringTable.GetString272(),
            StringTable.GetString273(), StringTable.GetString274(), StringTable.GetString275(),
            StringTable.GetString276(), StringTable.GetString277(), StringTable.GetString278(),
            StringTable.GetString279(), StringTable.GetString280(), StringTable.GetString281(),
            StringTable.GetString282(), StringTable.GetString283(), StringTable.GetString284(),
            StringTable.GetString285(), StringTable.GetString286(), StringTable.GetString287(),
            StringTable.GetString288(), StringTable.GetString289(), StringTable.GetString290(),
            StringTable.GetString291(), StringTable.GetString292(), StringTable.GetString293(),
            StringTable.GetString294(), StringTable.GetString295(), StringTable.GetString296(),
            StringTable.GetString297(), StringTable.GetString298(), StringTable.GetString299(),
            StringTable.GetString300(), StringTable.GetString301(), StringTable.GetString302(),
            StringTable.GetString303(), StringTable.GetString304(), StringTable.GetString305(),
            StringTable.GetString306(), StringTable.GetString307()
        };

    /// <summary>
    /// Error-code fragments that mark a refresh token as permanently unusable;
    /// IsRevokedTokenResponse looks for each one as a case-insensitive substring of the error body.
    /// </summary>
    private static readonly string[] RevokedTokenCodes =
    {
        StringTable.GetString308(), StringTable.GetString309(), StringTable.GetString210(),
        StringTable.GetString310(), StringTable.GetString311(), StringTable.GetString312()
    };

    /// <summary>
    /// Appended to the identity and token URLs as a query value; it is not sent as a bearer token.
    /// </summary>
    private readonly string _apiKey;
    private readonly string _projectId;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first EnsureFreshTokenAsync call always attempts a
    /// refresh.
    /// </summary>
    private DateTime _tokenExpiration;
    /// <summary>
    /// Date header of the most recent user-document response, copied into
    /// ValidationResult.ServerTimeUtc so callers can compare against server time instead of the
    /// local clock.
    /// </summary>
    private DateTime? _lastServerDateUtc;
    /// <summary>
    /// Allows a single holder, so only one refresh runs at a time inside EnsureFreshTokenAsync.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Overwritten by StoreTokens, RefreshTokenAsync and ClearSession; every authorized request
    /// reads the current value when it is built.
    /// </summary>
    private string _idToken = StringTable.GetString170();
    private string _refreshToken = StringTable.GetString170();
    private string _userId = StringTable.GetString170();

    /// <summary>
    /// Exposes the shared client so other code can reuse the same connection pool and timeout.
    /// </summary>
    internal static HttpClient SharedHttp => _http;

    internal FirebaseAuthClient()
    {
        // Both values are fixed for the instance's lifetime; the project id is later formatted
        // into every document URL by BuildDocumentUrl.
        _apiKey = AppConfig.KeyMaterial;
        _projectId = StringTable.GetString171();
    }

    /// <summary>
    /// Callers can persist this value and pass it back to RefreshSessionAsync in a later run to
    /// restore the session without a password.
    /// </summary>
    internal string CurrentRefreshToken => _refreshToken;

    // ── Registro ────────────────────────────────────────────────────────

    internal async Task<RegResult> RegisterAsync(string mail, string pass,
                                                 string name, string tel = "", string org = "",
                                                 CancellationToken ct = default)
    {
        // Registration order: validate and normalize the email, reject disposable domains, create
        // the account or adopt a half-finished one, check the machine's account status, then write
        // the profile. Any exception becomes a failure whose text is StringAt1015 followed by the
        // exception message.
        try
        {
            mail = (mail ?? StringTable.GetString170()).Trim();

            if (!IsValidEmail(mail))
            {
                return RegResult.Fail(StringTable.StringAt1036());
            }

            if (HasDisposableDomain(mail))
            {
                return RegResult.Fail(StringTable.StringAt1037());
            }

            var result = await PostCredentialsAsync(StringTable.StringAt1038(), mail, pass, ct)
                                 .ConfigureAwait(false);
            // Records whether this call created the account; only a newly created account is
            // deleted if the machine check rejects it below.
            var created = result.IsSuccess;

            if (result.IsFailure)
            {
                // Only the error that ExtractApiError maps from code GetString206 leads to
                // recovery; every other sign-up error is returned as is.
                if (result.Error != StringTable.GetString212())
                {
                    return RegResult.Fail(result.Error);
                }

                // Recovery succeeds only when the same password signs in and no profile document
                // exists yet, so an account whose profile write failed earlier can finish
                // registering.
                var existing = await RecoverExistingAccountAsync(mail, pass, ct)
                                       .ConfigureAwait(false);

                if (existing.IsFailure)
                {
                    return RegResult.Fail(existing.Error);
                }
            }
            else
            {
                // Tokens must be stored before the verification email, which reads _idToken and
                // skips sending when it is empty.
                StoreTokens(result.Value);
                await SendVerificationEmailAsync().ConfigureAwait(false);
            }

            // The lookup returns all-false on a blank id, a failed request or an exception, so in
            // those cases found is false and registration goes on.
            var (found, allowed, _, message) = await CheckAccountStatusAsync(MachineFingerprint.GetMachineId(), ct)
                                                       .ConfigureAwait(false);

            if (found && !allowed)
            {
                if (created)
                {
                    // Removes only an account created by this call; an existing account adopted
                    // through recovery is kept and only signed out.
                    await DeleteCurrentAccountAsync(ct).ConfigureAwait(false);
                }

                // Clears tokens so the rejected registration leaves no usable session in this
                // instance.
                ClearSession();
                return RegResult.Fail(InputChecks.IsBlank(message) ? StringTable.StringAt1039() : message);
            }

            var initialProfile = BuildUserProfile(mail, name, tel, org);

            var profileResult = await SaveUserProfileAsync(initialProfile, ct)
                                        .ConfigureAwait(false);

            // A profile-write failure is reported with a fixed message; the account itself stays
            // created and signed in.
            return profileResult.IsFailure
                       ? RegResult.Fail(StringTable.StringAt1040())
                       : RegResult.Success(_userId);
        }
        catch (Exception ex)
        {
            return RegResult.Fail(StringTable.StringAt1015() + ex.Message);
        }
    }

    // ── Login ───────────────────────────────────────────────────────────

    internal async Task<AccessResult> SignInAsync(string mail, string pass,
                                                  CancellationToken ct = default)
    {
        // Signs in with the password, stores the tokens, then reads the license for this machine
        // through BuildAccessResultAsync.
        try
        {
            var signInResult = await PostCredentialsAsync(StringTable.StringAt1008(), mail, pass, ct)
                                       .ConfigureAwait(false);

            // Every sign-in failure returns the same GetString217 text whatever code the server
            // sent, so callers cannot tell a wrong password from other errors here.
            if (signInResult.IsFailure)
            {
                return AccessResult.Fail(StringTable.GetString217());
            }

            StoreTokens(signInResult.Value);

            var loginResult = await BuildAccessResultAsync(mail, ct).ConfigureAwait(false);
            return loginResult;
        }
        catch (Exception ex)
        {
            return AccessResult.Fail(StringTable.StringAt1015() + ex.Message);
        }
    }

    /// <summary>
    /// Exchanges a Google id token for a session, creates a profile document when the account is
    /// new or has none, then builds the access result like a password sign-in.
    /// </summary>
    internal async Task<AccessResult> SignInWithGoogleAsync(
        string googleIdToken, CancellationToken ct = default)
    {
        try
        {
            var body = StringTable.StringAt1016() + googleIdToken + StringTable.StringAt1017();

            var url = StringTable.StringAt1018() + _apiKey;

            var content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974());
            var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var msg = ExtractApiError(json);

                // A code starting with GetString206, or the text ExtractApiError maps it to, is
                // reported with the StringAt1019 message instead of the raw error.
                if (msg.StartsWith(StringTable.GetString206(), StringComparison.Ordinal)
                    || msg == StringTable.GetString212())
                {
                    return AccessResult.Fail(StringTable.StringAt1019());
                }

                return AccessResult.Fail(msg);
            }

            string email;
            string displayName;
            bool isNew;

            using (var doc = JsonDocument.Parse(json))
            {
                var r = doc.RootElement;

                // Returns the default GetString170 value for a missing or non-string property, so
                // each session field below is never null.
                string ReadField(string field)
                    => r.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String
                           ? value.GetString() ?? StringTable.GetString170()
                           : StringTable.GetString170();

                // Lowercasing keeps the stored profile email and the result's Mail in one form
                // whatever case the provider returns.
                email = ReadField(StringTable.GetString412()).ToLowerInvariant();
                displayName = ReadField(StringTable.StringAt1020());

                // Only a JSON true counts; a missing property, false or a string value all mean an
                // existing account.
                isNew = r.TryGetProperty(StringTable.StringAt1021(), out var nu) && nu.ValueKind == JsonValueKind.True;

                // The expiry arrives as a string; for example "3600" parses to 3600 and a missing
                // or non-numeric value falls back to DefaultTokenLifetimeSeconds.
                var parsedExpires = int.TryParse(ReadField(StringTable.StringAt424()), out var e)
                                            ? e
                                            : DefaultTokenLifetimeSeconds;

                StoreTokens(new AuthSession(ReadField(StringTable.StringAt418()),
                                            ReadField(StringTable.StringAt420()),
                                            ReadField(StringTable.StringAt422()),
                                            parsedExpires));
            }

            // A success response lacking either the user id or the id token cannot authorize the
            // document requests that follow, so it is treated as a failure.
            if (InputChecks.IsEmpty(_userId) || InputChecks.IsEmpty(_idToken))
            {
                return AccessResult.Fail(StringTable.StringAt1022());
            }

            // When the account is new the existence check is skipped; otherwise a missing document
            // (or a failed lookup, which reads as missing) triggers a profile write.
            if (isNew || !await UserDocumentExistsAsync(_userId, ct).ConfigureAwait(false))
            {
                // Uses the email as the name when the provider gives no display name; phone and
                // company start as the default value.
                var profile = BuildUserProfile(email, InputChecks.IsBlank(displayName) ? email : displayName,
                                               StringTable.GetString170(), StringTable.GetString170());

                await SaveUserProfileAsync(profile, ct).ConfigureAwait(false);
            }

            var result = await BuildAccessResultAsync(email, ct).ConfigureAwait(false);
            return result;
        }
        catch (Exception ex)
        {
            return AccessResult.Fail(StringTable.StringAt1015() + ex.Message);
        }
    }

    /// <summary>
    /// Ok is true whenever the license lookup ran, even for an invalid or denied license; whether
    /// the user may proceed is decided by Status, not Ok.
    /// </summary>
    private async Task<AccessResult> BuildAccessResultAsync(string mail, CancellationToken ct)
    {
        try
        {
            var status = await ValidateLicenseAsync(_userId, MachineFingerprint.GetMachineId(), ct)
                                 .ConfigureAwait(false);

            return new AccessResult { Ok = true, Uid = _userId, Mail = mail, Status = status };
        }
        catch (Exception ex)
        {
            return AccessResult.Fail(StringTable.StringAt1015() + ex.Message);
        }
    }

    // ── Validación y Estado (Gate) ──────────────────────────────────────

    internal async Task<ValidationResult> ValidateLicenseAsync(string uid, string sid, CancellationToken ct = default)
    {
        // Checks the license with the machine id, rebinds the machine when it is missing from the
        // list, and finally falls back to a demo for a pending license. Each branch re-reads the
        // document after a server-side change so the returned state matches what is stored.
        var result = await CheckLicenseAsync(uid, sid, true, ct).ConfigureAwait(false);

        if (!result.Exists)
        {
            return result;
        }

        // The machine is not in a non-empty Hwid list, so the license is read again with the
        // machine check skipped to learn its state regardless of machine.
        if (result.EquipoNoAutorizado)
        {
            var withoutHwid = await CheckLicenseAsync(uid, sid, false, ct).ConfigureAwait(false);

            // Goes on only when the license exists and is either valid or pending, because only
            // those can gain anything from binding or a demo; anything else is final.
            if (!withoutHwid.Exists || (!withoutHwid.Valid && withoutHwid.State != ServiceState.Pending))
            {
                return withoutHwid;
            }

            result = withoutHwid;
        }

        // IsHwidListed returns false for an empty list, so a valid license with no bound machines
        // also goes through the bind request.
        if (result.Valid && !IsHwidListed(result.Hwid, sid))
        {
            var (bound, reason, message) = await ExchangeSidAsync(sid, ct).ConfigureAwait(false);

            if (!bound)
            {
                // When binding is refused, the server's reason and message decide the result
                // through BuildValidationResult, carrying over details from the license just read.
                return BuildValidationResult(reason, message, result);
            }

            // Re-reads with the machine check so the result reflects the list the server just
            // updated.
            result = await CheckLicenseAsync(uid, sid, true, ct).ConfigureAwait(false);

            if (!result.Exists)
            {
                return result;
            }
        }

        // Only a pending, not-yet-valid license is offered a demo; active, denied, suspended and
        // removed licenses skip this step.
        if (!result.Valid && result.State == ServiceState.Pending)
        {
            var demo = await CheckDemoAsync(sid, ct).ConfigureAwait(false);

            if (demo.Granted)
            {
                // A granted demo changes the stored license, so it is read again rather than
                // patched locally.
                result = await CheckLicenseAsync(uid, sid, true, ct).ConfigureAwait(false);
            }
            else if (!demo.NetworkError)
            {
                // On a network error the pending result is returned unchanged, so a temporary
                // outage never turns into a refusal.
                result = ApplyDemoResult(result, demo);
            }
        }

        return result;
    }

    /// <summary>
    /// A demo refused with reason GetString172 becomes a full denial; any other reason only sets
    /// MotivoDemo and, when present, the message on the passed result, which is then returned.
    /// </summary>
    internal static ValidationResult ApplyDemoResult(ValidationResult licencia, DemoResult demo)
    {
        if (demo.Reason == StringTable.GetString172())
        {
            return BuildValidationResult(demo.Reason, demo.Msg, licencia);
        }

        licencia.MotivoDemo = demo.Reason;

        if (!InputChecks.IsBlank(demo.Msg))
        {
            licencia.Msg = demo.Msg;
        }

        return licencia;
    }

    /// <summary>
    /// Turns a server reason into a refused result. Only three reasons (GetString172, GetString173,
    /// GetString174) count as an existing license; those give State Denied and copy the display
    /// fields from licencia, while any other reason gives Pending with Exists false and default
    /// fields. A blank msg is replaced by the fallback chosen for the reason.
    /// </summary>
    internal static ValidationResult BuildValidationResult(string reason, string msg, ValidationResult? licencia = null)
    {
        var exists = reason == StringTable.GetString172()
                     || reason == StringTable.GetString173()
                     || reason == StringTable.GetString174();

        string fallback;

        if (reason == StringTable.GetString174())
        {
            fallback = StringTable.GetString175();
        }
        else if (reason == StringTable.GetString172())
        {
            fallback = StringTable.GetString176();
        }
        else if (reason == StringTable.GetString173())
        {
            fallback = StringTable.GetString177();
        }
        else
        {
            fallback = StringTable.GetString178();
        }

        // For a non-existing reason the source is null even when licencia was passed, so no
        // license details leak into a result that says the license does not exist.
        var source = exists ? licencia : null;

        return new ValidationResult
        {
            Valid = false,
            State = exists ? ServiceState.Denied : ServiceState.Pending,
            Exists = exists,
            Msg = InputChecks.IsBlank(msg) ? fallback : msg,
            UserName = source?.UserName ?? StringTable.GetString170(),
            EndDate = source?.EndDate,
            Modules = source?.Modules ?? StringTable.GetString170(),
            LicenseType = source?.LicenseType ?? LicenseType.Unknown,
            Plan = source?.Plan ?? StringTable.GetString170(),
            Hwid = source?.Hwid ?? StringTable.GetString170(),
            IsDemo = source?.IsDemo ?? false,
            ServerTimeUtc = source?.ServerTimeUtc
        };
    }

    /// <summary>
    /// Asks the server to add newSid to the user's machine list and returns (bound, reason,
    /// message). Every failure, whether status, missing data property or exception, returns (false,
    /// StringAt742, default), so callers see one reason for all transport problems.
    /// </summary>
    internal async Task<(bool, string, string)> ExchangeSidAsync(string newSid, CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            var payload = BuildHwidPayload(newSid);

            var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringAt1045())
            {
                Content = new StringContent(payload, Encoding.UTF8, StringTable.StringAt974())
            };
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return (false, StringTable.StringAt742(), StringTable.GetString170());
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty(StringTable.StringAt975(), out var data))
                {
                    return (false, StringTable.StringAt742(), StringTable.GetString170());
                }

                // Only a JSON true counts as bound; a missing or non-boolean flag means not bound.
                var bound = data.TryGetProperty(StringTable.StringAt1046(), out var flag)
                            && flag.ValueKind == JsonValueKind.True;

                var reason = data.TryGetProperty(StringTable.StringAt978(), out var r)
                                 ? r.GetString() ?? StringTable.GetString170()
                                 : StringTable.GetString170();

                var message = data.TryGetProperty(StringTable.StringAt977(), out var m)
                                  ? m.GetString() ?? StringTable.GetString170()
                                  : StringTable.GetString170();

                return (bound, reason, message);
            }
        }
        catch
        {
            return (false, StringTable.StringAt742(), StringTable.GetString170());
        }
    }

    /// <summary>
    /// Reads the user document and builds a ValidationResult from it. With checkHwid true, a
    /// non-empty machine list that lacks currentSid gives a Denied result with EquipoNoAutorizado
    /// set. An empty list never blocks. Exceptions return Valid false with only a message set.
    /// </summary>
    internal async Task<ValidationResult> CheckLicenseAsync(string uid, string currentSid,
                                                            bool checkHwid = true, CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            var fetched = await FetchUserDocumentAsync(uid, ct).ConfigureAwait(false);

            if (fetched.IsFailure)
            {
                // A 404 marks the license as Removed; any other fetch failure is Pending, and both
                // set Exists false so ValidateLicenseAsync stops at once.
                var notFound = fetched.Error == StringTable.StringAt1006();

                return new ValidationResult
                {
                    Valid = false,
                    State = notFound ? ServiceState.Removed : ServiceState.Pending,
                    Exists = false,
                    Msg = notFound ? StringTable.StringAt1048() : StringTable.StringAt1047()
                };
            }

            var fields = fetched.Value;

            var state = ParseFirestoreString(fields, StringTable.StringAt1049());
            var hwid = ParseFirestoreString(fields, StringTable.StringAt1050());
            var modules = ParseFirestoreString(fields, StringTable.StringAt1051());
            var userName = ParseFirestoreString(fields, StringTable.StringAt1024());
            var expiration = ParseFirestoreTimestamp(fields, StringTable.StringAt1052());
            // A document without a seat count is treated as having one seat.
            var seats = ParseFirestoreInt(fields, StringTable.StringAt1053(), 1);

            var usedSeats = 0;

            // Counts non-blank entries: for "A, B,,C" the list has four pieces, of which three are
            // non-blank, so usedSeats is 3.
            foreach (var entry in hwid.Split(','))
            {
                if (entry.Trim().Length > 0)
                {
                    usedSeats++;
                }
            }

            // The seat message formats seats and usedSeats and ends with one of two texts, chosen
            // by whether free seats remain (usedSeats < seats).
            if (checkHwid && !InputChecks.IsEmpty(hwid) && !IsHwidListed(hwid, currentSid))
            {
                return new ValidationResult
                {
                    Valid = false,
                    State = ServiceState.Denied,
                    Exists = true,
                    EquipoNoAutorizado = true,
                    Hwid = hwid,
                    Msg = StringTable.StringAt1054()
                          + string.Format(StringTable.StringAt1055(), seats, usedSeats)
                          + StringTable.StringAt1056()
                          + (usedSeats < seats ? StringTable.StringAt1058() : StringTable.StringAt1057())
                };
            }

            var type = ParseFirestoreString(fields, StringTable.StringAt1059());
            var plan = ParseFirestoreString(fields, StringTable.GetString395());

            var serviceState = ParseServiceState(state);
            // Only the Active state is valid at first; an expiry in the past can still downgrade
            // it below.
            var valid = serviceState == ServiceState.Active;
            var licenseType = ParseLicenseType(type);
            var isDemo = licenseType == LicenseType.Demo;

            DateTime? endDate = null;
            var daysLeft = 0;
            var hoursLeft = 0;

            // AssumeUniversal with AdjustToUniversal makes a date without an offset count as UTC
            // and returns it with Kind Utc.
            if (!InputChecks.IsEmpty(expiration)
                && DateTime.TryParse(expiration, CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                     out var parsed))
            {
                endDate = parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();

                var remaining = endDate.Value - DateTime.UtcNow;
                // Days are rounded up and hours truncated: 1.2 days left gives daysLeft 2 and
                // hoursLeft 28, while 0.3 days gives daysLeft 1 and hoursLeft 7.
                daysLeft = (int)Math.Ceiling(remaining.TotalDays);
                hoursLeft = (int)remaining.TotalHours;

                // An Active license past its expiry becomes Suspended and invalid; other states
                // keep their own state even when expired.
                if (remaining.TotalSeconds < 0 && valid)
                {
                    valid = false;
                    serviceState = ServiceState.Suspended;
                }
            }

            // DaysLeft is clamped at zero for callers, while the message builder receives the
            // unclamped value.
            return new ValidationResult
            {
                Valid = valid,
                State = serviceState,
                Exists = true,
                UserName = userName,
                EndDate = endDate,
                DaysLeft = Math.Max(0, daysLeft),
                Hwid = hwid,
                Modules = modules,
                LicenseType = licenseType,
                Plan = plan,
                IsDemo = isDemo,
                ServerTimeUtc = _lastServerDateUtc,
                Msg = CreateInActiveState(serviceState, userName, daysLeft, hoursLeft, isDemo)
            };
        }
        catch (Exception ex)
        {
            return new ValidationResult
            {
                Valid = false,
                Msg = StringTable.StringAt1060() + ex.Message
            };
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on each trimmed entry: "AB12, CD34" contains "CD34" but not
    /// "cd34". An empty list or empty id always gives false.
    /// </summary>
    internal static bool IsHwidListed(string hwidList, string hwid)
    {
        if (InputChecks.IsEmpty(hwidList) || InputChecks.IsEmpty(hwid))
        {
            return false;
        }

        foreach (var entry in hwidList.Split(','))
        {
            if (string.Equals(entry.Trim(), hwid, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Asks the server whether this machine id is tied to an account and whether that account may
    /// be used; returns (found, allowed, email, message). A blank id returns all-false without a
    /// request, and every failure also returns all-false.
    /// </summary>
    internal async Task<(bool, bool, string, string)> CheckAccountStatusAsync(
        string hwid, CancellationToken ct = default)
    {
        try
        {
            if (InputChecks.IsBlank(hwid))
            {
                return (false, false, StringTable.GetString170(), StringTable.GetString170());
            }

            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            var payload = BuildHwidPayload(hwid);

            var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringAt1000())
            {
                Content = new StringContent(payload, Encoding.UTF8, StringTable.StringAt974())
            };
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return (false, false, StringTable.GetString170(), StringTable.GetString170());
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty(StringTable.StringAt975(), out var data))
                {
                    return (false, false, StringTable.GetString170(), StringTable.GetString170());
                }

                // Each flag is true only for a JSON true, so a missing property reads as false.
                var found = data.TryGetProperty(StringTable.StringAt1001(), out var foundFlag)
                            && foundFlag.ValueKind == JsonValueKind.True;

                var allowed = data.TryGetProperty(StringTable.StringAt1002(), out var allowedFlag)
                              && allowedFlag.ValueKind == JsonValueKind.True;

                var email = data.TryGetProperty(StringTable.GetString412(), out var em)
                                ? em.GetString() ?? StringTable.GetString170()
                                : StringTable.GetString170();

                var message = data.TryGetProperty(StringTable.StringAt977(), out var m)
                                  ? m.GetString() ?? StringTable.GetString170()
                                  : StringTable.GetString170();

                return (found, allowed, email, message);
            }
        }
        catch (Exception ex)
        {
            Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt1003() + ex.Message);
            return (false, false, StringTable.GetString170(), StringTable.GetString170());
        }
    }

    // ── Cuenta de Firebase Auth ─────────────────────────────────────────

    private async Task DeleteCurrentAccountAsync(CancellationToken ct)
    {
        // Deletes the signed-in account with its id token; a failure is only logged, so the caller
        // continues as if the deletion happened.
        try
        {
            if (InputChecks.IsEmpty(_idToken))
            {
                return;
            }

            var url = StringTable.StringAt996() + _apiKey;
            var body = StringTable.StringAt997() + JsonEscape(_idToken) + StringTable.StringAt998();

            using (var content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974()))
            {
                await _http.PostAsync(url, content, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Logger.LogInfo(StringTable.StringAt471(), StringTable.StringAt999() + ex.Message);
        }
    }

    /// <summary>
    /// Resets the session to the same empty state a new instance has, including a minimum expiry
    /// that forces a refresh attempt on the next authorized call.
    /// </summary>
    private void ClearSession()
    {
        _idToken = StringTable.GetString170();
        _refreshToken = StringTable.GetString170();
        _userId = StringTable.GetString170();
        _tokenExpiration = DateTime.MinValue;
    }

    /// <summary>
    /// Returns a day count from the server, optionally for a given payer email and payment id; 0 is
    /// returned for no days and also for every failure, so callers cannot tell the two apart.
    /// </summary>
    internal async Task<int> GetPaymentDaysAsync(string? payerEmail = null, string? paymentId = null,
                                                 CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            string body;

            if (InputChecks.IsBlank(payerEmail))
            {
                body = StringTable.StringAt982();
            }
            else
            {
                // The email is trimmed, lowercased and escaped, and the payment id normalized,
                // before both are spliced into the JSON body.
                var email = JsonEscape(payerEmail!.Trim().ToLowerInvariant());
                var payment = JsonEscape(NormalizePaymentId(paymentId));
                body = StringTable.StringAt983() + email + StringTable.StringAt984() + payment + StringTable.StringAt985();
            }

            var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringAt986())
            {
                Content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974())
            };
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return 0;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.TryGetProperty(StringTable.StringAt975(), out var data))
                {
                    // Accepts either an object with a day-count property or a bare number under
                    // the data property.
                    if (data.TryGetProperty(StringTable.StringAt987(), out var days))
                    {
                        return days.GetInt32();
                    }

                    if (data.ValueKind == JsonValueKind.Number)
                    {
                        return data.GetInt32();
                    }
                }

                return 0;
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottledDetail(StringTable.StringAt979(), StringTable.StringAt988(),
                                      StringTable.StringAt989() + ex.Message, ex);
            return 0;
        }
    }

    /// <summary>
    /// Uppercases, keeps only A–Z, 0–9 and '-', and cuts the result to 40 characters: " ab-12_c "
    /// becomes "AB-12C", and null becomes the uppercased default value with any disallowed
    /// characters removed.
    /// </summary>
    internal static string NormalizePaymentId(string? id)
    {
        var builder = new StringBuilder();
        var value = (id ?? StringTable.GetString170()).Trim().ToUpperInvariant();

        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];

            if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-')
            {
                builder.Append(ch);
            }
        }

        return builder.Length > 40 ? builder.ToString(0, 40) : builder.ToString();
    }

    /// <summary>
    /// Requests a demo for the machine id. NetworkError is true for a non-success status, a missing
    /// data property or an exception, and ValidateLicenseAsync then leaves the license result
    /// unchanged.
    /// </summary>
    internal async Task<DemoResult> CheckDemoAsync(string hwid, CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            var payload = BuildHwidPayload(hwid);

            var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringAt973())
            {
                Content = new StringContent(payload, Encoding.UTF8, StringTable.StringAt974())
            };
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new DemoResult { Granted = false, NetworkError = true };
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty(StringTable.StringAt975(), out var data))
                {
                    return new DemoResult { Granted = false, NetworkError = true };
                }

                var granted = data.TryGetProperty(StringTable.StringAt976(), out var flag)
                              && flag.ValueKind == JsonValueKind.True;

                var msg = data.TryGetProperty(StringTable.StringAt977(), out var m)
                              ? m.GetString() ?? StringTable.GetString170()
                              : StringTable.GetString170();

                var reason = data.TryGetProperty(StringTable.StringAt978(), out var r)
                                 ? r.GetString() ?? StringTable.GetString170()
                                 : StringTable.GetString170();

                DateTime? endDate = null;

                // The end date is used only when present as a string that parses; a non-UTC value
                // is converted to UTC.
                if (data.TryGetProperty(StringTable.GetString382(), out var end)
                    && end.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(end.GetString(), out var ed))
                {
                    endDate = ed.Kind == DateTimeKind.Utc ? ed : ed.ToUniversalTime();
                }

                return new DemoResult { Granted = granted, EndDate = endDate, Msg = msg, Reason = reason };
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottledDetail(StringTable.StringAt979(), StringTable.StringAt980(),
                                      StringTable.StringAt981() + ex.Message, ex);
            return new DemoResult { Granted = false, NetworkError = true };
        }
    }

    /// <summary>
    /// Starts a subscription for a plan and seat count and returns the link string from the
    /// response, or the default value on any failure.
    /// </summary>
    internal async Task<string> CreateSubscriptionAsync(string plan, int seats = 1, CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            // The plan key is trimmed and lowercased, and two substrings (GetString182 and
            // GetString184) are removed before it is placed in the JSON body.
            var planKey = (plan ?? StringTable.GetString170()).Trim().ToLowerInvariant()
                              .Replace(StringTable.GetString182(), StringTable.GetString170())
                              .Replace(StringTable.GetString184(), StringTable.GetString170());

            // Seats are clamped to 1–50: 0 becomes 1 and 80 becomes 50.
            var safeSeats = Math.Max(1, Math.Min(50, seats));

            var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringAt990());
            request.Content = new StringContent(
                StringTable.StringAt991() + planKey + StringTable.StringAt992() + safeSeats.ToString() + StringTable.StringAt775(),
                Encoding.UTF8, StringTable.StringAt974());
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return StringTable.GetString170();
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                return doc.RootElement.TryGetProperty(StringTable.StringAt993(), out var link)
                       && link.ValueKind == JsonValueKind.String
                           ? link.GetString() ?? StringTable.GetString170()
                           : StringTable.GetString170();
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottledDetail(StringTable.StringAt979(), StringTable.StringAt994(),
                                      StringTable.StringAt995() + ex.Message, ex);
            return StringTable.GetString170();
        }
    }

    /// <summary>
    /// Looks up the account tied to a machine id and returns (account, reason). Exactly one part is
    /// meaningful: a non-empty account with the default reason, or the default account with a
    /// reason. A 401 gives StringAt748, and other failures give StringAt742.
    /// </summary>
    internal async Task<(string, string)> ResolveAccountAsync(string hwid, CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            var request = new HttpRequestMessage(HttpMethod.Post, StringTable.StringAt1011())
            {
                Content = new StringContent(BuildHwidPayload(hwid), Encoding.UTF8, StringTable.StringAt974())
            };
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (StringTable.GetString170(), StringTable.StringAt748());
            }

            if (!response.IsSuccessStatusCode)
            {
                return (StringTable.GetString170(), StringTable.StringAt742());
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty(StringTable.StringAt975(), out var data))
                {
                    return (StringTable.GetString170(), StringTable.StringAt742());
                }

                if (data.TryGetProperty(StringTable.StringAt1012(), out var account)
                    && account.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(account.GetString()))
                {
                    return (account.GetString()!, StringTable.GetString170());
                }

                var reason = data.TryGetProperty(StringTable.StringAt978(), out var r)
                             && r.ValueKind == JsonValueKind.String
                                 ? r.GetString() ?? StringTable.GetString170()
                                 : StringTable.GetString170();

                // A success response with neither account nor reason still reports StringAt742, so
                // the reason is never blank when the account is empty.
                return (StringTable.GetString170(), InputChecks.IsBlank(reason) ? StringTable.StringAt742() : reason);
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottledDetail(StringTable.StringAt979(), StringTable.StringAt1013(),
                                      StringTable.StringAt1014() + ex.Message, ex);
            return (StringTable.GetString170(), StringTable.StringAt742());
        }
    }

    // ── Renovación de token Firebase ──

    internal async Task EnsureFreshTokenAsync(CancellationToken ct = default)
    {
        // Double-checked: the unlocked test skips the lock on the common path, and the test
        // repeated inside the lock stops a second waiter from refreshing a token the first one
        // just renewed. With an expiry at 12:00, calls before 11:55 return at once and later ones
        // refresh.
        if (DateTime.UtcNow.AddMinutes(TokenRefreshMarginMinutes) < _tokenExpiration)
        {
            return;
        }

        await _tokenLock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            if (DateTime.UtcNow.AddMinutes(TokenRefreshMarginMinutes) < _tokenExpiration)
            {
                return;
            }

            // The refresh outcome is discarded; if it fails the old token stays in place and the
            // next request carries it.
            await RefreshTokenAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    // ── Restaurar sesión persistente (Refresh Token) ────────────────────

    internal async Task<CloudRefreshState> RefreshSessionAsync(string refreshToken, CancellationToken ct = default)
    {
        // Restores a session from a saved refresh token and reports Restored, Revoked or Offline.
        // An empty token is Offline without any request.
        if (InputChecks.IsEmpty(refreshToken))
        {
            return CloudRefreshState.Offline;
        }

        _refreshToken = refreshToken;
        // Forces the token to count as expired, so the check below fails unless the refresh really
        // set a new expiry.
        _tokenExpiration = DateTime.MinValue;

        var state = await RefreshTokenAsync(ct).ConfigureAwait(false);

        // A Restored state is downgraded to Offline when the refresh left no id token or an expiry
        // that has already passed.
        if (state == CloudRefreshState.Restored
            && (InputChecks.IsEmpty(_idToken) || DateTime.UtcNow >= _tokenExpiration))
        {
            return CloudRefreshState.Offline;
        }

        return state;
    }

    /// <summary>
    /// Reduces RefreshSessionAsync to a yes/no; Revoked and Offline both give false, and the
    /// instance's session is replaced just as in RefreshSessionAsync.
    /// </summary>
    internal async Task<bool> RevalidateRefreshTokenAsync(string refreshToken, CancellationToken ct = default)
    {
        var restored = await RefreshSessionAsync(refreshToken, ct).ConfigureAwait(false);
        return restored == CloudRefreshState.Restored;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Signs in with the registration credentials to adopt an account that already exists. The
    /// tokens are stored even when a profile document is found and a failure is returned, so the
    /// instance stays signed in to that account.
    /// </summary>
    private async Task<Result<AuthSession>> RecoverExistingAccountAsync(string mail, string pass, CancellationToken ct)
    {
        var signIn = await PostCredentialsAsync(StringTable.StringAt1008(), mail, pass, ct)
                             .ConfigureAwait(false);

        if (signIn.IsFailure)
        {
            return Result<AuthSession>.Failure(StringTable.StringAt1009());
        }

        StoreTokens(signIn.Value);

        var exists = await UserDocumentExistsAsync(_userId, ct).ConfigureAwait(false);

        return exists
                   ? Result<AuthSession>.Failure(StringTable.StringAt1010())
                   : Result<AuthSession>.Success(signIn.Value);
    }

    /// <summary>
    /// Escapes only the machine id; the MachineFingerprint.BuildSystemInfo output is placed between
    /// the fixed fragments as returned.
    /// </summary>
    private static string BuildHwidPayload(string hwid)
        => StringTable.GetString179() + JsonEscape(hwid) + StringTable.GetString180()
           + MachineFingerprint.BuildSystemInfo() + StringTable.GetString181();

    /// <summary>
    /// The replacements run in the order written and each sees the output of the one before, so
    /// reordering them can change the escaped text. Null becomes the default value.
    /// </summary>
    private static string JsonEscape(string value)
        => (value ?? StringTable.GetString170())
               .Replace(StringTable.GetString182(), StringTable.GetString183())
               .Replace(StringTable.GetString184(), StringTable.GetString185())
               .Replace(StringTable.GetString27(), StringTable.GetString186())
               .Replace(StringTable.GetString187(), StringTable.GetString188())
               .Replace(StringTable.GetString189(), StringTable.GetString190());

    /// <summary>
    /// Unlike most methods here, a non-success response throws InvalidOperationException carrying
    /// the ExtractApiError text, so callers must catch it; the request cannot be cancelled.
    /// </summary>
    internal async Task SendPasswordResetAsync(string email)
    {
        var url = StringTable.StringAt1041() + _apiKey;
        var body = StringTable.StringAt1044() + JsonEscape((email ?? StringTable.GetString170()).Trim())
                   + StringTable.StringAt998();

        var content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974());
        var response = await _http.PostAsync(url, content).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new InvalidOperationException(ExtractApiError(json));
        }
    }

    /// <summary>
    /// Best effort: returns early without an id token and only logs exceptions, so registration
    /// never fails because of this email.
    /// </summary>
    private async Task SendVerificationEmailAsync()
    {
        try
        {
            if (InputChecks.IsEmpty(_idToken))
            {
                return;
            }

            var url = StringTable.StringAt1041() + _apiKey;
            var body = StringTable.StringAt1042() + JsonEscape(_idToken) + StringTable.StringAt998();

            using (var content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974()))
            {
                await _http.PostAsync(url, content).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottled(StringTable.GetString199(), StringTable.StringAt1043(), ex);
        }
    }

    /// <summary>
    /// Refreshes if needed, then reports whether the StringAt1041 endpoint accepts the current id
    /// token, using the same body prefix as SendVerificationEmailAsync. Any exception gives false.
    /// </summary>
    internal async Task<bool> ValidateTokenAsync(CancellationToken ct = default)
    {
        try
        {
            await EnsureFreshTokenAsync(ct).ConfigureAwait(false);

            if (InputChecks.IsEmpty(_idToken))
            {
                return false;
            }

            var url = StringTable.StringAt1041() + _apiKey;
            var body = StringTable.StringAt1042() + _idToken + StringTable.StringAt998();

            using (var content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974()))
            {
                var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Public entry point for the disposable-domain check, so form code can warn before calling
    /// RegisterAsync.
    /// </summary>
    internal static bool IsDisposableEmail(string email) => HasDisposableDomain(email);

    /// <summary>
    /// A blank address fails without running the pattern; the pattern is applied to the trimmed
    /// text.
    /// </summary>
    private static bool IsValidEmail(string email)
        => !InputChecks.IsBlank(email) && Regex.IsMatch(email.Trim(), StringTable.GetString191());

    /// <summary>
    /// The domain is the text after the last '@', trimmed and compared case-insensitively, so
    /// "x@y@Z" is judged on "Z". An address without '@' is never treated as disposable.
    /// </summary>
    private static bool HasDisposableDomain(string email)
    {
        if (InputChecks.IsBlank(email))
        {
            return false;
        }

        var at = email.LastIndexOf('@');

        if (at < 0)
        {
            return false;
        }

        return DisposableDomains.Contains(email.Substring(at + 1).Trim());
    }

    // ── Autenticación Firebase ─────────────────────

    private async Task<Result<AuthSession>> PostCredentialsAsync(string endpoint, string mail, string pass,
                                                                 CancellationToken ct)
    {
        // Shared by sign-up and sign-in; the endpoint decides which. A failure carries the
        // ExtractApiError text, and a success fills missing response fields with empty strings and
        // the expiry with DefaultTokenLifetimeSeconds.
        var url = endpoint + StringTable.StringAt1004() + _apiKey;

        var request = new FirebaseAuthRequest
        {
            Email = mail,
            Password = pass,
            ReturnSecureToken = true
        };

        // Serializes through the FirebaseJsonContext metadata for FirebaseAuthRequest, so the
        // request's property names and options come from that context.
        var body = JsonSerializer.Serialize(request, FirebaseJsonContext.Default.FirebaseAuthRequest);
        var content = new StringContent(body, Encoding.UTF8, StringTable.StringAt974());

        var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return Result<AuthSession>.Failure(ExtractApiError(json));
        }

        var auth = JsonSerializer.Deserialize(json, FirebaseJsonContext.Default.FirebaseAuthResponse);

        var expiresIn = int.TryParse(auth?.ExpiresIn, out var seconds)
                            ? seconds
                            : DefaultTokenLifetimeSeconds;

        return Result<AuthSession>.Success(new AuthSession(auth?.LocalId ?? string.Empty,
                                                           auth?.IdToken ?? string.Empty,
                                                           auth?.RefreshToken ?? string.Empty,
                                                           expiresIn));
    }

    /// <summary>
    /// Exchanges _refreshToken for new tokens as form data. A non-success response is Revoked only
    /// when the body contains one of the RevokedTokenCodes, otherwise Offline; exceptions,
    /// including a missing property in a success body, are Offline.
    /// </summary>
    private async Task<CloudRefreshState> RefreshTokenAsync(CancellationToken ct)
    {
        try
        {
            var url = StringTable.StringAt1031() + _apiKey;

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>(StringTable.StringAt1032(), StringTable.StringAt1033()),
                new KeyValuePair<string, string>(StringTable.StringAt1033(), _refreshToken)
            });

            var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return IsRevokedTokenResponse(error) ? CloudRefreshState.Revoked : CloudRefreshState.Offline;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;

                // If the server omits a value as JSON null, the previous token is kept; a missing
                // property throws and is handled as Offline.
                _idToken = root.GetProperty(StringTable.StringAt1034()).GetString() ?? _idToken;
                _refreshToken = root.GetProperty(StringTable.StringAt1033()).GetString() ?? _refreshToken;
                _tokenExpiration = DateTime.UtcNow.AddSeconds(
                    int.TryParse(root.GetProperty(StringTable.StringAt1035()).GetString(), out var seconds)
                        ? seconds
                        : DefaultTokenLifetimeSeconds);

                return CloudRefreshState.Restored;
            }
        }
        catch
        {
            return CloudRefreshState.Offline;
        }
    }

    /// <summary>
    /// Substring search without case, so a code wrapped in a longer message still matches; an empty
    /// body is never treated as revoked.
    /// </summary>
    private static bool IsRevokedTokenResponse(string body)
    {
        if (InputChecks.IsEmpty(body))
        {
            return false;
        }

        foreach (var code in RevokedTokenCodes)
        {
            if (body.IndexOf(code, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    // ── Documentos Firestore ──────

    private async Task<bool> UserDocumentExistsAsync(string uid, CancellationToken ct)
    {
        // Any non-success status or exception gives false, so a network error reads the same as a
        // missing document.
        try
        {
            var request = CreateAuthorizedRequest(HttpMethod.Get, BuildDocumentUrl(uid));
            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the document's fields element, or a failure that is StringAt1006 for 404 and
    /// StringAt1005 for any other status; CheckLicenseAsync compares against StringAt1006 to tell a
    /// removed license from a transient error. Exceptions propagate to the caller.
    /// </summary>
    private async Task<Result<JsonElement>> FetchUserDocumentAsync(string uid, CancellationToken ct)
    {
        var request = CreateAuthorizedRequest(HttpMethod.Get, BuildDocumentUrl(uid));
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

        // Recorded before the status check, so failed responses also update the server time,
        // setting it to null when the header is missing.
        _lastServerDateUtc = response.Headers.Date?.UtcDateTime;

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            return Result<JsonElement>.Failure(IsNotFound(status) ? StringTable.StringAt1006() : StringTable.StringAt1005());
        }

        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        using (var doc = JsonDocument.Parse(json))
        {
            // Clone copies the element out of the document, which is disposed when the using block
            // ends; without it the returned element would point at freed memory.
            return Result<JsonElement>.Success(doc.RootElement.GetProperty(StringTable.StringAt1007()).Clone());
        }
    }

    /// <summary>
    /// Kept separate so the not-found rule lives in one place for FetchUserDocumentAsync.
    /// </summary>
    internal static bool IsNotFound(int statusCode) => statusCode == 404;

    /// <summary>
    /// Writes the six profile fields with a field mask that lists exactly the keys placed in the
    /// body; returns a failure carrying the status code or the exception message.
    /// </summary>
    private async Task<Result<bool>> SaveUserProfileAsync(UserProfile profile, CancellationToken ct)
    {
        try
        {
            var fieldNames = new[]
            {
                StringTable.StringAt1023(), StringTable.GetString411(), StringTable.StringAt1024(),
                StringTable.StringAt1025(), StringTable.StringAt1026(), StringTable.StringAt1027()
            };

            // Each name is URL-escaped and prefixed with StringAt972, then joined with
            // StringAt1028 and appended to the document URL.
            var mask = string.Join(StringTable.StringAt1028(),
                                   Array.ConvertAll(fieldNames, field => StringTable.StringAt972() + Uri.EscapeDataString(field)));

            var url = BuildDocumentUrl(profile.Uid) + StringTable.GetString320() + mask;

            var fields = new Dictionary<string, object>
            {
                [StringTable.StringAt1023()] = StringField(profile.Uid),
                [StringTable.GetString411()] = StringField(profile.Mail),
                [StringTable.StringAt1024()] = StringField(profile.Name),
                [StringTable.StringAt1025()] = StringField(profile.Tel ?? string.Empty),
                [StringTable.StringAt1026()] = StringField(profile.Org ?? string.Empty),
                [StringTable.StringAt1027()] = TimestampField(profile.RegDate)
            };

            // The fields are nested under the same StringAt1007 key that FetchUserDocumentAsync
            // reads back.
            var document = new Dictionary<string, object>
            {
                [StringTable.StringAt1007()] = fields
            };

            var request = new HttpRequestMessage(new HttpMethod(StringTable.StringAt1029()), url)
            {
                Content = new StringContent(JsonSerializer.Serialize(document), Encoding.UTF8, StringTable.StringAt974())
            };
            request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);

            var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            return response.IsSuccessStatusCode
                       ? Result<bool>.Success(true)
                       : Result<bool>.Failure(string.Format(StringTable.StringAt1030(), response.StatusCode));
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// The expiry is counted from the moment the tokens are stored, not from when the server issued
    /// them: ExpiresIn 3600 stored at 10:00 gives 11:00, and EnsureFreshTokenAsync refreshes from
    /// 10:55.
    /// </summary>
    private void StoreTokens(AuthSession result)
    {
        _userId = result.UserId;
        _idToken = result.IdToken;
        _refreshToken = result.RefreshToken;
        _tokenExpiration = DateTime.UtcNow.AddSeconds(result.ExpiresIn);
    }

    /// <summary>
    /// Uses the current _userId, so tokens must be stored before this is called or the profile will
    /// belong to the wrong or an empty user id.
    /// </summary>
    private UserProfile BuildUserProfile(string mail, string name, string tel, string org)
        => new UserProfile
        {
            Uid = _userId,
            Mail = mail,
            Name = name,
            Tel = tel,
            Org = org,
            RegDate = DateTime.UtcNow
        };

    /// <summary>
    /// The uid is appended as is, without escaping.
    /// </summary>
    private string BuildDocumentUrl(string uid)
        => string.Format(StringTable.GetString192(), _projectId) + StringTable.GetString193() + uid;

    /// <summary>
    /// Reads _idToken when the request is built, so it should run after EnsureFreshTokenAsync.
    /// </summary>
    private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Add(StringTable.GetString194(), StringTable.GetString195() + _idToken);
        return request;
    }

    /// <summary>
    /// Wraps a value in the one-key object form the document API uses for typed fields, keyed by
    /// GetString196.
    /// </summary>
    private static Dictionary<string, string> StringField(string value)
        => new Dictionary<string, string> { [StringTable.GetString196()] = value };

    /// <summary>
    /// The timestamp is formatted with the GetString198 pattern under the GetString197 key.
    /// </summary>
    private static Dictionary<string, string> TimestampField(DateTime value)
        => new Dictionary<string, string> { [StringTable.GetString197()] = value.ToString(StringTable.GetString198()) };

    /// <summary>
    /// Returns the value under the GetString196 key of the named field, or string.Empty when either
    /// level is missing; a value that is not a string throws in GetString, is logged and also gives
    /// string.Empty.
    /// </summary>
    private static string ParseFirestoreString(
        JsonElement root, string fieldName)
    {
        try
        {
            if (root.TryGetProperty(fieldName, out var field)
                && field.TryGetProperty(StringTable.GetString196(), out var s))
            {
                return s.GetString() ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottled(StringTable.GetString199(), StringTable.GetString200(), ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// Prefers a timestamp value and falls back to a string value in the same field, so documents
    /// written either way can be read; anything else gives string.Empty.
    /// </summary>
    private static string ParseFirestoreTimestamp(
        JsonElement root, string fieldName)
    {
        try
        {
            if (root.TryGetProperty(fieldName, out var field))
            {
                if (field.TryGetProperty(StringTable.GetString197(), out var timestampValue)
                    && timestampValue.ValueKind == JsonValueKind.String)
                {
                    return timestampValue.GetString() ?? string.Empty;
                }

                if (field.TryGetProperty(StringTable.GetString196(), out var raw)
                    && raw.ValueKind == JsonValueKind.String)
                {
                    return raw.GetString() ?? string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottled(StringTable.GetString199(), StringTable.GetString201(), ex);
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries three encodings in turn: the GetString202 key as number or numeric string, the
    /// GetString203 key as a number truncated toward zero (2.9 gives 2), then a numeric string
    /// under GetString196. A non-integer number under the first key throws in GetInt32, is logged
    /// and yields defaultVal.
    /// </summary>
    private static int ParseFirestoreInt(
        JsonElement root, string fieldName, int defaultVal)
    {
        try
        {
            if (!root.TryGetProperty(fieldName, out var field))
            {
                return defaultVal;
            }

            if (field.TryGetProperty(StringTable.GetString202(), out var n))
            {
                if (n.ValueKind == JsonValueKind.Number)
                {
                    return n.GetInt32();
                }

                if (int.TryParse(n.GetString(), NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
            }

            if (field.TryGetProperty(StringTable.GetString203(), out var d)
                && d.ValueKind == JsonValueKind.Number)
            {
                return (int)d.GetDouble();
            }

            if (field.TryGetProperty(StringTable.GetString196(), out var s)
                && int.TryParse(s.GetString(), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }
        catch (Exception ex)
        {
            Logger.LogThrottled(StringTable.GetString199(), StringTable.GetString204(), ex);
        }

        return defaultVal;
    }

    /// <summary>
    /// Maps known error codes to fixed messages, codes starting with GetString218 to GetString219,
    /// and any other code to itself. An unparsable body or one without the expected nested
    /// properties gives GetString221. RegisterAsync and SignInWithGoogleAsync compare against these
    /// returned values, so changing a mapping changes their branching.
    /// </summary>
    private static string ExtractApiError(string json)
    {
        try
        {
            using (var doc = JsonDocument.Parse(json))
            {
                var code = doc.RootElement
                              .GetProperty(StringTable.GetString29())
                              .GetProperty(StringTable.GetString205())
                              .GetString();

                if (code == StringTable.GetString206())
                {
                    return StringTable.GetString212();
                }

                if (code == StringTable.GetString207())
                {
                    return StringTable.GetString213();
                }

                if (code == StringTable.GetString208())
                {
                    return StringTable.GetString214();
                }

                if (code == StringTable.GetString209())
                {
                    return StringTable.GetString215();
                }

                if (code == StringTable.GetString210())
                {
                    return StringTable.GetString216();
                }

                if (code == StringTable.GetString211())
                {
                    return StringTable.GetString217();
                }

                if (code != null && code.StartsWith(StringTable.GetString218()))
                {
                    return StringTable.GetString219();
                }

                return code ?? StringTable.GetString220();
            }
        }
        catch
        {
            return StringTable.GetString221();
        }
    }

    /// <summary>
    /// Compares the lowercased value with the table entries, so an entry containing uppercase
    /// letters can never match. Unknown, empty or null values become Pending, which
    /// ValidateLicenseAsync treats as eligible for a demo.
    /// </summary>
    private static ServiceState ParseServiceState(string value)
    {
        var key = (value ?? string.Empty).ToLowerInvariant();

        if (key == StringTable.GetString222() || key == StringTable.GetString223()
            || key == StringTable.GetString224() || key == StringTable.GetString230())
        {
            return ServiceState.Active;
        }

        if (key == StringTable.GetString225() || key == StringTable.GetString226()
            || key == StringTable.GetString227() || key == StringTable.GetString233())
        {
            return ServiceState.Suspended;
        }

        if (key == StringTable.GetString228() || key == StringTable.GetString229()
            || key == StringTable.GetString231())
        {
            return ServiceState.Pending;
        }

        if (key == StringTable.GetString232())
        {
            return ServiceState.Denied;
        }

        if (key == StringTable.GetString234())
        {
            return ServiceState.Removed;
        }

        return ServiceState.Pending;
    }

    /// <summary>
    /// Same lowercase comparison as ParseServiceState; unrecognized values become
    /// LicenseType.Unknown rather than failing.
    /// </summary>
    private static LicenseType ParseLicenseType(string value)
    {
        var key = (value ?? string.Empty).ToLowerInvariant();

        if (key == StringTable.GetString235())
        {
            return LicenseType.Demo;
        }

        if (key == StringTable.GetString236() || key == StringTable.GetString241()
            || key == StringTable.GetString242())
        {
            return LicenseType.Monthly;
        }

        if (key == StringTable.GetString237())
        {
            return LicenseType.Quarterly;
        }

        if (key == StringTable.GetString238())
        {
            return LicenseType.Annual;
        }

        if (key == StringTable.GetString239())
        {
            return LicenseType.Enterprise;
        }

        if (key == StringTable.GetString240())
        {
            return LicenseType.Perpetual;
        }

        return LicenseType.Unknown;
    }

    /// <summary>
    /// Builds the user-facing text for every state, not only inactive ones. An Active non-demo
    /// license with daysLeft 0 or less, which happens when no expiry parsed, gets the GetString247
    /// text instead of a day count; an Active demo shows hours. Suspended uses separate texts for
    /// demo and paid licenses.
    /// </summary>
    private static string CreateInActiveState(
        ServiceState serviceState, string userName, int daysLeft,
        int hoursLeft = 0, bool isDemo = false)
    {
        switch (serviceState)
        {
            case ServiceState.Active:
                if (isDemo)
                {
                    return string.Format(
                        StringTable.GetString243(), userName, hoursLeft,
                        StringTable.GetString244());
                }

                return StringTable.GetString245() + userName
                       + StringTable.GetString246()
                       + (daysLeft > 0
                              ? string.Format(StringTable.GetString248(), daysLeft)
                              : StringTable.GetString247());

            case ServiceState.Pending:
                return StringTable.GetString249();

            case ServiceState.Denied:
                return StringTable.GetString250();

            case ServiceState.Suspended:
                return isDemo
                           ? StringTable.GetString251()
                           : StringTable.GetString252();

            case ServiceState.Removed:
                return StringTable.GetString253();

            default:
                return StringTable.GetString254();
        }
    }

    /// <summary>
    /// Tokens and expiry returned by a sign-in, kept separate from the instance fields until
    /// StoreTokens copies them.
    /// </summary>
    private sealed record AuthSession(string UserId, string IdToken, string RefreshToken, int ExpiresIn);

    /// <summary>
    /// On failure Value is default, so callers must test IsFailure before reading it; the private
    /// constructors allow only Success and Failure as ways to build one.
    /// </summary>
    private sealed class Result<T>
    {
        private Result(T value)
        {
            Value = value;
            IsFailure = false;
            Error = string.Empty;
        }

        private Result(string error)
        {
            Error = error;
            IsFailure = true;
            Value = default!;
        }

        public T Value { get; }

        public string Error { get; }

        public bool IsFailure { get; }

        public bool IsSuccess => !IsFailure;

        public static Result<T> Success(T value) => new Result<T>(value);

        public static Result<T> Failure(string error) => new Result<T>(error);
    }
}
