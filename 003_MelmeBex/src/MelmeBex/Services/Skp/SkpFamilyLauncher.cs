/*
 * Holds the handler and ExternalEvent pair App registers for turning a SketchUp file into a
 * family on Revit's thread. Queue adds a job and raises the event; the handler takes every job
 * waiting when it runs.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Skp
{
    public static class SkpFamilyLauncher
    {
        public static SkpFamilyLoaderHandler? Handler { get; set; }
        public static ExternalEvent? Event { get; set; }
        internal static ConcurrentQueue<SkpJob> Pendientes { get; } = new ConcurrentQueue<SkpJob>();

        public static void Queue(SkpJob job)
        {
            // With no handler or event nothing is converted; the caller hears it through OnError.
            if (Handler is null || Event is null)
            {
                job.OnError?.Invoke(job, new InvalidOperationException(nameof(SkpFamilyLauncher)));
                return;
            }

            Pendientes.Enqueue(job);
            Event.Raise();
        }
    }
}
