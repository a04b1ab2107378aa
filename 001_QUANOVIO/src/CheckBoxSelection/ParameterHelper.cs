using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace CheckBoxSelection
{
    /// <summary>
    /// The undo record of one batch run, held by its ProgressWindow. While the run goes on it keeps
    /// what each step changed: parameter values before they were written, a copy of each file
    /// before it was saved back, the files the run created, and notes on what cannot be undone.
    /// When the run is cancelled, A (or GetLocalizedLabel) undoes all of it and tells what was
    /// done; Reset forgets the record and its copies.
    /// </summary>
    public class ParameterHelper
    {
        private sealed class OldValue
        {
            public Parameter Parameter;
            public StorageType Type;
            public string Text;
            public int Integer;
            public double Number;
            public ElementId Id;
        }

        private readonly object gate = new object();
        private readonly List<OldValue> values = new List<OldValue>();
        private readonly HashSet<string> valueKeys = new HashSet<string>();
        /// <summary>File path to the copy taken before the run first saved it.</summary>
        private readonly Dictionary<string, string> backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> created = new List<string>();
        private readonly List<string> notes = new List<string>();

        private static string BackupDir => Path.Combine(Path.GetTempPath(), "QUANOVIO", "Undo");

        /// <summary>Keeps the parameter's value before it is written; only the first value per parameter counts.</summary>
        public void ApplyParameter(Parameter p)
        {
            if (p == null || p.Element == null) return;
            string key = p.Element.Id.Value + "|" + p.Definition?.Name;
            var old = new OldValue { Parameter = p, Type = p.StorageType };
            switch (old.Type)
            {
                case StorageType.String: old.Text = p.AsString(); break;
                case StorageType.Integer: old.Integer = p.AsInteger(); break;
                case StorageType.Double: old.Number = p.AsDouble(); break;
                case StorageType.ElementId: old.Id = p.AsElementId(); break;
                default: return;
            }
            lock (gate)
                if (valueKeys.Add(key)) values.Add(old);
        }

        /// <summary>
        /// Called before a document opened from path is saved back: copies the file as it is on
        /// disk. A workshared model is saved back through its central file, which a copy cannot
        /// restore, so it is noted instead.
        /// </summary>
        public void ApplyDocumentText(Document doc, string path, string name)
        {
            if (string.IsNullOrEmpty(path)) path = doc?.PathName;
            if (string.IsNullOrEmpty(path)) return;
            string label = string.IsNullOrEmpty(name) ? Path.GetFileName(path) : name;
            bool shared = false;
            try { shared = doc != null && doc.IsWorkshared; } catch { }
            if (shared) { a(label + Lang.T(" — 중앙 모델은 되돌리지 않음", " — central model, not restored")); return; }
            lock (gate)
            {
                if (backups.ContainsKey(path) || !File.Exists(path)) return;
                try
                {
                    Directory.CreateDirectory(BackupDir);
                    string copy = Path.Combine(BackupDir, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
                    File.Copy(path, copy, true);
                    backups[path] = copy;
                }
                catch { notes.Add(label + Lang.T(" — 백업 실패", " — backup failed")); }
            }
        }

        public void A(Document doc, string path, string name) { ApplyDocumentText(doc, path, name); }

        /// <summary>Records a file the run created; undoing deletes it.</summary>
        public void RecordCreated(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (gate) created.Add(path);
        }

        public void ApplyText(string path) { RecordCreated(path); }

        public void A(string path) { RecordCreated(path); }

        /// <summary>Notes something the run did that undoing leaves as it is.</summary>
        public void RecordSkip(string note)
        {
            if (string.IsNullOrEmpty(note)) return;
            lock (gate) notes.Add(note);
        }

        public void a(string note) { RecordSkip(note); }

        /// <summary>
        /// Undoes the run: writes the kept values back in host (values of any other document stay),
        /// puts the copied files back, deletes the created files. Gives a note of what was undone and
        /// what was not, or null when the run recorded nothing. The record is then empty.
        /// </summary>
        public string GetLocalizedLabel(Document host)
        {
            List<OldValue> vals; Dictionary<string, string> files; List<string> made; List<string> left;
            lock (gate)
            {
                if (values.Count == 0 && backups.Count == 0 && created.Count == 0 && notes.Count == 0) return null;
                vals = values.ToList(); files = new Dictionary<string, string>(backups); made = created.ToList(); left = notes.ToList();
                values.Clear(); valueKeys.Clear(); backups.Clear(); created.Clear(); notes.Clear();
            }

            int restoredValues = 0, keptValues = 0, restoredFiles = 0, deletedFiles = 0;
            var mine = vals.Where(v => host != null && IsIn(v.Parameter, host)).ToList();
            keptValues = vals.Count - mine.Count;
            if (mine.Count > 0)
            {
                try
                {
                    using (Transaction t = new Transaction(host, "Undo"))
                    {
                        t.Start();
                        foreach (OldValue v in mine)
                            if (Restore(v)) restoredValues++; else keptValues++;
                        if (t.Commit() != TransactionStatus.Committed) { keptValues += restoredValues; restoredValues = 0; }
                    }
                }
                catch { keptValues += mine.Count - restoredValues; }
            }
            foreach (var kv in files)
            {
                try { File.Copy(kv.Value, kv.Key, true); File.Delete(kv.Value); restoredFiles++; }
                catch { left.Add(Path.GetFileName(kv.Key) + Lang.T(" — 복원 실패, 백업: ", " — not restored, copy kept at ") + kv.Value); }
            }
            foreach (string path in made.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { if (File.Exists(path)) { File.Delete(path); deletedFiles++; } }
                catch { left.Add(Path.GetFileName(path) + Lang.T(" — 삭제 실패", " — could not be deleted")); }
            }

            var parts = new List<string>();
            if (restoredValues > 0) parts.Add(Lang.T("매개변수 값 " + restoredValues + "개 복원", restoredValues + " parameter value(s) restored"));
            if (keptValues > 0) parts.Add(Lang.T("매개변수 값 " + keptValues + "개는 되돌리지 못함", keptValues + " parameter value(s) not restored"));
            if (restoredFiles > 0) parts.Add(Lang.T("파일 " + restoredFiles + "개 복원", restoredFiles + " file(s) restored"));
            if (deletedFiles > 0) parts.Add(Lang.T("생성된 파일 " + deletedFiles + "개 삭제", deletedFiles + " created file(s) deleted"));
            string text = string.Join(", ", parts);
            if (left.Count > 0) text += (text.Length > 0 ? "\n" : "") + string.Join("\n", left);
            return text;
        }

        public string A(Document host) { return GetLocalizedLabel(host); }

        /// <summary>Forgets the record and deletes the copies it kept.</summary>
        public void Reset()
        {
            List<string> copies;
            lock (gate)
            {
                copies = backups.Values.ToList();
                values.Clear(); valueKeys.Clear(); backups.Clear(); created.Clear(); notes.Clear();
            }
            foreach (string copy in copies)
                try { File.Delete(copy); } catch { }
        }

        private static bool IsIn(Parameter p, Document host)
        {
            try { return p.Element != null && p.Element.IsValidObject && p.Element.Document.Equals(host); }
            catch { return false; }
        }

        private static bool Restore(OldValue v)
        {
            try
            {
                switch (v.Type)
                {
                    case StorageType.String: return v.Parameter.Set(v.Text ?? "");
                    case StorageType.Integer: return v.Parameter.Set(v.Integer);
                    case StorageType.Double: return v.Parameter.Set(v.Number);
                    case StorageType.ElementId: return v.Parameter.Set(v.Id ?? ElementId.InvalidElementId);
                }
            }
            catch { }
            return false;
        }
    }
}
