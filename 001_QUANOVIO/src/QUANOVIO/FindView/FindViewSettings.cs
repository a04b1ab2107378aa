/*
 * Holds the data types and saved settings for the find-view window. A bindable family-type row and
 * a grouping level raise change notifications for the UI. Plain snapshot classes carry grouping
 * and sort state that does not depend on any document. Three static helpers store this state as
 * XML under the roaming AppData QUANOVIO\Settings folder: named grouping presets, per-document
 * grouping and sort configs keyed by path or title, and the font size. Every load and save
 * swallows exceptions, so a missing or bad file gives defaults, null or an empty list. A converter
 * turns a level number into a left indent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;        // INotifyPropertyChanged 용
using System.IO;                    // 설정 파일 저장
using System.Linq;                  // LINQ 사용

using System.Windows;
using System.Windows.Data;

using Autodesk.Revit.DB;

using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
	// ---------------------------------------------------------------
	// 패밀리 형식 항목 한 개의 상태를 담는 클래스
	// ---------------------------------------------------------------
	public class FamilySymbolItem : INotifyPropertyChanged
	{
		// 표시 이름에 해당하는 요소 Id
		public ElementId Id { get; set; }
		// 실제 Revit 데이터 (설정 적용 시 필요)
		public Family RevitFamily { get; set; }
		public FamilySymbol RevitSymbol { get; set; }
		// 항목의 이름
		private string _name;
		/// <summary>
		/// Name is the only property of this class that raises PropertyChanged, so it is the only
		/// one a binding sees change in place.
		/// </summary>
		public string Name
		{
			get => _name;
			set { _name = value; OnPropertyChanged(nameof(Name)); }
		}
		// 패밀리 이름
		public string FamilyName { get => fam_name; set => fam_name = value; }
		private string fam_name;
		// 패밀리 범주 이름
		public string FamilyCategory { get => fam_grp_name; set => fam_grp_name = value; }
		private string fam_grp_name;
		// 패밀리 종류 이름
		public string FamilyKind { get => fam_kind; set => fam_kind = value; }
		private string fam_kind;
		// "이 패밀리의 형식을 수정 가능한지" 여부
		public bool IsEditable { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string n)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
	}

	// ---------------------------------------------------------------
	// 그룹핑 단계 1개의 상태 (VS 스타일)
	// ---------------------------------------------------------------
	public class GroupingLevel : INotifyPropertyChanged
	{
		// ---------------------------------------------------------------
		// 그룹핑 기준 옵션 목록 (<없음> 포함)
		// ---------------------------------------------------------------
		private static readonly List<string> _parameters = new List<string>
		{
			"<없음>",
			Lang.T("카테고리 유형","Category type"),
			Lang.T("타입 이름","Type Name"),
			Lang.T("매개변수","Level"),
			Lang.T("문자 1~2글자씩","Characters 1~2"),
			Lang.T("문자 3~4글자씩","Characters 3~4"),
			Lang.T("문자 1~4글자씩","Characters 1~4"),
			Lang.T("문자 1~6글자씩","Characters 1~6"),
		};
		/// <summary>
		/// Same literal as the first option above; selection, reset and file loading fall back to
		/// it, and IsEnabled compares against it.
		/// </summary>
		public const string NONE = "<없음>";

		// Available Parameters — 이 단계에서 선택 가능한 항목
		private ObservableCollection<string> _availableParameters
			= new ObservableCollection<string>(_parameters);

		// 선택 가능 여부
		private bool _canSelect = false;

		// 이 단계 그룹핑 기준
		private string _selectedParameter = NONE;
		private bool _useAllChars = true;   // true=모두, false=앞N글자
		/// <summary>
		/// The LeadingCharCount setter keeps this between 1 and 99, but Reset writes the field
		/// directly.
		/// </summary>
		private int _leadingCharCount = 1;    // N글자씩 값 (기본 1)

		// 이 그룹핑의 우선순위
		// 1 = 1st Grouping, 2 = 2nd Grouping, 3 = 3rd Grouping
		private int _priority;

		// Priority 숫자를 "1st Grouping" 등 표시 문자열로 변환
		public string PriorityLabel
		{
			// Priorities 1 to 6 get fixed labels; any other value falls to the default, e.g. 7
			// gives "7th Grouping" and 0 gives "0th Grouping".
			get
			{
				switch (Priority)
				{
					case 1: return Lang.T("1차 그룹화","1st Grouping");
					case 2: return Lang.T("2차 그룹화","2nd Grouping");
					case 3: return Lang.T("3차 그룹화","3rd Grouping");
					case 4: return Lang.T("4차 그룹화","4th Grouping");
					case 5: return Lang.T("5차 그룹화","5th Grouping");
					case 6: return Lang.T("6차 그룹화","6th Grouping");
					default: return Lang.T($"{Priority}단계 그룹화",$"{Priority}th Grouping");
				}
			}
		}

		/// <summary>
		/// No notification is raised for Priority or PriorityLabel, so Priority should be assigned
		/// before the level is bound.
		/// </summary>
		public int Priority
		{
			get => _priority;
			set => _priority = value;
		}

		// --- 계산 프로퍼티 ---

		// ListView의 ItemsSource에 바인딩
		public IReadOnlyList<string> AvailableParameters => _availableParameters;

		// 해당 컬럼에 있는 값들로 AvailableParameters 갱신
		public void UpdateAvailableParameters(IEnumerable<string> paramNames)
		{
			// NONE always comes first, then the given names sorted with the current culture's
			// string order, e.g. {"Type","Level"} gives [NONE, "Level", "Type"]; duplicates are
			// kept.
			var baseList = new List<string> { NONE };
			baseList.AddRange(paramNames.OrderBy(p => p));
			// A new collection replaces the old one instead of being edited, so this notification
			// is what makes the bound list pick up the change.
			_availableParameters = new ObservableCollection<string>(baseList);
			OnPropertyChanged(nameof(AvailableParameters));

			// If the current choice is no longer offered, the selection falls back to NONE through
			// the setter, so the dependent flags notify too.
			if (!_availableParameters.Contains(_selectedParameter))
			{
				SelectedParameter = NONE;
			}
		}

		public bool CanSelect
		{
			get => _canSelect;
			set { _canSelect = value; OnPropertyChanged(nameof(CanSelect)); }
		}

		public string SelectedParameter
		{
			get => _selectedParameter;
			set
			{
				// An equal value returns early with no notifications; a null value is stored as
				// NONE.
				if (_selectedParameter == value) return;
				_selectedParameter = value ?? NONE;
				OnPropertyChanged(nameof(SelectedParameter));
				// IsEnabled and UseCharOptionsEnabled are derived from the selection, so they are
				// announced again here.
				OnPropertyChanged(nameof(IsEnabled));
				OnPropertyChanged(nameof(UseCharOptionsEnabled));
			}
		}

		/// <summary>
		/// True only when a real parameter is chosen; NONE, null and empty all count as disabled.
		/// </summary>
		public bool IsEnabled =>
			_selectedParameter != NONE &&
			!string.IsNullOrEmpty(_selectedParameter);

		public bool UseCharOptionsEnabled => IsEnabled;

		public bool UseAllChars
		{
			get => _useAllChars;
			// UseLeadingChars is the inverse of this flag, so both names are announced from this
			// one setter.
			set { _useAllChars = value; OnPropertyChanged(nameof(UseAllChars)); OnPropertyChanged(nameof(UseLeadingChars)); }
		}

		public bool UseLeadingChars
		{
			get => !_useAllChars;
			set { UseAllChars = !value; }
		}

		public int LeadingCharCount
		{
			get => _leadingCharCount;
			set
			{
				// Clamps to 1..99, e.g. 0 becomes 1 and 150 becomes 99.
				if (value < 1) value = 1;
				if (value > 99) value = 99;
				_leadingCharCount = value;
				OnPropertyChanged(nameof(LeadingCharCount));
			}
		}

		// 이전 단계 선택 변경 시 초기화
		public void Reset(bool canSelect = false)
		{
			// Writing the fields directly skips the setters' early return and clamp, so every
			// dependent property is then announced explicitly; CanSelect is set last.
			_selectedParameter = NONE;
			_useAllChars = true;
			_leadingCharCount = 1;

			OnPropertyChanged(nameof(SelectedParameter));
			OnPropertyChanged(nameof(IsEnabled));
			OnPropertyChanged(nameof(UseCharOptionsEnabled));
			OnPropertyChanged(nameof(UseAllChars));
			OnPropertyChanged(nameof(UseLeadingChars));
			OnPropertyChanged(nameof(LeadingCharCount));

			CanSelect = canSelect;
		}

		// 생성자 — Priority는 ViewModel에서 직접 할당하므로 여기서는 손대지 않음
		public GroupingLevel() { }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	// ---------------------------------------------------------------
	// 그룹핑 한 단계의 상태를 문서 독립적으로 담는 스냅샷 (프리셋용)
	// ---------------------------------------------------------------
	public class GroupingLevelSnapshot
	{
		/// <summary>
		/// These defaults match a fresh GroupingLevel, so a missing XML attribute restores an
		/// untouched level.
		/// </summary>
		public string SelectedParameter { get; set; } = GroupingLevel.NONE;
		public bool UseAllChars { get; set; } = true;
		public int LeadingCharCount { get; set; } = 1;
	}

	// ---------------------------------------------------------------
	// 이름 붙인 그룹핑 프리셋
	// ---------------------------------------------------------------
	public class GroupingPreset
	{
		public string Name { get; set; } = string.Empty;
		public List<GroupingLevelSnapshot> Levels { get; set; } = new List<GroupingLevelSnapshot>();
	}

	// ---------------------------------------------------------------
	// 사용자 정의 그룹핑 프리셋 XML 저장/로드 관리자
	// ---------------------------------------------------------------
	public static class GroupingPresetManager
	{
		/// <summary>
		/// Computed on each access; the folder is created each time and a failure is ignored,
		/// leaving any file error to the caller's catch.
		/// </summary>
		private static string PresetFilePath
		{
			get
			{
				var dir = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"QUANOVIO", "Settings");
				try { Directory.CreateDirectory(dir); } catch { }
				return Path.Combine(dir, "FindViewGroupPresets.xml");
			}
		}

		public static System.Collections.Generic.List<GroupingPreset> Load()
		{
			var list = new System.Collections.Generic.List<GroupingPreset>();
			try
			{
				// No file yet gives an empty list.
				if (!System.IO.File.Exists(PresetFilePath)) return list;
				var doc = System.Xml.Linq.XDocument.Load(PresetFilePath);
				// A missing root element is treated as having no presets.
				foreach (var p in doc.Root?.Elements("GroupPreset") ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
				{
					var name = (string)p.Attribute("Name") ?? string.Empty;
					// Presets with a missing or blank Name are skipped; the rest keep file order,
					// and duplicate names are not merged.
					if (string.IsNullOrWhiteSpace(name)) continue;
					var preset = new GroupingPreset { Name = name };
					foreach (var l in p.Elements("Level"))
					{
						// Missing attributes take the snapshot defaults; a malformed value throws
						// and ends the loop, and the presets read before it are still returned.
						preset.Levels.Add(new GroupingLevelSnapshot
						{
							SelectedParameter = (string)l.Attribute("Param") ?? GroupingLevel.NONE,
							UseAllChars = (bool?)l.Attribute("UseAll") ?? true,
							LeadingCharCount = (int?)l.Attribute("Chars") ?? 1
						});
					}
					list.Add(preset);
				}
			}
			catch { }
			return list;
		}

		public static void Save(System.Collections.Generic.IEnumerable<GroupingPreset> presets)
		{
			try
			{
				// Writes the whole list and replaces the file; a null preset Name makes XAttribute
				// throw here, so the catch leaves the old file untouched.
				var el = new System.Xml.Linq.XElement(
					"GroupPresets",
					presets.Select(p => new System.Xml.Linq.XElement(
						"GroupPreset",
						new System.Xml.Linq.XAttribute("Name", p.Name),
						p.Levels.Select(l => new System.Xml.Linq.XElement(
							"Level",
							new System.Xml.Linq.XAttribute("Param", l.SelectedParameter),
							new System.Xml.Linq.XAttribute("UseAll", l.UseAllChars),
							new System.Xml.Linq.XAttribute("Chars", l.LeadingCharCount))))));
				new System.Xml.Linq.XDocument(el).Save(PresetFilePath);
			}
			catch { }
		}
	}
	// ---------------------------------------------------------------
	// Model-scoped 문서 설정: 문서별 그룹핑 + 정렬 스냅샷 저장소
	// ---------------------------------------------------------------

	// 문서 독립적 정렬 레벨
	public class SortLevelSnapshot
	{
		/// <summary>PropertyPath 문자열 ("" = 미선택)</summary>
		public string ColumnProperty { get; set; } = "Name";
		public bool IsAscending { get; set; } = true;
		public bool IsEnabled { get; set; } = false;
	}

	// 한 문서의 저장 묶음
	public class FindViewDocConfig
	{
		// 그룹핑 레벨 — 우선순위 순서대로 저장된다.
		public System.Collections.Generic.List<GroupingLevelSnapshot> Grouping { get; set; }
			= new System.Collections.Generic.List<GroupingLevelSnapshot>();
		public System.Collections.Generic.List<SortLevelSnapshot> Sort { get; set; }
			= new System.Collections.Generic.List<SortLevelSnapshot>();

		/// <summary>
		/// False when both lists are null or empty.
		/// </summary>
		public bool HasAny => (Grouping != null && Grouping.Count > 0) ||
		                      (Sort     != null && Sort.Count > 0);
	}

	// 파일 I/O 헬퍼
	public static class FindViewDocSettings
	{
		private static string FilePath
		{
			get
			{
				var dir = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"QUANOVIO", "Settings");
				try { Directory.CreateDirectory(dir); } catch { }
				return Path.Combine(dir, "FindViewDocSettings.xml");
			}
		}

		/// 문서 키 생성. 저장됐으면 경로, 아니면 타이틀 기반
		public static string GetKey(Document doc)
		{
			// Keys are lower-cased: a saved document gives its full path, e.g. C:\Proj\A.rvt gives
			// c:\proj\a.rvt. An unsaved one gives "unsaved." plus its title, so two unsaved
			// documents with the same title share a key. An exception returns null, which Load and
			// Save treat as no key.
			if (doc == null) return null;
			try
			{
				var pathName = doc.PathName;
				if (!string.IsNullOrEmpty(pathName))
					return pathName.ToLowerInvariant();
				// unsaved doc: title-based
				return "unsaved." + (doc.Title ?? string.Empty).ToLowerInvariant();
			}
			catch { return null; }
		}

		/// 키로 설정 로드. 없으면 null
		public static FindViewDocConfig Load(string key)
		{
			if (string.IsNullOrEmpty(key)) return null;
			try
			{
				// A missing file, missing root or missing key all give null, meaning nothing is
				// stored.
				if (!System.IO.File.Exists(FilePath)) return null;
				var doc = System.Xml.Linq.XDocument.Load(FilePath);
				var root = doc.Root;
				if (root == null) return null;

				// Takes the first Doc whose Key matches ignoring case; keys from GetKey are
				// already lower-case.
				var docEl = root.Elements("Doc")
				                .FirstOrDefault(d => string.Equals(
				                    (string)d.Attribute("Key"), key,
				                    System.StringComparison.OrdinalIgnoreCase));
				if (docEl == null) return null;

				var cfg = new FindViewDocConfig();

				// 그룹핑 레벨 로드
				var grpEl = docEl.Element("Grouping");
				if (grpEl != null)
				{
					foreach (var g in grpEl.Elements("Level"))
					{
						// Levels are read in file order, which is the order Save wrote them in.
						cfg.Grouping.Add(new GroupingLevelSnapshot
						{
							SelectedParameter = (string)g.Attribute("Param") ?? GroupingLevel.NONE,
							UseAllChars       = (bool?)g.Attribute("UseAll") ?? true,
							LeadingCharCount  = (int?)g.Attribute("Chars") ?? 1
						});
					}
				}

				// 정렬 레벨 로드
				var srtEl = docEl.Element("Sort");
				if (srtEl != null)
				{
					foreach (var s in srtEl.Elements("Level"))
					{
						// A missing Prop means the Name column, sorted ascending and disabled.
						cfg.Sort.Add(new SortLevelSnapshot
						{
							ColumnProperty = (string)s.Attribute("Prop") ?? "Name",
							IsAscending    = (bool?)s.Attribute("Asc") ?? true,
							IsEnabled      = (bool?)s.Attribute("Enabled") ?? false
						});
					}
				}

				// A matching entry gives a config even when both lists are empty; a malformed
				// attribute anywhere gives null instead.
				return cfg;
			}
			catch { return null; }
		}

		/// 키로 설정 저장 (기존 항목 교체)
		public static void Save(string key, FindViewDocConfig cfg)
		{
			// A null or empty key or a null cfg writes nothing.
			if (string.IsNullOrEmpty(key) || cfg == null) return;
			try
			{
				System.Xml.Linq.XElement root;
				if (System.IO.File.Exists(FilePath))
				{
					var doc = System.Xml.Linq.XDocument.Load(FilePath);
					// An unreadable existing file throws into the catch, so nothing is saved and
					// the file is not rebuilt.
					root = doc.Root ?? new System.Xml.Linq.XElement("FindViewDocSettings");
				}
				else
				{
					root = new System.Xml.Linq.XElement("FindViewDocSettings");
				}

				// 기존 동일 Key 항목 제거
				root.Elements("Doc")
				    .Where(d => string.Equals(
				        (string)d.Attribute("Key"), key,
				        System.StringComparison.OrdinalIgnoreCase))
				    .ToList()
				    .ForEach(d => d.Remove());

				// 새 항목 추가
				var docEl = new System.Xml.Linq.XElement("Doc",
					new System.Xml.Linq.XAttribute("Key", key),
					new System.Xml.Linq.XElement("Grouping",
						(cfg.Grouping ?? new System.Collections.Generic.List<GroupingLevelSnapshot>())
						.Select(g => new System.Xml.Linq.XElement("Level",
							new System.Xml.Linq.XAttribute("Param",    g.SelectedParameter ?? GroupingLevel.NONE),
							new System.Xml.Linq.XAttribute("UseAll",   g.UseAllChars),
							new System.Xml.Linq.XAttribute("Chars",    g.LeadingCharCount)))),
					new System.Xml.Linq.XElement("Sort",
						(cfg.Sort ?? new System.Collections.Generic.List<SortLevelSnapshot>())
						.Select(s => new System.Xml.Linq.XElement("Level",
							new System.Xml.Linq.XAttribute("Prop",    s.ColumnProperty ?? "Name"),
							new System.Xml.Linq.XAttribute("Asc",     s.IsAscending),
							new System.Xml.Linq.XAttribute("Enabled", s.IsEnabled))))
				);
				// Removing every case-insensitive match before this keeps one Doc per key; the new
				// entry is added at the end.
				root.Add(docEl);
				// Rewrites the whole file, so entries for other documents survive only because
				// they were loaded into root first.
				new System.Xml.Linq.XDocument(root).Save(FilePath);
			}
			catch { }
		}
	}

	// ---------------------------------------------------------------
	// UI 전역 설정 (비-모드별)
	// 폰트 크기 등 — 디스크에 저장해 두면 재시작 후에도 유지된다.
	// ---------------------------------------------------------------
	public static class FindViewUiPrefs
	{
		// 폰트 크기 허용 범위
		public const double FontMin     = 10;
		public const double FontMax     = 22;
		public const double FontDefault = 12;

		private static string FilePath
		{
			get
			{
				var dir = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"QUANOVIO", "Settings");
				try { Directory.CreateDirectory(dir); } catch { }
				return Path.Combine(dir, "FindViewUiPrefs.xml");
			}
		}

		/// <summary>
		/// Values outside 10..22 are pinned to the nearest bound, e.g. 8 gives 10 and 30 gives 22;
		/// NaN fails both tests and passes through unchanged.
		/// </summary>
		private static double Clamp(double v)
			=> v < FontMin ? FontMin : (v > FontMax ? FontMax : v);

		/// 저장된 글꼴 크기 불러오기. 없거나 오류 시 기본값 반환
		public static double LoadFontSize()
		{
			try
			{
				if (File.Exists(FilePath))
				{
					var doc  = System.Xml.Linq.XDocument.Load(FilePath);
					// A missing FontSize attribute falls through to the default; an unparsable one
					// throws and also ends at the default.
					var v    = (double?)doc.Root?.Attribute("FontSize");
					if (v.HasValue)
						return Clamp(v.Value);
				}
			}
			catch { }
			return FontDefault;
		}

		/// 글꼴 크기 디스크 저장
		public static void SaveFontSize(double size)
		{
			try
			{
				var doc = new System.Xml.Linq.XDocument(
					new System.Xml.Linq.XElement("FindViewUiPrefs",
						new System.Xml.Linq.XAttribute("FontSize", Clamp(size))));
				// Replaces the whole file with a single FontSize, clamped the same way as on load.
				doc.Save(FilePath);
			}
			catch { }
		}
	}

	// ---------------------------------------------------------------
	// 단계 숫자를 들여쓰기 Margin으로 변환하는 컨버터
	// ---------------------------------------------------------------
	public class IndentConverter : IValueConverter
	{
		/// <summary>
		/// Shared instance for bindings; its IndentSize is the default width per level.
		/// </summary>
		public static readonly IndentConverter Instance = new IndentConverter();

		/// <summary>한 단계당 들여쓰기 픽셀 너비 (기본 12px)</summary>
		public double IndentSize { get; set; } = 12;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// 파라미터로 크기를 오버라이드 가능
			var size = IndentSize;
			// A numeric ConverterParameter replaces IndentSize for this call, parsed with the
			// current culture, e.g. "20" gives 20 px per level.
			if (parameter != null && double.TryParse(parameter.ToString(), out var p))
				size = p;

			int level = 0;
			// Only int and long values count; anything else, including null, is level 0. A long is
			// cast unchecked.
			if      (value is int i)    level = i;
			else if (value is long l)   level = (int)l;

			// Negative levels clamp to 0; level 3 at 12 px gives a 36 px margin.
			var margin = System.Math.Max(0, level) * size;

			// 타겟 타입에 따라 Thickness 또는 double 반환
			if (targetType == typeof(System.Windows.Thickness) ||
			    targetType == typeof(object))
				return new System.Windows.Thickness(margin, 0, 0, 0);

			if (targetType == typeof(double))
				return margin;

			// Any other target type also gets a Thickness.
			return new System.Windows.Thickness(margin, 0, 0, 0);
		}

		/// <summary>
		/// The conversion works one way only.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			=> throw new NotSupportedException();
	}
}
