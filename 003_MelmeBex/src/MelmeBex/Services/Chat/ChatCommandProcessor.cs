/*
 * The chat's chip catalogue processor, written from its one caller (ChatWindow's
 * ProcesarChipDelCatalogoAsync): it looks a chip code up in the loaded block catalogue. No
 * part holds a block catalogue, so every code is reported as not found, without a message, and
 * the window goes on with its own prefix routing.
 */
using System.Threading.Tasks;

namespace MelmeBex.Services.Chat
{
    public sealed class ChatCommandProcessor
    {
        public static ChatCommandProcessor Instance { get; } = new ChatCommandProcessor();

        private ChatCommandProcessor() { }

        public Task<(bool success, bool found, string errorMessage)> ProcessBlockCatalogCommandAsync(string codigo)
            => Task.FromResult((true, false, (string)null));
    }
}
