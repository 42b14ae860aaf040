/*
 * Runs the finish engine as a Revit external event handler. Initialize must store the document,
 * parameters and callback before the event fires. Execute then runs the engine under a busy
 * indicator and hands one FinishCheckResult to the callback. Ceiling types derived from wall types
 * are resolved inside a transaction group that is kept only if the engine succeeds.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Resources;
using ContractDocuments;
using MelmeBex.Localization;

namespace Finishes
{
    /// <summary>
    /// Handler externo para ejecución segura del motor de acabados.
    /// </summary>
    public class FinishPlanHandler : IExternalEventHandler
    {
        private FinishParameters _parameters;
        private Action<FinishCheckResult> _callback;
        private Document _doc;

        /// <summary>
        /// Rejects any null argument; if it throws, fields already assigned earlier in this call
        /// stay assigned.
        /// </summary>
        public void Initialize(Document doc, FinishParameters parameters, Action<FinishCheckResult> callback)
        {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
            _parameters = parameters ?? throw new ArgumentNullException(StringTable.GetString4827());
            _callback = callback ?? throw new ArgumentNullException(StringTable.LookupString6445());
        }

        private FinishCheckResult RunEngine(RoomFinishBuilder engine)
        {
            var p = _parameters;

            // Only these three wall-derived ceiling choices decide whether a transaction group and
            // ceiling-type pass are needed.
            bool hayMateriales = p.TarrajeoTechoDesdeMuro != null
                || p.PastaTechoDesdeMuro != null
                || p.PinturaTechoDesdeMuro != null;

            if (!hayMateriales)
            {
                return engine.Analizar(p, null);
            }

            using (var tg = new TransactionGroup(_doc, StringTable.DecodedString259()))
            {
                tg.Start();

                FinishCheckResult result;
                using (var txMat = new Transaction(_doc, StringTable.LookupString6448()))
                {
                    txMat.Start();
                    // Each lookup result replaces the stored ceiling type id only when non-null,
                    // so an absent wall choice keeps any id already set; the ids are written into
                    // the caller's own FinishParameters instance.
                    p.TarrajeoTechoTypeId = WallCeilingTypes.FindOrCreateCeilingType(_doc, p.TarrajeoTechoDesdeMuro) ?? p.TarrajeoTechoTypeId;
                    p.PastaTechoTypeId = WallCeilingTypes.FindOrCreateCeilingType(_doc, p.PastaTechoDesdeMuro) ?? p.PastaTechoTypeId;
                    p.PinturaTechoTypeId = WallCeilingTypes.FindOrCreateCeilingType(_doc, p.PinturaTechoDesdeMuro) ?? p.PinturaTechoTypeId;
                    txMat.Commit();
                }

                result = engine.Analizar(p, null);
                // Assimilate merges the type transaction and the engine's changes into one undo
                // step; RollBack also discards any ceiling types made above.
                if (result.Success)
                    tg.Assimilate();
                else
                    tg.RollBack();

                return result;
            }
        }

        public string GetName() => StringTable.LookupString6449();

        private void Notify(FinishCheckResult result)
        {
            _callback?.Invoke(result);
        }

        public void Execute(UIApplication app)
        {
            // Guards against Execute firing before Initialize; if no callback was ever set, Notify
            // does nothing.
            if (_parameters == null || _doc == null)
            {
                Notify(new FinishCheckResult { Success = false, Message = StringTable.LookupString6446() });
                return;
            }

            try
            {
                ParameterSetup.EnsureParameters(_doc, app);

                var engine = new RoomFinishBuilder(_doc, null);

                FinishCheckResult result;
                // Mostrar popup de proceso
                using (BusyIndicator.Begin2(Lang.Get(StringTable.LookupString6447()), StringTable.DecodedString195()))
                {
                    result = RunEngine(engine);
                }
                Notify(result);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the transaction group, becomes a failed result
                // carrying the exception message.
                Notify(new FinishCheckResult { Success = false, Message = StringTable.GetString5016() + ex.Message });
            }
        }
    }
}
