/*
 * Plain data classes that carry account, licence, session and demo state between the services and
 * the WPF layer. Every string property starts as an empty string and every unset bool, int or
 * DateTime takes its type's default, so a freshly built result means failure with no message.
 * RegResult and AccessResult offer static Fail/Success factories that set only a few fields.
 * AccessResult can nest a ValidationResult. LocalCache is the one type shaped for System.Text.Json
 * persistence, with fixed JSON key names.
 */
using System;
using System.Text.Json.Serialization;

namespace Evvilin.Core.Services.Models
{
    /// <summary>Datos del perfil del usuario.</summary>
    public class UserProfile
    {
        public string   Uid     { get; set; } = "";
        public string   Mail    { get; set; } = "";
        public string   Name    { get; set; } = "";
        public string   Tel     { get; set; } = "";
        public string   Org     { get; set; } = "";
        /// <summary>
        /// Set when the object is constructed, so a profile whose registration date is never
        /// assigned reports its creation time in UTC.
        /// </summary>
        public DateTime RegDate { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Resultado de validar la licencia.</summary>
    public class ValidationResult
    {
        public bool         Valid      { get; set; }
        public string       Msg        { get; set; } = "";
        /// <summary>
        /// Has no initializer, so it holds default(ServiceState) until a caller assigns it.
        /// </summary>
        public ServiceState State      { get; set; }
        public bool         Exists     { get; set; }
        public DateTime?    EndDate    { get; set; }
        public int          DaysLeft   { get; set; }
        public string       UserName   { get; set; } = "";
        public string       Modules    { get; set; } = "";
        /// <summary>
        /// Starts as Unknown, so a result that never sets the type stays distinguishable from any
        /// real licence type.
        /// </summary>
        public LicenseType  LicenseType { get; set; } = LicenseType.Unknown;
        public string       Plan       { get; set; } = "";
        public string       Hwid       { get; set; } = "";
        public bool         IsDemo     { get; set; }
        public string       MotivoDemo { get; set; } = "";
        public DateTime?    ServerTimeUtc { get; set; }
        /// <summary>True si la licencia está amarrada a OTRO equipo (no autorizado).</summary>
        public bool         EquipoNoAutorizado { get; set; }
    }

    /// <summary>Resultado de un registro.</summary>
    public class RegResult
    {
        public bool   Ok         { get; set; }
        public string Msg        { get; set; } = "";
        public string Uid        { get; set; } = "";
        /// <summary>Licencias que estaban esperando a este email y se asociaron a la cuenta.</summary>
        public int    PendingClaimed { get; set; }

        /// <summary>
        /// Fail leaves Uid empty and PendingClaimed at zero, and Success leaves Msg empty, so
        /// callers must test Ok rather than whether Msg is empty.
        /// </summary>
        public static RegResult Fail(string msg)  => new() { Ok = false, Msg = msg };
        public static RegResult Success(string uid) => new() { Ok = true,  Uid = uid };
    }

    /// <summary>Resultado de acceso.</summary>
    public class AccessResult
    {
        public bool             Ok         { get; set; }
        public string           Msg        { get; set; } = "";
        public string           Uid        { get; set; } = "";
        public string           Mail       { get; set; } = "";
        /// <summary>
        /// Nullable and left null by Fail, so code reading Status after a failed access must check
        /// for null first.
        /// </summary>
        public ValidationResult? Status    { get; set; }
        /// <summary>Cuántas licencias que estaban esperando a este email se asociaron.</summary>
        public int              PendingClaimed { get; set; }

        /// <summary>
        /// Sets only Ok and Msg; Uid, Mail and PendingClaimed keep their empty or zero defaults.
        /// </summary>
        public static AccessResult Fail(string msg) => new() { Ok = false, Msg = msg };
    }

    /// <summary>Cache local persistido.</summary>
    public class LocalCache
    {
        /// <summary>
        /// The JSON key names come from these attributes rather than the property names, so
        /// renaming a property keeps the stored format. Changing an attribute string makes existing
        /// cache files stop filling that property, and it falls back to its default.
        /// </summary>
        [JsonPropertyName("uid")]                  public string    Uid          { get; set; } = "";
        [JsonPropertyName("mail")]                 public string    Mail         { get; set; } = "";
        [JsonPropertyName("sid")]                  public string    Sid          { get; set; } = "";
        [JsonPropertyName("status")]               public string    Status       { get; set; } = "";
        [JsonPropertyName("endDate")]              public DateTime? EndDate      { get; set; }
        [JsonPropertyName("modules")]              public string    Modules      { get; set; } = "";
        [JsonPropertyName("rToken")]               public string    RToken       { get; set; } = "";
        [JsonPropertyName("securityHash")]         public string    SecurityHash { get; set; } = "";
        /// <summary>
        /// Non-nullable with no initializer, so a cache file without "lastSync" reads back as
        /// DateTime.MinValue rather than null.
        /// </summary>
        [JsonPropertyName("lastSync")]             public DateTime  LastSync     { get; set; }
        [JsonPropertyName("lastLogin")]            public DateTime? LastLogin    { get; set; }
        // --- Modelo de licencias ---
        [JsonPropertyName("licenseType")]          public string    LicenseType  { get; set; } = "demo";
        [JsonPropertyName("plan")]                 public string    Plan         { get; set; } = "";
        [JsonPropertyName("licenseToken")]         public string    LicenseToken { get; set; } = "";
        [JsonPropertyName("revokedReason")]        public string    RevokedReason { get; set; } = "";
        /// <summary>
        /// These timestamps are nullable, so an absent key stays null instead of becoming
        /// DateTime.MinValue the way LastSync does.
        /// </summary>
        [JsonPropertyName("lastSeenUtc")]          public DateTime? LastSeenUtc   { get; set; }
        [JsonPropertyName("revokedUtc")]           public DateTime? RevokedUtc    { get; set; }
        [JsonPropertyName("clockMarkUtc")]         public DateTime? ClockMarkUtc  { get; set; }
        [JsonPropertyName("motivoServidor")]       public string    MotivoServidor { get; set; } = "";
    }

    /// <summary>Resultado de la verificación completa.</summary>
    public class CheckResult
    {
        /// <summary>
        /// With no initializers, a new CheckResult reports not valid, no auth needed, zero days and
        /// hours left, and Unknown licence type until each field is filled.
        /// </summary>
        public bool         Valid           { get; set; }
        public string       Msg             { get; set; } = "";
        public bool         NeedsAuth       { get; set; }
        public bool         IsNew           { get; set; }
        public ServiceState State           { get; set; }
        public DateTime?    EndDate         { get; set; }
        public int          DaysLeft        { get; set; }
        public string       UserName        { get; set; } = "";
        public bool         SessionExpired  { get; set; }
        public int          SessionHoursLeft { get; set; }
        public LicenseType  LicenseType     { get; set; } = LicenseType.Unknown;
        public string       Plan            { get; set; } = "";
        public bool         LicenseExpired  { get; set; }
        public string       UpgradeUrl      { get; set; } = "";
        /// <summary>True si el resultado vino de la red (online), false si fue de caché.</summary>
        public bool         ComprobadoEnLinea { get; set; }
        // --- Demo ---
        public bool         IsDemo          { get; set; }
        public string       MotivoDemo      { get; set; } = "";
        public int          DemoHoursLeft   { get; set; }
        public int          PendingClaimed  { get; set; }
    }

    /// <summary>Resultado de una solicitud de licencia demo.</summary>
    public class DemoResult
    {
        /// <summary>
        /// Granted and NetworkError both default to false, and EndDate stays null unless a caller
        /// sets it.
        /// </summary>
        public bool      Granted      { get; set; }
        public string    Reason       { get; set; } = "";
        public bool      NetworkError { get; set; }
        public DateTime? EndDate      { get; set; }
        public string    Msg          { get; set; } = "";
    }
}
