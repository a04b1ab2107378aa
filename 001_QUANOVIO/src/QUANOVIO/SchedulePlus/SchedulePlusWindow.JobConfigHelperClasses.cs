/*
 * Nested helper classes for SchedulePlusWindow. Most hold one or two captured values, such as a
 * name, the owner window or a dialog, and expose one method that serves as a LINQ predicate or a
 * WPF event handler. MtoTabFilter.Apply takes a batch of schedule jobs through validation and the
 * user prompts. It then either queues the jobs through the owner or fills in the owner's
 * nativeScheduleHandler and raises its event. SelectionPanel runs a profile-picking dialog:
 * selection changes call RefreshAction, and Apply builds jobs with JobBuilder, closes the dialog
 * and hands them to ApplyAction. ParameterEnumerator expands one parameter name into items for
 * each kind and source tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using ListBox        = System.Windows.Controls.ListBox;
using TextBox        = System.Windows.Controls.TextBox;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        #region Private helpers

        private sealed partial class MtoTabFilter
        {
            /// <summary>
            /// Runs the checks in a fixed order and stops at the first one that fails, so nothing
            /// is queued and no message is set. Jobs are queued only after the field check, the
            /// name-clash choice and ConfirmLoad have all passed.
            /// </summary>
            internal void Apply(List<CreateNativeScheduleHandler.ScheduleJob> jobs)
            {
                if (jobs == null || jobs.Count == 0)
                    return;

                // All is true only when the shared predicate reports no field names for every job,
                // so a single job with fields lets the batch continue.
                if (jobs.All(DelegateCache2.Instance.HasNoFieldNames))
                {
                    Msg.Notify(Owner, Lang.T(Strings.cEO(), Strings.cEo()), Lang.T(Strings.Cd(), Strings.CE()));
                    return;
                }

                // PerCategory is forced before the name-clash lookup and ConfirmLoad, so both of
                // them see jobs that are already per-category.
                if (IsMaterialTakeoff)
                {
                    foreach (CreateNativeScheduleHandler.ScheduleJob job in jobs)
                        job.PerCategory = true;
                }

                List<string> existingNames = Owner.GetMatchingViewNames(jobs);
                // Rename is the default that is used when no existing view name matches. The user
                // is asked only when there are clashes, and a null answer ends the run without
                // queuing anything.
                CreateNativeScheduleHandler.NameClash clash = CreateNativeScheduleHandler.NameClash.Rename;
                if (existingNames.Count > 0)
                {
                    CreateNativeScheduleHandler.NameClash? choice = Owner.PromptNameClash(existingNames, false);
                    if (!choice.HasValue)
                        return;
                    clash = choice.Value;
                }

                if (!Owner.ConfirmLoad(jobs))
                    return;

                // When isInitialized is set, the batch goes to QueueNativeSchedule and the method
                // returns early, so this branch never sets the completion message below.
                if (Owner.isInitialized)
                {
                    Owner.QueueNativeSchedule(jobs, clash, Owner.isEditingLink, IsMaterialTakeoff);
                    return;
                }

                // Every handler property is filled in first and the event is raised last, so the
                // raised event carries this batch's jobs and settings.
                var handler = Owner.nativeScheduleHandler;
                handler.IsMaterialTakeoff = IsMaterialTakeoff;
                handler.OnNameClash = clash;
                handler.Jobs = jobs;
                handler.IncludeLinkedFiles = Owner.isEditingLink;
                handler.DiffNotes = Owner.BuildSummaryLines();
                handler.Filters = Owner.BuildFilterSpecs();
                // A missing checkbox counts as itemized. A checkbox that is unchecked, or whose
                // IsChecked is null, gives false.
                handler.Itemized = Owner.SelectAllCheckBox == null || Owner.SelectAllCheckBox.IsChecked.GetValueOrDefault();
                handler.PhaseId = Owner.LastUpdateTicks;
                handler.PhaseFilterId = Owner.LastCheckTicks;
                // Material takeoffs take their formats from the item list, while other schedules
                // take them from the selected fields.
                handler.FieldFormats = IsMaterialTakeoff ? Owner.BuildFormatsFromItems() : Owner.BuildSelectedFormats();
                handler.SortField = Owner.GetPrimarySortField(out bool ascending);
                handler.SortAscending = ascending;
                SafeEvent.RaiseQueued(Owner.nativeScheduleEvent);

                string message;
                // Jobs is known to be non-empty here, so this branch handles exactly one job. For
                // more jobs the count is placed inside the text; for example, 3 jobs give the
                // first string, then "3", then the second string.
                if (jobs.Count <= 1)
                {
                    message = Lang.T(Strings.cEP(), Strings.cEp());
                }
                else
                {
                    message = Lang.T(Strings.BGw() + jobs.Count + Strings.cEQ(),
                                     Strings.cEq() + jobs.Count + Strings.cER());
                }
                Owner.SetMessage(message);
            }
        }

        /// <summary>
        /// AllowedNames must be set before IsAllowed runs. A null config or a null name returns
        /// false without reading the set.
        /// </summary>
        private sealed class NameSetFilter
        {
            public HashSet<string> AllowedNames;

            internal bool IsAllowed(ScheduleConfig config)
            {
                return config != null && config.Name != null && AllowedNames.Contains(config.Name);
            }
        }

        private sealed class JobNameState
        {
            public string Prefix;

            /// <summary>
            /// A null Prefix concatenates as nothing in C#, so the result then starts with the
            /// separator.
            /// </summary>
            internal string BuildPrefixedName(string name)
            {
                return Prefix + Strings.dW() + name;
            }
        }

        /// <summary>
        /// Each button handler records a choice and then closes the dialog's owner window, and the
        /// caller reads SelectedClashOption after the dialog closes. If the window is closed
        /// without a button, the field keeps its previous value, which starts as null, the same as
        /// Cancel.
        /// </summary>
        private sealed class ClashDialogState
        {
            public CreateNativeScheduleHandler.NameClash? SelectedClashOption;
            public DialogHost Dialog;

            internal void OnOverwriteClick(object sender, RoutedEventArgs e)
            {
                SelectedClashOption = CreateNativeScheduleHandler.NameClash.Overwrite;
                Dialog.OwnerWindow.Close();
            }

            internal void OnSkipClick(object sender, RoutedEventArgs e)
            {
                SelectedClashOption = CreateNativeScheduleHandler.NameClash.Skip;
                Dialog.OwnerWindow.Close();
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                SelectedClashOption = null;
                Dialog.OwnerWindow.Close();
            }

            internal void OnRenameClick(object sender, RoutedEventArgs e)
            {
                SelectedClashOption = CreateNativeScheduleHandler.NameClash.Rename;
                Dialog.OwnerWindow.Close();
            }
        }

        /// <summary>
        /// The fields are wired by whoever builds the dialog. UpdateStatus and OnApplyClick read
        /// the selection through the GetSelectedJobs delegate and not directly from
        /// GetSelectedProfiles.
        /// </summary>
        private sealed class SelectionPanel
        {
            public List<GroupBucket> Profiles;
            public ListBox ProfileList;
            public Func<List<GroupBucket>> GetSelectedJobs;
            public SchedulePlusWindow Owner;
            public CheckBox PerCategoryCheck;
            public TextBlock StatusText;
            public TextBox NameTextBox;
            public Action RefreshAction;
            public CheckBox LinkedFilesCheck;
            public DialogHost Dialog;
            public Action<List<CreateNativeScheduleHandler.ScheduleJob>> ApplyAction;
            public Func<string, GroupBucket> FindProfileByName;

            internal List<GroupBucket> GetSelectedProfiles()
            {
                // The list items are header strings. FindProfile is stored into FindProfileByName
                // on the first call and reused afterwards. Only buckets that pass GroupHasItems
                // are kept.
                return ProfileList.SelectedItems
                    .Cast<string>()
                    .Select(FindProfileByName ?? (FindProfileByName = FindProfile))
                    .Where(DelegateCache2.Instance.GroupHasItems)
                    .ToList();
            }

            internal GroupBucket FindProfile(string name)
            {
                var matcher = new ProfileNameMatcher { TargetName = name };
                // Matching is an exact, case-sensitive comparison on Header. FirstOrDefault
                // returns null when no profile has that header.
                return Profiles.FirstOrDefault(matcher.MatchesTarget);
            }

            internal void UpdateStatus()
            {
                List<GroupBucket> selected = GetSelectedJobs();
                // maxCount is the largest GroupCount among the selected profiles, or 0 when
                // nothing is selected.
                int maxCount = selected.Count > 0
                    ? selected.Max(new Func<GroupBucket, int>(DelegateCache2.Instance.GroupCount))
                    : 0;

                // On tab index 1, per-category is always forced on and locked, and the status text
                // is set. Other tabs enable and check it only when some profile has more than one
                // entry. For example, counts of 1 and 3 give maxCount 3, so the box is enabled and
                // checked.
                if (Owner.tabControl.SelectedIndex == 1)
                {
                    PerCategoryCheck.IsChecked = true;
                    PerCategoryCheck.IsEnabled = false;
                    StatusText.Text = Lang.T(Strings.cEr(), Strings.cES());
                }
                else
                {
                    PerCategoryCheck.IsEnabled = maxCount > 1;
                    PerCategoryCheck.IsChecked = maxCount > 1;
                }

                // Only a single selection lets the user edit the name, and the box is filled with
                // that profile's Label. JobBuilder then uses this text as the job name.
                if (selected.Count == 1)
                {
                    NameTextBox.IsEnabled = true;
                    NameTextBox.Text = selected[0].Label;
                    return;
                }

                NameTextBox.IsEnabled = false;
                // For several profiles the box shows a count message and stays read-only. For none
                // it shows Strings.p().
                NameTextBox.Text = selected.Count != 0
                    ? Lang.T(Strings.cEs() + selected.Count + Strings.cET(),
                             Strings.cEt() + selected.Count + Strings.cEU())
                    : Strings.p();
            }

            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                RefreshAction();
            }

            internal void OnApplyClick(object sender, RoutedEventArgs e)
            {
                // With nothing selected the method returns early, and the dialog stays open.
                var builder = new JobBuilder { Panel = this, SelectedProfiles = GetSelectedJobs() };
                if (builder.SelectedProfiles.Count == 0)
                    return;

                builder.PerCategory = PerCategoryCheck.IsChecked.GetValueOrDefault();
                // isEditingLink is written to the owner before ApplyAction runs, because Apply
                // reads Owner.isEditingLink when it queues or configures the handler.
                Owner.isEditingLink = LinkedFilesCheck.IsChecked.GetValueOrDefault();
                // The jobs are built while the dialog is still open. The window is then closed
                // before ApplyAction runs, so any prompts that Apply shows appear after this
                // dialog is gone.
                List<CreateNativeScheduleHandler.ScheduleJob> jobs = builder.SelectedProfiles.Select(builder.ToScheduleJob).ToList();
                Dialog.OwnerWindow.Close();
                ApplyAction(jobs);
            }

            internal void OnCloseClick(object sender, RoutedEventArgs e)
            {
                Dialog.OwnerWindow.Close();
            }

            internal void OnDialogClosed(object s, EventArgs e)
            {
                // Clearing exportWindow lets the owner tell that no picker dialog is open.
                Owner.exportWindow = null;
            }
        }

        private sealed class NameMatcher
        {
            public int Index;
            public SelectionPanel Panel;

            internal bool NameEquals(string name)
            {
                // Index must be a valid position in Panel.Profiles, otherwise the list indexer
                // throws. The label comparison ignores case.
                return string.Equals(name, Panel.Profiles[Index].Label, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ProfileNameMatcher
        {
            public string TargetName;

            /// <summary>
            /// This comparison uses ==, which is ordinal and case-sensitive, unlike the
            /// case-insensitive matchers further down.
            /// </summary>
            internal bool MatchesTarget(GroupBucket bucket)
            {
                return bucket.Header == TargetName;
            }
        }

        private sealed class JobBuilder
        {
            public List<GroupBucket> SelectedProfiles;
            public bool PerCategory;
            public SelectionPanel Panel;

            internal CreateNativeScheduleHandler.ScheduleJob ToScheduleJob(GroupBucket bucket)
            {
                // The user-edited name is used only when exactly one profile is selected;
                // otherwise each job keeps its bucket Label. CategoryNames is assigned the
                // bucket's own list rather than a copy. Reserved keys are removed from the field
                // names.
                return new CreateNativeScheduleHandler.ScheduleJob
                {
                    Name = SelectedProfiles.Count == 1 ? Panel.NameTextBox.Text : bucket.Label,
                    CategoryNames = bucket.IncludedNames,
                    FieldNames = bucket.ExcludedNames.Where(DelegateCache2.Instance.IsNotAnyReservedKey).ToList(),
                    PerCategory = PerCategory && bucket.IncludedNames.Count > 1
                };
            }
        }

        private sealed class ConfigPickerState
        {
            /// <summary>
            /// Only OK sets Confirmed. Cancel, or closing the window in any other way, leaves it
            /// false.
            /// </summary>
            public bool Confirmed;
            public Window Window;
            public ListBox ItemList;

            internal void OnOkClick(object sender, RoutedEventArgs e)
            {
                Confirmed = true;
                Window.Close();
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                Window.Close();
            }

            internal void OnSelectAllClick(object sender, RoutedEventArgs e)
            {
                ItemList.SelectAll();
            }
        }

        private sealed class ConfigApplyState
        {
            public HashSet<string> ExcludedNames;
            public SchedulePlusWindow Owner;

            /// <summary>
            /// ExcludedNames must not be null, and a null item would throw here.
            /// </summary>
            internal bool IsNotExcluded(ParameterItem item)
            {
                return !ExcludedNames.Contains(item.Name);
            }

            internal bool IsKnownParameter(ParameterItem item)
            {
                // Unlike IsNotExcluded, this check returns false for a null item.
                return item != null && Owner.IsPlanParameter(item.Name);
            }
        }

        private sealed class SourceScheduleMatcher
        {
            public string ViewName;

            internal bool MatchesViewName(ViewSchedule schedule)
            {
                // Each view schedule is compared through GetViewName, ignoring case.
                return string.Equals(SchedulePlusWindow.GetViewName((View)schedule), ViewName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PromptDialogContext
        {
            public SchedulePlusWindow Owner;
            public TextBox NameTextBox;
            public DialogHost Dialog;

            internal void OnRenameConfirm(object sender, RoutedEventArgs e)
            {
                // Text is trimmed, and a null Text gives a null name. The dialog is closed before
                // the check, so a blank entry simply closes it without any change.
                string name = NameTextBox.Text?.Trim();
                Dialog.OwnerWindow.Close();
                if (string.IsNullOrWhiteSpace(name))
                    return;

                // currentProfileName is set before CommitPendingName is called, and the
                // confirmation message is set last.
                Owner.currentProfileName = name;
                Owner.CommitPendingName(name);
                Owner.SetMessage(Lang.T(Strings.cEu() + name + Strings.cEV(), Strings.cEv() + name + Strings.NI()));
            }

            internal void OnRenameCancel(object sender, RoutedEventArgs e)
            {
                Dialog.OwnerWindow.Close();
            }
        }

        /// <summary>
        /// This matcher and the three after it behave the same: a null config returns false, and
        /// the names are compared ignoring case.
        /// </summary>
        private sealed class NameCandidate
        {
            public string ProfileName;

            internal bool NameMatches(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, ProfileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ProfileNameFilterIgnoreCase
        {
            public string ProfileName;

            internal bool NameMatchesIgnoreCase(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, ProfileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class NameClashChecker
        {
            public string ProfileName;

            internal bool NameEqualsIgnoreCase(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, ProfileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ConfigBuilder
        {
            public ScheduleConfig Reference;

            /// <summary>
            /// Reference must not be null, because its Name is read on every call.
            /// </summary>
            internal bool ReferenceNameMatches(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, Reference.Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class HeaderState
        {
            public string DefaultDocName;
            public SchedulePlusWindow Owner;

            /// <summary>
            /// config must not be null. A blank DocName falls back to DefaultDocName. A null Name
            /// is never looked up in _preloadedProfiles and is treated as not preloaded.
            /// </summary>
            internal ScheduleProfileItem CreateProfileItem(ScheduleConfig config)
            {
                return new ScheduleProfileItem
                {
                    Name = config.Name,
                    DocName = string.IsNullOrWhiteSpace(config.DocName) ? DefaultDocName : config.DocName,
                    IsMtoTab = config.IsMtoTab,
                    SubInfo = SchedulePlusWindow.DescribeProfile(config),
                    Profile = config,
                    IsPreloaded = config.Name != null && Owner._preloadedProfiles.Contains(config.Name)
                };
            }
        }

        /// <summary>
        /// Unlike the matchers above, this one has no null check: a null config throws. The names
        /// are compared ignoring case.
        /// </summary>
        private sealed class NameInputState
        {
            public string ProfileName;

            internal bool NameEqualsCase(ScheduleConfig config)
            {
                return string.Equals(config.Name, ProfileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ProfileNameCaseMatcher
        {
            public string ProfileName;

            /// <summary>
            /// This also compares ignoring case, and it also requires a non-null config.
            /// </summary>
            internal bool NameMatchesExact(ScheduleConfig config)
            {
                return string.Equals(config.Name, ProfileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class RowReader
        {
            public DataRow Row;

            /// <summary>
            /// The DataRow indexer throws ArgumentException for an unknown column name. This method
            /// reads the cell once, while GetValue reads it twice but has the same outcome.
            /// </summary>
            internal string GetValueOrEmpty(string column)
            {
                return Row[column]?.ToString() ?? Strings.p();
            }

            internal string GetValue(string column)
            {
                if (Row[column] != null)
                    return Row[column].ToString();
                return Strings.p();
            }
        }

        private sealed class DeferredListUpdater
        {
            public SchedulePlusWindow Owner;
            public List<string> Names;

            /// <summary>
            /// Names are captured when the object is created, and ApplyFilterValues runs only when
            /// Refresh is invoked later.
            /// </summary>
            internal void Refresh()
            {
                Owner.ApplyFilterValues(Names);
            }
        }

        private sealed class ProfileKeyFilter
        {
            public string ProfileName;

            internal bool NameMatchesKey(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, ProfileName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ParameterLookup
        {
            public Dictionary<string, ParameterItem> ParameterMap;

            internal ParameterItem GetOrCreateParameter(string name)
            {
                // A missing name yields a new item that is not added to the map, so repeated
                // lookups of the same missing name return separate objects. The map's own comparer
                // decides whether case matters.
                if (!ParameterMap.TryGetValue(name, out ParameterItem item))
                    return new ParameterItem { Name = name };
                return item;
            }
        }

        /// <summary>
        /// The int passed to the constructor is ignored. Owner and ParameterName must be set before
        /// enumeration, because the body runs lazily on the first MoveNext.
        /// </summary>
        private sealed class ParameterEnumerator : IEnumerable<ParameterItem>
        {
            public SchedulePlusWindow Owner;
            public string ParameterName;

            public ParameterEnumerator(int state)
            {
            }

            public IEnumerator<ParameterItem> GetEnumerator()
            {
                string name = ParameterName;
                // Bit 1 marks a built-in parameter and bit 2 a user parameter, so 3 means both.
                int flags = Owner.GetParameterKindFlags(name);

                // With more than one source tag, the sequence is an optional built-in item
                // followed by one user item per tag. For example, flags 3 with three tags give
                // four items.
                if (Owner.parameterSources.TryGetValue(name, out Dictionary<string, string> tags) && tags.Count > 1)
                {
                    if ((flags & 1) != 0)
                        yield return new ParameterItem { Name = ParamKey.Make(name, ParamKind.BuiltIn), Kind = ParamKind.BuiltIn };

                    // This set collects the labels that more than one tag shares. Null values are
                    // mapped through the same helper here and in the Contains check below, so they
                    // group consistently.
                    var duplicateLabels = new HashSet<string>(tags.Values
                        .GroupBy(new Func<string, string>(DelegateCache2.Instance.OrEmptyString))
                        .Where(new Func<IGrouping<string, string>, bool>(DelegateCache2.Instance.HasMultipleValues))
                        .Select(new Func<IGrouping<string, string>, string>(DelegateCache2.Instance.GroupKey)));

                    foreach (KeyValuePair<string, string> pair in tags.OrderBy(new Func<KeyValuePair<string, string>, string>(DelegateCache2.Instance.PairKey)))
                    {
                        // Tags are visited in the order given by PairKey. A tag with no value gets
                        // the fallback text.
                        string label = !string.IsNullOrEmpty(pair.Value)
                            ? pair.Value
                            : Lang.T(Strings.cEW(), Strings.cEw());
                        // A shared label gets a suffix built from the key. Keys of up to 9
                        // characters are used whole; longer keys give characters 1 to 8, skipping
                        // the first. For example, a 12-character key contributes its second
                        // through ninth characters.
                        if (duplicateLabels.Contains(pair.Value ?? Strings.p()))
                            label = label + Strings.om() + (pair.Key.Length <= 9 ? pair.Key : pair.Key.Substring(1, 8));

                        // ParamKey.TagLabels is updated as a side effect of enumeration, so a
                        // sequence that is only partly read leaves later tags unlabeled.
                        ParamKey.TagLabels[pair.Key] = label;
                        yield return new ParameterItem { Name = ParamKey.Make(name, ParamKind.User, pair.Key), Kind = ParamKind.User };
                    }
                    yield break;
                }

                // Without multiple tags, a name that is both built-in and user is split into two
                // keyed items, one for each kind.
                if (flags == 3)
                {
                    yield return new ParameterItem { Name = ParamKey.Make(name, ParamKind.BuiltIn), Kind = ParamKind.BuiltIn };
                    yield return new ParameterItem { Name = ParamKey.Make(name, ParamKind.User), Kind = ParamKind.User };
                    yield break;
                }

                // Otherwise one item keeps the plain name. Flags of 0 give default(ParamKind).
                yield return new ParameterItem
                {
                    Name = name,
                    Kind = flags == 1 ? ParamKind.BuiltIn : flags == 2 ? ParamKind.User : default(ParamKind)
                };
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private sealed class ButtonEnumerator : IEnumerable<Button>
        {
            public SchedulePlusWindow Owner;

            public ButtonEnumerator(int state)
            {
            }

            /// <summary>
            /// The null checks run at enumeration time, and the buttons that are present are
            /// yielded in this fixed order.
            /// </summary>
            public IEnumerator<Button> GetEnumerator()
            {
                if (Owner.MoveUpButton != null)
                    yield return Owner.MoveUpButton;
                if (Owner.FourthButton != null)
                    yield return Owner.FourthButton;
                if (Owner.ExportButton != null)
                    yield return Owner.ExportButton;
                if (Owner.ClearButton != null)
                    yield return Owner.ClearButton;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Each named mode sits at an even value, and its Legacy variant sits at the next odd
        /// value.
        /// </summary>
        private enum ExportMode2
        {
            Default = 0,
            DefaultLegacy = 1,
            Hidden = 2,
            HiddenLegacy = 3,
            Pinned = 4,
            PinnedLegacy = 5,
        }

        /// <summary>
        /// The members start at 1, so default(ColumnEditMode), which is 0, matches no named member.
        /// </summary>
        private enum ColumnEditMode
        {
            Primary = 1,
            Secondary = 2,
        }

        /// <summary>
        /// These static fields are shared by every window instance and stay null until something
        /// assigns them.
        /// </summary>
        private static class DelegateCache
        {
            public static Func<ViewSchedule, string> ViewNameSelector;
            public static Func<string, bool> NameEqualityPredicate;
            public static Func<char, bool> CharPredicate;
            public static EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChangedHandler;
            public static EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentSavedHandler;
            public static EventHandler<Autodesk.Revit.DB.Events.DocumentSavedAsEventArgs> DocumentSavedAsHandler;
            public static Func<ViewSchedule, bool> ViewScheduleFilter;
        }

        #endregion
    }
}
