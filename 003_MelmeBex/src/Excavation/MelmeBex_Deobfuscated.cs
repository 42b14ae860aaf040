/*
 * Builds seven separate string-to-string maps, and each is filled once during type initialization.
 * Every entry pairs a StringTable call that yields the key with a StringTable call that yields the
 * wording. StringTableOne, StringTableFour, StringTableFive, StringTableSix and StringTableSeven
 * hold the same 55 keys. StringTableTwo and StringTableThree hold those 55 plus 14 more,
 * GetString1573 and GetString1521 through GetString1533, for 69 entries each. No table reads
 * another, and nothing here chooses between them: a caller picks one class and looks wording up by
 * key. Keys come from calls rather than literals, so an entry lines up across tables only when the
 * key call returns ordinally equal text each time it runs.
 */
using App.Resources;
using System.Collections.Generic;
namespace Excavation
{
	/// <summary>
	/// The class is static, so it has no instances, and its only state is Strings. There is no
	/// static constructor, so the runtime may build the map at any point up to the first read of
	/// that field. If any StringTable call in the initializer throws, the runtime reports a
	/// TypeInitializationException. After that, every later use of StringTableOne fails the same
	/// way for the rest of the application domain. Each of the other six classes is initialized on
	/// its own and is unaffected.
	/// </summary>
	internal static class StringTableOne
	{
		/// <summary>
		/// Each bracketed line is an index initializer, so it calls the dictionary's indexer setter
		/// rather than Add. For each entry, top to bottom, the key call runs first and then the
		/// value call. A key that repeats within one initializer therefore overwrites the earlier
		/// wording without any error. The 55 lines here give 55 entries only while all 55 key calls
		/// return distinct text. A null key makes the setter throw ArgumentNullException, which
		/// ends up as the type-initialization failure. Lines such as GetString1516 placed before
		/// GetString1515 have no effect on lookups.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.LookupString1624(),
			[StringTable.GetString1510()] = StringTable.LookupString1625(),
			[StringTable.GetString1511()] = StringTable.LookupString1626(),
			[StringTable.GetString1512()] = StringTable.LookupString1627(),
			[StringTable.GetString1513()] = StringTable.LookupString1628(),
			[StringTable.GetString1516()] = StringTable.LookupString1629(),
			[StringTable.GetString1515()] = StringTable.LookupString1630(),
			[StringTable.GetString1514()] = StringTable.LookupString1631(),
			[StringTable.GetString1517()] = StringTable.LookupString1632(),
			[StringTable.GetString1518()] = StringTable.LookupString1633(),
			[StringTable.GetString1519()] = StringTable.LookupString1634(),
			[StringTable.GetString1540()] = StringTable.LookupString1635(),
			[StringTable.GetString1545()] = StringTable.LookupString1636(),
			[StringTable.GetString1548()] = StringTable.LookupString1637(),
			[StringTable.GetString1558()] = StringTable.LookupString1638(),
			[StringTable.GetString1564()] = StringTable.LookupString1639(),
			[StringTable.GetString1570()] = StringTable.LookupString1640(),
			[StringTable.GetString1541()] = StringTable.LookupString1641(),
			[StringTable.GetString1542()] = StringTable.LookupString1642(),
			[StringTable.GetString1543()] = StringTable.LookupString1643(),
			[StringTable.GetString1544()] = StringTable.LookupString1644(),
			[StringTable.GetString1546()] = StringTable.LookupString1645(),
			[StringTable.GetString1547()] = StringTable.LookupString1646(),
			[StringTable.LookupString1647()] = StringTable.LookupString1648(),
			[StringTable.LookupString1649()] = StringTable.LookupString1650(),
			[StringTable.LookupString1651()] = StringTable.LookupString1652(),
			[StringTable.LookupString1653()] = StringTable.LookupString1654(),
			[StringTable.LookupString1655()] = StringTable.LookupString1656(),
			[StringTable.LookupString1657()] = StringTable.LookupString1658(),
			[StringTable.LookupString1659()] = StringTable.LookupString1660(),
			[StringTable.LookupString1661()] = StringTable.LookupString1662(),
			[StringTable.LookupString1663()] = StringTable.LookupString1664(),
			[StringTable.LookupString1665()] = StringTable.LookupString1666(),
			[StringTable.LookupString1667()] = StringTable.LookupString1668(),
			[StringTable.LookupString1669()] = StringTable.LookupString1670(),
			[StringTable.GetString1553()] = StringTable.LookupString1671(),
			[StringTable.GetString1555()] = StringTable.LookupString1672(),
			[StringTable.GetString1557()] = StringTable.LookupString1673(),
			[StringTable.GetString1549()] = StringTable.LookupString1674(),
			[StringTable.GetString1559()] = StringTable.LookupString1675(),
			[StringTable.GetString1561()] = StringTable.LookupString1676(),
			[StringTable.GetString1562()] = StringTable.LookupString1677(),
			[StringTable.GetString1563()] = StringTable.LookupString1678(),
			[StringTable.GetString1560()] = StringTable.LookupString1679(),
			[StringTable.LookupString1680()] = StringTable.LookupString1681(),
			[StringTable.GetString1566()] = StringTable.LookupString1682(),
			[StringTable.GetString1565()] = StringTable.LookupString1683(),
			[StringTable.GetString1567()] = StringTable.LookupString1684(),
			[StringTable.GetString1568()] = StringTable.LookupString1685(),
			[StringTable.GetString1569()] = StringTable.LookupString1686(),
			[StringTable.LookupString1687()] = StringTable.LookupString1688(),
			[StringTable.GetString1571()] = StringTable.LookupString1689(),
			[StringTable.GetString1572()] = StringTable.LookupString1690(),
			[StringTable.GetString1520()] = StringTable.LookupString1691(),
			[StringTable.LookupString1692()] = StringTable.LookupString1693()
		};
	}
	/// <summary>
	/// Holds 69 entries. These are the 55 keys of StringTableOne, plus GetString1573 placed after
	/// GetString1518, plus GetString1521 through GetString1533 added after the LookupString1692
	/// line. Only this table and StringTableThree answer those 14 keys. Reading any of them from
	/// one of the other five tables hits the absent-key behaviour of the indexer. The first 56
	/// lines follow the same key order as StringTableThree, so the two tables can be compared line
	/// by line.
	/// </summary>
	internal static class StringTableTwo
	{
		/// <summary>
		/// Some keys share one value call within this table. GetString1522 and GetString1525 both
		/// take GetString1576. GetString1526 reuses LookupString1698 from GetString1516,
		/// GetString1527 reuses LookupString1734 from GetString1561, and GetString1528 reuses
		/// LookupString1750 from GetString1523. Each pair shows the same wording. To give one key
		/// of a pair its own text, point that key at a different call; editing the shared call
		/// changes both keys.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.LookupString1694(),
			[StringTable.GetString1510()] = StringTable.GetCachedString946(),
			[StringTable.GetString1511()] = StringTable.LookupString1695(),
			[StringTable.GetString1512()] = StringTable.LookupString1696(),
			[StringTable.GetString1513()] = StringTable.LookupString1697(),
			[StringTable.GetString1516()] = StringTable.LookupString1698(),
			[StringTable.GetString1515()] = StringTable.LookupString1699(),
			[StringTable.GetString1514()] = StringTable.LookupString1700(),
			[StringTable.GetString1517()] = StringTable.LookupString1701(),
			[StringTable.GetString1518()] = StringTable.LookupString1702(),
			[StringTable.GetString1573()] = StringTable.LookupString1703(),
			[StringTable.GetString1519()] = StringTable.LookupString1704(),
			[StringTable.GetString1540()] = StringTable.LookupString1705(),
			[StringTable.GetString1545()] = StringTable.LookupString1706(),
			[StringTable.GetString1548()] = StringTable.LookupString1707(),
			[StringTable.GetString1558()] = StringTable.LookupString1708(),
			[StringTable.GetString1564()] = StringTable.LookupString1709(),
			[StringTable.GetString1570()] = StringTable.LookupString1710(),
			[StringTable.GetString1541()] = StringTable.LookupString1711(),
			[StringTable.GetString1542()] = StringTable.LookupString1712(),
			[StringTable.GetString1543()] = StringTable.LookupString1713(),
			[StringTable.GetString1544()] = StringTable.LookupString1714(),
			[StringTable.GetString1546()] = StringTable.LookupString1715(),
			[StringTable.GetString1547()] = StringTable.LookupString1716(),
			[StringTable.LookupString1647()] = StringTable.LookupString1717(),
			[StringTable.LookupString1649()] = StringTable.LookupString1718(),
			[StringTable.LookupString1651()] = StringTable.LookupString1719(),
			[StringTable.LookupString1653()] = StringTable.LookupString1720(),
			[StringTable.LookupString1655()] = StringTable.LookupString1721(),
			[StringTable.LookupString1657()] = StringTable.LookupString1722(),
			[StringTable.LookupString1659()] = StringTable.LookupString1723(),
			[StringTable.LookupString1661()] = StringTable.LookupString1724(),
			[StringTable.LookupString1663()] = StringTable.LookupString1725(),
			[StringTable.LookupString1665()] = StringTable.LookupString1726(),
			[StringTable.LookupString1667()] = StringTable.LookupString1727(),
			[StringTable.LookupString1669()] = StringTable.LookupString1728(),
			[StringTable.GetString1553()] = StringTable.LookupString1729(),
			[StringTable.GetString1555()] = StringTable.LookupString1730(),
			[StringTable.GetString1557()] = StringTable.LookupString1731(),
			[StringTable.GetString1549()] = StringTable.LookupString1732(),
			[StringTable.GetString1559()] = StringTable.LookupString1733(),
			[StringTable.GetString1561()] = StringTable.LookupString1734(),
			[StringTable.GetString1562()] = StringTable.LookupString1735(),
			[StringTable.GetString1563()] = StringTable.LookupString1736(),
			[StringTable.GetString1560()] = StringTable.LookupString1737(),
			[StringTable.LookupString1680()] = StringTable.LookupString1738(),
			[StringTable.GetString1566()] = StringTable.LookupString1739(),
			[StringTable.GetString1565()] = StringTable.LookupString1740(),
			[StringTable.GetString1567()] = StringTable.LookupString1741(),
			[StringTable.GetString1568()] = StringTable.LookupString1742(),
			[StringTable.GetString1569()] = StringTable.LookupString1743(),
			[StringTable.LookupString1687()] = StringTable.LookupString1744(),
			[StringTable.GetString1571()] = StringTable.LookupString1745(),
			[StringTable.GetString1572()] = StringTable.LookupString1746(),
			[StringTable.GetString1520()] = StringTable.LookupString1747(),
			[StringTable.LookupString1692()] = StringTable.LookupString1748(),
			[StringTable.GetString1521()] = StringTable.LookupString1749(),
			[StringTable.GetString1522()] = StringTable.GetString1576(),
			[StringTable.GetString1523()] = StringTable.LookupString1750(),
			[StringTable.GetString1524()] = StringTable.LookupString1751(),
			[StringTable.GetString1525()] = StringTable.GetString1576(),
			[StringTable.GetString1526()] = StringTable.LookupString1698(),
			[StringTable.GetString1527()] = StringTable.LookupString1734(),
			[StringTable.GetString1528()] = StringTable.LookupString1750(),
			[StringTable.GetString1529()] = StringTable.LookupString1752(),
			[StringTable.GetString1530()] = StringTable.LookupString1753(),
			[StringTable.GetString1531()] = StringTable.LookupString1754(),
			[StringTable.GetString1532()] = StringTable.LookupString1755(),
			[StringTable.GetString1533()] = StringTable.LookupString1756()
		};
	}
	/// <summary>
	/// Matches StringTableTwo key for key with 69 entries, and repeats its sharing pattern using
	/// different calls. GetString1522 and GetString1525 both take GetString1576. GetString1526
	/// shares DecodedString132 with GetString1516, GetString1527 shares GetString1584 with
	/// GetString1561, and GetString1528 shares GetString1582 with GetString1523. A key added to
	/// only one of these two 69-key tables can be answered only by that table.
	/// </summary>
	internal static class StringTableThree
	{
		/// <summary>
		/// The map uses the default comparer for string, so lookups are ordinal and case-sensitive:
		/// a key that differs only in letter case finds nothing. Reading an absent key through the
		/// indexer throws KeyNotFoundException, while TryGetValue returns false and sets its out
		/// value to null. Each value is the string its call returned while the table was built.
		/// Strings are immutable and nothing here runs the calls again, so later changes behind
		/// StringTable do not reach a table that is already built.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.GetString1479(),
			[StringTable.GetString1510()] = StringTable.LookupString1622(),
			[StringTable.GetString1511()] = StringTable.LookupString1757(),
			[StringTable.GetString1512()] = StringTable.LookupString1758(),
			[StringTable.GetString1513()] = StringTable.LookupString1759(),
			[StringTable.GetString1516()] = StringTable.DecodedString132(),
			[StringTable.GetString1515()] = StringTable.LookupString1760(),
			[StringTable.GetString1514()] = StringTable.LookupString1761(),
			[StringTable.GetString1517()] = StringTable.LookupString1762(),
			[StringTable.GetString1518()] = StringTable.DecodedString409(),
			[StringTable.GetString1573()] = StringTable.LookupString1763(),
			[StringTable.GetString1519()] = StringTable.LookupString1764(),
			[StringTable.GetString1540()] = StringTable.LookupString1765(),
			[StringTable.GetString1545()] = StringTable.LookupString1766(),
			[StringTable.GetString1548()] = StringTable.LookupString1767(),
			[StringTable.GetString1558()] = StringTable.LookupString1768(),
			[StringTable.GetString1564()] = StringTable.LookupString1769(),
			[StringTable.GetString1570()] = StringTable.LookupString1770(),
			[StringTable.GetString1541()] = StringTable.LookupString1771(),
			[StringTable.GetString1542()] = StringTable.LookupString1772(),
			[StringTable.GetString1543()] = StringTable.LookupString1773(),
			[StringTable.GetString1544()] = StringTable.LookupString1774(),
			[StringTable.GetString1546()] = StringTable.LookupString1775(),
			[StringTable.GetString1547()] = StringTable.LookupString1776(),
			[StringTable.LookupString1647()] = StringTable.LookupString1777(),
			[StringTable.LookupString1649()] = StringTable.GetString793(),
			[StringTable.LookupString1651()] = StringTable.LookupString1778(),
			[StringTable.LookupString1653()] = StringTable.LookupString1779(),
			[StringTable.LookupString1655()] = StringTable.LookupString1780(),
			[StringTable.LookupString1657()] = StringTable.GetString798(),
			[StringTable.LookupString1659()] = StringTable.LookupString1781(),
			[StringTable.LookupString1661()] = StringTable.LookupString1782(),
			[StringTable.LookupString1663()] = StringTable.LookupString1783(),
			[StringTable.LookupString1665()] = StringTable.LookupString1784(),
			[StringTable.LookupString1667()] = StringTable.LookupString1785(),
			[StringTable.LookupString1669()] = StringTable.LookupString1786(),
			[StringTable.GetString1553()] = StringTable.LookupString1787(),
			[StringTable.GetString1555()] = StringTable.LookupString1788(),
			[StringTable.GetString1557()] = StringTable.LookupString1789(),
			[StringTable.GetString1549()] = StringTable.LookupString1790(),
			[StringTable.GetString1559()] = StringTable.LookupString1791(),
			[StringTable.GetString1561()] = StringTable.GetString1584(),
			[StringTable.GetString1562()] = StringTable.LookupString1792(),
			[StringTable.GetString1563()] = StringTable.DecodedString116(),
			[StringTable.GetString1560()] = StringTable.DecodedString148(),
			[StringTable.LookupString1680()] = StringTable.LookupString1793(),
			[StringTable.GetString1566()] = StringTable.LookupString1794(),
			[StringTable.GetString1565()] = StringTable.LookupString1795(),
			[StringTable.GetString1567()] = StringTable.LookupString1796(),
			[StringTable.GetString1568()] = StringTable.LookupString1797(),
			[StringTable.GetString1569()] = StringTable.LookupString1798(),
			[StringTable.LookupString1687()] = StringTable.LookupString1799(),
			[StringTable.GetString1571()] = StringTable.LookupString1800(),
			[StringTable.GetString1572()] = StringTable.LookupString1801(),
			[StringTable.GetString1520()] = StringTable.LookupString1802(),
			[StringTable.LookupString1692()] = StringTable.LookupString1803(),
			[StringTable.GetString1521()] = StringTable.GetCachedString1008(),
			[StringTable.GetString1522()] = StringTable.GetString1576(),
			[StringTable.GetString1523()] = StringTable.GetString1582(),
			[StringTable.GetString1524()] = StringTable.GetString1583(),
			[StringTable.GetString1525()] = StringTable.GetString1576(),
			[StringTable.GetString1526()] = StringTable.DecodedString132(),
			[StringTable.GetString1527()] = StringTable.GetString1584(),
			[StringTable.GetString1528()] = StringTable.GetString1582(),
			[StringTable.GetString1529()] = StringTable.GetString1585(),
			[StringTable.GetString1530()] = StringTable.GetString1586(),
			[StringTable.GetString1531()] = StringTable.LookupString1804(),
			[StringTable.GetString1532()] = StringTable.GetString1588(),
			[StringTable.GetString1533()] = StringTable.GetString1589()
		};
	}
	/// <summary>
	/// Holds the same 55 keys as StringTableOne, so GetString1573 and GetString1521 through
	/// GetString1533 have no entry here. Seven of its values repeat the exact calls StringTableTwo
	/// uses for the same keys: LookupString1698, LookupString1701, LookupString1710,
	/// LookupString1717, LookupString1718, LookupString1722 and LookupString1744. For example,
	/// GetString1516 maps to LookupString1698 and LookupString1687 maps to LookupString1744 in both
	/// tables. Those seven entries therefore read the same in both tables, and changing one of
	/// those calls changes both tables.
	/// </summary>
	internal static class StringTableFour
	{
		/// <summary>
		/// readonly fixes only the reference. Any code that can see this internal class can still
		/// add, replace or remove entries through Strings, and every later reader of
		/// StringTableFour sees those writes. Dictionary supports many readers at once only while
		/// no thread modifies it, so a write made while other threads read the table needs outside
		/// coordination. The runtime finishes the initializer before any thread can read the field,
		/// so every read after initialization sees all 55 entries.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.LookupString1805(),
			[StringTable.GetString1510()] = StringTable.LookupString1806(),
			[StringTable.GetString1511()] = StringTable.LookupString1807(),
			[StringTable.GetString1512()] = StringTable.LookupString1808(),
			[StringTable.GetString1513()] = StringTable.LookupString1809(),
			[StringTable.GetString1516()] = StringTable.LookupString1698(),
			[StringTable.GetString1515()] = StringTable.LookupString1810(),
			[StringTable.GetString1514()] = StringTable.LookupString1811(),
			[StringTable.GetString1517()] = StringTable.LookupString1701(),
			[StringTable.GetString1518()] = StringTable.LookupString1812(),
			[StringTable.GetString1519()] = StringTable.LookupString1813(),
			[StringTable.GetString1540()] = StringTable.LookupString1814(),
			[StringTable.GetString1545()] = StringTable.LookupString1815(),
			[StringTable.GetString1548()] = StringTable.LookupString1816(),
			[StringTable.GetString1558()] = StringTable.LookupString1817(),
			[StringTable.GetString1564()] = StringTable.LookupString1818(),
			[StringTable.GetString1570()] = StringTable.LookupString1710(),
			[StringTable.GetString1541()] = StringTable.LookupString1819(),
			[StringTable.GetString1542()] = StringTable.LookupString1820(),
			[StringTable.GetString1543()] = StringTable.LookupString1821(),
			[StringTable.GetString1544()] = StringTable.LookupString1822(),
			[StringTable.GetString1546()] = StringTable.LookupString1823(),
			[StringTable.GetString1547()] = StringTable.LookupString1824(),
			[StringTable.LookupString1647()] = StringTable.LookupString1717(),
			[StringTable.LookupString1649()] = StringTable.LookupString1718(),
			[StringTable.LookupString1651()] = StringTable.LookupString1825(),
			[StringTable.LookupString1653()] = StringTable.LookupString1826(),
			[StringTable.LookupString1655()] = StringTable.LookupString1827(),
			[StringTable.LookupString1657()] = StringTable.LookupString1722(),
			[StringTable.LookupString1659()] = StringTable.LookupString1828(),
			[StringTable.LookupString1661()] = StringTable.LookupString1829(),
			[StringTable.LookupString1663()] = StringTable.LookupString1830(),
			[StringTable.LookupString1665()] = StringTable.LookupString1831(),
			[StringTable.LookupString1667()] = StringTable.LookupString1832(),
			[StringTable.LookupString1669()] = StringTable.LookupString1833(),
			[StringTable.GetString1553()] = StringTable.LookupString1834(),
			[StringTable.GetString1555()] = StringTable.LookupString1835(),
			[StringTable.GetString1557()] = StringTable.LookupString1836(),
			[StringTable.GetString1549()] = StringTable.LookupString1837(),
			[StringTable.GetString1559()] = StringTable.LookupString1838(),
			[StringTable.GetString1561()] = StringTable.LookupString1839(),
			[StringTable.GetString1562()] = StringTable.LookupString1840(),
			[StringTable.GetString1563()] = StringTable.LookupString1841(),
			[StringTable.GetString1560()] = StringTable.LookupString1842(),
			[StringTable.LookupString1680()] = StringTable.LookupString1843(),
			[StringTable.GetString1566()] = StringTable.LookupString1844(),
			[StringTable.GetString1565()] = StringTable.LookupString1845(),
			[StringTable.GetString1567()] = StringTable.LookupString1846(),
			[StringTable.GetString1568()] = StringTable.LookupString1847(),
			[StringTable.GetString1569()] = StringTable.LookupString1848(),
			[StringTable.LookupString1687()] = StringTable.LookupString1744(),
			[StringTable.GetString1571()] = StringTable.LookupString1849(),
			[StringTable.GetString1572()] = StringTable.LookupString1850(),
			[StringTable.GetString1520()] = StringTable.LookupString1851(),
			[StringTable.LookupString1692()] = StringTable.LookupString1852()
		};
	}
	/// <summary>
	/// Holds the 55-key set. All but one of its values come from LookupString1853 through
	/// LookupString1906, which no other table calls. Changing what those calls return therefore
	/// changes only this table's wording.
	/// </summary>
	internal static class StringTableFive
	{
		/// <summary>
		/// For example, StringTableFive.Strings[StringTable.GetString1508()] returns the string
		/// LookupString1853 produced when this table was built.
		/// StringTableFive.Strings[StringTable.LookupString1687()] returns what LookupString1799
		/// produced, the same call StringTableThree uses for that key.
		/// StringTableFive.Strings[StringTable.GetString1573()] throws KeyNotFoundException because
		/// this table has no such entry. StringTableTwo, by contrast, answers that key with the
		/// result of LookupString1703.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.LookupString1853(),
			[StringTable.GetString1510()] = StringTable.LookupString1854(),
			[StringTable.GetString1511()] = StringTable.LookupString1855(),
			[StringTable.GetString1512()] = StringTable.LookupString1856(),
			[StringTable.GetString1513()] = StringTable.LookupString1857(),
			[StringTable.GetString1516()] = StringTable.LookupString1858(),
			[StringTable.GetString1515()] = StringTable.LookupString1859(),
			[StringTable.GetString1514()] = StringTable.LookupString1860(),
			[StringTable.GetString1517()] = StringTable.LookupString1861(),
			[StringTable.GetString1518()] = StringTable.LookupString1862(),
			[StringTable.GetString1519()] = StringTable.LookupString1863(),
			[StringTable.GetString1540()] = StringTable.LookupString1864(),
			[StringTable.GetString1545()] = StringTable.LookupString1865(),
			[StringTable.GetString1548()] = StringTable.LookupString1866(),
			[StringTable.GetString1558()] = StringTable.LookupString1867(),
			[StringTable.GetString1564()] = StringTable.LookupString1868(),
			[StringTable.GetString1570()] = StringTable.LookupString1869(),
			[StringTable.GetString1541()] = StringTable.LookupString1870(),
			[StringTable.GetString1542()] = StringTable.LookupString1871(),
			[StringTable.GetString1543()] = StringTable.LookupString1872(),
			[StringTable.GetString1544()] = StringTable.LookupString1873(),
			[StringTable.GetString1546()] = StringTable.LookupString1874(),
			[StringTable.GetString1547()] = StringTable.LookupString1875(),
			[StringTable.LookupString1647()] = StringTable.LookupString1876(),
			[StringTable.LookupString1649()] = StringTable.LookupString1877(),
			[StringTable.LookupString1651()] = StringTable.LookupString1878(),
			[StringTable.LookupString1653()] = StringTable.LookupString1879(),
			[StringTable.LookupString1655()] = StringTable.LookupString1880(),
			[StringTable.LookupString1657()] = StringTable.LookupString1881(),
			[StringTable.LookupString1659()] = StringTable.LookupString1882(),
			[StringTable.LookupString1661()] = StringTable.LookupString1883(),
			[StringTable.LookupString1663()] = StringTable.LookupString1884(),
			[StringTable.LookupString1665()] = StringTable.LookupString1885(),
			[StringTable.LookupString1667()] = StringTable.LookupString1886(),
			[StringTable.LookupString1669()] = StringTable.LookupString1887(),
			[StringTable.GetString1553()] = StringTable.LookupString1888(),
			[StringTable.GetString1555()] = StringTable.LookupString1889(),
			[StringTable.GetString1557()] = StringTable.LookupString1890(),
			[StringTable.GetString1549()] = StringTable.LookupString1891(),
			[StringTable.GetString1559()] = StringTable.LookupString1892(),
			[StringTable.GetString1561()] = StringTable.LookupString1893(),
			[StringTable.GetString1562()] = StringTable.LookupString1894(),
			[StringTable.GetString1563()] = StringTable.LookupString1895(),
			[StringTable.GetString1560()] = StringTable.LookupString1896(),
			[StringTable.LookupString1680()] = StringTable.LookupString1897(),
			[StringTable.GetString1566()] = StringTable.LookupString1898(),
			[StringTable.GetString1565()] = StringTable.LookupString1899(),
			[StringTable.GetString1567()] = StringTable.LookupString1900(),
			[StringTable.GetString1568()] = StringTable.LookupString1901(),
			[StringTable.GetString1569()] = StringTable.LookupString1902(),
			[StringTable.LookupString1687()] = StringTable.LookupString1799(),
			[StringTable.GetString1571()] = StringTable.LookupString1903(),
			[StringTable.GetString1572()] = StringTable.LookupString1904(),
			[StringTable.GetString1520()] = StringTable.LookupString1905(),
			[StringTable.LookupString1692()] = StringTable.LookupString1906()
		};
	}
	/// <summary>
	/// Holds the 55-key set with values from LookupString1907 through LookupString1960, which no
	/// other table uses. The one exception is GetString1518, which takes DecodedString359 just as
	/// StringTableSeven does. This table is built on its own: reading StringTableSix.Strings does
	/// not build or touch the other six maps, and a failure in one of their initializers does not
	/// stop this one.
	/// </summary>
	internal static class StringTableSix
	{
		/// <summary>
		/// Building this table makes 110 StringTable calls, 55 for keys and 55 for values;
		/// StringTableTwo and StringTableThree make 138 each. The key calls are the same in every
		/// table. When all seven tables are built, each of the 55 shared key calls runs seven times
		/// and each of the 14 extra key calls runs twice. The maps match keys by content, not by
		/// object identity, so tables agree only while each key call returns equal text on every
		/// run. Any cost or side effect of a call is paid once for each table that uses it.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.LookupString1907(),
			[StringTable.GetString1510()] = StringTable.LookupString1908(),
			[StringTable.GetString1511()] = StringTable.LookupString1909(),
			[StringTable.GetString1512()] = StringTable.LookupString1910(),
			[StringTable.GetString1513()] = StringTable.LookupString1911(),
			[StringTable.GetString1516()] = StringTable.LookupString1912(),
			[StringTable.GetString1515()] = StringTable.LookupString1913(),
			[StringTable.GetString1514()] = StringTable.LookupString1914(),
			[StringTable.GetString1517()] = StringTable.LookupString1915(),
			[StringTable.GetString1518()] = StringTable.DecodedString359(),
			[StringTable.GetString1519()] = StringTable.LookupString1916(),
			[StringTable.GetString1540()] = StringTable.LookupString1917(),
			[StringTable.GetString1545()] = StringTable.LookupString1918(),
			[StringTable.GetString1548()] = StringTable.LookupString1919(),
			[StringTable.GetString1558()] = StringTable.LookupString1920(),
			[StringTable.GetString1564()] = StringTable.LookupString1921(),
			[StringTable.GetString1570()] = StringTable.LookupString1922(),
			[StringTable.GetString1541()] = StringTable.LookupString1923(),
			[StringTable.GetString1542()] = StringTable.LookupString1924(),
			[StringTable.GetString1543()] = StringTable.LookupString1925(),
			[StringTable.GetString1544()] = StringTable.LookupString1926(),
			[StringTable.GetString1546()] = StringTable.LookupString1927(),
			[StringTable.GetString1547()] = StringTable.LookupString1928(),
			[StringTable.LookupString1647()] = StringTable.LookupString1929(),
			[StringTable.LookupString1649()] = StringTable.LookupString1930(),
			[StringTable.LookupString1651()] = StringTable.LookupString1931(),
			[StringTable.LookupString1653()] = StringTable.LookupString1932(),
			[StringTable.LookupString1655()] = StringTable.LookupString1933(),
			[StringTable.LookupString1657()] = StringTable.LookupString1934(),
			[StringTable.LookupString1659()] = StringTable.LookupString1935(),
			[StringTable.LookupString1661()] = StringTable.LookupString1936(),
			[StringTable.LookupString1663()] = StringTable.LookupString1937(),
			[StringTable.LookupString1665()] = StringTable.LookupString1938(),
			[StringTable.LookupString1667()] = StringTable.LookupString1939(),
			[StringTable.LookupString1669()] = StringTable.LookupString1940(),
			[StringTable.GetString1553()] = StringTable.LookupString1941(),
			[StringTable.GetString1555()] = StringTable.LookupString1942(),
			[StringTable.GetString1557()] = StringTable.LookupString1943(),
			[StringTable.GetString1549()] = StringTable.LookupString1944(),
			[StringTable.GetString1559()] = StringTable.LookupString1945(),
			[StringTable.GetString1561()] = StringTable.LookupString1946(),
			[StringTable.GetString1562()] = StringTable.LookupString1947(),
			[StringTable.GetString1563()] = StringTable.LookupString1948(),
			[StringTable.GetString1560()] = StringTable.LookupString1949(),
			[StringTable.LookupString1680()] = StringTable.LookupString1950(),
			[StringTable.GetString1566()] = StringTable.LookupString1951(),
			[StringTable.GetString1565()] = StringTable.LookupString1952(),
			[StringTable.GetString1567()] = StringTable.LookupString1953(),
			[StringTable.GetString1568()] = StringTable.LookupString1954(),
			[StringTable.GetString1569()] = StringTable.LookupString1955(),
			[StringTable.LookupString1687()] = StringTable.LookupString1956(),
			[StringTable.GetString1571()] = StringTable.LookupString1957(),
			[StringTable.GetString1572()] = StringTable.LookupString1958(),
			[StringTable.GetString1520()] = StringTable.LookupString1959(),
			[StringTable.LookupString1692()] = StringTable.LookupString1960()
		};
	}
	/// <summary>
	/// Holds the 55-key set. Its values come from LookupString1961 through LookupString1987. From
	/// the LookupString1657 key onward they come from ResourceString1988 through
	/// ResourceString2014, and the dictionary stores both kinds alike. GetString1518 takes
	/// DecodedString359, the same call StringTableSix uses for that key, so the two entries share
	/// one source.
	/// </summary>
	internal static class StringTableSeven
	{
		/// <summary>
		/// Each table's initializer has to be extended by hand when a key is added. A table without
		/// the new line has no entry for that key. A line that repeats a key already present
		/// replaces the earlier wording instead of failing. After an edit, compare Strings.Count
		/// with the number of entry lines: 55 here, and 69 in StringTableTwo and StringTableThree.
		/// A lower count means some key collapsed into another.
		/// </summary>
		public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
		{
			[StringTable.GetString1508()] = StringTable.LookupString1961(),
			[StringTable.GetString1510()] = StringTable.LookupString1962(),
			[StringTable.GetString1511()] = StringTable.LookupString1963(),
			[StringTable.GetString1512()] = StringTable.LookupString1964(),
			[StringTable.GetString1513()] = StringTable.LookupString1965(),
			[StringTable.GetString1516()] = StringTable.LookupString1966(),
			[StringTable.GetString1515()] = StringTable.LookupString1967(),
			[StringTable.GetString1514()] = StringTable.LookupString1968(),
			[StringTable.GetString1517()] = StringTable.LookupString1969(),
			[StringTable.GetString1518()] = StringTable.DecodedString359(),
			[StringTable.GetString1519()] = StringTable.LookupString1970(),
			[StringTable.GetString1540()] = StringTable.LookupString1971(),
			[StringTable.GetString1545()] = StringTable.LookupString1972(),
			[StringTable.GetString1548()] = StringTable.LookupString1973(),
			[StringTable.GetString1558()] = StringTable.LookupString1974(),
			[StringTable.GetString1564()] = StringTable.LookupString1975(),
			[StringTable.GetString1570()] = StringTable.LookupString1976(),
			[StringTable.GetString1541()] = StringTable.LookupString1977(),
			[StringTable.GetString1542()] = StringTable.LookupString1978(),
			[StringTable.GetString1543()] = StringTable.LookupString1979(),
			[StringTable.GetString1544()] = StringTable.LookupString1980(),
			[StringTable.GetString1546()] = StringTable.LookupString1981(),
			[StringTable.GetString1547()] = StringTable.LookupString1982(),
			[StringTable.LookupString1647()] = StringTable.LookupString1983(),
			[StringTable.LookupString1649()] = StringTable.LookupString1984(),
			[StringTable.LookupString1651()] = StringTable.LookupString1985(),
			[StringTable.LookupString1653()] = StringTable.LookupString1986(),
			[StringTable.LookupString1655()] = StringTable.LookupString1987(),
			[StringTable.LookupString1657()] = StringTable.ResourceString1988(),
			[StringTable.LookupString1659()] = StringTable.ResourceString1989(),
			[StringTable.LookupString1661()] = StringTable.ResourceString1990(),
			[StringTable.LookupString1663()] = StringTable.ResourceString1991(),
			[StringTable.LookupString1665()] = StringTable.ResourceString1992(),
			[StringTable.LookupString1667()] = StringTable.ResourceString1993(),
			[StringTable.LookupString1669()] = StringTable.ResourceString1994(),
			[StringTable.GetString1553()] = StringTable.ResourceString1995(),
			[StringTable.GetString1555()] = StringTable.ResourceString1996(),
			[StringTable.GetString1557()] = StringTable.ResourceString1997(),
			[StringTable.GetString1549()] = StringTable.ResourceString1998(),
			[StringTable.GetString1559()] = StringTable.ResourceString1999(),
			[StringTable.GetString1561()] = StringTable.ResourceString2000(),
			[StringTable.GetString1562()] = StringTable.ResourceString2001(),
			[StringTable.GetString1563()] = StringTable.ResourceString2002(),
			[StringTable.GetString1560()] = StringTable.ResourceString2003(),
			[StringTable.LookupString1680()] = StringTable.ResourceString2004(),
			[StringTable.GetString1566()] = StringTable.ResourceString2005(),
			[StringTable.GetString1565()] = StringTable.ResourceString2006(),
			[StringTable.GetString1567()] = StringTable.ResourceString2007(),
			[StringTable.GetString1568()] = StringTable.ResourceString2008(),
			[StringTable.GetString1569()] = StringTable.ResourceString2009(),
			[StringTable.LookupString1687()] = StringTable.ResourceString2010(),
			[StringTable.GetString1571()] = StringTable.ResourceString2011(),
			[StringTable.GetString1572()] = StringTable.ResourceString2012(),
			[StringTable.GetString1520()] = StringTable.ResourceString2013(),
			[StringTable.LookupString1692()] = StringTable.ResourceString2014()
		};
	}
}
