/*
 * The close of the Smart Column panel, which no part held: the bridge stops following the model,
 * the orchestrator's event is released and the statics are cleared, so the next run starts clean.
 */
using System;
using RalnoVan.Helpers;

namespace RalnoVan.Commands.Procesos
{
    public sealed partial class CmdSmartColumn
    {
        private static void OnWindowClosed()
        {
            try
            {
                _bridge?.Dispose();
                _handler?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug($"CmdSmartColumn.OnWindowClosed: {ex.GetType().Name}: {ex.Message}");
            }
            _bridge = null;
            _handler = null;
            _openWindow = null!;
        }
    }
}
