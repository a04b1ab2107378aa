/*
 * Holds the models for choosing shared parameters and remembering copy settings. SharedParamItem
 * is one parameter row with its selection, copy order, binding kind and category choices. Its
 * setters raise change notices for the properties that derive from them. CopyParamStore keeps one
 * mutable State per document key in a static dictionary that lasts for the whole process. It
 * creates each State on first request.
 */
using System;
using System.Collections.Generic;
using QUANOVIO.Shared;
namespace QUANOVIO.CopyParameter.Models
{
    public class SharedParamItem : Notifier
    {
        bool _selected;
        public bool Selected
        {
            get { return _selected; }
            // OrderText depends on the selection as well as the order, so it is raised here too.
            set { if (_selected == value) return; _selected = value; Raise("Selected"); Raise("OrderText"); }
        }

        public Guid Guid { get; set; }
        public string Name { get; set; }
        public int SourceIndex { get; set; }
        public string SourceFile { get; set; }
        public string SourceGroup { get; set; }
        public string RevitGroup { get; set; }
        string _groupHeader = "";
        public string GroupHeader { get { return _groupHeader; } set { if (_groupHeader == value) return; _groupHeader = value; Raise("GroupHeader"); } }

        int _order;   // 복사 순서 (0=미지정)
        public int Order
        {
            get { return _order; }
            set { if (_order == value) return; _order = value; Raise("Order"); Raise("OrderText"); }
        }
        /// <summary>
        /// For example, a selected row with order 3 shows "3번". An unselected row, or a row with
        /// order 0, shows an empty string.
        /// </summary>
        public string OrderText { get { return (_selected && _order > 0) ? (_order.ToString() + "번") : ""; } }

        public string TypeName { get; set; }
        public bool IsInstance { get; set; }
        public string SourceCategories { get; set; }          // 표시용 원본 카테고리명
        public HashSet<int> SourceCategoryIds { get; set; } = new HashSet<int>();   // 원본 카테고리 BIC

        bool _useOwn;           // 카테고리 행의 "원본" 체크
        /// <summary>
        /// Only the flag changes, but CategoryText is raised so views showing the category text
        /// refresh.
        /// </summary>
        public bool UseOwn { get { return _useOwn; } set { if (_useOwn == value) return; _useOwn = value; Raise("UseOwn"); Raise("CategoryText"); } }
        public HashSet<int> OwnCategories { get; set; } = new HashSet<int>();                       // 개별 지정 BIC

        string _cat = "";
        /// <summary>
        /// This setter has no equality check, so it raises a notice on every assignment.
        /// </summary>
        public string CategoryText { get { return _cat; } set { _cat = value; Raise("CategoryText"); } }

        public string Display { get { return Name + "  " + TypeName + ""; } }
        /// <summary>
        /// Returns an empty string when there is no group. Otherwise the group name follows a
        /// middle dot.
        /// </summary>
        public string GroupText { get { return string.IsNullOrWhiteSpace(RevitGroup) ? "" : ("· " + RevitGroup); } }
        public string BindKindText { get { return IsInstance ? Lang.T("인스턴스","Instance") : Lang.T("타입","Type"); } }
    }

    public static class CopyParamStore
    {
        /// <summary>
        /// Keys are compared ignoring case, so keys that differ only in case share one State.
        /// </summary>
        static readonly Dictionary<string, State> _map = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
        public class State
        {
            public int ExistingMode;              // ExistingParamMode
            public List<Guid> Order = new List<Guid>();
            public bool SortByName;
            public bool Saved;                    // 설정창에서 적용(OK)한 번이라도 있었는지
            public bool UseSourceCats = true;
            public List<int> CommonCats = new List<int>();
            /// <summary>
            /// Maps each parameter Guid to its own list of category ids.
            /// </summary>
            public Dictionary<Guid, List<int>> OwnCats = new Dictionary<Guid, List<int>>();
            public bool Sync = true;              // 복사 후 타입 ↔ 인스턴스 동기화
            public bool GroupByFile = true;       // 불러온 파일별 그룹
            public bool FolderTab = true;         // 현재 탭에 폴더 불러오기 보기
            public string Folder = "";            // 폴더 원본 탭 경로(프로젝트별 기억)
            public List<string> Targets = new List<string>();   // 마지막 대상 파일 경로
            public List<string> ParamFiles = new List<string>();   // 마지막 파라미터 원본 파일
        }
        public static State For(string docKey)
        {
            // A null key is treated as an empty key, so every null caller shares one State.
            if (docKey == null) docKey = "";
            State s;
            // A missing key gets a default State, which is stored at once. Later calls return the
            // same instance, so changes made by callers persist.
            if (!_map.TryGetValue(docKey, out s)) { s = new State(); _map[docKey] = s; }
            return s;
        }
    }
}
