/*
 * Chooses a text table for a language code and resolves keys through it, falling back to
 * StringTableTwo and then to the key.
 */
#nullable enable
using System.Collections.Generic;
using App.Resources;

namespace Excavation
{
    public static class LocaleResolver
    {
        public static IReadOnlyDictionary<string, string> GetLocaleStrings(string language)
        {
            // Null counts as the DecodedString395 code, which selects StringTableThree. Arms
            // compare ordinally, case-sensitively and in order, and any unmatched code gets
            // StringTableTwo.
            return (language ?? StringTable.DecodedString395()) switch
            {
                var s when s == StringTable.DecodedString395() => StringTableThree.Strings,
                var s when s == StringTable.DecodedString401() => StringTableTwo.Strings,
                var s when s == StringTable.DecodedString405() => StringTableFour.Strings,
                var s when s == StringTable.DecodedString409() => StringTableOne.Strings,
                var s when s == StringTable.DecodedString407() => StringTableFive.Strings,
                var s when s == StringTable.DecodedString403() => LocaleStringsPrimary.Strings,
                var s when s == StringTable.GetString413() => StringTableSix.Strings,
                var s when s == StringTable.GetString415() => StringTableSeven.Strings,
                var s when s == StringTable.GetString417() => LocaleStringsTertiary.Strings,
                var s when s == StringTable.GetString411() => LocaleStringsSecondary.Strings,
                _ => StringTableTwo.Strings
            };
        }

        public static string Localize(string language, string key)
        {
            IReadOnlyDictionary<string, string> dict = LocaleResolver.GetLocaleStrings(language);
            if (dict.TryGetValue(key, out string result)) return result;
            // A key missing from the chosen table is retried in StringTableTwo; failing that the
            // key itself is returned, so an untranslated text shows as its key.
            return StringTableTwo.Strings.TryGetValue(key, out string es) ? es : key;
        }

    }
}
