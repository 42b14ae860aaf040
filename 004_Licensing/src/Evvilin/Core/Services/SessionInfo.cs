/*
 * A mutable holder for login state and license timing, with no logic that keeps the expiry flags
 * in step with the hour and day counts.
 */
using System;

namespace Evvilin.Core.Services;

public class SessionInfo
{
    public bool IsLoggedIn { get; set; }
    public string Email { get; set; } = "";
    public DateTime? LastLogin { get; set; }
    public int SessionHoursLeft { get; set; }
    public DateTime? LicenseEndDate { get; set; }
    public int LicenseDaysLeft { get; set; }
    public bool IsSessionExpired { get; set; }
    public bool IsLicenseExpired { get; set; }
}
