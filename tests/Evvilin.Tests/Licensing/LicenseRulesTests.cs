using System;
using Evvilin.Core.Services.Models;
using Licensing;
using Xunit;
using StringTable = App.Text.StringTable;

namespace Evvilin.Tests.Licensing
{
    [Collection("Licensing")]
    public class LicenseRulesTests
    {
        [Fact]
        public void ModuleListGrantsOnlyListedModulesWithoutCase()
        {
            Assert.True(LicenseClient.ModuleMatches("A; b ,C", "B"));
            Assert.False(LicenseClient.ModuleMatches("A; b ,C", "D"));
            Assert.False(LicenseClient.ModuleMatches(null, "A"));
            // The whole-suite value grants every module of the suite.
            Assert.True(LicenseClient.ModuleMatches(StringTable.StringAt757(), "RalnoVan"));
        }

        [Fact]
        public void ClockTurnedBackBeyondFourHoursIsNotTrusted()
        {
            Assert.True(LicenseClient.IsClockTrustworthy(new LocalCache { LastSeenUtc = DateTime.UtcNow.AddHours(3) }));
            Assert.False(LicenseClient.IsClockTrustworthy(new LocalCache { LastSeenUtc = DateTime.UtcNow.AddHours(5) }));
            Assert.False(LicenseClient.IsClockTrustworthy(new LocalCache { ClockMarkUtc = DateTime.UtcNow.AddHours(5) }));
        }

        [Fact]
        public void ExpiryIsReadFromTheFlagOrFromAPastEndDateOfAnInvalidResult()
        {
            Assert.True(LicenseWarnings.IsExpired(new CheckResult { LicenseExpired = true }));
            Assert.True(LicenseWarnings.IsExpired(new CheckResult { EndDate = DateTime.UtcNow.AddDays(-1) }));
            Assert.False(LicenseWarnings.IsExpired(new CheckResult { EndDate = DateTime.UtcNow.AddDays(-1), NeedsAuth = true }));
            Assert.False(LicenseWarnings.IsExpired(new CheckResult { Valid = true, EndDate = DateTime.UtcNow.AddDays(-1) }));
            Assert.False(LicenseWarnings.IsExpired(null));
        }

        [Fact]
        public void PaymentIdKeepsOnlyUpperLettersDigitsAndDashes()
        {
            Assert.Equal("AB-12C", FirebaseAuthClient.NormalizePaymentId(" ab-12_c "));
            Assert.Equal(40, FirebaseAuthClient.NormalizePaymentId(new string('a', 50)).Length);
        }
    }
}
