/*
 * A plain data class with no logic, filled by System.Text.Json from a check response. Each
 * property is bound to the camelCase key named in its JsonPropertyName attribute. The service's
 * answer about validity, license state, session timing, a message and a user name all arrive
 * together in one object.
 */
using System;
using System.Text.Json.Serialization;

namespace Evvilin.Core.Services.Models;

/// <summary>
/// Resultado del chequeo contra el microservicio.
/// </summary>
public class CheckResult
{
    [JsonPropertyName("valid")]          public bool   Valid             { get; set; }
    [JsonPropertyName("needsAuth")]      public bool   NeedsAuth         { get; set; }
    [JsonPropertyName("isNew")]          public bool   IsNew             { get; set; }
    [JsonPropertyName("state")]          public ServiceState State       { get; set; }
    /// <summary>
    /// Nullable, so a missing or null endDate stays null instead of becoming DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("endDate")]        public DateTime?      EndDate    { get; set; }
    /// <summary>
    /// A plain int, so a missing daysLeft reads as 0, which looks the same as zero days left.
    /// </summary>
    [JsonPropertyName("daysLeft")]       public int            DaysLeft   { get; set; }

    // Sesión
    [JsonPropertyName("sessionExpired")]   public bool   SessionExpired   { get; set; }
    [JsonPropertyName("sessionHoursLeft")] public int    SessionHoursLeft { get; set; }
    [JsonPropertyName("licenseExpired")]   public bool   LicenseExpired   { get; set; }
    /// <summary>
    /// The empty default keeps a response without msg from leaving the property null.
    /// </summary>
    [JsonPropertyName("msg")]            public string Msg               { get; set; } = "";
    [JsonPropertyName("userName")]       public string UserName          { get; set; } = "";
}
