using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    /// <summary>Stable per-document key used to isolate each open model's analysis results.
    /// The saved file path (lower-cased) is the key; unsaved (no-path) docs fall back to
    /// their title.</summary>
    public static class DocKey
    {
        public static string For(Document doc)
        {
            // A null document gives "", which callers such as FileStem treat as "no key".
            if (doc == null) return "";
            try
            {
                string p = doc.PathName;
                // Lower-casing makes the same path opened with different casing give the same key.
                if (!string.IsNullOrEmpty(p)) return p.ToLowerInvariant();
            }
            catch { }
            // The "title:" prefix keeps an unsaved document's key from matching any saved path.
            try { return "title:" + (doc.Title ?? "").ToLowerInvariant(); } catch { return ""; }
        }

        /// <summary>Display-friendly name for a document: the saved file's name WITHOUT its extension
        /// (the full path stays the durable key — two projects can share a name); unsaved → Title.</summary>
        public static string TitleOf(Document doc)
        {
            if (doc == null) return "";
            try
            {
                string p = doc.PathName;
                if (!string.IsNullOrEmpty(p)) return Path.GetFileNameWithoutExtension(p);
            }
            catch { }
            try { return doc.Title ?? ""; } catch { return ""; }
        }

        /// <summary>Per-document file-stem token: the sanitized display name (invalid
        /// path/filename chars → '_', ~60-char cap) + "_" + an 8-hex <see cref="Hash8"/> of
        /// <see cref="For"/>'s key, so two documents that merely share a display name still
        /// get distinct stems. Returns null for a null doc or when no key can be derived.</summary>
        public static string FileStem(Document doc)
        {
            if (doc == null) return null;
            string key = For(doc);
            if (string.IsNullOrEmpty(key)) return null;
            return StemOf(key, TitleOf(doc));
        }

        /// <summary>String-level variant of <see cref="FileStem"/> for callers that already hold
        /// the stored key + a display title.</summary>
        public static string StemOf(string key, string title)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Sanitize before the 60-char cap, so the cap counts the replaced characters. For
            // example, "A/B" becomes "A_B_" plus the 8 hex digits.
            string safe = SafeName(title);
            if (safe.Length == 0) safe = "unnamed";
            if (safe.Length > 60) safe = safe.Substring(0, 60);
            // The hash is taken from the key, not the title. Two "Tower" models in different
            // folders therefore get different stems.
            return safe + "_" + Hash8(key);
        }

        /// <summary>Sanitize a display name for filesystem use: invalid path/filename chars →
        /// '_', trimmed. Never returns null (whitespace-only/empty input → ""). No length cap.</summary>
        public static string SafeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            char[] bad = Path.GetInvalidFileNameChars();
            // Trimming happens after replacement, so a name of only spaces yields "".
            return new string(s.Select(ch => bad.Contains(ch) ? '_' : ch).ToArray()).Trim();
        }

        /// <summary>FNV-1a 32-bit hash of a string, as 8 lowercase hex chars.</summary>
        public static string Hash8(string s)
        {
            // unchecked lets the 32-bit multiply wrap, as FNV-1a requires. The hash runs over
            // UTF-16 chars, not bytes.
            unchecked
            {
                uint h = 2166136261u;
                string str = s ?? "";
                foreach (char c in str) { h ^= c; h *= 16777619u; }
                return h.ToString("x8");
            }
        }

        /// <summary>Same-project check tolerant of path separator/case/trailing-slash noise that
        /// raw '=='/String.Equals would miss.</summary>
        public static bool Same(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // When GetFullPath throws, the raw string is compared instead.
            try { a = Path.GetFullPath(a); } catch { }
            try { b = Path.GetFullPath(b); } catch { }
            // Trailing separators are dropped so that "C:\p\" and "c:\P" compare equal.
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
