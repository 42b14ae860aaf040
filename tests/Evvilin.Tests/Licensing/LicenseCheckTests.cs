/*
 * Runs the licence check the way an add-in's start does, with no stored sign-in and no licence
 * service answering, and follows every path to a refusal. The first check asks for sign-in and the
 * command gate stays shut. A cache file that decrypts but fails its hash is deleted, sign-in and
 * payment fail, and the licence watcher fires no callback. Because the constructor deletes the
 * encrypted cache file, each test starts without a cache unless it writes one.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using Diagnostics2;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Licensing;
using Xunit;
using StringTable = App.Text.StringTable;

namespace Evvilin.Tests.Licensing
{
    /// <summary>
    /// The check as an add-in's start runs it (RalnoVan.App.OnStartup: new SystemCore(module),
    /// CheckAsync), then the gate a command asks before it runs. The add-ins' own gates
    /// (App.IsServiceActive) wrap 004's, so the gate here is SystemCore/ServiceCore's.
    /// </summary>
    [Collection("Licensing")]
    public class LicenseCheckTests
    {
        public LicenseCheckTests()
        {
            // xUnit builds a new instance for each test, so this runs before every one; a cache
            // left by an earlier test would change its result.
            if (File.Exists(PayloadProtector.CachePath)) File.Delete(PayloadProtector.CachePath);
        }

        [Fact]
        public async Task StartCheckWithNoSignedInLicenceRefusesAndAsksForSignIn()
        {
            var core = new SystemCore("RalnoVan");

            CheckResult result = await core.CheckAsync();

            Assert.False(result.Valid);
            Assert.True(result.NeedsAuth);
            Assert.True(result.IsNew);
            Assert.Equal(StringTable.StringAt1169(), result.Msg);
        }

        [Fact]
        public async Task CommandGateAfterThatCheckStaysShut()
        {
            var core = new ServiceCore("MelmeBex");
            CheckResult result = await core.CheckAsync();
            Assert.False(result.Valid);

            // MelmeBex.App.IsServiceActive => !ServiceSuspension.IsActive() && _systemCore.ChecksOk()
            bool serviceActive = !ServiceSuspension.IsActive() && core.ChecksOk();

            // The add-in's gate combines the suspension switch with ChecksOk, and ChecksOk is
            // false once the check has failed.
            Assert.False(serviceActive);
            Assert.False(core.IsGateOpen());
            // A shut gate still gives a reason that can be shown.
            Assert.NotNull(core.GetFailureReason());
            // Sealed payloads open only through an open gate.
            Assert.Null(core.DecryptPayload(new byte[64], "ctx"));
        }

        [Fact]
        public async Task ForgedCacheFileIsDiscardedAndSignInAskedAgain()
        {
            // The forged cache is sealed with PayloadProtector, so it decrypts; the refusal must
            // come from its content, and the message differs from the no-cache case.
            var forged = new LocalCache
            {
                Uid = "u1", Mail = "a@b.c", Status = "active", Modules = "RalnoVan",
                LastSync = DateTime.UtcNow, LastLogin = DateTime.UtcNow,
                LicenseType = "annual", SecurityHash = "forged",
            };
            string json = JsonSerializer.Serialize(forged, CoreJsonContext.Default.LocalCache);
            Directory.CreateDirectory(Path.GetDirectoryName(PayloadProtector.CachePath));
            // Written to the same path that CheckAsync reads, after creating its folder.
            File.WriteAllBytes(PayloadProtector.CachePath, PayloadProtector.Encrypt(json));

            var core = new SystemCore("RalnoVan");
            CheckResult result = await core.CheckAsync();

            Assert.False(result.Valid);
            Assert.True(result.NeedsAuth);
            Assert.Equal(StringTable.StringAt1171(), result.Msg);
            // The rejected file is deleted as part of the check.
            Assert.False(File.Exists(PayloadProtector.CachePath));
            Assert.False(core.IsGateOpen());
        }
        [Fact]
        public async Task SignInWithNoReachableServiceFailsAndTheGateStaysShut()
        {
            var core = new SystemCore("SelreTix");

            // With no service answering, sign-in reports failure in its result instead of
            // throwing.
            AccessResult access = await core.LoginAsync("a@b.c", "secret");

            Assert.False(access.Ok);
            // The failed sign-in leaves nothing that a later check accepts.
            Assert.False((await core.CheckAsync()).Valid);
            Assert.False(core.IsGateOpen());
        }

        [Fact]
        public async Task PaymentAndCheckoutWithoutAnAccountAnswerUnpaid()
        {
            var core = new SystemCore("RalnoVan");

            CheckResult paid = await core.VerifyPaymentAsync("a@b.c", "PAY-1");

            Assert.False(paid.Valid);
            Assert.True(paid.NeedsAuth);
            Assert.Equal(StringTable.StringAt1195(), paid.Msg);
            Assert.Equal(StringTable.GetString170(), await core.CreateCheckoutAsync("annual"));
        }

        [Fact]
        public async Task WatcherOverTheAddinsCoreRevokesNothingWhileTheRefusedLicenceGetsNoAnswer()
        {
            // SelreTix.App.OnStartup's watcher (the App class itself holds a WPF field and does
            // not load under Mono): its core, OnLicenseRevoked's place, a reactivation callback.
            var core = new SystemCore("SelreTix");
            // The check runs first, so the watcher starts from a refused licence.
            Assert.False((await core.CheckAsync()).Valid);
            int revocada = 0, reactivada = 0;

            // The interval is 20 minutes, so the Tick below is what runs a check; disposing stops
            // the watcher before the counters are read.
            using (var watcher = new LicenseWatcher(core, TimeSpan.FromMinutes(20), _ => revocada++, null, _ => reactivada++))
            {
                watcher.Start();
                watcher.Tick();
            }

            // A licence that was never valid is not revoked, nothing reactivates it, and no
            // suspension is switched on.
            Assert.Equal(0, revocada);
            Assert.Equal(0, reactivada);
            Assert.False(ServiceSuspension.IsActive());
        }
    }
}

