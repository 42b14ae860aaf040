/*
 * Runs a named command after token, permission, save and confirmation checks. Commands the Revit
 * handler maps to Custom are first offered to the external engine callback. Everything else, and
 * anything the engine declines, is queued on the Revit handler, whose result is returned with
 * status 200.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        private async Task HandleCommandAsync(Stream s, HttpRequest req)
        {
            if (!RequireToken(req)) { await JsonAsync(s, 401, D("error", "unauthorized")); return; }
            if (!Options.AllowCommands) { await JsonAsync(s, 403, D("error", "commands_disabled")); return; }

            var body = JsonDeserializeBody<CommandRequest>(req);
            if (body == null || string.IsNullOrWhiteSpace(body.Command))
            { await JsonAsync(s, 400, D("error", "missing_command")); return; }

            // Only the exact word save, in any letter case, is gated by AllowSave.
            bool quiereGuardar = body.Command.Equals("save", StringComparison.OrdinalIgnoreCase);
            if (quiereGuardar && !Options.AllowSave)
            { await JsonAsync(s, 403, D("error", "save_disabled")); return; }

            // While confirmation is required, a command such as DeleteWall counts as destructive
            // because its lowercase form contains delete. It then needs confirm=true or it gets
            // 409.
            bool destructivo = Options.RequireConfirmation && EsDestructivo(body.Command);
            if (destructivo && !body.Confirm)
            {
                await JsonAsync(s, 409, D(
                    "ok", false,
                    "error", "confirmation_required",
                    "command", body.Command,
                    "message", "Repite la orden con confirm=true para ejecutarla."));
                return;
            }

            var kind = SoffIARevitHandler.MapKind(body.Command);
            if (kind == SoffIARevitHandler.OpKind.Custom && OnEngineCommand != null)
            {
                var engine = await OnEngineCommand(body.Command, body.Args).ConfigureAwait(false);
                // A null engine result hands the command on to the Revit handler as a Custom
                // operation.
                if (engine != null) { await JsonAsync(s, 200, engine); return; }
            }
            var result = await _revitHandler.RequestAsync(kind, body.Args, 15000);
            await JsonAsync(s, 200, result);
        }
    }
}
