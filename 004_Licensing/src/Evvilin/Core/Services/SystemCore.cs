/*
 * The add-ins' name for LicenseClient: the licence check and gate of one module. Everything is
 * LicenseClient's; this adds only the core's log line that the add-ins write on a revocation.
 */
using Licensing;

namespace Evvilin.Core.Services
{
    public class SystemCore : LicenseClient
    {
        private readonly string _module;

        public SystemCore(string module) : base(module)
        {
            _module = module;
        }

        public void Log(string message) => Logger.LogWarning(_module, message);
    }
}
