/*
 * String tests the framework lacks on .NET Framework: Contains with a comparison. A null text or
 * value never matches.
 */
using System;

namespace Annotations
{
    public static class StringMatcher
    {
        public static bool Contains(string texto, string valor, StringComparison comparacion)
            => texto != null && valor != null && texto.IndexOf(valor, comparacion) >= 0;
    }
}
