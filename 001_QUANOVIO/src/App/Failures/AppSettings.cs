using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace App.Failures
{
    /// <summary>채팅 "로컬 전용" 저장소 — 중앙파일(RVT)에 기록하지 않는다.
    /// 사용자별 레지스트리(HKCU)에 채팅방 목록·설정을 저장해 Revit을 껐다 켜도 보존.</summary>
    internal static class AppSettings
    {
        /// <summary>이 세션에서 SetChatInstalled로 정한 값 — 레지스트리를 읽을 수 없을 때만 쓴다.</summary>
        private static bool _installed;

        /// <summary>채팅 사용 플래그(HKCU DWORD). 값이 없으면 꺼짐.</summary>
        public static bool ChatInstalled
        {
            get
            {
                try
                {
                    // The flag is read on every access and never cached, so toggling it affects
                    // the next request. Where the registry can't be read at all, the value set in
                    // this session holds.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(K))
                    {
                        if (k == null) return false;
                        object v = k.GetValue(BASE_KEY_NAME);
                        if (v == null) return false;
                        // A DWORD comes back as int. Any other value type counts as on unless its
                        // text is "0" or "false", so "yes" is on.
                        if (v is int) return (int)v != 0;
                        string s = (v.ToString() ?? "0").Trim();
                        return s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { return _installed; }
            }
        }

        /// <summary>ChatInstalled 설정 — DWORD 1/0.</summary>
        public static void SetChatInstalled(bool installed)
        {
            _installed = installed;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(K))
                {
                    if (k != null)
                        k.SetValue(BASE_KEY_NAME, installed ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>레지스트리 기본 키 — HKCU\Software\QUANOVIO</summary>
        private const string K     = @"SOFTWARE\QUANOVIO";
        /// <summary>사용자 고유명 값 이름</summary>
        private const string NAME  = "ChatName";
        /// <summary>최근 채팅방 목록 값 이름</summary>
        private const string ROOMS = "ChatRooms";
        /// <summary>프로젝트 채팅방 목록 값 이름</summary>
        private const string PROJ  = "ChatProjects";
        /// <summary>항목 구분자(탭) — 방ID + '\t' + 표시명</summary>
        private const char SEP = '\t';
        /// <summary>항목 구분자(;)</summary>
        private const char DELIM = ';';

        /// <summary>방별 마지막으로 본 메시지 id — 미확인 수 계산의 기준선.</summary>
        private const string SEEN = "ChatSeen";

        /// <summary>알림 설정 — 전부 기본값이 켜짐. 0/1.</summary>
        private const string NOTIFY      = "ChatNotify";
        /// <summary>
        /// The notification getters treat a missing or empty value as on.
        /// </summary>
        private const string NOTIFY_PRE  = "ChatNotifyPreview";
        private const string NOTIFY_STAY = "ChatNotifyStay";
        private const string NOTIFY_PIN  = "ChatNotifyPin";

        /// <summary>ChatInstalled 값 이름.</summary>
        private const string BASE_KEY_NAME = @"ChatInstalled";

        /// <summary>저장된 사용자 키 값 이름.</summary>
        private const string UKEY = "ChatUserKey";

        /// <summary>채팅 릴레이 주소 값 이름.</summary>
        private const string RELAY = "ChatRelay";

        /// <summary>채팅 릴레이 주소(예: "http://127.0.0.1:5080"). 미설정이면 null — ChatService 기본 주소.</summary>
        public static string ChatRelay
        {
            get { return Get(RELAY); }
        }

        /// <summary>저장된 사용자 키(없으면 null).</summary>
        public static string StoredUserKey
        {
            get { return Get(UKEY); }
        }

        /// <summary>사용자 키 저장 — 빈 값은 저장하지 않음.</summary>
        public static void SaveUserKey(string key)
        {
            if (!string.IsNullOrEmpty(key))
                Set(UKEY, key);
        }

        /// <summary>사용자 고유명. 미설정 상태일 때 Revit Username → OS UserName 순으로 폴백.</summary>
        public static string DisplayName
        {
            get
            {
                string v = Get(NAME);
                // A blank stored name falls back. Clearing the name restores the Revit or OS name.
                if (!string.IsNullOrWhiteSpace(v)) return v;
                // 폴백 1: Revit Username (로그인 계정명)
                try
                {
                    Autodesk.Revit.UI.UIApplication ui = QUANOVIO.App.UIApp;
                    if (ui != null)
                    {
                        string revitUser = ui.Application.Username;
                        if (!string.IsNullOrWhiteSpace(revitUser)) return revitUser;
                    }
                }
                catch { }
                // 폴백 2: OS 계정명
                try { return Environment.UserName; }
                catch { return "user"; }
            }
            // Null is stored as an empty string, which the getter treats as unset.
            set { Set(NAME, value ?? string.Empty); }
        }

        /// <summary>최근 채팅방 — (방ID, 마지막으로 쓴 표시명) 리스트</summary>
        public static List<string[]> LoadRooms()
        {
            List<string[]> list = new List<string[]>();
            string raw = Get(ROOMS);
            if (string.IsNullOrWhiteSpace(raw)) return list;
            // Stored form: "id\tname;id\tname". Empty segments from a stray ';' are skipped.
            foreach (string part in raw.Split(new[] { DELIM }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = part.Split(SEP);
                string id  = p[0].Trim();
                if (id.Length == 0) continue;
                // Ids are compared case-insensitively, and the first occurrence wins.
                if (list.Exists(q => string.Equals(q[0], id, StringComparison.OrdinalIgnoreCase))) continue; // 중복 제거
                // An entry with no name, or an empty name, shows its id.
                list.Add(new[] { id, p.Length > 1 && p[1].Length > 0 ? p[1] : id });   // 표시명 없으면 id 대체
            }
            return list;
        }

        /// <summary>최근 채팅방 추가, 이미 있으면 표시명만 갱신.</summary>
        public static void SaveRoom(string roomId, string name)
        {
            string id = roomId;
            if (string.IsNullOrWhiteSpace(id)) return;
            id = id.Trim();
            // Tabs and ';' in the name become spaces so the name cannot split an entry.
            string nm = (name ?? id).Replace(SEP, ' ').Replace(DELIM, ' ');

            List<string[]> all = LoadRooms();
            string[] existing = all.Find(p => string.Equals(p[0], id, StringComparison.OrdinalIgnoreCase));
            // An existing room keeps its position. New rooms are appended, and this list has no
            // size limit.
            if (existing != null) existing[1] = nm;     // 제자리 유지하며 표시명만 갱신
            else all.Add(new[] { id, nm });
            SaveRecent(all);
        }

        /// <summary>목록에서 항목 제거(나가기).</summary>
        public static void RemoveRoom(string roomId)
        {
            string id = roomId;
            List<string[]> all = LoadRooms();
            // Removal ignores case, matching how LoadRooms deduplicates.
            all.RemoveAll(p => string.Equals(p[0], id, StringComparison.OrdinalIgnoreCase));
            SaveRecent(all);
        }

        private static void SaveRecent(List<string[]> all)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] p in all)
            {
                if (sb.Length > 0) sb.Append(DELIM);
                sb.Append(p[0]).Append(SEP).Append(p[1]);
            }
            Set(ROOMS, sb.ToString());
        }

        // ─── 프로젝트 채팅방 (중앙파일 경로 기반 방) — 최근 방과 별도 저장 ───────

        /// <summary>프로젝트 방 — (방ID, 표시명) 리스트.</summary>
        public static List<string[]> LoadSeenRooms()
        {
            List<string[]> list = new List<string[]>();
            string raw = Get(PROJ);
            if (string.IsNullOrWhiteSpace(raw)) return list;
            foreach (string part in raw.Split(new[] { DELIM }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = part.Split(SEP);
                // Unlike the recent list, an entry without a tab is dropped here rather than shown
                // by its id.
                if (p.Length < 2 || string.IsNullOrWhiteSpace(p[0])) continue;
                // Project ids are compared case-sensitively, unlike recent rooms.
                if (list.Exists(q => q[0] == p[0])) continue;
                list.Add(new[] { p[0], p[1] });
            }
            return list;
        }

        /// <summary>프로젝트 방 추가, 이미 있으면 표시명만 갱신. 최대 20개(오래된 것부터 제거).</summary>
        public static void SaveSeenRoom(string roomId, string name)
        {
            string id = roomId;
            if (string.IsNullOrEmpty(id)) return;
            string nm = (name ?? id).Replace(SEP, ' ').Replace(DELIM, ' ');

            List<string[]> all = LoadSeenRooms();
            string[] existing = all.Find(p => p[0] == id);
            if (existing != null) existing[1] = nm;
            else all.Add(new[] { id, nm });
            // The oldest-added entries are trimmed from the front: 22 entries lose the first two.
            // Renaming does not move an entry, so a renamed room can still be trimmed.
            if (all.Count > 20) all.RemoveRange(0, all.Count - 20);
            StringBuilder sb = new StringBuilder();
            foreach (string[] p in all)
            {
                if (sb.Length > 0) sb.Append(DELIM);
                sb.Append(p[0]).Append(SEP).Append(p[1]);
            }
            Set(PROJ, sb.ToString());
        }

        /// <summary>목록에서 항목 제거 — 목록에서 지우는 것뿐.</summary>
        public static void RemoveSeenRoom(string roomId)
        {
            string id = roomId;
            List<string[]> all = LoadSeenRooms();
            all.RemoveAll(p => p[0] == id);
            StringBuilder sb = new StringBuilder();
            foreach (string[] p in all)
            {
                if (sb.Length > 0) sb.Append(DELIM);
                sb.Append(p[0]).Append(SEP).Append(p[1]);
            }
            Set(PROJ, sb.ToString());
        }

        // ─── 읽음 기준선 — "마지막으로 본 메시지" id(방ID → id) ──────────────────

        /// <summary>읽음 기준선 전체 맵(방ID → id). 형식: "방ID\tid;방ID\tid".</summary>
        public static Dictionary<string, long> LoadReadMarks()
        {
            // Keys ignore case. A repeated room id keeps its last value.
            Dictionary<string, long> map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            string raw = Get(SEEN);
            if (string.IsNullOrWhiteSpace(raw)) return map;
            foreach (string part in raw.Split(new[] { DELIM }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = part.Split(SEP);
                long v;
                // Entries with a non-numeric id are skipped.
                if (p.Length >= 2 && !string.IsNullOrWhiteSpace(p[0]) && long.TryParse(p[1], out v))
                    map[p[0]] = v;
            }
            return map;
        }

        /// <summary>방의 읽음 기준선을 올린다(더 작은 값으로 낮추지 않음 — 단조 증가). 최대 60건 저장.</summary>
        public static void SaveReadMark(string roomId, long lastId)
        {
            // Zero and negative ids are ignored.
            if (string.IsNullOrEmpty(roomId) || lastId <= 0) return;
            Dictionary<string, long> cur = LoadReadMarks();
            long have;
            // The mark only rises. An older id never lowers it, so unread counts never grow back.
            if (cur.TryGetValue(roomId, out have) && have >= lastId) return;   // 되감지 않음
            cur[roomId] = lastId;
            StringBuilder sb = new StringBuilder();
            sb.Append(roomId).Append(SEP).Append(lastId);
            int n = 1;
            foreach (KeyValuePair<string, long> kv in cur)
            {
                // This room is written first, then other entries in dictionary enumeration order
                // up to 60 in total. The others are not stored.
                if (string.Equals(kv.Key, roomId, StringComparison.OrdinalIgnoreCase)) continue;
                if (++n > 60) break;    // 상한 60건
                if (sb.Length > 0) sb.Append(DELIM);
                sb.Append(kv.Key).Append(SEP).Append(kv.Value);
            }
            Set(SEEN, sb.ToString());
        }

        // ─── 알림 설정 (로컬 전용) ───────────────────────────────────────────────

        private static bool Flag(string name, bool dflt)
        {
            string v = Get(name);
            if (string.IsNullOrEmpty(v)) return dflt;
            // Only "1" counts as on. Any other non-empty text, such as "true", counts as off.
            return v == "1";
        }

        /// <summary>새 메시지 알림창 — 전체 끔/켬. 기본 켬.</summary>
        public static bool NotifyEnabled
        {
            get { return Flag(NOTIFY, true); }
            set { Set(NOTIFY, value ? "1" : "0"); }
        }

        /// <summary>알림창 내용 미리보기. 기본 켬.</summary>
        public static bool NotifyPreview
        {
            get { return Flag(NOTIFY_PRE, true); }
            set { Set(NOTIFY_PRE, value ? "1" : "0"); }
        }

        /// <summary>알림창 유지 초단위 — 3~30초(기본 5).</summary>
        public static int NotifyStaySeconds
        {
            get
            {
                int v;
                // A stored value outside 3–30 reads as 5, not as the nearest limit.
                if (int.TryParse(Get(NOTIFY_STAY), out v) && v >= 3 && v <= 30) return v;
                return 5;
            }
            // The setter clamps: 45 is stored as 30 and 1 as 3.
            set { Set(NOTIFY_STAY, Math.Max(3, Math.Min(30, value)).ToString()); }
        }

        /// <summary>알림창 고정 여부. 기본 켬.</summary>
        public static bool NotifyKeepPin
        {
            get { return Flag(NOTIFY_PIN, true); }
            set { Set(NOTIFY_PIN, value ? "1" : "0"); }
        }

        // ─── 레지스트리 ─────────────────────────────────────────────────────────

        private static string Get(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(K))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        private static void Set(string name, string value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(K))
                {
                    // Values are written as strings, and null is written as empty. Registry
                    // failures are silently ignored.
                    if (k != null) { k.SetValue(name, value ?? string.Empty); return; }
                }
            }
            catch { }
        }
    }
}
