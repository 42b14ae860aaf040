/*
 * Loads the family file FamilyPlacementLauncher queued into the active model, inside a transaction
 * on Revit's thread, then reports the family name through OnSuccess or the failure through OnError.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.Services.Skp
{
    public class FamilyPlacementHandler : IExternalEventHandler
    {
        public PlacementRequest? Pending { get; set; }

        public void Execute(UIApplication app)
        {
            // Pending is taken and cleared before any work, so each queued request runs at most
            // once; a failing load is not retried on the next raise, and a request queued
            // meanwhile replaces the cleared slot.
            PlacementRequest? request = Pending;
            Pending = null;
            if (request == null) return;
            try
            {
                Document? doc = app.ActiveUIDocument?.Document;
                // With no open document or a missing file, OnError receives the .rfa path rather
                // than an error message.
                if (doc == null || !File.Exists(request.RfaPath))
                {
                    request.OnError?.Invoke(request.RfaPath);
                    return;
                }
                using (var t = new Transaction(doc, nameof(FamilyPlacementHandler)))
                {
                    t.Start();
                    // The result of LoadFamily is discarded, so OnSuccess fires whenever no
                    // exception is thrown.
                    doc.LoadFamily(request.RfaPath, out Family _);
                    t.Commit();
                }
                request.OnSuccess?.Invoke(request.FamilyName);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Skp", nameof(FamilyPlacementHandler) + "." + nameof(Execute), ex);
                // OnError gets the exception text here, so callers receive either a path or a
                // message.
                request.OnError?.Invoke(ex.Message);
            }
        }

        public string GetName() => nameof(FamilyPlacementHandler);
    }
}
