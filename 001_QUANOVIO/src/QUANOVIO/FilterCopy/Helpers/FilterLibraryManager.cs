/*
 * Keeps a FilterLibrary in memory that is loaded from a JSON file under the roaming
 * application-data folder and written back after each change. The constructor loads at once, and
 * every mutating method edits library.FilterSets and then calls Save. A read failure sets a flag
 * that makes Save refuse to write, so an unreadable file is never replaced by an empty library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using QUANOVIO.FilterCopy.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterCopy.Helpers
{
    /// <summary>
    /// Manages the filter library JSON stored in AppData.
    /// </summary>
    public class FilterLibraryManager
    {
        /// <summary>
        /// Static, so every instance reads and writes the same file, built from two resource-named
        /// folders beneath ApplicationData.
        /// </summary>
        private static readonly string libraryDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.BTk());
        private static readonly string libraryFilePath = Path.Combine(libraryDirectory, Resources.Strings.BTL());

        private FilterLibrary library;
        /// <summary>
        /// True only when the most recent Load threw; cleared at the start of each Load.
        /// </summary>
        private bool loadFailed;
        public FilterLibrary Library { get { return library; } }

        public FilterLibraryManager()
        {
            Load();
        }

        public void Load()
        {
            loadFailed = false;
            try
            {
                if (File.Exists(libraryFilePath))
                {
                    var json = File.ReadAllText(libraryFilePath);
                    // A null deserialization result is replaced by an empty library, so Library is
                    // not left null by this path.
                    library = JsonConvert.DeserializeObject<FilterLibrary>(json) ?? new FilterLibrary();
                }
                else
                    library = new FilterLibrary();
            }
            catch
            {
                // The empty library set next stays usable in memory, but Save will not persist it
                // while this flag is set.
                loadFailed = true;
                library = new FilterLibrary();
            }
        }

        public void Save()
        {
            // Every exception here, including the deliberate one for loadFailed, reaches the
            // caller as InvalidOperationException with the original as its inner exception.
            try
            {
                // A library file that could not be read is kept as it is until Load succeeds.
                if (loadFailed) throw new IOException("The filter library file could not be read, so it was not overwritten.");
                Directory.CreateDirectory(libraryDirectory);
                var json = JsonConvert.SerializeObject(library, Formatting.Indented);
                QUANOVIO.Shared.SafeFile.WriteAllText(libraryFilePath, json, null);
            }
            catch (Exception exc) { throw new InvalidOperationException(QUANOVIO.Shared.Lang.T(Resources.Strings.BTi() + exc.Message, Resources.Strings.BTJ() + exc.Message), exc); }
        }

        public FilterSet AddFilterSet(string name, List<SavedFilter> filters, string docKey)
        {
            var fs = new FilterSet
            {
                Name = name,
                SavedDate = DateTime.Now,
                DocKey = docKey,
                Filters = filters
            };
            // The set is added before saving, so if Save throws it stays in memory without being
            // on disk.
            library.FilterSets.Add(fs);
            Save();
            return fs;
        }

        public void RenameFilterSet(string id, string newName)
        {
            var fs = FindFilterSet(id);
            // An unknown id throws here, whereas DeleteFilterSet ignores it.
            if (fs == null) throw new InvalidOperationException(QUANOVIO.Shared.Lang.T(Resources.Strings.BTj(), Resources.Strings.BTK()));
            fs.Name = newName;
            Save();
        }

        public void DeleteFilterSet(string id)
        {
            var fs = FindFilterSet(id);
            if (fs != null) { library.FilterSets.Remove(fs); Save(); }
        }

        public void MoveUp(string id)
        {
            var idx = library.FilterSets.FindIndex(f => f.Id == id);
            // Covers both not found (-1) and already first; e.g. [A,B,C] with MoveUp(B) gives idx
            // 1 and yields [B,A,C].
            if (idx <= 0) return;
            var t = library.FilterSets[idx - 1]; library.FilterSets[idx - 1] = library.FilterSets[idx]; library.FilterSets[idx] = t;
            Save();
        }

        public void MoveDown(string id)
        {
            var idx = library.FilterSets.FindIndex(f => f.Id == id);
            // Not found or already last returns without saving.
            if (idx < 0 || idx >= library.FilterSets.Count - 1) return;
            var t = library.FilterSets[idx + 1]; library.FilterSets[idx + 1] = library.FilterSets[idx]; library.FilterSets[idx] = t;
            Save();
        }

        /// <summary>
        /// Returns the first set with a matching Id, or null when none matches.
        /// </summary>
        private FilterSet FindFilterSet(string id) => library.FilterSets.Find(f => f.Id == id);

        public string LibraryFilePath_ { get { return libraryFilePath; } }
    }
}
