/*
 * External event handler App registers for the SketchUp-to-family conversion. For each queued job
 * it reads the .skp (unless the job brings the model already read), builds and saves the family
 * through SkpToFamilyService.CreateFamily, and reports the .rfa path or the error to the job.
 */
using System;
using Autodesk.Revit.UI;

namespace MelmeBex.Services.Skp
{
    public class SkpFamilyLoaderHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            while (SkpFamilyLauncher.Pendientes.TryDequeue(out var job))
            {
                try
                {
                    var skp = job.Preloaded ?? new SkpReaderService().Read(job.SkpPath);
                    string rfa = new SkpToFamilyService().CreateFamily(app, skp, job.Category, job.FamilyName, null);
                    job.OnSuccess?.Invoke(rfa);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Skp", "SkpFamilyLoaderHandler.Execute", ex);
                    job.OnError?.Invoke(job, ex);
                }
            }
        }

        public string GetName() => nameof(SkpFamilyLoaderHandler);
    }
}
