/*
 * Pins the small rules the licence client applies around the server's answer. They cover matching
 * a module against a licence's module list, trusting the clock and reading expiry from a check
 * result. They also cover normalising a payment id, refreshing a new session's token, and limiting
 * how long the Google sign-in waits for a loopback callback. Each rule is called directly, with no
 * service behind it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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
            // Entries are split on both ';' and ',' with spaces trimmed and compared without case,
            // so " b " grants "B"; a null list grants nothing.
            Assert.True(LicenseClient.ModuleMatches("A; b ,C", "B"));
            Assert.False(LicenseClient.ModuleMatches("A; b ,C", "D"));
            Assert.False(LicenseClient.ModuleMatches(null, "A"));
            // The whole-suite value grants every module of the suite.
            Assert.True(LicenseClient.ModuleMatches(StringTable.StringAt757(), "RalnoVan"));
        }

        [Fact]
        public void ClockTurnedBackBeyondFourHoursIsNotTrusted()
        {
            // LastSeenUtc three hours ahead of now is tolerated and five hours is not, so the
            // cut-off sits between them. ClockMarkUtc five hours ahead also fails on its own.
            Assert.True(LicenseClient.IsClockTrustworthy(new LocalCache { LastSeenUtc = DateTime.UtcNow.AddHours(3) }));
            Assert.False(LicenseClient.IsClockTrustworthy(new LocalCache { LastSeenUtc = DateTime.UtcNow.AddHours(5) }));
            Assert.False(LicenseClient.IsClockTrustworthy(new LocalCache { ClockMarkUtc = DateTime.UtcNow.AddHours(5) }));
        }

        [Fact]
        public void ExpiryIsReadFromTheFlagOrFromAPastEndDateOfAnInvalidResult()
        {
            // A result is expired when the flag is set, or when its end date has passed and it is
            // neither valid nor waiting for sign-in; null is never expired.
            Assert.True(LicenseWarnings.IsExpired(new CheckResult { LicenseExpired = true }));
            Assert.True(LicenseWarnings.IsExpired(new CheckResult { EndDate = DateTime.UtcNow.AddDays(-1) }));
            Assert.False(LicenseWarnings.IsExpired(new CheckResult { EndDate = DateTime.UtcNow.AddDays(-1), NeedsAuth = true }));
            Assert.False(LicenseWarnings.IsExpired(new CheckResult { Valid = true, EndDate = DateTime.UtcNow.AddDays(-1) }));
            Assert.False(LicenseWarnings.IsExpired(null));
        }

        [Fact]
        public void PaymentIdKeepsOnlyUpperLettersDigitsAndDashes()
        {
            // The value is trimmed and upper-cased and the underscore dropped, so " ab-12_c "
            // becomes AB-12C; fifty letters are cut to 40.
            Assert.Equal("AB-12C", FirebaseAuthClient.NormalizePaymentId(" ab-12_c "));
            Assert.Equal(40, FirebaseAuthClient.NormalizePaymentId(new string('a', 50)).Length);
        }

        [Fact]
        public async Task TokenRefreshOfANewSessionIsAttemptedWithoutThrowing()
        {
            // A new session's expiry is DateTime.MinValue; the refresh is tried (and fails here).
            Assert.Null(await Record.ExceptionAsync(() => new FirebaseAuthClient().EnsureFreshTokenAsync()));
        }

        [Fact]
        public async Task SilentLoopbackConnectionDoesNotHoldGoogleSignInPastItsTimeout()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var silent = new TcpClient();
                // The client connects but never sends anything, the case where a callback wait
                // could hang.
                silent.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                // AcceptOneCallbackAsync is private, so it is reached by reflection and called
                // with the listener, a one-letter string, a one-second timeout and no
                // cancellation.
                var accept = (Task<string>)typeof(FirebaseAuthClient).Assembly.GetType("Licensing.GoogleSignIn")
                    .GetMethod("AcceptOneCallbackAsync", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { listener, "s", TimeSpan.FromSeconds(1), CancellationToken.None });
                // Racing against a ten-second delay makes the test fail, instead of hang, if the
                // accept task runs far past its timeout.
                Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
                // On timeout the task completes with a string-table text instead of throwing.
                Assert.Equal(StringTable.StringAt1096(), await accept);
            }
            finally { listener.Stop(); }
        }
    }
}
