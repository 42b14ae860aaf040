/*
 * Times a block of work: the scope Time returns logs the elapsed time when disposed.
 */
using System;
using System.Runtime.CompilerServices;

namespace MelmeBex.Services
{
    public static class MetricsService
    {
        public static IDisposable Time([CallerMemberName] string name = null) =>
            Diagnostics2.ExecutionScope.Begin(name, false, 0, true, false);
    }
}
