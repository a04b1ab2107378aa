/*
 * Holds saved schedule settings and converts them to and from JSON text that is built and read by
 * hand. FilterConfig and FieldFormatConfig are the item records in ScheduleConfig's lists, and
 * FieldFormatConfig also maps to and from FieldFormat by encoding nullable booleans as -1, 0 or 1.
 * ToJson writes each scalar with Esc, each string list with Arr, then the field-format and filter
 * sections. FromJson reads every property with its own regex search, so a missing key yields a
 * default rather than an error; the two section parsers split their section into objects before
 * reading each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace QUANOVIO.SchedulePlus
{
	// ---------------------------------------------------------------------------
	// FilterConfig / FieldFormatConfig / ScheduleConfig — JSON-persisted schedule settings
	// ---------------------------------------------------------------------------

	public class FilterConfig
	{
		/// <summary>
		/// These defaults apply only to instances created directly. ParseFilters overwrites all
		/// three with whatever JStr returns.
		/// </summary>
		private string fieldName = Resources.Strings.adZ();
		private string conditionName = Resources.Strings.BbU();
		private string filterValue = Resources.Strings.p();
		public string Field { get => fieldName; set => fieldName = value; }
		public string Condition { get => conditionName; set => conditionName = value; }
		public string Value { get => filterValue; set => filterValue = value; }
	}

	public class FieldFormatConfig
	{
		private string field = Resources.Strings.p();
		/// <summary>
		/// -1 means unset for every int here. The flag fields use it for a null bool, and JInt
		/// returns it for a missing or unparsable key, so an absent key loads as unset.
		/// </summary>
		private int decimals = -1;
		private int zeros = -1;
		private int group = -1;
		private int symbol = -1;
		private int orient = -1;
		private int align = -1;
		private int hidden = -1;
		private int totals = -1;
		private string heading = Resources.Strings.p();

		public string Field { get => field; set => field = value; }
		public int    Decimals { get => decimals; set => decimals = value; }
		public int    Zeros    { get => zeros; set => zeros = value; }
		public int    Group    { get => group; set => group = value; }
		public int    Symbol   { get => symbol; set => symbol = value; }
		public int    Orient   { get => orient; set => orient = value; }
		public int    Align    { get => align; set => align = value; }
		public int    Hidden   { get => hidden; set => hidden = value; }
		public int    Totals   { get => totals; set => totals = value; }
		public string Heading  { get => heading; set => heading = value; }

		/// <summary>
		/// ToFlag maps null to -1, true to 1 and false to 0. ToNullableBool reads any negative
		/// value as null and only 1 as true, so 0 and any other positive value, for example 2, read
		/// back as false.
		/// </summary>
		private static int ToFlag(bool? value) => value.HasValue ? (value.Value ? 1 : 0) : -1;
		private static bool? ToNullableBool(int value) => value < 0 ? (bool?)null : value == 1;

		/// <summary>
		/// Symbol, Orient and Align are stored as the int values of their casts. A null field or
		/// heading is replaced with p().
		/// </summary>
		public static FieldFormatConfig From(string field, FieldFormat f) =>
			new FieldFormatConfig
			{
				Field    = field ?? Resources.Strings.p(),
				Decimals = f.Decimals,
				Zeros    = ToFlag(f.SuppressTrailingZeros),
				Group    = ToFlag(f.UseDigitGrouping),
				Symbol   = (int)f.UnitSymbol,
				Orient   = (int)f.HeadingOrientation,
				Align    = (int)f.Alignment,
				Hidden   = ToFlag(f.Hidden),
				Totals   = ToFlag(f.CalculateTotals),
				Heading  = f.Heading ?? Resources.Strings.p()
			};

		// Converts to FieldFormat; unset (-1) flags become null.
		public FieldFormat ToFormat() => new FieldFormat
		{
			Decimals             = Decimals,
			SuppressTrailingZeros = ToNullableBool(Zeros),
			UseDigitGrouping      = ToNullableBool(Group),
			UnitSymbol            = Symbol,
			HeadingOrientation    = Orient,
			Alignment             = Align,
			Hidden                = ToNullableBool(Hidden),
			CalculateTotals       = ToNullableBool(Totals),
			Heading               = string.IsNullOrEmpty(Heading) ? null : Heading
		};
	}

	public class ScheduleConfig
	{
		/// <summary>
		/// Booleans default to false and are also read back as false whenever their key is missing.
		/// </summary>
		private bool scopeIsView;
		private bool includeLinks;
		private bool isMtoTab;
		private bool sourceIsMaterialTakeoff;
		/// <summary>
		/// These two strings, like copyLink and the backup fields, start as null rather than p().
		/// Esc writes a null the same way as p(), and loading never yields null for them because
		/// JStr returns either an unescaped match or p().
		/// </summary>
		private string sourceExcelPath;
		private string sourceExcelSheet;

		public bool   ScopeIsView        { get => scopeIsView;          set => scopeIsView = value; }
		public bool   IncludeLinks       { get => includeLinks;          set => includeLinks = value; }
		public bool   IsMtoTab           { get => isMtoTab;          set => isMtoTab = value; }
		public List<string> SelectedCategories      { get => selectedCategories;            set => selectedCategories = value; }
		public List<string> SelectedParameters      { get => selectedParameters;            set => selectedParameters = value; }
		public List<FilterConfig> Filters           { get => filters;            set => filters = value; }
		public List<FieldFormatConfig> FieldFormats { get => fieldFormats;            set => fieldFormats = value; }
		/// <summary>
		/// Lists start empty, but the setters accept null. ToJson writes a null string list, or a
		/// null FieldFormats, as an empty sequence.
		/// </summary>
		private List<string> selectedCategories = new List<string>();
		private List<string> selectedParameters = new List<string>();
		private List<FilterConfig> filters = new List<FilterConfig>();
		private List<FieldFormatConfig> fieldFormats = new List<FieldFormatConfig>();
		public string Name               { get => name;          set => name = value; }
		public string SavedAt            { get => savedAt;          set => savedAt = value; }
		public string DocName            { get => docName;          set => docName = value; }
		public List<string> SelectedMtoCategories   { get => selectedMtoCategories;            set => selectedMtoCategories = value; }
		public List<string> SelectedMtoParameters   { get => selectedMtoParameters;            set => selectedMtoParameters = value; }
		public List<string> SourceSchedules         { get => sourceSchedules;              set => sourceSchedules = value; }
		public bool         SourceIsMaterialTakeoff { get => sourceIsMaterialTakeoff;            set => sourceIsMaterialTakeoff = value; }
		public string       SourceExcelPath         { get => sourceExcelPath;            set => sourceExcelPath = value; }
		public string       SourceExcelSheet        { get => sourceExcelSheet;            set => sourceExcelSheet = value; }
		private string name = Resources.Strings.p();
		private string savedAt = Resources.Strings.p();
		private string docName = Resources.Strings.p();
		private List<string> selectedMtoCategories = new List<string>();
		private List<string> selectedMtoParameters = new List<string>();
		private List<string> sourceSchedules = new List<string>();

		// Copy link setting
		public string CopyLink { get => copyLink; set => copyLink = value; }
		private string copyLink;

		// Backup workbook path/sheet.
		public string BackupPath  { get => backupPath; set => backupPath = value; }
		public string BackupSheet { get => backupSheet; set => backupSheet = value; }
		private string backupPath;
		private string backupSheet;

		public string ToJson()
		{
			// Each scalar is written as its key prefix, its value and the T() separator. Strings
			// go through Esc, lists through Arr, and booleans are lower-cased from bool.ToString,
			// so True becomes true.
			var sb = new StringBuilder();
			sb.Append(Resources.Strings.amZ());
			sb.Append($"{Resources.Strings.Brb()}{Esc(Name)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrC()}{Esc(SavedAt)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Brc()}{Esc(DocName)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrD()}{ScopeIsView.ToString().ToLower()}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Brd()}{IncludeLinks.ToString().ToLower()}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrE()}{IsMtoTab.ToString().ToLower()}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Bre()}{Arr(SelectedCategories)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrF()}{Arr(SelectedParameters)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Brf()}{Arr(SelectedMtoCategories)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrG()}{Arr(SelectedMtoParameters)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Brg()}{Arr(SourceSchedules)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrH()}{SourceIsMaterialTakeoff.ToString().ToLower()}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Brh()}{Esc(SourceExcelPath)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrI()}{Esc(SourceExcelSheet)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Bri()}{Esc(CopyLink)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.BrJ()}{Esc(BackupPath)}{Resources.Strings.T()}");
			sb.Append($"{Resources.Strings.Brj()}{Esc(BackupSheet)}{Resources.Strings.T()}");
			// Field-format objects are joined with T() between them, so no separator follows the
			// last one. Ints are written as bare numbers, and only Field and Heading go through
			// Esc.
			sb.Append($"{Resources.Strings.BrK()}");
			sb.Append(string.Join(Resources.Strings.T(), (FieldFormats ?? new List<FieldFormatConfig>())
				.Select(format => $"{Resources.Strings.cEX()}{Esc(format.Field)}{Resources.Strings.cEx()}{format.Decimals}{Resources.Strings.cEY()}" +
				             $"{format.Zeros}{Resources.Strings.cEy()}{format.Group}{Resources.Strings.T()}{Resources.Strings.cEZ()}{format.Symbol}{Resources.Strings.cEz()}" +
				             $"{format.Orient}{Resources.Strings.ceA()}{format.Align}{Resources.Strings.T()}{Resources.Strings.cea()}{format.Hidden}{Resources.Strings.ceB()}" +
				             $"{format.Totals}{Resources.Strings.ceb()}{Esc(format.Heading)}{Resources.Strings.amz()}")));
			sb.Append($"{Resources.Strings.Brk()}");
			sb.Append($"{Resources.Strings.BrL()}");
			// Filters follow the same pattern, with all three properties escaped because they are
			// strings.
			sb.Append(string.Join(Resources.Strings.T(), Filters
				.Select(filter => $"{Resources.Strings.cEX()}{Esc(filter.Field)}{Resources.Strings.ceC()}{Esc(filter.Condition)}{Resources.Strings.cec()}{Esc(filter.Value)}{Resources.Strings.amz()}")));
			sb.Append($"{Resources.Strings.Brl()}");
			return sb.ToString();
		}

		/// <summary>
		/// Null becomes p() before escaping. The result is wrapped in aF() after replacing aA()
		/// with aa() and aF() with BrM(), and Unesc reverses exactly these two replacements.
		/// </summary>
		private static string Esc(string text) => Resources.Strings.aF() + (text ?? Resources.Strings.p()).Replace(Resources.Strings.aA(), Resources.Strings.aa()).Replace(Resources.Strings.aF(), Resources.Strings.BrM()) + Resources.Strings.aF();
		/// <summary>
		/// Each item is escaped and the items are joined with T() between r() and S(). A null list
		/// yields just that empty pair.
		/// </summary>
		private static string Arr(List<string> items) => Resources.Strings.r() + string.Join(Resources.Strings.T(), (items ?? new List<string>()).Select(Esc)) + Resources.Strings.S();

		/// <summary>
		/// Each property is found by its own search over the whole text. A missing key gives p(),
		/// false or an empty list instead of failing, and Filters and FieldFormats come from the
		/// section parsers below.
		/// </summary>
		public static ScheduleConfig FromJson(string json) => new ScheduleConfig
		{
			Name                    = JStr(json, Resources.Strings.BQ()),
			SavedAt                 = JStr(json, Resources.Strings.Brm()),
			DocName                 = JStr(json, Resources.Strings.BrN()),
			ScopeIsView             = JBool(json, Resources.Strings.Brn()),
			IncludeLinks            = JBool(json, Resources.Strings.BrO()),
			IsMtoTab                = JBool(json, Resources.Strings.Bro()),
			SelectedCategories      = JArr(json, Resources.Strings.BrP()),
			SelectedParameters      = JArr(json, Resources.Strings.Brp()),
			SelectedMtoCategories   = JArr(json, Resources.Strings.BrQ()),
			SelectedMtoParameters   = JArr(json, Resources.Strings.Brq()),
			SourceSchedules         = JArr(json, Resources.Strings.BrR()),
			SourceIsMaterialTakeoff = JBool(json, Resources.Strings.Brr()),
			SourceExcelPath         = JStr(json, Resources.Strings.BrS()),
			SourceExcelSheet        = JStr(json, Resources.Strings.Brs()),
			CopyLink                = JStr(json, Resources.Strings.BrT()),
			BackupPath              = JStr(json, Resources.Strings.Brt()),
			BackupSheet             = JStr(json, Resources.Strings.BrU()),
			Filters                 = ParseFilters(json),
			FieldFormats            = ParseFieldFormats(json)
		};

		private static List<FieldFormatConfig> ParseFieldFormats(string json)
		{
			List<FieldFormatConfig> result = new List<FieldFormatConfig>();
			// Group 1 of the section match is the section body. It is split into objects with the
			// BrV() pattern, the same pattern ParseFilters uses.
			Match section = Regex.Match(json, Resources.Strings.Bru());
			if (!section.Success) return result;
			foreach (Match item in Regex.Matches(section.Groups[1].Value, Resources.Strings.BrV()))
			{
				string obj = item.Groups[1].Value;
				string str = JStr(obj, Resources.Strings.Brv());
				// Items without a field name are dropped here, whereas ParseFilters keeps every
				// object.
				if (string.IsNullOrEmpty(str)) continue;
				result.Add(new FieldFormatConfig
				{
					Field    = str,
					Decimals = JInt(obj, Resources.Strings.BrW()),
					Zeros    = JInt(obj, Resources.Strings.Brw()),
					Group    = JInt(obj, Resources.Strings.BIo()),
					Symbol   = JInt(obj, Resources.Strings.BrX()),
					Orient   = JInt(obj, Resources.Strings.Brx()),
					Align    = JInt(obj, Resources.Strings.BrY()),
					Hidden   = JInt(obj, Resources.Strings.Bry()),
					Totals   = JInt(obj, Resources.Strings.BrZ()),
					Heading  = JStr(obj, Resources.Strings.Brz())
				});
			}
			return result;
		}

		private static int JInt(string json, string key)
		{
			Match m = Regex.Match(json, Resources.Strings.aF() + key + Resources.Strings.BSA());
			// A missing key and a value that int.TryParse rejects both give -1, the same value
			// FieldFormatConfig uses for unset.
			return m.Success && int.TryParse(m.Groups[1].Value, out int result) ? result : -1;
		}

		private static bool JBool(string json, string key)
		{
			Match m = Regex.Match(json, Resources.Strings.aF() + key + Resources.Strings.BSa());
			// Only a captured value exactly equal to af() gives true. A missing key or any other
			// value gives false.
			return m.Success && m.Groups[1].Value == Resources.Strings.af();
		}

		private static List<string> JArr(string json, string key)
		{
			List<string> result = new List<string>();
			// Each item that BSb() finds in the captured array body is unescaped. A missing key
			// gives an empty list, not null.
			Match m = Regex.Match(json, Resources.Strings.aF() + key + Resources.Strings.BSB());
			if (!m.Success) return result;
			foreach (Match item in Regex.Matches(m.Groups[1].Value, Resources.Strings.BSb()))
				result.Add(Unesc(item.Groups[1].Value));
			return result;
		}

		private static List<FilterConfig> ParseFilters(string json)
		{
			List<FilterConfig> result = new List<FilterConfig>();
			// A missing filters section gives an empty list. Objects are kept even when their
			// field text is empty.
			Match section = Regex.Match(json, Resources.Strings.BSC());
			if (!section.Success) return result;
			foreach (Match m in Regex.Matches(section.Groups[1].Value, Resources.Strings.BrV()))
			{
				string obj = m.Groups[1].Value;
				result.Add(new FilterConfig
				{
					Field     = JStr(obj, Resources.Strings.Brv()),
					Condition = JStr(obj, Resources.Strings.BSc()),
					Value     = JStr(obj, Resources.Strings.BSD())
				});
			}
			return result;
		}

		private static string JStr(string json, string key)
		{
			// The key is concatenated into the pattern without Regex.Escape, and Regex.Match
			// returns the first occurrence, so when a key appears more than once the earliest one
			// is read.
			Match m = Regex.Match(json, Resources.Strings.aF() + key + Resources.Strings.BSd());
			// A missing key returns p(), so the result is never null.
			return m.Success ? Unesc(m.Groups[1].Value) : Resources.Strings.p();
		}

		// Reverses Esc in a single left-to-right pass.
		private static string Unesc(string text) =>
			Regex.Replace(text, Regex.Escape(Resources.Strings.aa()) + "|" + Regex.Escape(Resources.Strings.BrM()),
				match => match.Value == Resources.Strings.aa() ? Resources.Strings.aA() : Resources.Strings.aF());
	}
}
