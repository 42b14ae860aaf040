/*
 * Times one piece of work, usually an external event's Execute: Begin starts the clock and the
 * returned scope, when disposed, logs the run if it took longer than slowMs (or always, when
 * logEnd is set).
 */
using System;
using System.Diagnostics;
using Licensing;

namespace Diagnostics2
{
    public sealed class ExecutionScope : IDisposable
    {
        private readonly string _name;
        private readonly int _slowMs;
        private readonly bool _logEnd;
        private readonly Stopwatch _reloj = Stopwatch.StartNew();

        private ExecutionScope(string name, int slowMs, bool logEnd)
        {
            _name = name;
            _slowMs = slowMs;
            _logEnd = logEnd;
        }

        public static ExecutionScope Begin(string name, bool logStart, int slowMs, bool logEnd, bool trace)
        {
            string nombre = name ?? new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "ExecutionScope";
            if (logStart) Logger.LogInfo(nombre, "start");
            if (trace) Trace.WriteLine(nombre + " start");
            return new ExecutionScope(nombre, slowMs, logEnd);
        }

        public static ExecutionScope StartStep(string name, bool logStart, int slowMs, bool logEnd, bool trace) => Begin(name, logStart, slowMs, logEnd, trace);
        public static ExecutionScope MeasureMethod(string name, bool logStart, int slowMs, bool logEnd, bool trace) => Begin(name, logStart, slowMs, logEnd, trace);
        public static ExecutionScope Acquire(string name, bool logStart, int slowMs, bool logEnd, bool trace) => Begin(name, logStart, slowMs, logEnd, trace);

        public long ElapsedMs => _reloj.ElapsedMilliseconds;

        public void Dispose()
        {
            _reloj.Stop();
            if (_logEnd || ElapsedMs > _slowMs)
                Logger.LogInfo(_name, "end: " + ElapsedMs + " ms");
        }
    }
}
