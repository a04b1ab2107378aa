using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoDetach.Models
{
    /// <summary>
    /// Journal de bord persistant du batch IFC.
    ///
    /// Une ligne START est écrite avant l'export, une ligne END après.
    /// Un START sans END signifie que la dernière exécution s'est interrompue.
    /// </summary>
    public static class IfcExportJournal
    {
        private static string JournalPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                Strings.cg(),
                                Strings.atJ(),
                                Strings.atM());
        }

        /// <summary>
        /// Renvoie le nº du split suivant celui resté ouvert (START sans END) pour ce fichier,
        /// 0 si le dernier START a été fermé ou si rien n'est journalisé.
        /// </summary>
        public static int CrashedAtSplit(string file)
        {
            int lastSplit = 0;
            bool open = false;
            try
            {
                string path = JournalPath();
                if (!File.Exists(path)) return 0;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split('\t');
                    // Lines with fewer than three tab-separated fields, or for another file, are
                    // skipped. The file match ignores case.
                    if (p.Length < 3 || !string.Equals(p[0], file, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (p[1] == Strings.pA())
                    {
                        open = true;
                        // A split number that does not parse leaves lastSplit at 0, so that crash
                        // reports split 1.
                        int.TryParse(p[2], out lastSplit);
                    }
                    else if (p[1] == Strings.pa())
                    {
                        open = false;
                    }
                }
            }
            catch { }

            // Only the last START or END line for the file decides. START 2 with no END returns 3;
            // START 2 followed by END returns 0.
            if (!open) return 0;
            return lastSplit + 1;
        }

        public static void Start(string file, int split) { Append(file, Strings.pA(), split); }
        public static void End(string file) { Append(file, Strings.pa(), 0); }

        /// <summary>Clé composée du fichier et d'une clé contextuelle.</summary>
        private static string FileKey(string file, string key)
        {
            // Read also matches any key that starts with this one plus Strings.X(), so nested keys
            // count as open under it.
            return file + Strings.gS() + key;
        }

        // Wrappers clés contextuelles
        public static void Start(string file, string key, int depth) { Append(FileKey(file, key), Strings.pA(), depth); }
        public static void End(string file, string key) { Append(FileKey(file, key), Strings.pa(), 0); }

        /// <summary>
        /// Profondeur max parmi les clés encore ouvertes pour ce fichier et cette clé.
        /// -1 si rien d'ouvert.
        /// </summary>
        public static int CrashedDepth(string file, string key)
        {
            int depth = -1;
            // The deepest open key wins. Open depths 1 and 3 give 3, and nothing open gives -1.
            foreach (KeyValuePair<string, int> kv in Read(FileKey(file, key)))
                depth = Math.Max(depth, kv.Value);
            return depth;
        }

        /// <summary>
        /// Ferme (END) toutes les clés encore ouvertes pour ce fichier et cette clé.
        /// </summary>
        public static void Clear(string file, string key)
        {
            foreach (KeyValuePair<string, int> kv in Read(FileKey(file, key)))
            {
                // Closing appends an END line for each open key and never rewrites the file, so
                // the journal only grows.
                Append(kv.Key, Strings.pa(), 0);
            }
        }

        /// <summary>
        /// Lit le journal : clés encore ouvertes (dernier START non suivi d'une autre ligne) avec leur profondeur.
        /// </summary>
        private static Dictionary<string, int> Read(string file)
        {
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = JournalPath();
                if (!File.Exists(path)) return d;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 3) continue;
                    if (!string.Equals(p[0], file, StringComparison.OrdinalIgnoreCase) &&
                        !p[0].StartsWith(file + Strings.X(), StringComparison.OrdinalIgnoreCase)) continue;

                    int.TryParse(p[2], out int depth);
                    // Any marker other than START closes the key. CrashedAtSplit instead ignores
                    // markers it does not know.
                    if (p[1] == Strings.pA())
                        d[p[0]] = depth;
                    else
                        d.Remove(p[0]);
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Ajoute une ligne au journal et force son écriture sur disque.
        /// </summary>
        private static void Append(string file, string key, int depth)
        {
            try
            {
                string path = JournalPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileShare.Read lets the readers open the journal while a line is being written.
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false)))
                    {
                        // Readers parse only the first three fields. The timestamp is never read
                        // back.
                        w.WriteLine(file + '\t' + key + '\t' + depth + '\t' + DateTime.Now.ToString(Strings.ch()));
                        w.Flush();
                        // Flush(true) pushes the line past the OS cache, so a START is still on
                        // disk if the process dies during the export.
                        fs.Flush(true);
                    }
                }
            }
            catch { }
        }
    }
}
