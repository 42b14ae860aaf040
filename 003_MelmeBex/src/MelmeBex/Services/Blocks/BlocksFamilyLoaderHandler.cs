/*
 * Loads the family file that BlocksFamilyLauncher queued into the active model, inside a
 * transaction on Revit's thread. The pending request is taken and cleared first, and the caller's
 * completion callback runs whether the load worked or not.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.Services.Blocks
{
    public class BlocksFamilyLoaderHandler : IExternalEventHandler
    {
        public string? PendingFamilyPath { get; set; }
        public Action? PendingCompleted { get; set; }
        public string? PendingCategory { get; set; }

        public void Execute(UIApplication app)
        {
            string? ruta = PendingFamilyPath;
            Action? alTerminar = PendingCompleted;
            PendingFamilyPath = null;
            PendingCompleted = null;
            PendingCategory = null;
            try
            {
                Document? doc = app.ActiveUIDocument?.Document;
                if (doc == null || string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return;
                using (var t = new Transaction(doc, nameof(BlocksFamilyLoaderHandler)))
                {
                    t.Start();
                    doc.LoadFamily(ruta, out Family _);
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Blocks", nameof(BlocksFamilyLoaderHandler) + "." + nameof(Execute), ex);
            }
            finally
            {
                alTerminar?.Invoke();
            }
        }

        public string GetName() => nameof(BlocksFamilyLoaderHandler);
    }
}
