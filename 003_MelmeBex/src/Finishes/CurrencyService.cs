/*
 * Keeps a catalogue of currencies, built once in a static constructor and keyed by code without
 * regard to case, plus one process-wide active currency that starts from the regional profile and
 * can then be replaced by the user's saved choice or by an explicit code. Amounts are formatted
 * either through a currency's own culture or through the active currency's symbol and decimal
 * places. The rest builds tax labels from the regional profile, lists the model categories that
 * have instances in a Revit document and picks two default indices among them, holds the state
 * behind the licensed-service gate, and carries small project and export-result records.
 * CurrencyService.LoadUserCurrency first touches Actual, so the region default is always loaded
 * before the user's choice replaces it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Budgeting;
using MelmeBex.Models.Metrados.Regional;
using Diagnostics2;
namespace Finishes
{
	/// <summary>
	/// Immutable currency description. Equality and hashing use only Code, ignoring case, so two
	/// instances with the same code but different symbols or cultures compare equal. Instances are
	/// made only through the private constructor, via the static catalogue, Find or Create.
	/// </summary>
	public sealed class Currency2 : IEquatable<Currency2>
	{
		public static readonly Currency2 PEN;
		public static readonly Currency2 USD;
		public static readonly Currency2 EUR;
		/// <summary>
		/// Filled only by Register and read by Find, TryGet, IsSupported and All; the
		/// OrdinalIgnoreCase comparer makes lookups case-insensitive even before callers upper-case
		/// the key.
		/// </summary>
		private static readonly Dictionary<string, Currency2> _currencies;
		public string Code { get; }
		public string Symbol { get; }
		public string Name { get; }
		/// <summary>
		/// Used by CurrencyService.FormatAmount for rounding and digit count; Format does not read
		/// it and lets the culture decide the digits.
		/// </summary>
		public int DecimalPlaces { get; }
		/// <summary>
		/// Culture name handed to CultureInfo.GetCultureInfo in Format; a name the runtime does not
		/// know sends Format to its symbol-based fallback.
		/// </summary>
		public string Culture { get; }
		private Currency2(string code, string symbol, string name, int decimalPlaces, string culture)
		{
			Code = code;
			Symbol = symbol;
			Name = name;
			DecimalPlaces = decimalPlaces;
			Culture = culture;
		}
		/// <summary>
		/// The three public currencies are built first, but _currencies must exist before any
		/// Register call or that call would fail on a null dictionary. Register overwrites by code,
		/// so a later entry with a code already present replaces the earlier one without warning.
		/// Only codes are keys: several entries reuse the same symbol text, and one uses its code
		/// as its symbol.
		/// </summary>
		static Currency2()
		{
			PEN = new Currency2(StringTable.GetString437(), StringTable.GetString438(), StringTable.GetString2529(), 2, StringTable.GetString440());
			USD = new Currency2(StringTable.CachedText3532(), StringTable.GetCachedString5992(), StringTable.GetCachedString5993(), 2, StringTable.GetCachedString5994());
			EUR = new Currency2(StringTable.CachedText3533(), StringTable.GetCachedString5995(), StringTable.GetCachedString5996(), 2, StringTable.GetCachedString5997());
			_currencies = new Dictionary<string, Currency2>(StringComparer.OrdinalIgnoreCase);
			Register(PEN);
			Register(USD);
			Register(EUR);
			Register(new Currency2(StringTable.GetCachedString5998(), StringTable.GetCachedString5999(), StringTable.GetCachedString6000(), 2, StringTable.GetCachedString6001()));
			Register(new Currency2(StringTable.GetCachedString6002(), StringTable.GetCachedString6003(), StringTable.GetCachedString6004(), 0, StringTable.GetCachedString6005()));
			Register(new Currency2(StringTable.GetCachedString6006(), StringTable.GetCachedString6003(), StringTable.GetCachedString6007(), 2, StringTable.GetCachedString6008()));
			Register(new Currency2(StringTable.CachedText3534(), StringTable.GetCachedString6009(), StringTable.GetCachedString6010(), 2, StringTable.GetCachedString6011()));
			Register(new Currency2(StringTable.CachedText3535(), StringTable.GetCachedString6012(), StringTable.GetCachedString6013(), 2, StringTable.GetCachedString6014()));
			Register(new Currency2(StringTable.CachedText3536(), StringTable.GetCachedString6015(), StringTable.GetCachedString6016(), 0, StringTable.GetCachedString6017()));
			Register(new Currency2(StringTable.CachedText3537(), StringTable.GetCachedString6018(), StringTable.GetCachedString6019(), 2, StringTable.GetCachedString6020()));
			Register(new Currency2(StringTable.CachedText3538(), StringTable.GetCachedString6021(), StringTable.GetCachedString6022(), 2, StringTable.GetCachedString6023()));
			Register(new Currency2(StringTable.CachedText3539(), StringTable.GetCachedString6024(), StringTable.GetCachedString6025(), 2, StringTable.GetCachedString6026()));
			Register(new Currency2(StringTable.CachedText3547(), StringTable.GetCachedString6027(), StringTable.GetCachedString6028(), 2, StringTable.GetCachedString6029()));
			Register(new Currency2(StringTable.CachedText3540(), StringTable.GetCachedString6030(), StringTable.GetCachedString6031(), 2, StringTable.GetCachedString6032()));
			Register(new Currency2(StringTable.CachedText3541(), StringTable.GetCachedString6033(), StringTable.GetCachedString6034(), 0, StringTable.GetCachedString6035()));
			Register(new Currency2(StringTable.CachedText3542(), StringTable.GetCachedString6036(), StringTable.GetCachedString6037(), 2, StringTable.GetCachedString6038()));
			Register(new Currency2(StringTable.CachedText3545(), StringTable.GetCachedString6039(), StringTable.GetCachedString6040(), 2, StringTable.GetCachedString6041()));
			Register(new Currency2(StringTable.CachedText3546(), StringTable.GetCachedString6042(), StringTable.GetCachedString6043(), 2, StringTable.GetCachedString6044()));
			Register(new Currency2(StringTable.CachedText3543(), StringTable.GetCachedString6045(), StringTable.GetCachedString6046(), 2, StringTable.GetCachedString6047()));
			Register(new Currency2(StringTable.CachedText3544(), StringTable.GetCachedString6048(), StringTable.GetCachedString6049(), 2, StringTable.GetCachedString6050()));
			Register(new Currency2(StringTable.GetCachedString6051(), StringTable.GetCachedString6052(), StringTable.GetCachedString6053(), 2, StringTable.GetCachedString6054()));
			Register(new Currency2(StringTable.GetCachedString6055(), StringTable.GetCachedString6056(), StringTable.GetCachedString6057(), 2, StringTable.GetCachedString6058()));
			Register(new Currency2(StringTable.GetCachedString6059(), StringTable.GetCachedString6060(), StringTable.GetCachedString6061(), 2, StringTable.GetCachedString6062()));
			Register(new Currency2(StringTable.GetCachedString6063(), StringTable.GetCachedString6063(), StringTable.GetCachedString6064(), 2, StringTable.GetCachedString6065()));
			Register(new Currency2(StringTable.GetCachedString6066(), StringTable.GetCachedString6067(), StringTable.GetCachedString6068(), 2, StringTable.GetCachedString6069()));
			Register(new Currency2(StringTable.GetCachedString6070(), StringTable.GetCachedString6067(), StringTable.GetCachedString6071(), 2, StringTable.GetCachedString6072()));
			Register(new Currency2(StringTable.GetCachedString6073(), StringTable.GetCachedString6067(), StringTable.GetCachedString6074(), 2, StringTable.GetCachedString6075()));
			Register(new Currency2(StringTable.GetCachedString6076(), StringTable.GetCachedString6077(), StringTable.GetCachedString6078(), 2, StringTable.GetCachedString6079()));
			Register(new Currency2(StringTable.GetCachedString6080(), StringTable.GetCachedString6081(), StringTable.GetCachedString6082(), 2, StringTable.GetCachedString6083()));
			Register(new Currency2(StringTable.GetCachedString6084(), StringTable.GetCachedString6085(), StringTable.GetCachedString6086(), 2, StringTable.GetCachedString6087()));
			Register(new Currency2(StringTable.GetCachedString6088(), StringTable.GetCachedString6089(), StringTable.GetCachedString6090(), 2, StringTable.GetCachedString6091()));
			Register(new Currency2(StringTable.GetCachedString6092(), StringTable.GetCachedString6093(), StringTable.GetCachedString6094(), 2, StringTable.GetCachedString6095()));
			Register(new Currency2(StringTable.GetCachedString6096(), StringTable.GetCachedString6097(), StringTable.GetCachedString6098(), 2, StringTable.GetCachedString6099()));
			Register(new Currency2(StringTable.GetCachedString6100(), StringTable.GetCachedString6101(), StringTable.GetCachedString6102(), 2, StringTable.GetCachedString6103()));
			Register(new Currency2(StringTable.GetCachedString6104(), StringTable.GetCachedString6105(), StringTable.GetCachedString6106(), 2, StringTable.GetCachedString6107()));
			Register(new Currency2(StringTable.GetCachedString6108(), StringTable.GetCachedString6109(), StringTable.GetCachedString6110(), 0, StringTable.GetCachedString6111()));
			Register(new Currency2(StringTable.GetCachedString6112(), StringTable.GetCachedString6113(), StringTable.GetCachedString6114(), 2, StringTable.GetCachedString6115()));
			Register(new Currency2(StringTable.GetCachedString6116(), StringTable.GetCachedString6117(), StringTable.GetCachedString6118(), 2, StringTable.GetCachedString6119()));
			Register(new Currency2(StringTable.GetCachedString6120(), StringTable.GetCachedString6121(), StringTable.GetCachedString6122(), 2, StringTable.GetCachedString6123()));
			Register(new Currency2(StringTable.GetCachedString6124(), StringTable.GetCachedString6125(), StringTable.GetCachedString6126(), 2, StringTable.GetCachedString6127()));
			Register(new Currency2(StringTable.GetCachedString6128(), StringTable.GetCachedString6129(), StringTable.GetCachedString6130(), 2, StringTable.GetCachedString6131()));
			Register(new Currency2(StringTable.GetCachedString6132(), StringTable.GetCachedString6133(), StringTable.GetCachedString6134(), 2, StringTable.GetCachedString6135()));
			Register(new Currency2(StringTable.GetCachedString6136(), StringTable.GetCachedString6137(), StringTable.GetCachedString6138(), 2, StringTable.GetCachedString6139()));
			Register(new Currency2(StringTable.GetCachedString6140(), StringTable.GetCachedString6141(), StringTable.GetCachedString6142(), 2, StringTable.GetCachedString6143()));
			Register(new Currency2(StringTable.GetCachedString6144(), StringTable.GetCachedString6145(), StringTable.GetCachedString6146(), 2, StringTable.GetCachedString6147()));
			Register(new Currency2(StringTable.GetCachedString6148(), StringTable.GetCachedString6149(), StringTable.GetCachedString6150(), 0, StringTable.GetCachedString6151()));
			Register(new Currency2(StringTable.GetCachedString6152(), StringTable.GetCachedString6153(), StringTable.GetCachedString6154(), 2, StringTable.GetCachedString6155()));
			Register(new Currency2(StringTable.GetCachedString6156(), StringTable.GetCachedString6157(), StringTable.GetCachedString6158(), 2, StringTable.GetCachedString6159()));
			Register(new Currency2(StringTable.GetCachedString6160(), StringTable.GetCachedString6161(), StringTable.GetCachedString6162(), 2, StringTable.GetCachedString6163()));
			Register(new Currency2(StringTable.GetCachedString6164(), StringTable.GetString1389(), StringTable.GetCachedString6165(), 2, StringTable.GetCachedString6166()));
			Register(new Currency2(StringTable.GetCachedString6167(), StringTable.GetCachedString6168(), StringTable.GetCachedString6169(), 2, StringTable.GetCachedString6170()));
			Register(new Currency2(StringTable.GetCachedString6171(), StringTable.GetCachedString6172(), StringTable.GetCachedString6173(), 2, StringTable.GetCachedString6174()));
			Register(new Currency2(StringTable.GetCachedString6175(), StringTable.GetCachedString6176(), StringTable.GetCachedString6177(), 2, StringTable.GetCachedString6178()));
		}
		public static Currency2 Find(string code)
		{
			if (string.IsNullOrWhiteSpace(code))
			{
				throw new ArgumentException(StringTable.GetCachedString6179());
			}
			// Trims and upper-cases, so " usd " is looked up as "USD" and any fallback currency
			// below carries an upper-case code.
			string normalizedCode = code.Trim().ToUpperInvariant();
			if (_currencies.TryGetValue(normalizedCode, out var value))
			{
				return value;
			}
			// An unregistered code of exactly three letters, such as "xyz", yields a new currency
			// whose code, symbol and name are all "XYZ" with 2 decimals. It is not registered, so
			// IsSupported still returns false and every call builds a fresh instance, equal to the
			// others by code. char.IsLetter also accepts non-ASCII letters.
			if (normalizedCode.Length == 3 && normalizedCode.All(char.IsLetter))
			{
				return new Currency2(normalizedCode, normalizedCode, normalizedCode, 2, StringTable.DecodedString195());
			}
			// Anything else, such as "US1" or "EURO", throws with the caller's original, untrimmed
			// input appended to the message.
			throw new ArgumentException(StringTable.GetCachedString6180() + code);
		}
		/// <summary>
		/// Never throws and never registers its result. Blank code takes the same code string as
		/// USD, blank symbol or name fall back to the normalized code, a negative decimals count
		/// becomes 2 and a null culture takes the same default as Find's fallback. Example:
		/// Create(" gbp ", "", null, -1, null) gives code, symbol and name "GBP" with 2 decimals.
		/// </summary>
		public static Currency2 Create(string code, string symbol, string name, int decimals, string culture)
		{
			string normalizedCode = (string.IsNullOrWhiteSpace(code) ? StringTable.CachedText3532() : code.Trim().ToUpperInvariant());
			string resolvedSymbol = ((!string.IsNullOrWhiteSpace(symbol)) ? symbol.Trim() : normalizedCode);
			string resolvedName = ((!string.IsNullOrWhiteSpace(name)) ? name.Trim() : normalizedCode);
			int decimalPlaces = ((decimals < 0) ? 2 : decimals);
			return new Currency2(normalizedCode, resolvedSymbol, resolvedName, decimalPlaces, culture ?? StringTable.DecodedString195());
		}
		/// <summary>
		/// The out value is USD only when the input is blank and false is returned; for a non-blank
		/// unknown code TryGetValue overwrites it with null, so callers must check the return value
		/// before using it.
		/// </summary>
		public static bool TryGet(string code, out Currency2 currency)
		{
			currency = USD;
			if (string.IsNullOrWhiteSpace(code))
			{
				return false;
			}
			return _currencies.TryGetValue(code.Trim().ToUpperInvariant(), out currency);
		}
		/// <summary>
		/// True only for registered codes; codes that Find accepts through its three-letter
		/// fallback report false here.
		/// </summary>
		public static bool IsSupported(string code)
		{
			if (!string.IsNullOrWhiteSpace(code))
			{
				return _currencies.ContainsKey(code.Trim().ToUpperInvariant());
			}
			return false;
		}
		/// <summary>
		/// Sorted ordinally by code; the query is lazy, so it reflects later Register calls at the
		/// time it is enumerated.
		/// </summary>
		public static IEnumerable<Currency2> All()
		{
			return _currencies.Values.OrderBy((Currency2 currency) => currency.Code, StringComparer.Ordinal);
		}
		/// <summary>
		/// Formats in the currency's own culture. Only CultureNotFoundException is caught; any
		/// other exception from the format call reaches the caller.
		/// </summary>
		public string Format(decimal amount)
		{
			try
			{
				return amount.ToString(StringTable.GetCachedString4072(), CultureInfo.GetCultureInfo(Culture));
			}
			catch (CultureNotFoundException)
			{
				return string.Format(StringTable.GetCachedString6181(), (object)Symbol, (object)amount);
			}
		}
		public string DisplayName => Code + StringTable.GetCachedString1043() + Name + StringTable.DecodedString398() + Symbol + StringTable.DecodedString399();
		public bool Equals(Currency2 other)
		{
			return other != null && string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
		}
		public override bool Equals(object obj)
		{
			return Equals(obj as Currency2);
		}
		/// <summary>
		/// Hashes Code with the same case-insensitive comparer Equals uses, keeping the two
		/// consistent for dictionary and set use.
		/// </summary>
		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(Code);
		}
		public override string ToString()
		{
			return Code + StringTable.DecodedString398() + Symbol + StringTable.DecodedString399();
		}
		/// <summary>
		/// Overwrites any entry with the same code, so later lookups, IsSupported, All and Find see
		/// the replacement. Being internal, other code in the assembly can add or replace
		/// currencies after the static constructor.
		/// </summary>
		internal static void Register(Currency2 currency)
		{
			_currencies[currency.Code] = currency;
		}
	}
	/// <summary>
	/// Holds the active currency that the add-in's amount formatting reads through Actual, Simbolo
	/// and Codigo.
	/// </summary>
	public static class CurrencyService
	{
		/// <summary>
		/// Initialized from the regional profile on first use of the type; the private setter
		/// leaves Reload and SetCurrency as the only ways to change it.
		/// </summary>
		public static Currency2 Actual { get; private set; } = LoadRegionCurrency();
		/// <summary>
		/// A profile code found in the catalogue returns the catalogue instance, so its symbol and
		/// decimals win over the profile's. An unknown code is built with Create from the profile's
		/// own fields and culture name. Any exception along the way is logged and PEN is used.
		/// </summary>
		private static Currency2 LoadRegionCurrency()
		{
			try
			{
				IRegionProfile current = RegionProfileContext.Current;
				CurrencyInfo currency = current.Currency;
				if (Currency2.TryGet(currency.Code, out var known))
				{
					return known;
				}
				return Currency2.Create(currency.Code, currency.Symbol, currency.Name, currency.Decimals, current.Culture.Name);
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetCachedString6182(), ex);
			}
			return Currency2.PEN;
		}
		/// <summary>
		/// Re-reads the profile and discards any currency set by SetCurrency or LoadUserCurrency;
		/// call LoadUserCurrency again to reapply the user's choice.
		/// </summary>
		public static void Reload()
		{
			Actual = LoadRegionCurrency();
		}
		public static string Simbolo => Actual.Symbol;
		public static string Codigo => Actual.Code;
		/// <summary>
		/// Blank or unregistered codes are ignored and the current currency stays, so Find's
		/// three-letter fallback codes can never become active here.
		/// </summary>
		public static void SetCurrency(string code)
		{
			if (!string.IsNullOrWhiteSpace(code) && Currency2.TryGet(code, out var currency))
			{
				Actual = currency;
			}
		}
		/// <summary>
		/// Reads the configuration afresh on each call. When MonedaAuto is set, Actual keeps the
		/// region currency; a read failure is logged and Actual stays unchanged.
		/// </summary>
		public static void LoadUserCurrency()
		{
			try
			{
				AppConfig config = new ConfigManager().ReadConfig();
				if (!config.MonedaAuto)
				{
					SetCurrency(config.MonedaCodigo);
				}
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(StringTable.DecodedString267(), StringTable.GetCachedString6183(), ex);
			}
		}
		public static string FormatAmount(decimal amount)
		{
			int decimalPlaces = Actual.DecimalPlaces;
			// Rounds with Math.Round's default banker's rounding, then formats with a format
			// prefix followed by the digit count in the thread's current culture, not the
			// currency's. Example: with 2 decimals 2.345m rounds to 2.34, and with 0 decimals 2.5m
			// rounds to 2.
			return Actual.Symbol + StringTable.DecodedString199() + Math.Round(amount, decimalPlaces).ToString(StringTable.GetCachedString1124() + decimalPlaces, CultureInfo.CurrentCulture);
		}
		public static string FormatAmount(double amount)
		{
			// The explicit cast throws OverflowException for NaN, infinities and values outside
			// the decimal range.
			return FormatAmount((decimal)amount);
		}
	}
	public static class TaxLabels
	{
		/// <summary>
		/// Read from the current regional profile on every access, so it follows profile changes
		/// without caching.
		/// </summary>
		public static string Nombre => RegionProfileContext.Current.Tax.Name;
		public static string TaxLabelFor(MelmeBex.Models.Costos.Presupuesto budget)
		{
			// A null budget gets the plain label; the suffix is added only when the budget taxes
			// the profit alone.
			if (budget == null || !budget.ImpuestoSoloSobreUtilidad)
			{
				return Nombre;
			}
			return Nombre + StringTable.GetCachedString6184();
		}
	}
	public static class CategoryFilter
	{
		/// <summary>
		/// First structural category in the list becomes FindCategoryIndices' first index.
		/// </summary>
		private static readonly BuiltInCategory[] StructuralCats = new BuiltInCategory[5]
		{
			BuiltInCategory.OST_Walls,
			BuiltInCategory.OST_Floors,
			BuiltInCategory.OST_StructuralColumns,
			BuiltInCategory.OST_StructuralFraming,
			BuiltInCategory.OST_StructuralFoundation
		};
		/// <summary>
		/// First MEP category in the list becomes FindCategoryIndices' second index.
		/// </summary>
		private static readonly BuiltInCategory[] MepCats = new BuiltInCategory[4]
		{
			BuiltInCategory.OST_DuctCurves,
			BuiltInCategory.OST_PipeCurves,
			BuiltInCategory.OST_CableTray,
			BuiltInCategory.OST_Conduit
		};
		public static List<Category> GetCategories(Document doc)
		{
			// One pass over every non-type element gathers the category ids actually in use;
			// elements without a category, or whose category cannot be read, give the sentinel and
			// are dropped.
			HashSet<long> populated = new HashSet<long>(new FilteredElementCollector(doc).WhereElementIsNotElementType()
				.Select(GetCategoryId)
				.Where(IsValidId));
			// Keeps model categories that allow bound parameters and have at least one instance in
			// the document, sorted by name with the default culture-aware comparer.
			return doc.Settings.Categories.Cast<Category>().Where(delegate(Category category)
			{
				try
				{
					if (category.CategoryType == CategoryType.Model && category.AllowsBoundParameters)
					{
						return populated.Contains(ModelExtensions.ElementIdToLong(category.Id));
					}
					return false;
				}
				catch
				{
					// A category that throws while being read is left out instead of aborting the
					// whole list.
					return false;
				}
			}).OrderBy((Category category) => category.Name)
				.ToList();
		}
		/// <summary>
		/// Returns (structural index, MEP index) when both kinds are present. Example: [Ceilings,
		/// Ducts, Walls] gives (2, 1). Otherwise it falls back to (0, 1) for two or more entries,
		/// (0, 0) for one and (-1, 0) for an empty list.
		/// </summary>
		public static ValueTuple<int, int> FindCategoryIndices(IReadOnlyList<Category> cats)
		{
			int structuralIndex = IndexOfFirstMatch(StructuralCats, cats);
			int mepIndex = IndexOfFirstMatch(MepCats, cats);
			if (structuralIndex >= 0 && mepIndex >= 0 && structuralIndex != mepIndex)
			{
				return new ValueTuple<int, int>(structuralIndex, mepIndex);
			}
			return new ValueTuple<int, int>((cats.Count > 0) ? 0 : (-1), (cats.Count > 1) ? 1 : 0);
		}
		private static int IndexOfFirstMatch(BuiltInCategory[] builtInCategories, IReadOnlyList<Category> cats)
		{
			for (int i = 0; i < cats.Count; i++)
			{
				long id = ModelExtensions.ElementIdToLong(cats[i].Id);
				// Built-in category ids equal their BuiltInCategory values, so the enum cast to
				// int is compared with the category's id.
				if (builtInCategories.Any((BuiltInCategory builtIn) => (int)builtIn == id))
				{
					return i;
				}
			}
			return -1;
		}
		private static long GetCategoryId(Element element)
		{
			try
			{
				Category category = element.Category;
				if ((object)category == null)
				{
					// long.MinValue marks an element without a category; IsValidId filters it out.
					return long.MinValue;
				}
				return ModelExtensions.ElementIdToLong(category.Id);
			}
			catch
			{
				return long.MinValue;
			}
		}
		private static bool IsValidId(long id)
		{
			return id != long.MinValue;
		}
	}
	public partial class ServiceGate2
	{
		private static Evvilin.Core.Services.Models.CheckResult aeod;
		private const string MODULE_NAME = "Contratos";
		private static Action _showSuitePortal;
		private static ServiceCore _systemCore;
		/// <summary>
		/// False until Initialize has supplied a core; after that the answer comes from the core
		/// itself.
		/// </summary>
		public static bool IsServiceActive
		{
			get
			{
				if (_systemCore != null)
				{
					return _systemCore.IsGateOpen();
				}
				return false;
			}
		}
		public static Evvilin.Core.Services.Models.CheckResult ServiceStatus
		{
			get
			{
				return aeod;
			}
			private set
			{
				aeod = value;
			}
		}
		/// <summary>
		/// A suite portal callback, when given to Initialize, takes over completely and
		/// ServiceStatus is not updated here. Otherwise the dialog opens modally and replaces
		/// ServiceStatus only if it produced a result, so closing it without one keeps the previous
		/// status.
		/// </summary>
		public static void ShowServicePortal()
		{
			if (_showSuitePortal != null)
			{
				_showSuitePortal();
				return;
			}
			Evvilin.Core.Services.ServicePortal servicePortal = new Evvilin.Core.Services.ServicePortal(_systemCore, StringTable.DecodedString265(), false);
			servicePortal.ShowDialog();
			if (servicePortal.Result != null)
			{
				ServiceStatus = servicePortal.Result;
			}
		}
		/// <summary>
		/// Must run before IsServiceActive can be true or the built-in portal has a core to work
		/// with; a null callback makes ShowServicePortal use its own dialog.
		/// </summary>
		public static void Initialize(ServiceCore core, Evvilin.Core.Services.Models.CheckResult status, Action showSuitePortal)
		{
			_systemCore = core;
			ServiceStatus = status;
			_showSuitePortal = showSuitePortal;
		}
		/// <summary>
		/// Performs no setup and always reports success.
		/// </summary>
		public Result OnStartup(UIControlledApplication application)
		{
			return Result.Succeeded;
		}
	}
	public sealed class ProjectInfo2
	{
		/// <summary>
		/// All three fields start with the same default text rather than null.
		/// </summary>
		public string NombreObra { get; set; } = StringTable.DecodedString195();
		public string Propietario { get; set; } = StringTable.DecodedString195();
		public string Direccion { get; set; } = StringTable.DecodedString195();
	}
	public sealed class OperationResult
	{
		public bool Success { get; set; }
		public string OutputPath { get; set; }
		public string Error { get; set; }
		/// <summary>
		/// Ok leaves Error null and Fail leaves OutputPath null, so callers check Success before
		/// reading either one.
		/// </summary>
		public static OperationResult Ok(string outputPath)
		{
			return new OperationResult
			{
				Success = true,
				OutputPath = outputPath
			};
		}
		public static OperationResult Fail(string error)
		{
			return new OperationResult
			{
				Success = false,
				Error = error
			};
		}
	}
}
