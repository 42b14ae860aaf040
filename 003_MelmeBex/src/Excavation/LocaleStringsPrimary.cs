/*
 * Supplies one language's user-interface texts as a table of fifty-five key and text pairs, every
 * one of them fetched from StringTable accessors while the static field is initialised.
 * LocaleResolver.GetLocaleStrings hands this table out when the requested code equals
 * StringTable.DecodedString403. LocaleResolver.Localize reads it first, then tries StringTableTwo
 * and then the bare key for anything absent. The key accessors match those of
 * LocaleStringsSecondary and LocaleStringsTertiary one for one and in the same order, so the three
 * tables cover the same key set and differ only in their texts.
 */
using System.Collections.Generic;
using App.Resources;

namespace Excavation
{
    /// <summary>
    /// Holds no state besides Strings, and being internal it is reached from other assemblies only
    /// through LocaleResolver's IReadOnlyDictionary view.
    /// </summary>
    internal static class LocaleStringsPrimary
    {
        /// <summary>
        /// Entries are set with indexer assignments rather than Add, so a repeated key would
        /// silently overwrite the earlier entry instead of throwing. The default string comparer
        /// makes lookups ordinal and case-sensitive. Readonly fixes only the reference; entries can
        /// still be changed, and any change is seen by every later lookup. The GetString1518 slot
        /// takes DecodedString409, the same accessor LocaleResolver compares against to choose
        /// StringTableOne. A key that only this table lacks is answered from StringTableTwo, or by
        /// the key itself.
        /// </summary>
        public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            [StringTable.GetString1508()] = StringTable.ResourceString2015(),
            [StringTable.GetString1510()] = StringTable.ResourceString2016(),
            [StringTable.GetString1511()] = StringTable.ResourceString2017(),
            [StringTable.GetString1512()] = StringTable.ResourceString2018(),
            [StringTable.GetString1513()] = StringTable.ResourceString2019(),
            [StringTable.GetString1516()] = StringTable.LookupString1858(),
            [StringTable.GetString1515()] = StringTable.ResourceString2020(),
            [StringTable.GetString1514()] = StringTable.LookupString1761(),
            [StringTable.GetString1517()] = StringTable.LookupString1762(),
            [StringTable.GetString1518()] = StringTable.DecodedString409(),
            [StringTable.GetString1519()] = StringTable.LookupString1764(),
            [StringTable.GetString1540()] = StringTable.ResourceString2021(),
            [StringTable.GetString1545()] = StringTable.ResourceString2022(),
            [StringTable.GetString1548()] = StringTable.ResourceString2023(),
            [StringTable.GetString1558()] = StringTable.ResourceString2024(),
            [StringTable.GetString1564()] = StringTable.ResourceString2025(),
            [StringTable.GetString1570()] = StringTable.ResourceString2026(),
            [StringTable.GetString1541()] = StringTable.ResourceString2027(),
            [StringTable.GetString1542()] = StringTable.ResourceString2028(),
            [StringTable.GetString1543()] = StringTable.ResourceString2029(),
            [StringTable.GetString1544()] = StringTable.ResourceString2030(),
            [StringTable.GetString1546()] = StringTable.ResourceString2031(),
            [StringTable.GetString1547()] = StringTable.ResourceString2032(),
            [StringTable.LookupString1647()] = StringTable.ResourceString2033(),
            [StringTable.LookupString1649()] = StringTable.ResourceString2034(),
            [StringTable.LookupString1651()] = StringTable.ResourceString2035(),
            [StringTable.LookupString1653()] = StringTable.ResourceString2036(),
            [StringTable.LookupString1655()] = StringTable.ResourceString2037(),
            [StringTable.LookupString1657()] = StringTable.ResourceString2038(),
            [StringTable.LookupString1659()] = StringTable.ResourceString2039(),
            [StringTable.LookupString1661()] = StringTable.ResourceString2040(),
            [StringTable.LookupString1663()] = StringTable.ResourceString2041(),
            [StringTable.LookupString1665()] = StringTable.ResourceString2042(),
            [StringTable.LookupString1667()] = StringTable.ResourceString2043(),
            [StringTable.LookupString1669()] = StringTable.ResourceString2044(),
            [StringTable.GetString1553()] = StringTable.ResourceString2045(),
            [StringTable.GetString1555()] = StringTable.ResourceString2046(),
            [StringTable.GetString1557()] = StringTable.ResourceString2047(),
            [StringTable.GetString1549()] = StringTable.ResourceString2048(),
            [StringTable.GetString1559()] = StringTable.ResourceString2049(),
            [StringTable.GetString1561()] = StringTable.ResourceString2050(),
            [StringTable.GetString1562()] = StringTable.ResourceString2051(),
            [StringTable.GetString1563()] = StringTable.ResourceString2052(),
            [StringTable.GetString1560()] = StringTable.ResourceString2053(),
            [StringTable.LookupString1680()] = StringTable.LookupString1793(),
            [StringTable.GetString1566()] = StringTable.ResourceString2054(),
            [StringTable.GetString1565()] = StringTable.ResourceString2055(),
            [StringTable.GetString1567()] = StringTable.ResourceString2056(),
            [StringTable.GetString1568()] = StringTable.ResourceString2057(),
            [StringTable.GetString1569()] = StringTable.ResourceString2058(),
            [StringTable.LookupString1687()] = StringTable.ResourceString2059(),
            [StringTable.GetString1571()] = StringTable.ResourceString2060(),
            [StringTable.GetString1572()] = StringTable.ResourceString2061(),
            [StringTable.GetString1520()] = StringTable.ResourceString2062(),
            [StringTable.LookupString1692()] = StringTable.ResourceString2063()
        };
    }
}
