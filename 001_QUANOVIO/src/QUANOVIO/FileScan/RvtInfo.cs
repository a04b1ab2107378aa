/*
 * Reads a Revit model's version and worksharing state straight from the file's compound-storage
 * structure, without running Revit. Read opens the file through ole32 StgOpenStorage and pulls the
 * BasicFileInfo stream as raw bytes. It decodes those bytes several ways and joins the results,
 * then Parse runs regular expressions over that text. SamePath and Full decide whether a recorded
 * central path points back at the file itself, resolving a mapped drive to its UNC form so both
 * spellings compare equal. Nothing is cached, and every call reopens the file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Strings = global::Resources.Strings;

namespace QUANOVIO.FileScan
{
    /// <summary>RVT 파일의 Basic File Information 에서
    /// 버전·상태(단독/로컬/중앙)·중앙 경로를 읽는다. Revit 실행 없이 OLE2 구조체
    /// 스트림에서 직접 파싱.</summary>
    public static class RvtInfo
    {
        /// <summary>
        /// Unknown is the default and stays when neither the event record nor a Worksharing line
        /// matches.
        /// </summary>
        public enum Kind { Unknown, Standalone, Central, Local }

        public sealed class Info
        {
            public string Version;     // "2021"
            public Kind Kind;
            public string CentralPath; // 중앙파일에서 본 로컬/단독이면 중앙 경로
        }

        /// <summary>
        /// ExtractHistory returns null on any failure, and Parse turns that into an Info with Kind
        /// Unknown, so Read reports unreadable files instead of throwing.
        /// </summary>
        public static Info Read(string path) => Parse(ExtractHistory(path, "BasicFileInfo"), path);

        /// <summary>The fields of Read from the stream's decoded text; path is the file's own, for the central check.</summary>
        internal static Info Parse(string text, string path)
        {
            var info = new Info { Kind = Kind.Unknown };
            // Null or empty text leaves Version and CentralPath null and Kind Unknown.
            if (string.IsNullOrEmpty(text)) return info;

            // 버전: "Format: 2026" (Revit 2019 on), Autodesk Revit 2021 / Revit LT 2021, parenthesized
            // "(Build20201115_1515)", bare "Build20201115_1515", or "Build: 20250101_1515"
            var m = Regex.Match(text, @"Format:\s*(20\d\d)");
            // The patterns are tried in this order and the first match wins; text holding both
            // "Format: 2021" and "Build20201115_1515" yields 2021, not 2020.
            if (!m.Success) m = Regex.Match(text, @"Autodesk Revit(?: LT)?\s+(20\d\d)");
            if (!m.Success) m = Regex.Match(text, @"\(Build(20\d\d)\d{4}_");
            // Takes the first four digits of the build date as the version, so Build20201115_1515
            // yields 2020; it also matches the parenthesized form, which has already been tried.
            if (!m.Success) m = Regex.Match(text, @"Build(20\d\d)\d{4}_");
            if (!m.Success) m = Regex.Match(text, @"Build:\s*(20\d\d)");
            if (m.Success) info.Version = m.Groups[1].Value;

            // 중앙 모델 경로는 모든 유형의 기록에 출현
            var cm = Regex.Match(text, @"Central Model Path:\s*(.+?\.rvt)");
            // The lazy .+? stops at the first ".rvt", and because . excludes newlines the path
            // must sit on one line; "Central Model Path: \\srv\p\A.rvt" gives "\\srv\p\A.rvt".
            if (cm.Success) info.CentralPath = cm.Groups[1].Value.Trim();

            // 상태: 이벤트 기록을 앞에서부터 찾는다
            var ev = Regex.Match(text, @"Document (.*)");
            // Only the first "Document " occurrence is examined, and .* captures the rest of that
            // line.
            if (ev.Success)
            {
                string s = ev.Groups[1].Value.Trim().ToLowerInvariant();
                // A synchronize record marks a workshared model; e.g. central path T:\p\A.rvt read
                // from \\srv\p\A.rvt, with T: mapped to \\srv, compares equal and gives Central,
                // while a different path gives Local.
                if (s.Contains("synchro"))
                    info.Kind = (string.IsNullOrWhiteSpace(info.CentralPath) || SamePath(info.CentralPath, path)) ? Kind.Central : Kind.Local;
                else if (s.Contains("been created"))
                    info.Kind = Kind.Local;                 // 로컬은 "has been created"
            }
            // Revit 2019 on: "Worksharing: Central|Local|Not enabled"
            var ws = Regex.Match(text, @"Worksharing:\s*(Central|Local|Not enabled)", RegexOptions.IgnoreCase);
            // When present, the Worksharing line overrides whatever the event record decided,
            // which is why it is checked second; "Not enabled" is the only way to get Standalone.
            if (ws.Success)
            {
                string w = ws.Groups[1].Value.ToLowerInvariant();
                info.Kind = w == "central" ? Kind.Central : w == "local" ? Kind.Local : Kind.Standalone;
            }
            return info;
        }

        // ── OLE2에서 지정한 스트림을 읽어 여러 인코딩으로 디코드해 이어붙인다 ──
        private static string ExtractHistory(string file, string streamName)
        {
            IComStorage root = null;
            System.Runtime.InteropServices.ComTypes.IStream str = null;
            try
            {
                // If the first open mode fails, a second mode flag set is tried before giving up
                // with null.
                if (StgOpenStorage(file, null, 0x20u, IntPtr.Zero, 0, out root) != 0 || root == null)
                    if (StgOpenStorage(file, null, 0x10040u, IntPtr.Zero, 0, out root) != 0 || root == null)
                        return null;

                // OpenStream is declared void, so a missing stream surfaces as a COMException that
                // the catch below turns into null.
                root.OpenStream(streamName, IntPtr.Zero, 0x10, 0, out str);
                if (str == null) return null;

                str.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG st, 1);
                // Reads at most 1,048,576 bytes, so longer streams are truncated; the cap also
                // keeps the int cast in range.
                int n = (int)Math.Min(st.cbSize, 1048576); // 바이트 수
                var bytes = new byte[n];
                str.Read(bytes, n, IntPtr.Zero);
                // 이 정보는 ASCII라서 어느 인코딩으로 읽어도 대부분 통한다 —
                // 과거 버전들도 제각각 다른 방식으로 읽으니, 순서대로 다 시도해 둔다(정확도 높임).
                string u16 = Encoding.Unicode.GetString(bytes);                 // 리틀-엔디안(기본)
                // The same bytes are decoded with the other byte order, so text stored big-endian
                // becomes readable in one of the two copies.
                string u16be = Encoding.BigEndianUnicode.GetString(bytes);      // 빅-엔디안(바이트 스왑)
                // Skipping the first byte shifts the byte pairing by one, covering text that
                // starts at an odd offset; for a stream of one byte or less Strings.p() is used
                // instead.
                string u16off = n > 1 ? (Encoding.BigEndianUnicode.GetString(bytes, 1, n - 1) + "\n"
                              + Encoding.Unicode.GetString(bytes, 1, n - 1)) : Strings.p();
                // Parse searches the whole concatenation, so garbled decodings do no harm as long
                // as one copy reads cleanly.
                return u16 + "\n" + u16be + "\n" + u16off;
            }
            catch { return null; }
            finally
            {
                // Release failures are swallowed so they cannot replace the value already being
                // returned.
                if (str != null) { try { Marshal.ReleaseComObject(str); } catch { } }
                if (root != null) { try { Marshal.ReleaseComObject(root); } catch { } }
            }
        }

        /// <summary>
        /// If normalizing either path throws, for example on invalid characters, it falls back to a
        /// case-insensitive comparison of the raw strings.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private static string Full(string p)
        {
            // Trailing backslashes are trimmed so "C:\a\" and "C:\a" compare equal.
            string f = Path.GetFullPath(p).TrimEnd('\\');
            // 매핑된 드라이브(T:\...)와 UNC(\\server\...)가 같은 위치면 둘이 하나로 비교되어야 한다
            if (f.Length >= 2 && f[1] == ':')
            {
                try
                {
                    var sb = new StringBuilder(512);
                    int sz = sb.Capacity;
                    // WNetGetConnection returns 0 when the drive letter is a network mapping, and
                    // the remote name then replaces the first two characters: T:\p\A.rvt with T:
                    // mapped to \\srv\share becomes \\srv\share\p\A.rvt. Local drives stay
                    // unchanged.
                    if (WNetGetConnection(f.Substring(0, 2), sb, ref sz) == 0)
                        f = sb.ToString().TrimEnd('\\') + f.Substring(2);
                }
                catch { }
            }
            return f;
        }

        // ── COM(IStorage) 인터롭 ──
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int StgOpenStorage(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IComStorage pstgPriority,
            uint grfMode, IntPtr snbExclude, uint reserved, out IComStorage ppstgOpen);

        /// <summary>
        /// For an IUnknown-based interop interface, declaration order defines the vtable slots; the
        /// parameterless placeholders keep OpenStream and the rest at their positions and must not
        /// be reordered or removed.
        /// </summary>
        [ComImport, Guid("0000000b-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IComStorage
        {
            void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint r1, uint r2, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
            void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr r1, uint grfMode, uint r2, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
            void CreateStorage(); void OpenStorage(); void CopyTo(); void MoveElementTo();
            void Commit(); void Revert(); void EnumElements(); void DestroyElement();
            void RenameElement(); void SetElementTimes(); void SetClass(); void SetStateBits();
            void Stat();
        }
    }
}
