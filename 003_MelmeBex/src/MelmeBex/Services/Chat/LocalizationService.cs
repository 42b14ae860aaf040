/*
 * The chat's interface texts: the language the user picked in chat and keys looked up through
 * the add-in's Lang table (a key with no text shows as [key]).
 */
using MelmeBex.Localization;

namespace MelmeBex.Services.Chat
{
    public class LocalizationService
    {
        public enum Language { Spanish, English, Portuguese, French }

        public Language CurrentLanguage { get; private set; } = Language.Spanish;

        public void SetLanguage(Language language) => CurrentLanguage = language;

        public string Get(string key) => Lang.Get(key);

        public string GetFormatted(string key, params object[] args) => string.Format(Get(key), args);
    }
}
