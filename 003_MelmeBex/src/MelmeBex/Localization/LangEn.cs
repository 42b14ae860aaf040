/*
 * English interface texts looked up by Lang. The texts themselves are not in the repository, so the
 * table is empty and Lang.Get answers with the bracketed key.
 */
using System.Collections.Generic;

namespace MelmeBex.Localization;

public static class LangEn
{
    public static Dictionary<string, string> Strings { get; } = new();
}
