/*
 * Provides another language's table, keyed by the same fifty-five StringTable accessors as
 * LocaleStringsPrimary and LocaleStringsSecondary, in the same order. Its texts come mostly from
 * ResourceString2119 through ResourceString2170. DecodedString359, LookupString1946 and
 * LookupString1948 fill the GetString1518, GetString1561 and GetString1563 slots. LocaleResolver
 * selects it when the requested code equals StringTable.GetString417, an arm checked just before
 * the GetString411 arm. Misses fall through to StringTableTwo and then to the key itself.
 */
using System.Collections.Generic;
using App.Resources;

namespace Excavation
{
    /// <summary>
    /// Internal, so other assemblies cannot name it; it has no behaviour of its own beyond exposing
    /// Strings.
    /// </summary>
    internal static class LocaleStringsTertiary
    {
        /// <summary>
        /// The table is filled once when the type initialises and is shared afterwards. Because the
        /// initializer uses indexer assignment, two accessors yielding the same key string would
        /// leave one entry holding the later text, not an exception. Lookups use the default
        /// ordinal, case-sensitive comparer, so a key differing only in letter case misses and
        /// falls back. The field is readonly but the dictionary is not, so entries added or changed
        /// at run time affect every later call to LocaleResolver.Localize for this language.
        /// </summary>
        public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            [StringTable.GetString1508()] = StringTable.ResourceString2119(),
            [StringTable.GetString1510()] = StringTable.ResourceString2120(),
            [StringTable.GetString1511()] = StringTable.ResourceString2121(),
            [StringTable.GetString1512()] = StringTable.ResourceString2122(),
            [StringTable.GetString1513()] = StringTable.ResourceString2123(),
            [StringTable.GetString1516()] = StringTable.ResourceString2124(),
            [StringTable.GetString1515()] = StringTable.ResourceString2125(),
            [StringTable.GetString1514()] = StringTable.ResourceString2126(),
            [StringTable.GetString1517()] = StringTable.ResourceString2127(),
            [StringTable.GetString1518()] = StringTable.DecodedString359(),
            [StringTable.GetString1519()] = StringTable.ResourceString2128(),
            [StringTable.GetString1540()] = StringTable.ResourceString2129(),
            [StringTable.GetString1545()] = StringTable.ResourceString2130(),
            [StringTable.GetString1548()] = StringTable.ResourceString2131(),
            [StringTable.GetString1558()] = StringTable.ResourceString2132(),
            [StringTable.GetString1564()] = StringTable.ResourceString2133(),
            [StringTable.GetString1570()] = StringTable.ResourceString2134(),
            [StringTable.GetString1541()] = StringTable.ResourceString2135(),
            [StringTable.GetString1542()] = StringTable.ResourceString2136(),
            [StringTable.GetString1543()] = StringTable.ResourceString2137(),
            [StringTable.GetString1544()] = StringTable.ResourceString2138(),
            [StringTable.GetString1546()] = StringTable.ResourceString2139(),
            [StringTable.GetString1547()] = StringTable.ResourceString2140(),
            [StringTable.LookupString1647()] = StringTable.ResourceString2141(),
            [StringTable.LookupString1649()] = StringTable.ResourceString2142(),
            [StringTable.LookupString1651()] = StringTable.ResourceString2143(),
            [StringTable.LookupString1653()] = StringTable.ResourceString2144(),
            [StringTable.LookupString1655()] = StringTable.ResourceString2145(),
            [StringTable.LookupString1657()] = StringTable.ResourceString2146(),
            [StringTable.LookupString1659()] = StringTable.ResourceString2147(),
            [StringTable.LookupString1661()] = StringTable.ResourceString2148(),
            [StringTable.LookupString1663()] = StringTable.ResourceString2149(),
            [StringTable.LookupString1665()] = StringTable.ResourceString2150(),
            [StringTable.LookupString1667()] = StringTable.ResourceString2151(),
            [StringTable.LookupString1669()] = StringTable.ResourceString2152(),
            [StringTable.GetString1553()] = StringTable.ResourceString2153(),
            [StringTable.GetString1555()] = StringTable.ResourceString2154(),
            [StringTable.GetString1557()] = StringTable.ResourceString2155(),
            [StringTable.GetString1549()] = StringTable.ResourceString2156(),
            [StringTable.GetString1559()] = StringTable.ResourceString2157(),
            [StringTable.GetString1561()] = StringTable.LookupString1946(),
            [StringTable.GetString1562()] = StringTable.ResourceString2158(),
            [StringTable.GetString1563()] = StringTable.LookupString1948(),
            [StringTable.GetString1560()] = StringTable.ResourceString2159(),
            [StringTable.LookupString1680()] = StringTable.ResourceString2160(),
            [StringTable.GetString1566()] = StringTable.ResourceString2161(),
            [StringTable.GetString1565()] = StringTable.ResourceString2162(),
            [StringTable.GetString1567()] = StringTable.ResourceString2163(),
            [StringTable.GetString1568()] = StringTable.ResourceString2164(),
            [StringTable.GetString1569()] = StringTable.ResourceString2165(),
            [StringTable.LookupString1687()] = StringTable.ResourceString2166(),
            [StringTable.GetString1571()] = StringTable.ResourceString2167(),
            [StringTable.GetString1572()] = StringTable.ResourceString2168(),
            [StringTable.GetString1520()] = StringTable.ResourceString2169(),
            [StringTable.LookupString1692()] = StringTable.ResourceString2170()
        };
    }
}
