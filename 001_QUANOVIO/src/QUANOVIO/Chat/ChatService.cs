/*
 * Chat client for an HTTP relay that sends JSON POST requests and turns every reply or failure
 * into a ChatResult. Room ids come from a hash of a central-file path, optionally tagged with a
 * version, or from a join code. The user key is derived once, stored through AppSettings and
 * reused. Every JSON call goes through Post, and image uploads through PostFile; both first check
 * AppSettings.ChatInstalled, then attach the X-PP-Sig header built by AuthHeaders, and map web
 * errors through MapWebError. The relay address and user key are cached in static fields for the
 * life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using App.Failures;                      // AppSettings — 사용자별 채팅 설정 (HKCU)
using App.Geometry;

namespace QUANOVIO.Chat
{
    /// <summary>채팅 릴레이 클라이언트.
    /// 사용자 키는 인증키/기기 식별 해시(안정 식별 — 비밀번호 아님); 방은 중앙파일 경로 해시(프로젝트 범위).</summary>
    public static class ChatService
    {
        /// <summary>
        /// Relay address used when AppSettings.ChatRelay is unset or whitespace; BaseUrl resolves
        /// it once and every endpoint path is appended to it.
        /// </summary>
        private const string DefaultRelay = "https://chat-relay.example";
        /// <summary>
        /// Passed to TimeoutWebClient by Post for ordinary JSON requests; PostFile and
        /// DownloadImage pass 30000 instead.
        /// </summary>
        private const int Timeout    = 8000;

        /// <summary>
        /// Cached result of UserKey for the process lifetime; null means not yet computed, and
        /// ResetUserKey sets it back to null.
        /// </summary>
        private static string _userKey;
        /// <summary>
        /// Cached relay base; once set, later registry changes to ChatRelay are not seen until the
        /// process restarts.
        /// </summary>
        private static string _relay;

        /// <summary>릴레이 주소 — 사용자 설정(HKCU ChatRelay)이 있으면 그것, 없으면 기본 주소. 세션당 한 번 읽는다.</summary>
        private static string BaseUrl
        {
            get
            {
                if (_relay != null) return _relay;
                // A value that is only whitespace counts as unset and falls back to the default
                // address.
                string set = AppSettings.ChatRelay;
                // A trailing '/' is dropped, since the request paths begin with one.
                _relay = string.IsNullOrWhiteSpace(set) ? DefaultRelay : set.Trim().TrimEnd('/');
                return _relay;
            }
        }

        /// <summary>
        /// Image download endpoint used by DownloadImage; it is rebuilt from BaseUrl on each
        /// access, so it follows the cached relay.
        /// </summary>
        private static string AttUrl { get { return BaseUrl + "/att"; } }

        /// <summary>채팅 표시 이름 — 사용자가 직접 정함(HKCU). 미설정이면 Revit/OS 사용자명.</summary>
        public static string DisplayName
        {
            // AppSettings.DisplayName falls back from the registry value to the Revit user name
            // and then the OS user name; AuthHeaders reads it on every request, so a change signs
            // the next request.
            get { return AppSettings.DisplayName; }
            // The setter stores null as an empty string, and an empty stored value makes the
            // getter fall back again.
            set { AppSettings.DisplayName = value; }
        }

        // 요청 서명 키 — 세 조각을 이어 붙인다.
        private static string RawFp()
        {
            string m = "<SIGNING_KEY_PART_1>";
            string v = "<SIGNING_KEY_PART_2>";
            string u = "<SIGNING_KEY_PART_3>";
            // The three parts are joined in order to form the HMAC key that AuthHeaders passes to
            // Hmac, so any change to them changes every signature.
            return m + v + u;
        }

        /// <summary>중앙파일 경로 → "c:<해시>" 식별자. 경로 없음(비저장 등)이면 null.</summary>
        public static string RoomIdForCentralPath(string centralPath)
        {
            if (string.IsNullOrEmpty(centralPath)) return null;
            // Normalisation makes case, surrounding spaces and slash direction irrelevant, so
            // "C:/Proj/A.rvt" and "c:\proj\a.rvt" hash to the same room.
            string norm = centralPath.Trim().ToLowerInvariant().Replace('/', '\\');
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(norm));
                StringBuilder sb = new StringBuilder();
                // Only the first 8 of the 32 hash bytes are kept, giving 16 lowercase hex
                // characters, so each id is "c:" followed by 16 hex digits.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return "c:" + sb.ToString();
            }
        }

        /// <summary>프로젝트 방의 순수 이름(파일명, 확장자 제외). 경로가 없으면 null.</summary>
        public static string ProjectRoomTitle(string centralPath)
        {
            if (string.IsNullOrWhiteSpace(centralPath)) return null;
            // Path.GetFileNameWithoutExtension can throw on malformed paths; any exception yields
            // null, as does an empty or whitespace name such as a path ending in a separator.
            try
            {
                string name = Path.GetFileNameWithoutExtension(centralPath);
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch { return null; }
        }

        /// <summary>프로젝트 방 — 중앙파일+버전 단위. 버전이 다르면 다른 방.
        /// 경로 없음이면 null, 버전이 비면 경로 방 ID 그대로.</summary>
        public static string ProjectRoomId(string centralPath, string revitVersion)
        {
            string baseId = RoomIdForCentralPath(centralPath);
            if (baseId == null) return null;
            string ver = (revitVersion ?? string.Empty).Trim();
            StringBuilder vb = new StringBuilder();
            // Only letters and digits of the version survive, so "2024.1" becomes "20241" and the
            // id becomes baseId + "#20241"; a version with none of them, such as "..", gives the
            // plain path id.
            foreach (char c in ver) if (char.IsLetterOrDigit(c)) vb.Append(c);
            return vb.Length == 0 ? baseId : baseId + "#" + vb.ToString();
        }

        /// <summary>이 사용자의 키(안정·불투명). 저장된 키가 있으면 그것을 쓰고,
        /// 없으면 인증키 > 기기 식별 > 호스트 키 > 기기명:사용자명 순으로 만든다.</summary>
        public static string UserKey()
        {
            // After the first call returns, later calls return the cache, so the derivation below
            // runs at most once per process unless ResetUserKey clears it.
            if (_userKey != null) return _userKey;
            try
            {
                // 정본 — 한 번 만들어 저장한 키.
                string stored = AppSettings.StoredUserKey;
                // A stored value is accepted only if it is exactly 24 lowercase hex characters;
                // anything else, including "anon", is ignored and the key is derived again.
                if (IsKeyShaped(stored))
                {
                    _userKey = stored;
                    return _userKey;
                }

                string basis = null;
                // 인증키는 기기와 무관하게 고유.
                string lic = QUANOVIO.License.LicenseManager.ActivatedKey();
                // Trimming and upper-casing the activation key means the same key typed with
                // different case or spacing gives the same user key on any machine.
                if (!string.IsNullOrWhiteSpace(lic)) basis = "L|" + lic.Trim().ToUpperInvariant();
                if (basis == null)
                {
                    string inst = MachineIdentity.GetMachineGuidHash();   // 기기 고유키
                    if (!string.IsNullOrWhiteSpace(inst)) basis = "D|" + inst;
                }
                if (basis == null)
                {
                    string fp = MachineIdentity.GetHostKey();
                    // Last resort when no host key is available: machine name and OS user name
                    // joined by a colon, which changes if either is renamed.
                    basis = string.IsNullOrEmpty(fp)
                        ? Environment.MachineName + ":" + Environment.UserName
                        : fp;
                }
                using (SHA256 sha = SHA256.Create())
                {
                    // The prefix and the "L|"/"D|" tags keep different bases with equal text, such
                    // as an activation key and a machine hash, from hashing to the same input.
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("PPURI-UKEY|" + basis));
                    StringBuilder sb = new StringBuilder();
                    // 12 bytes are taken so the result is 24 hex characters, exactly the shape
                    // IsKeyShaped accepts on the next start.
                    for (int i = 0; i < 12; i++) sb.Append(h[i].ToString("x2"));   // 24 hex = 96-bit
                    _userKey = sb.ToString();
                }
                // 정본으로 보존 — 이후 기준값이 바뀌어도 이 값이 고정됨.
                AppSettings.SaveUserKey(_userKey);
            }
            catch { _userKey = "anon"; }
            // If any step throws, the key becomes "anon" for this process; it is not saved,
            // because SaveUserKey sits inside the try.
            return _userKey;
        }

        /// <summary>정본으로 저장 가능한 "키 모양" — 96-bit 소문자 hex(앱이 만드는 유일한 키 형태).</summary>
        private static bool IsKeyShaped(string s)
        {
            // Upper-case hex is rejected, since UserKey only ever writes lowercase "x2" output.
            if (string.IsNullOrEmpty(s) || s.Length != 24) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>
        /// Clears only the in-memory cache; the registry value stays, so the next UserKey call
        /// returns the stored key again when it is key-shaped.
        /// </summary>
        public static void ResetUserKey() { _userKey = null; }   // 다음 호출 때 재계산

        /// <summary>참여코드 → 방 ID("n:" + 코드). 영숫자 4~12자가 아니면 null.</summary>
        public static string RoomIdForCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            // The code is trimmed and upper-cased before the checks, so " ab12 " maps to "n:AB12";
            // char.IsLetterOrDigit also admits non-ASCII letters and digits.
            string c = code.Trim().ToUpperInvariant();
            foreach (char ch in c) if (!char.IsLetterOrDigit(ch)) return null;
            // Length is counted after trimming, so 3 or 13 characters give null.
            if (c.Length < 4 || c.Length > 12) return null;
            return "n:" + c;
        }

        public static ChatResult Open(string room, string name)
        { return Post("/open", Args("room", room, "n", name)); }

        /// <summary>대화방 생성.</summary>
        public static ChatResult Create(string name) { return Post("/create", Args("n", name)); }

        public static ChatResult Send(string room, string text)
        { return Post("/send", Args("room", room, "text", text)); }

        /// <summary>리치 전송 — 텍스트에 종류(<paramref name="kind"/>)와 페이로드(<paramref name="payload"/>)를 붙여 보냄.</summary>
        public static ChatResult SendAttachment(string room, string text, string kind, string payload)
        {
            // The relay receives "kind" and "px" in the same /send request that plain messages
            // use; Send simply omits them.
            return Post("/send", Args(
                "room", room, "text", text, "kind", kind, "px", payload));
        }

        /// <summary>
        /// Sends room and since as JSON, for example {"room":"n:AB12","since":42}.
        /// </summary>
        public static ChatResult Poll(string room, long since)
        { return Post("/poll", Args("room", room, "since", since)); }

        public static ChatResult History(string room, int count)
        { return Post("/history", Args("room", room, "count", count)); }

        /// <summary>이 id 이후 메시지를 최대 <paramref name="count"/>건.</summary>
        public static ChatResult HistoryAfter(string room, long afterId, int count)
        { return Post("/history", Args("room", room, "count", count, "after", afterId)); }

        /// <summary>이 id 이전(더 오래된) 메시지를 최대 <paramref name="count"/>건.</summary>
        public static ChatResult HistoryBefore(string room, long beforeId, int count)
        { return Post("/history", Args("room", room, "count", count, "before", beforeId)); }

        /// <summary>방 안 메시지 검색.</summary>
        public static ChatResult Search(string room, string q, int count)
        { return Post("/search", Args("room", room, "q", q, "count", count)); }

        public static ChatResult Leave(string room)
        { return Post("/leave", Args("room", room)); }

        /// <summary>
        /// The ids are copied into a List&lt;long&gt; before serialisation; a null ids argument
        /// throws from the List constructor before Post runs, so it is not turned into a
        /// ChatResult.
        /// </summary>
        public static ChatResult Delete(string room, IEnumerable<long> ids)
        { return Post("/delete", Args("room", room, "ids", new List<long>(ids))); }

        public static ChatResult Edit(string room, long id, string text)
        { return Post("/edit", Args("room", room, "id", id, "text", text)); }

        /// <summary>
        /// Args() with no pairs yields an empty dictionary, so the body sent is "{}" and the caller
        /// is identified only by the X-PP-Sig header.
        /// </summary>
        public static ChatResult Me() { return Post("/me", Args()); }

        /// <summary>친구 추가 — 코드로.</summary>
        public static ChatResult AddFriend(string code)
        { return Post("/friend/add", Args("code", code)); }

        public static ChatResult ListFriends()
        { return Post("/friend/list", Args()); }

        /// <summary>내 1:1 방 목록.</summary>
        public static ChatResult ListDmRooms()
        { return Post("/dmrooms", Args()); }

        /// <summary>미확인 카운트 조회 — rooms: 방 ID → 마지막으로 본 메시지 id. 1회 왕복.</summary>
        public static ChatResult Unread(IEnumerable<KeyValuePair<string, long>> rooms)
        {
            // Each room becomes its own {"room","since"} object inside a "rooms" array, so all
            // counts come back from one /unread request; an empty input still sends a request with
            // an empty array.
            List<Dictionary<string, object>> arr = new List<Dictionary<string, object>>();
            foreach (KeyValuePair<string, long> kv in rooms)
                arr.Add(Args(
                    "room", kv.Key,
                    "since", kv.Value));
            return Post("/unread", Args("rooms", arr));
        }

        public static ChatResult RemoveFriend(string ukey)
        { return Post("/friend/remove", Args("friend", ukey)); }

        public static ChatResult UploadImage(string room, byte[] data, string ext)
        {
            // Null or empty data returns a failed result at once, with no request and no
            // ChatInstalled check.
            if (data == null || data.Length == 0) return Fail("active_attachments_max");
            return PostFile(room, data, ext);
        }

        // ── 거절 감지: 네트워크 오류 중 서버가 HTTP 상태로 응답한 경우 ──

        private static bool IsSupportError(ChatResult r)
        {
            // True only for a network_error whose Detail starts with "HTTP ", which MapWebError
            // writes when the server answered with an HTTP status but its body held no parseable
            // error.
            return r != null && r.Ok == false
                && r.Error == "network_error"
                && !string.IsNullOrEmpty(r.Detail) && r.Detail.StartsWith("HTTP ");
        }

        public static bool LooksBlocked(ChatResult r) { return IsSupportError(r); }

        /// <summary>이미지 업로드 — 본문은 원본 바이트, 방 ID·확장자는 헤더로.</summary>
        private static ChatResult PostFile(string room, byte[] data, string ext)
        {
            // Same gate as Post: without the ChatInstalled flag nothing is sent and the caller
            // gets "set_up_revit".
            if (!AppSettings.ChatInstalled)
                return Fail("set_up_revit");
            try
            {
                using (var wc = new TimeoutWebClient(30000))           // 업로드는 일반 요청보다 넉넉히
                {
                    foreach (var kv in AuthHeaders())
                        wc.Headers[kv.Key] = kv.Value;                 // 서명 헤더 첨부
                    wc.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                    // The room id and file extension travel as headers because the body holds only
                    // the raw image bytes.
                    wc.Headers["X-Room"]   = room;
                    wc.Headers["X-Ext"]    = ext;
                    byte[] resp = wc.UploadData(BaseUrl + "/upload", "POST", data);
                    string json = Encoding.UTF8.GetString(resp);
                    // A body that deserialises to null, such as "null", becomes "no_response";
                    // invalid JSON throws and is reported as network_error by the general catch.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<ChatResult>(json)
                           ?? Fail("no_response");
                }
            }
            catch (WebException wex) { return MapWebError(wex); }
            catch (Exception ex)     { return Fail("network_error", ex); }
        }

        /// <summary>첨부 이미지 원본 다운로드. 실패 시 null.</summary>
        public static byte[] DownloadImage(string key)
        {
            // Unlike the other calls, failure here is signalled by null rather than a ChatResult,
            // and any exception is swallowed.
            if (!AppSettings.ChatInstalled) return null;           // 설치 전에는 요청하지 않음
            try
            {
                using (var wc = new TimeoutWebClient(30000))
                {
                    foreach (var kv in AuthHeaders())
                        wc.Headers[kv.Key] = kv.Value;             // 서명 헤더
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string pj = Newtonsoft.Json.JsonConvert.SerializeObject(
                        Args("key", key));
                    // The response bytes are returned unchanged; the caller decides how to decode
                    // them.
                    return wc.UploadData(AttUrl, "POST", Encoding.UTF8.GetBytes(pj));
                }
            }
            catch { return null; }
        }

        private static Dictionary<string, object> Args(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Elements are read as key/value pairs; an odd trailing element has no value and is
            // ignored, and a repeated key keeps its last value, e.g. Args("a",1,"a",2) gives
            // {"a":2}.
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                string key = kv[i] as string;
                if (string.IsNullOrEmpty(key)) continue;               // 키 위치 잘못 넘김 → 건너뜀(중단 방지)
                d[key] = kv[i + 1];
            }
            return d;
        }

        /// <summary>X-PP-Sig 서명 헤더(표시명 + 사용자 키 + 시각 + HMAC).</summary>
        private static Dictionary<string, string> AuthHeaders()
        {
            string name = DisplayName;
            // An empty name falls back to "user", and names longer than 24 UTF-16 characters are
            // cut to 24 before encoding.
            if (string.IsNullOrWhiteSpace(name)) name = "user";
            if (name.Length > 24) name = name.Substring(0, 24);
            // URL-safe base64 without padding, e.g. "abc" becomes "YWJj"; its alphabet has no ':',
            // so the signed string splits cleanly on colons.
            string nm = B64Url(Encoding.UTF8.GetBytes(name));
            // Whole seconds since the Unix epoch in UTC; the cast drops the fraction.
            long nt = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            string signed = nm + ":" + UserKey() + ":" + nt.ToString();    // 표시명까지 서명(스푸핑 방지)
            // The header value is name:key:time:hmac, where hmac is the lowercase hex HMAC-SHA256
            // of the first three fields under the RawFp key.
            return new Dictionary<string, string>
            {
                ["X-PP-Sig"] = signed + ":" + Hmac(RawFp(), signed),
            };
        }

        private static ChatResult MapWebError(WebException wex)
        {
            try
            {
                // An error response may carry a JSON body; if it parses to a ChatResult with an
                // Error, that result is returned unchanged.
                using (var rs = wex.Response != null ? wex.Response.GetResponseStream() : null)
                {
                    if (rs != null)
                    {
                        using (var sr = new StreamReader(rs, Encoding.UTF8))
                        {
                            string body = sr.ReadToEnd();
                            ChatResult parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatResult>(body);
                            if (parsed != null && !string.IsNullOrEmpty(parsed.Error))
                                return parsed;   // 서버가 돌려준 원본 에러를 그대로
                        }
                    }
                }
            }
            catch { }
            // Reaching here means there was no body, an unreadable body, invalid JSON or JSON
            // without Error, so the exception message is decorated instead.
            string detail = wex.Message;
            try
            {
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                // With an HTTP response the detail reads like "HTTP 403 Forbidden: <message>",
                // otherwise like "Timeout: <message>" from the WebExceptionStatus; IsSupportError
                // depends on the "HTTP " prefix.
                if (hr != null)
                    detail = "HTTP " + ((int)hr.StatusCode).ToString() + " " + hr.StatusCode + ": " + detail;
                else
                    detail = wex.Status.ToString() + ": " + detail;
            }
            catch { }
            return Fail("network_error", detail);
        }

        private static ChatResult Post(string path, object body)
        {
            // ChatInstalled is read from the registry on every call, so turning it off stops the
            // very next request.
            if (!AppSettings.ChatInstalled)
                return Fail("set_up_revit");
            try
            {
                using (var wc = new TimeoutWebClient(Timeout))
                {
                    // UTF-8 keeps non-ASCII message text and names intact when UploadString
                    // encodes the payload.
                    wc.Encoding = Encoding.UTF8;
                    foreach (var kv in AuthHeaders())
                        wc.Headers[kv.Key] = kv.Value;   // 표시명 서명
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string payload = Newtonsoft.Json.JsonConvert.SerializeObject(body);
                    // Every JSON endpoint is a POST to BaseUrl + path, e.g. BaseUrl + "/send".
                    string resp = wc.UploadString(BaseUrl + path, "POST", payload);
                    // A JSON null reply maps to "no_response"; errors other than WebException,
                    // including a malformed success body, become network_error with the exception
                    // message.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<ChatResult>(resp)
                           ?? Fail("no_response");
                }
            }
            catch (WebException wex) { return MapWebError(wex); }
            catch (Exception ex)     { return Fail("network_error", ex); }
        }

        /// <summary>
        /// The overloads build failed ChatResults; the detail forms also fill Detail, and a null
        /// exception leaves it null.
        /// </summary>
        private static ChatResult Fail(string error)
        { return new ChatResult { Ok = false, Error = error }; }
        private static ChatResult Fail(string error, string detail)
        { return new ChatResult { Ok = false, Error = error, Detail = detail }; }
        private static ChatResult Fail(string error, Exception ex)
        { return new ChatResult { Ok = false, Error = error, Detail = ex != null ? ex.Message : null }; }

        private static string B64Url(byte[] b)
        {
            // Standard base64 with '+' and '/' swapped for '-' and '_' and the '=' padding
            // removed.
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        private static string Hmac(string key, string data)
        {
            // Key and data are both UTF-8 encoded; the result is 64 lowercase hex characters.
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(data));
                StringBuilder sb = new StringBuilder(b.Length * 2);
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
