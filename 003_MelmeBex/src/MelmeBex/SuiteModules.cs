/*
 * Service state of the suite modules that keep nothing but what App hands them at start and after
 * each licence change: the core, the last check result and the suite's portal callback. Each
 * module is its own closed SuiteModule<T>, so each keeps its own state.
 */
using System;
using Diagnostics2;
using Evvilin.Core.Services.Models;

namespace MelmeBex
{
    public abstract class SuiteModule<T> where T : SuiteModule<T>
    {
        private static ServiceCore _systemCore;
        private static Action _showSuitePortal;

        public static CheckResult ServiceStatus { get; private set; }

        public static void Configure(ServiceCore core, CheckResult status, Action showSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }

        public static void Initialize(ServiceCore core, CheckResult status, Action showSuitePortal) =>
            Configure(core, status, showSuitePortal);
    }

    /// <summary>Losas (slab tools).</summary>
    public sealed class LosaModule : SuiteModule<LosaModule> { }

    /// <summary>Memoria descriptiva (descriptive report).</summary>
    public sealed class DescriptiveReportModule : SuiteModule<DescriptiveReportModule> { }

    public sealed class ServiceLauncher2 : SuiteModule<ServiceLauncher2> { }

    public sealed class ServiceGateway : SuiteModule<ServiceGateway> { }

    public sealed class ServiceLauncher3 : SuiteModule<ServiceLauncher3> { }
}
