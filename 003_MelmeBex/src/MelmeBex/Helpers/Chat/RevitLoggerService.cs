/*
 * Writes a chat log to a text file: one entry a line, UTF-8, replacing any file of that name.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    public static class RevitLoggerService
    {
        public static async Task SaveLogAsync(string path, string[] lines)
        {
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                foreach (var line in lines)
                    await writer.WriteLineAsync(line).ConfigureAwait(false);
            }
        }
    }
}
