/*
 * Service state of the suite's gateway module: Initialize stores the core, the last check result and the
 * suite's portal callback, which App hands to every module at start and after each licence change.
 */
using System;
using Diagnostics2;
using Evvilin.Core.Services.Models;

namespace MelmeBex
{
    public static class ServiceGateway
    {
        private static ServiceCore _systemCore;
        private static Action _showSuitePortal;

        public static CheckResult ServiceStatus { get; private set; }

        public static void Initialize(ServiceCore core, CheckResult status, Action showSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
    }
}
