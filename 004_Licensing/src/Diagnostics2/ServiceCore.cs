/*
 * The suite's (003) name for the licence core. Each module of the suite asks the same gate,
 * LicenseClient.IsGateOpen, under its own name; the names below all answer with it.
 */
using Evvilin.Core.Services;

namespace Diagnostics2
{
    public class ServiceCore : SystemCore
    {
        public ServiceCore(string module) : base(module) { }

        public bool ChecksOk() => IsGateOpen();
        public bool IsActive() => IsGateOpen();
        public bool CheckVault() => IsGateOpen();
        public bool IsProductActive() => IsGateOpen();
        public bool IsServiceAvailable() => IsGateOpen();
        public bool ServiceValidationPassed() => IsGateOpen();
        public bool IsSubscriptionActive() => IsGateOpen();
        public bool IsServiceActive() => IsGateOpen();
        /// <summary>The gate, and the licence's module list must also name the caller's module.</summary>
        public bool IsServiceActive(string module) => IsGateOpen() && HasModule(module);
    }
}
