/*
 * Written from its callers (AcabadosManualWindow, AcabadosManualCrearView): the external event
 * handler of the manual finishes. The view stores the settings and a completion callback, then
 * raises the event; Execute runs FinishApplier.ApplyManualFinishes on the active document behind
 * a busy indicator and hands the result to the callback.
 */
using System;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.AcabadosManual;

namespace Finishes
{
    public class ApplyHandler : IExternalEventHandler
    {
        public AcabadosManualSettings Settings { get; set; }
        public Action<AcabadosManualResult> OnCompleted { get; set; }

        public string GetName() => nameof(ApplyHandler);

        public void Execute(UIApplication app)
        {
            AcabadosManualResult result;
            var doc = app?.ActiveUIDocument?.Document;
            if (doc == null || Settings == null)
                result = new AcabadosManualResult { Message = Lang.Get("Common_NoDocument") };
            else
            {
                try
                {
                    using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                        result = new FinishApplier(doc).ApplyManualFinishes(Settings);
                }
                catch (Exception ex)
                {
                    // A failure becomes an unsuccessful result, so the view unlocks its buttons.
                    result = new AcabadosManualResult { Success = false, Message = ex.Message };
                }
            }
            OnCompleted?.Invoke(result);
        }
    }
}
