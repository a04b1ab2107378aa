using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Microsoft.Win32;

namespace QUANOVIO.Shared
{
    // Keeps a PERSISTENT list of workset names. The workset configuration built from it
    // closes the matching user worksets (families on them never load); everything else
    // stays Open. The list is edited with the workset picker.
    public static class WorksetSkip
    {
        const string RegKey = @"Software\QUANOVIO";
        /// <summary>
        /// The list is stored as one newline-joined string under HKCU.
        /// </summary>
        const string RegVal = "SPDeliverySkipWs";

        // The list must survive a Revit restart → HKCU, not an env var.
        public static HashSet<string> Names
        {
            get
            {
                try
                {
                    // A missing key or value gives an empty set. Ordinal comparison makes matching
                    // against workset names case-sensitive.
                    using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                        return new HashSet<string>(
                            (k?.GetValue(RegVal) as string ?? "")
                                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries),
                            StringComparer.Ordinal);
                }
                catch
                {
                    return new HashSet<string>(StringComparer.Ordinal);
                }
            }
            set
            {
                try
                {
                    // Opens or creates the key. A failed write is swallowed and leaves the
                    // previous list in place.
                    using (var k = Registry.CurrentUser.CreateSubKey(RegKey))
                        k?.SetValue(RegVal, string.Join("\n", value ?? new HashSet<string>()));
                }
                catch { /* best-effort */ }
            }
        }

        /// <summary>Workset-filtered config when worksets match the list, otherwise all
        /// worksets open (nothing to filter).</summary>
        public static WorksetConfiguration Config(ModelPath mp)
        {
            var all = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
            try
            {
                // Each read of Names goes to the registry, so it is read once here.
                var names = Names;
                if (names.Count == 0) return all;
                var info = WorksharingUtils.GetUserWorksetInfo(mp);
                if (info == null || info.Count == 0) return all;
                var open = info.Where(w => !names.Contains(w.Name)).Select(w => w.Id).ToList();
                // No user workset matched any name, so the plain open-all config is returned.
                if (open.Count >= info.Count) return all; // nothing matches → default config
                // Close everything, then reopen the non-matching worksets, so only the listed ones
                // stay closed.
                var cfg = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                cfg.Open(open);
                return cfg;
            }
            catch
            {
                // Any failure opens all worksets rather than hiding any.
                return all;
            }
        }

        /// <summary>Ribbon button label — shows how many worksets are scheduled for skipping.</summary>
        public static string ButtonText()
        {
            int n = Names.Count;
            return n > 0 ? $"workset skip [{n} worksets on the skip list]"
                         : "workset skip …";
        }

        /// <summary>Absolute paths of the host document's linked Revit files that exist
        /// on disk, deduped case-insensitively.</summary>
        public static List<string> HostLinkPaths(Document host)
        {
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (host == null) return found.ToList();
            try
            {
                foreach (var linkType in new FilteredElementCollector(host)
                    .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    try
                    {
                        var peek = linkType.GetExternalFileReference();
                        string p = peek != null
                            ? ModelPathUtils.ConvertModelPathToUserVisiblePath(peek.GetAbsolutePath())
                            : null;
                        // Links with a blank path or no file on disk are left out.
                        if (!string.IsNullOrWhiteSpace(p) && System.IO.File.Exists(p))
                            found.Add(p);
                    }
                    catch { /* unreadable link reference — skip it */ }
                }
            }
            catch { /* best-effort */ }
            return found.ToList();
        }

        /// <summary>Multi-select checklist of the workset names that occur in any of the
        /// given linked files. The picked list REPLACES the offered names in the stored
        /// list. Returns false on cancel.</summary>
        public static bool Pick(Window owner, IEnumerable<string> paths, string title)
        {
            var files = (paths ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0)
            {
                Msg.Notify(owner, "No linked Revit files found in the host model.", title);
                return false;
            }

            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int ok = 0;
            // The wait cursor is reset in the finally block even if reading fails.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                foreach (var path in files)
                    try
                    {
                        var info = WorksharingUtils.GetUserWorksetInfo(
                            ModelPathUtils.ConvertUserVisiblePathToModelPath(path));
                        if (info == null) continue;
                        // Counts the files whose worksets could be read. This number is passed to
                        // the dialog.
                        ok++;
                        // Distinct per file, so each count is the number of files carrying that
                        // name. Example: a name found in 2 of 3 files gets 2.
                        foreach (var n in info.Select(w => w.Name).Distinct())
                            counts[n] = counts.TryGetValue(n, out int c) ? c + 1 : 1;
                    }
                    catch { /* unreadable link — skip it */ }
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }

            if (counts.Count == 0)
            {
                Msg.Notify(owner, "No worksets found in the linked files.", title);
                return false;
            }

            var dlg = new global::App.Failures.ScheduleDialog(counts, Names, ok, title) { Owner = owner };
            // Cancel or a null selection leaves the stored list untouched.
            if (dlg.ShowDialog() != true || dlg.Skipped == null) return false;

            // Picked = REPLACE the offered names. Names of OFFERED worksets the user didn't
            // tick are dropped; names of worksets these files don't carry survive —
            // otherwise every button use would destroy the rest of the list.
            var stored = Names;
            // Example: stored {X, A}, offered {A, B}, ticked {B} gives {X, B}.
            stored.ExceptWith(counts.Keys);
            stored.UnionWith(dlg.Skipped);
            Names = stored;
            return true;
        }
    }
}
