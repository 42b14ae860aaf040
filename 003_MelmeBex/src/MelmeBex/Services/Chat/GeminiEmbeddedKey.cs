/*
 * The Gemini key shipped with the add-in, used when the user configured none. No key ships with
 * this build, so the online services find none and the chat stays offline.
 */
namespace MelmeBex.Services.Chat
{
    public static class GeminiEmbeddedKey
    {
        public static string Get() => string.Empty;
    }
}
