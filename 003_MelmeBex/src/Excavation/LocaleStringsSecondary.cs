/*
 * Provides a further per-language table with the same fifty-five keys, in the same order, as
 * LocaleStringsPrimary. Each key is paired with a text from the contiguous accessors
 * ResourceString2064 through ResourceString2118. LocaleResolver returns it when the requested code
 * equals StringTable.GetString411. That is the last explicit arm before the StringTableTwo
 * default, so this table is chosen only if no earlier code matches first. Lookups that miss here
 * go on to StringTableTwo and then return the key unchanged.
 */
using System.Collections.Generic;
using App.Resources;

namespace Excavation
{
    /// <summary>
    /// Static with a single field, so the whole table exists once per process and is shared by
    /// every caller.
    /// </summary>
    internal static class LocaleStringsSecondary
    {
        /// <summary>
        /// All the accessors on both sides run once, when the type is initialised. If any of them
        /// throws, the runtime reports a TypeInitializationException, and every later access to
        /// this class fails the same way. Entries are set through the indexer, so a duplicate key
        /// string would quietly replace the earlier pair rather than raise an error, leaving fewer
        /// than fifty-five entries. Adding a key here without adding it to the sibling tables means
        /// other languages fall back to StringTableTwo or show the raw key.
        /// </summary>
        public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            [StringTable.GetString1508()] = StringTable.ResourceString2064(),
            [StringTable.GetString1510()] = StringTable.ResourceString2065(),
            [StringTable.GetString1511()] = StringTable.ResourceString2066(),
            [StringTable.GetString1512()] = StringTable.ResourceString2067(),
            [StringTable.GetString1513()] = StringTable.ResourceString2068(),
            [StringTable.GetString1516()] = StringTable.ResourceString2069(),
            [StringTable.GetString1515()] = StringTable.ResourceString2070(),
            [StringTable.GetString1514()] = StringTable.ResourceString2071(),
            [StringTable.GetString1517()] = StringTable.ResourceString2072(),
            [StringTable.GetString1518()] = StringTable.ResourceString2073(),
            [StringTable.GetString1519()] = StringTable.ResourceString2074(),
            [StringTable.GetString1540()] = StringTable.ResourceString2075(),
            [StringTable.GetString1545()] = StringTable.ResourceString2076(),
            [StringTable.GetString1548()] = StringTable.ResourceString2077(),
            [StringTable.GetString1558()] = StringTable.ResourceString2078(),
            [StringTable.GetString1564()] = StringTable.ResourceString2079(),
            [StringTable.GetString1570()] = StringTable.ResourceString2080(),
            [StringTable.GetString1541()] = StringTable.ResourceString2081(),
            [StringTable.GetString1542()] = StringTable.ResourceString2082(),
            [StringTable.GetString1543()] = StringTable.ResourceString2083(),
            [StringTable.GetString1544()] = StringTable.ResourceString2084(),
            [StringTable.GetString1546()] = StringTable.ResourceString2085(),
            [StringTable.GetString1547()] = StringTable.ResourceString2086(),
            [StringTable.LookupString1647()] = StringTable.ResourceString2087(),
            [StringTable.LookupString1649()] = StringTable.ResourceString2088(),
            [StringTable.LookupString1651()] = StringTable.ResourceString2089(),
            [StringTable.LookupString1653()] = StringTable.ResourceString2090(),
            [StringTable.LookupString1655()] = StringTable.ResourceString2091(),
            [StringTable.LookupString1657()] = StringTable.ResourceString2092(),
            [StringTable.LookupString1659()] = StringTable.ResourceString2093(),
            [StringTable.LookupString1661()] = StringTable.ResourceString2094(),
            [StringTable.LookupString1663()] = StringTable.ResourceString2095(),
            [StringTable.LookupString1665()] = StringTable.ResourceString2096(),
            [StringTable.LookupString1667()] = StringTable.ResourceString2097(),
            [StringTable.LookupString1669()] = StringTable.ResourceString2098(),
            [StringTable.GetString1553()] = StringTable.ResourceString2099(),
            [StringTable.GetString1555()] = StringTable.ResourceString2100(),
            [StringTable.GetString1557()] = StringTable.ResourceString2101(),
            [StringTable.GetString1549()] = StringTable.ResourceString2102(),
            [StringTable.GetString1559()] = StringTable.ResourceString2103(),
            [StringTable.GetString1561()] = StringTable.ResourceString2104(),
            [StringTable.GetString1562()] = StringTable.ResourceString2105(),
            [StringTable.GetString1563()] = StringTable.ResourceString2106(),
            [StringTable.GetString1560()] = StringTable.ResourceString2107(),
            [StringTable.LookupString1680()] = StringTable.ResourceString2108(),
            [StringTable.GetString1566()] = StringTable.ResourceString2109(),
            [StringTable.GetString1565()] = StringTable.ResourceString2110(),
            [StringTable.GetString1567()] = StringTable.ResourceString2111(),
            [StringTable.GetString1568()] = StringTable.ResourceString2112(),
            [StringTable.GetString1569()] = StringTable.ResourceString2113(),
            [StringTable.LookupString1687()] = StringTable.ResourceString2114(),
            [StringTable.GetString1571()] = StringTable.ResourceString2115(),
            [StringTable.GetString1572()] = StringTable.ResourceString2116(),
            [StringTable.GetString1520()] = StringTable.ResourceString2117(),
            [StringTable.LookupString1692()] = StringTable.ResourceString2118()
        };
    }
}
