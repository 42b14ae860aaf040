using Autodesk.Revit.ApplicationServices;
using MelmeBex.Localization;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // The add-in's interface texts: Revit's language picks the table, and a key with no text shows as itself.
    public class LocalizationTests
    {
        [Fact]
        public void RevitLanguagePicksTheCodeAndUnknownKeysShowBracketed()
        {
            Lang.Init(LanguageType.Spanish);
            Assert.Equal("es", Lang.CurrentLang);
            Assert.Equal("[Util_NoTargets]", Lang.Get("Util_NoTargets"));

            Lang.Init(LanguageType.English_USA);
            Assert.Equal("en", Lang.CurrentLang);
        }
    }
}
