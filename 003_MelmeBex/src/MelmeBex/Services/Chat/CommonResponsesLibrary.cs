/*
 * Keeps a string-keyed table of ResponsePattern entries, filled once when the object is
 * constructed, alongside one Random instance kept for the object's lifetime.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Biblioteca extenda de respostas comuns e amigaveis para o usuario.
    /// </summary>
    public partial class CommonResponsesLibrary
    {
        private readonly Dictionary<string, ResponsePattern> _patterns;
        /// <summary>
        /// A single shared instance avoids creating new Random objects in quick succession, which
        /// on .NET Framework could share a time-based seed and repeat picks.
        /// </summary>
        private readonly Random _random = new();

        public CommonResponsesLibrary()
        {
            _patterns = InitializePatterns();
        }

        /// <summary>
        /// The table of patterns. The shipped phrases are not in the sources, so it starts empty
        /// and FindResponse finds nothing, which sends every input on to the next stage.
        /// </summary>
        private static Dictionary<string, ResponsePattern> InitializePatterns()
        {
            return new Dictionary<string, ResponsePattern>();
        }
    }
}
