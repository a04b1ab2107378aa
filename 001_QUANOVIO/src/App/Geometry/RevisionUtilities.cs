/*
 * Compares a linked CAD drawing with source data stored in the model and applies the differences.
 * RunRevisionWorkflow runs four matchers, falls back to a user-picked stored source path when none
 * match, then either applies silent refreshes at once or shows a modeless ColumnRevisionWindow.
 * That window's Apply is routed through a Revit external event that is created once and shared by
 * every run. The remaining helpers compare and pick paths, filter items by source, reload a CAD
 * link and find the most frequent family or value.
 */
using QUANOVIO.Column;
using QUANOVIO.Shared;
using RevitBridge;
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace App.Geometry
{
    internal static class RevisionUtilities
    {
        /// <summary>
        /// Categories whose non-type elements are scanned for stored source paths when the first
        /// matching pass finds nothing.
        /// </summary>
        internal static readonly BuiltInCategory[] TrackedCategories;

        /// <summary>
        /// Created on the first run that opens the window and reused by later runs.
        /// </summary>
        private static ModelessActionHandler actionHandler;
        private static ExternalEvent actionEvent;

        /// <summary>
        /// Normalizes both paths to full paths and ignores case, so relative and absolute forms of
        /// one file match. If normalization throws, for example on null, the raw strings are
        /// compared, so two nulls count as equal.
        /// </summary>
        internal static bool AreSamePath(string first, string second)
        {
            try
            {
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Falls back to the Resources.Strings.p() text when the path is null or cannot be parsed,
        /// so it does not throw.
        /// </summary>
        internal static string GetFileNameOrDefault(string path)
        {
            try
            {
                return Path.GetFileName(path) ?? Resources.Strings.p();
            }
            catch
            {
                return Resources.Strings.p();
            }
        }

        /// <summary>
        /// Paths are grouped ignoring case, with null grouped under the Resources.Strings.p() text,
        /// and ordered by frequency; ties keep first-seen order. No paths gives null, one distinct
        /// path is returned without asking, and otherwise the user picks from a dialog.
        /// </summary>
        internal static string PickSourcePath(System.Collections.Generic.IEnumerable<string> paths, string currentPath, string title)
        {
            // For example, A.dwg, a.dwg and B.dwg give A.dwg with count 2, then B.dwg with count
            // 1.
            var counts = paths
                .GroupBy(path => path ?? Resources.Strings.p(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .Select(group => new PathCount<string, int>(group.Key, group.Count()))
                .ToList();

            if (counts.Count == 0)
                return null;
            else if (counts.Count == 1)
                return counts[0].Path;

            TaskDialog dialog = new TaskDialog(title)
            {
                MainInstruction = QUANOVIO.Shared.Lang.T(Resources.Strings.CWH(), Resources.Strings.CWh()),
                MainContent = QUANOVIO.Shared.Lang.T(Resources.Strings.CWI() + GetFileNameOrDefault(currentPath) + Resources.Strings.CWi(), Resources.Strings.CWJ() + GetFileNameOrDefault(currentPath) + Resources.Strings.CWj()),
                AllowCancellation = true,
                CommonButtons = TaskDialogCommonButtons.Cancel
            };

            TaskDialogCommandLinkId[] linkIds = new TaskDialogCommandLinkId[]
            {
                TaskDialogCommandLinkId.CommandLink1,
                TaskDialogCommandLinkId.CommandLink2,
                TaskDialogCommandLinkId.CommandLink3,
                TaskDialogCommandLinkId.CommandLink4
            };

            // Only the four most frequent paths get a link, so rarer paths cannot be picked.
            var choices = counts.Take(linkIds.Length).ToList();
            for (int index = 0; index < choices.Count; index++)
                dialog.AddCommandLink(linkIds[index], GetFileNameOrDefault(choices[index].Path), QUANOVIO.Shared.Lang.T(choices[index].Count +
                    Resources.Strings.CTD() + choices[index].Path, choices[index].Count + Resources.Strings.om() + choices[index].Path));

            TaskDialogResult result = dialog.Show();
            // Each link maps to the choice at its index, and the count checks keep the index
            // inside choices. Cancel falls through to null.
            if (result == TaskDialogResult.CommandLink1)
                return choices[0].Path;
            else if (result == TaskDialogResult.CommandLink2 && choices.Count > 1)
                return choices[1].Path;
            else if (result == TaskDialogResult.CommandLink3 && choices.Count > 2)
                return choices[2].Path;
            else if (result == TaskDialogResult.CommandLink4 && choices.Count > 3)
                return choices[3].Path;
            return null;
        }

        /// <summary>
        /// Keeps the items whose stored source path is the given one: sourcePath when set, else the
        /// drawing's own path. When none match on the primary side but items from other drawings
        /// exist, the user picks one of their paths; cancelling gives null.
        /// </summary>
        internal static System.Collections.Generic.List<T> FilterBySource<T>(System.Collections.Generic.List<T> items, Func<T, string> pathOf, string cadPath, RevisionSide side, string sourcePath, string title)
        {
            string path = sourcePath ?? cadPath;
            var matched = items.Where(item => AreSamePath(pathOf(item), path)).ToList();
            // The picker is offered only on the primary side, with no explicit source, items
            // present and nothing matching the drawing's own path. Otherwise the match list is
            // returned, possibly empty.
            if (matched.Count > 0 || sourcePath != null || side != RevisionSide.Primary || items.Count == 0)
                return matched;
            string picked = PickSourcePath(items.Select(pathOf), cadPath, title);
            if (picked == null)
                return null;
            return items.Where(item => AreSamePath(pathOf(item), picked)).ToList();
        }

        /// <summary>
        /// A null id or an element that is not a CADLinkType does nothing. Every exception is
        /// swallowed, so the caller gets no failure signal.
        /// </summary>
        internal static void ReloadCadLink(Document document, ElementId linkTypeId)
        {
            try
            {
                CADLinkType linkType = linkTypeId == null ? null : document.GetElement(linkTypeId) as CADLinkType;
                if (linkType == null)
                    return;

                using (Transaction transaction = new Transaction(document, Resources.Strings.CWK()))
                {
                    transaction.Start();
                    try
                    {
                        linkType.Reload();
                        QUANOVIO.TxCheck.CommitOrThrow(transaction);
                    }
                    catch
                    {
                        // After a failed reload or commit, the open transaction is rolled back and
                        // Reload is tried once more outside it, ignoring errors.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            QUANOVIO.TxCheck.RollBackIfOpen(transaction);
                        try
                        {
                            linkType.Reload();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the family used by the most instances and returns all its types in natural name
        /// order. Instances without a symbol are skipped, and no usable instance gives an empty
        /// list. On a tie, the family met first wins.
        /// </summary>
        internal static System.Collections.Generic.List<FamilySymbol> GetFamilySymbols(Document document, System.Collections.Generic.IEnumerable<FamilyInstance> instances)
        {
            Family family = instances.Where(instance => instance.Symbol != null)
                .GroupBy(instance => instance.Symbol.Family.Id)
                .OrderByDescending(group => group.Count())
                .Select(group => group.First().Symbol.Family)
                .FirstOrDefault();

            if (family == null)
                return new System.Collections.Generic.List<FamilySymbol>();

            return family.GetFamilySymbolIds()
                .Select(id => document.GetElement(id) as FamilySymbol)
                .Where(symbol => symbol != null)
                .OrderBy(symbol => symbol.Name, NaturalStringComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Ties go to the value seen first; for 3, 5, 5, 3, 5 the result is 5. The input must not
        /// be empty, since First throws then.
        /// </summary>
        internal static short MostFrequentShort(System.Collections.Generic.IEnumerable<short> values)
        {
            return values.GroupBy(value => value)
                .OrderByDescending(group => group.Count())
                .First()
                .Key;
        }

        internal static void RunRevisionWorkflow(Document document, LinkedFileInfo linkInfo, System.Windows.Window owner)
        {
            // Column and footing share ColumnEventHandler and differ only by Target.
            System.Collections.Generic.List<IRevisionMatcher> matchers = new System.Collections.Generic.List<IRevisionMatcher>
            {
                new ColumnEventHandler { Target = PointTarget.Column },
                new ColumnEventHandler { Target = PointTarget.Footing },
                new QUANOVIO.Beam.BeamEventHandler(),
                new QUANOVIO.AutoWall.WallEventHandler()
            };

            // The first pass has no source path, and a matcher that throws is skipped so the
            // others still run.
            foreach (var matcher in matchers)
                try
                {
                    matcher.MatchRevisions(document, linkInfo, RevisionSide.Alternate, null);
                }
                catch
                {
                }

            // Runs only when no matcher matched anything. With no stored paths the user is told
            // and the workflow stops; cancelling the pick stops silently.
            if (matchers.All(item => item.MatchedCount == 0))
            {
                System.Collections.Generic.List<string> storedPaths = new FilteredElementCollector(document).WherePasses(new ElementMulticategoryFilter(TrackedCategories.ToList()))
                    .WhereElementIsNotElementType()
                    .Select(element => ColumnStorage.ReadJsonValue(element))
                    .Where(path => !string.IsNullOrEmpty(path))
                    .ToList();

                if (storedPaths.Count == 0)
                {
                    QUANOVIO.Shared.Msg.Notify(QUANOVIO.Shared.Lang.T(Resources.Strings.CWk(), Resources.Strings.CWL()), Resources.Strings.CvT());
                    return;
                }

                string sourcePath = PickSourcePath(storedPaths, linkInfo.FilePath, Resources.Strings.CvT());
                if (sourcePath == null)
                    return;

                foreach (var matcher in matchers)
                    try
                    {
                        matcher.MatchRevisions(document, linkInfo, RevisionSide.Alternate, sourcePath);
                    }
                    catch
                    {
                    }
            }

            // changed holds matchers with rows or a pending silent refresh, and withRows is the
            // subset the user must review.
            var changed = matchers.Where(item => item.RevisionRows.Count > 0 || item.HasSilentRefresh).ToList();
            var withRows = changed.Where(item => item.RevisionRows.Count > 0).ToList();

            // With nothing to review, silent refreshes are applied at once and a notice replaces
            // the window.
            if (withRows.Count == 0)
            {
                foreach (var matcher in changed)
                    try
                    {
                        matcher.RunApply(document);
                    }
                    catch
                    {
                    }
                QUANOVIO.Shared.Msg.Notify(QUANOVIO.Shared.Lang.T(Resources.Strings.Chu(), Resources.Strings.ChV()), Resources.Strings.CvT());
                return;
            }

            var window = new QUANOVIO.Column.ColumnRevisionWindow(GetFileNameOrDefault(linkInfo.FilePath) + Resources.Strings.Cu() +
                string.Join(Resources.Strings.CWl(), withRows.Select(item => item.RevisionSummary)),
                withRows.SelectMany(item => item.RevisionRows).ToList(), owner);

            if (actionEvent == null)
            {
                actionHandler = new ModelessActionHandler();
                actionEvent = ExternalEvent.Create(actionHandler);
            }
            // Revit accepts model changes only in its own API context, so Apply stores the work on
            // the handler and raises the event instead of editing directly.
            window.ShowModeless(delegate
            {
                actionHandler.PendingAction = delegate (UIApplication app)
                {
                    // Every changed matcher is applied, but only reviewed ones report
                    // LastApplyMessage; an exception adds its message and the loop continues.
                    var messages = new System.Collections.Generic.List<string>();
                    foreach (var matcher in changed)
                    {
                        try
                        {
                            matcher.RunApply(document);
                            if (withRows.Contains(matcher))
                                messages.Add(matcher.LastApplyMessage);
                        }
                        catch (Exception ex)
                        {
                            messages.Add(ex.Message);
                        }
                    }
                    QUANOVIO.Shared.Msg.Notify(string.Join(Resources.Strings.aC(), messages), QUANOVIO.Shared.Lang.T(Resources.Strings.ciD(), Resources.Strings.cid()));
                };
                actionEvent.Raise();
            });
        }

        private sealed class ModelessActionHandler : IExternalEventHandler
        {
            /// <summary>
            /// Holds at most one action; a second assignment before Execute replaces the first.
            /// </summary>
            public System.Action<UIApplication> PendingAction;

            public void Execute(UIApplication app)
            {
                // The action is taken and the field cleared before running, so a later Raise
                // without a new action does nothing. Errors are shown as a notice, and a failing
                // notice is ignored.
                System.Action<UIApplication> action = PendingAction;
                PendingAction = null;
                try
                {
                    if (action != null)
                        action(app);
                }
                catch (Exception ex)
                {
                    try
                    {
                        QUANOVIO.Shared.Msg.Notify(ex.Message, Resources.Strings.CvT());
                    }
                    catch
                    {
                    }
                }
            }

            public string GetName()
            {
                return Resources.Strings.cNC();
            }
        }
    }
}
