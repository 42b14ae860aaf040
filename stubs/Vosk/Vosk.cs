// Stand-in for the Vosk speech library (see README, 'Stand-ins'): only what the add-ins call.
namespace Vosk
{
    public static class Vosk
    {
        /// <summary>Stand-in: there is no native library to log.</summary>
        public static void SetLogLevel(int level) { }
    }
}
