/*
 * Turns Revit schedule fields into display names and decides which schedules can be exported. It
 * builds the themed, modeless dialog for picking schedules and produces newline-joined key and
 * signature strings that describe the current scan options. It also keeps a bounded cache of
 * scanned schedule tables. ShowScheduleDialog hands the picked schedules back through its
 * callback. PreloadSchedule stores a copy of each scanned table in the cache, keyed by view name,
 * and TakePreloaded reads it back. Setting discardNextPreload makes the next TakePreloaded drop
 * the cached entry instead of returning it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Color = System.Windows.Media.Color;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Returns the name of a schedule field's parameter, or null when the id is null or invalid
        /// or any lookup throws. Negative ids are cast to BuiltInParameter. Three specific values
        /// get localized labels, and every other negative id goes through LabelUtils. Non-negative
        /// ids are looked up as a ParameterElement, and its definition name is used.
        /// </summary>
        private static string ResolveFieldName(Document doc, ScheduleField f)
        {
            try
            {
                ElementId pid = f.ParameterId;
                // A null result here makes ResolveFieldHeader return null as well, so callers must
                // handle fields that have no usable name.
                if (pid == null || pid == ElementId.InvalidElementId) return null;
                long v = ElementIdHelper.GetValue(pid);
                if (v < 0)
                {
                    var bip = (BuiltInParameter)v;
                    // These three ids return fixed localized labels. ResolveFieldHeader checks for
                    // the same labels so that they never receive a prefix.
                    if (v == -1140361L) return Lang.L("M_CC3K");
                    if (v == -1140360L) return Lang.L("M_H8ID");
                    if (v == -1140355L) return Lang.L("M_T3BE");
                    try { return LabelUtils.GetLabelFor(bip); } catch { return null; }
                }
                else
                {
                    // Shared/project: prefer parameter Definition.Name
                    var pe = doc.GetElement(pid) as ParameterElement;
                    // If the element is not a ParameterElement, the cast gives null and the method
                    // returns null.
                    var def = pe?.GetDefinition();
                    return def?.Name;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Adds a localized prefix to the names of MaterialQuantity and RevitLinkInstance fields.
        /// Four special labels are returned unchanged. For example, a MaterialQuantity field whose
        /// base name is "Area" becomes the prefix label followed by "Area". Other field types
        /// return the base name as it is.
        /// </summary>
        private static string ResolveFieldHeader(Document doc, ScheduleField f)
        {
            string baseName = ResolveFieldName(doc, f);
            if (baseName == null) return null;
            if (baseName == Lang.L("M_T3BE") || baseName == Lang.L("M_H8ID") || baseName == Lang.L("M_CC3K") ||
                baseName == Lang.L("M_ALYY"))
                return baseName;
            bool prefixed;
            // Reading FieldType is guarded, so a field that throws is treated as having no prefix.
            try { prefixed = f.FieldType == ScheduleFieldType.MaterialQuantity || f.FieldType == ScheduleFieldType.RevitLinkInstance; }
            catch { prefixed = false; }
            if (!prefixed) return baseName;
            return Lang.L("M_ALYW") + baseName;
        }

        // ============================================================================
        // View selection + field scan
        // ============================================================================

        private static bool IsExportableSchedule(ViewSchedule vs)
        {
            // Any exception during these checks counts as not exportable, so one broken view
            // cannot stop the caller from iterating the schedules.
            try
            {
                if (vs == null) return false;
                if (!vs.IsValidObject) return false;
                if (vs.IsTemplate) return false;

                if (vs.IsTitleblockRevisionSchedule) return false;
                // This property is probed in its own try. If it throws, the keynote check is
                // skipped and does not reject the schedule.
                try { if (vs.IsInternalKeynoteSchedule) return false; } catch { }

                var def = vs.Definition;
                if (def == null) return false;
                if (def.IsKeySchedule) return false;
                if (def.IsMaterialTakeoff) return false;
                // Schedules whose category id equals this value are also excluded.
                if (ElementIdHelper.GetValue(def.CategoryId) == -2006070L) return false;

                var name = GetViewName(vs);
                if (string.IsNullOrWhiteSpace(name)) return false;
                // Views with blank names, or names that start with "<", are rejected after every
                // property check has passed.
                if (name.StartsWith("<")) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Falls back to a localized blank label when the name is null or reading it throws, so the
        /// callers used in LINQ lambdas do not throw.
        /// </summary>
        private static string GetViewName(View v)
        {
            try { return v.Name ?? Lang.L("M_ZY05", "(blank)"); } catch { return Lang.L("M_ZY05", "(blank)"); }
        }

        /// <summary>
        /// Returns null for a null or empty list, or when the name equals the M_GD4O label.
        /// Otherwise it tries an exact name match first. It then falls back to the first schedule
        /// that has at least one filter, and finally to the first schedule. For example, with
        /// schedules A (no filters) and B (two filters) and the name "C", B's definition is
        /// returned. GetFilters is not guarded here.
        /// </summary>
        private static ScheduleDefinition FindScheduleDefinition(List<ViewSchedule> schedules, string name)
        {
            if (schedules == null || schedules.Count == 0) return null;
            if (name == Lang.L("M_GD4O")) return null;

            if (!string.IsNullOrEmpty(name))
            {
                var hit = schedules.FirstOrDefault(s => GetViewName(s) == name);
                if (hit != null) return hit.Definition;
            }

            var picked = schedules.FirstOrDefault(s =>
                            s.Definition != null &&
                            s.Definition.GetFilters().Count > 0) ?? schedules[0];
            return picked.Definition;
        }

        /// <summary>
        /// Gives 0 for a null schedule or definition, and also when reading the filters throws.
        /// </summary>
        private static int CountFilters(ViewSchedule vs)
        {
            try
            {
                var filters = vs?.Definition?.GetFilters();
                return filters != null ? filters.Count : 0;
            }
            catch { return 0; }
        }

        private static TextBlock CreateTextBlock(string t) => new TextBlock
        {
            Text = t, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// The dialog is modeless because it uses Show, so this method returns at once and the
        /// choices arrive later through onPicked, which is stored on the dialog state. If
        /// dialogWindow is already set and Activate succeeds, the method returns before building
        /// anything. In that case the onPicked passed to this call is not attached to the open
        /// dialog.
        /// </summary>
        private void ShowScheduleDialog(List<ViewSchedule> schedules, Action<List<ViewSchedule>, string, bool, bool> onPicked)
        {
            var state = new CopyOptionsDialog();
            state.Owner = this;
            state.CopyAction = onPicked;
            if (dialogWindow != null)
            {
                // Already open: bring it forward; if that fails, build a fresh dialog.
                try
                {
                    dialogWindow.Activate();
                    return;
                }
                catch { }
            }
            state.Host = CreateThemedWindow(Lang.T("Onboarding.Onboarding.Pick", "Select Schedule"), 460, Lang.L("M_EC93"));
            state.Host.Panel.Children.Add(new TextBlock
            {
                Text = Lang.T("Manual.Manual.Onboarding.Pick", "Select one schedule. Do not pick a legend/title block/keynote schedule."),
                Foreground = state.Host.NormalBrush,
                FontSize = 12.5,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Extended selection lets the user pick several schedules, and each item shows its
            // Name. ErrorBrush holds the base background colour from CreateThemedWindow, and
            // WarningBrush holds the border colour.
            state.ScheduleList = new ListBox
            {
                Height = 320,
                SelectionMode = SelectionMode.Extended,
                ItemsSource = schedules,
                DisplayMemberPath = nameof(ViewSchedule.Name),
                Background = state.Host.ErrorBrush,
                Foreground = state.Host.HighlightBrush,
                BorderBrush = state.Host.WarningBrush,
                BorderThickness = new Thickness(1),
                FontSize = 12.5
            };
            // Preselecting the first item means Scan has a selection even if the user never clicks
            // the list.
            if (schedules.Count > 0) state.ScheduleList.SelectedIndex = 0;
            state.Host.Panel.Children.Add(state.ScheduleList);

            state.Host.Panel.Children.Add(new TextBlock
            {
                Text = Lang.T("Schedule.Schedule.Pick.Preview.Hint", "Picking a schedule opens a lightweight preview window. While it stays open, you can keep switching tabs; it auto-closes when you click Scan. Done here (the main window stays for config)."),
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 10, 0, 0),
                Foreground = state.Host.NormalBrush,
            });

            state.CombineCheckBox = new CheckBox
            {
                Content = CreateTextBlock(Lang.T("Schedule.Schedule.IncludeSourceParams", "Include metadata source param (SourceModelTitle + SourcePersistentId)")),
                Margin = new Thickness(2, 14, 0, 0),
                FontSize = 12.5, FontWeight = FontWeights.Bold,
                Foreground = state.Host.HighlightBrush,
                Cursor = Cursors.Hand,
                IsChecked = true
            };
            state.Host.Panel.Children.Add(state.CombineCheckBox);

            // The checkbox starts disabled. Its later state is left to the dialog state's update
            // routine.
            state.ReplaceCheckBox = new CheckBox
            {
                Content = CreateTextBlock(Lang.T(Strings.BnP(), Strings.Bnp())),
                Margin = new Thickness(22, 6, 0, 0),
                FontSize = 12,
                Foreground = state.Host.NormalBrush,
                Cursor = Cursors.Hand,
                IsEnabled = false
            };
            state.Host.Panel.Children.Add(state.ReplaceCheckBox);

            state.StatusText = new TextBlock
            {
                Text = string.Empty,
                FontSize = 11,
                Foreground = state.Host.NormalBrush,
                Margin = new Thickness(22, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            state.Host.Panel.Children.Add(state.StatusText);

            // UpdateDialogState is wired to option changes and called once, after every control
            // exists, so the initial state reflects the preselected item and the pre-checked
            // combine box.
            state.OnOptionChanged = state.UpdateDialogState;
            state.ScheduleList.SelectionChanged += state.OnListSelectionChanged;
            state.CombineCheckBox.Checked += state.OnOptionChecked;
            state.CombineCheckBox.Unchecked += state.OnOptionUnchecked;
            state.OnOptionChanged();

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            var btnOk = CreateDialogButton(state.Host, Lang.T("Schedule.Schedule.Btn.Scan", "Scan"), true);
            var btnCancel = CreateDialogButton(state.Host, Lang.T("Schedule.Schedule.Btn.Cancel", "Cancel"), false);
            row.Children.Add(btnOk);
            row.Children.Add(btnCancel);
            state.Host.Panel.Children.Add(row);

            // OnCancel is set to ConfirmSelection. The Scan button, the Cancel button and a
            // double-click on the list are routed to the dialog state's handlers as named below.
            state.OnCancel = state.ConfirmSelection;
            btnOk.Click += state.OnSecondaryClick;
            btnCancel.Click += state.OnCancelClick;
            state.ScheduleList.MouseDoubleClick += state.OnHeaderClick;

            // Recording the window lets a later call reactivate it instead of opening a second
            // picker. The Closed handler is attached before Show.
            dialogWindow = state.Host.OwnerWindow;
            state.Host.OwnerWindow.Closed += state.OnWindowClosed;
            state.Host.OwnerWindow.Show();
        }

        /// <summary>
        /// Builds a borderless, transparent window that holds a rounded border, a scroll viewer and
        /// a stack panel, and returns the DialogHost whose Panel callers fill. The brush roles are:
        /// HighlightBrush for primary text, NormalBrush for secondary text, ErrorBrush for the base
        /// background, WarningBrush for borders and SuccessBrush for the accent. Each role uses a
        /// dark or light colour according to ThemeManager.IsDark.
        /// </summary>
        private DialogHost CreateThemedWindow(string title, double w, string accentHex)
        {
            var builder = new DialogBuilder();
            var dark = ThemeManager.IsDark;
            // ColorConverter throws on text it cannot parse, so accentHex must be a valid colour
            // string.
            Func<string, Brush> toBrush = hex => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            var B = dark ? "#1E1E1E" : "#FFFFFF";
            var S = dark ? "#2B2B2B" : "#FFFFFF";
            var Bd = dark ? "#3C3C3C" : "#E5E7EB";
            var Pri = dark ? "#E0E0E0" : "#111827";
            var Sub = dark ? "#A3A8B0" : "#64748B";
            builder.Host = new DialogHost
            {
                HighlightBrush = toBrush(Pri),
                NormalBrush = toBrush(Sub),
                ErrorBrush = toBrush(B),
                WarningBrush = toBrush(Bd),
                SuccessBrush = toBrush(accentHex),
            };
            var win = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.Height,
                Width = w,
                MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 80),
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI, Microsoft YaHei, PingFang SC, -apple-system, BlinkMacSystemFont, sans-serif"),
            };
            builder.Host.OwnerWindow = win;

            var border = new Border
            {
                Background = toBrush(S),
                BorderBrush = toBrush(Bd),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
            };
            builder.Host.Panel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
            border.Child = new ScrollViewer
            {
                Content = builder.Host.Panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0),
            };
            // The control template is parsed from a string resource and kept on the host so that
            // CreateDialogButton can apply it. It must be parsed before any button is created.
            builder.Host.Template = (ControlTemplate)XamlReader.Parse(Strings.BnR());

            var titleBar = new TextBlock
            {
                Text = title, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = builder.Host.HighlightBrush,
                Margin = new Thickness(0, 0, 0, 12), Cursor = Cursors.SizeAll
            };
            // With no system title bar, the title text is the drag handle.
            titleBar.MouseLeftButtonDown += builder.DragDialog;
            builder.Host.Panel.Children.Add(titleBar);

            builder.Host.OwnerWindow.Content = QUANOVIO.Shared.Msg.WithShadow(border, 14, dark);
            // Enter handling is attached at the window level through PreviewKeyDown, so it sees
            // key presses before child controls do.
            builder.Host.OwnerWindow.PreviewKeyDown += builder.CloseOnEnter;
            return builder.Host;
        }

        /// <summary>
        /// Requires ui.Template and the brushes from CreateThemedWindow. The primary button uses
        /// the accent background, white text and no border, and IsDefault marks it as the window's
        /// default button. The secondary button uses the base background with a one-pixel border.
        /// </summary>
        private Button CreateDialogButton(DialogHost ui, string text, bool primary)
        {
            var btn = new Button
            {
                Content = text, MinWidth = 94, Height = 34, Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(14, 0, 14, 0),
                IsDefault = primary, Cursor = Cursors.Hand,
                FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(primary ? 0 : 1),
                Background = primary ? ui.SuccessBrush : ui.ErrorBrush,
                Foreground = primary ? Brushes.White : ui.HighlightBrush,
                BorderBrush = ui.WarningBrush,
                Template = ui.Template,
            };
            return btn;
        }

        /// <summary>
        /// Fills the entry, then collects element ids and case-insensitive names for lookups. The
        /// entry is marked dirty when there are more than 200000 rows, when neither the id column
        /// nor the name column exists, or when reading throws. After a throw the sets may be only
        /// partly filled. Rows flagged as added give only their name. For example, an added row
        /// named "X" followed by an ordinary row with id 5 and name "y" gives ElementIds {5} and
        /// Names {X, y}.
        /// </summary>
        private PreloadEntry BuildPreloadEntry(string title, DataTable dt,
                                               int hostRows, int linkedRows, int totalRows, DateTime generated)
        {
            var pd = new PreloadEntry
            {
                Key = title,
                Table = dt,
                HostRows = hostRows,
                LinkedRows = linkedRows,
                TableRows = totalRows,
                LoadedAt = generated,
            };
            try
            {
                // These early returns leave ElementIds and Names unassigned by this method.
                if (dt.Rows.Count > 200000) { pd.IsDirty = true; return pd; }
                bool hasPersistent = dt.Columns.Contains(Strings.awW());
                bool hasCanonical = dt.Columns.Contains(Strings.Biy());
                bool hasAdded = dt.Columns.Contains(Strings.aww());
                if (!hasPersistent && !hasCanonical) { pd.IsDirty = true; return pd; }

                pd.ElementIds = new HashSet<long>();
                pd.Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow r in dt.Rows)
                {
                    // A cell that is not a bool, including DBNull, casts to null, and the row is
                    // then treated as not added.
                    if (hasAdded && (r[Strings.aww()] as bool?) == true)
                    {
                        if (!hasCanonical || r[Strings.Biy()] == DBNull.Value) continue;
                        pd.Names.Add(Convert.ToString(r[Strings.Biy()]));
                        continue;
                    }
                    if (hasPersistent && r[Strings.awW()] != DBNull.Value)
                        pd.ElementIds.Add(Convert.ToInt64(r[Strings.awW()]));
                    if (hasCanonical && r[Strings.Biy()] != DBNull.Value)
                        pd.Names.Add(Convert.ToString(r[Strings.Biy()]));
                }
            }
            catch { pd.IsDirty = true; }
            return pd;
        }

        /// <summary>
        /// Reads and writes go through DocumentCache.Entries, not through a field on this window.
        /// </summary>
        private Dictionary<string, PreloadEntry> _preload
        {
            get { return DocumentCache.Entries; }
        }

        /// <summary>
        /// Removes null and whitespace entries and joins the rest with newlines, keeping their
        /// order and any duplicates. A null input gives an empty string.
        /// </summary>
        private static string DistinctIssues(IEnumerable<string> arr)
        {
            var clean = (arr ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return string.Join("\n", clean);
        }

        /// <summary>
        /// Schedule names are sorted case-insensitively, so picking "b" and "A" in any order gives
        /// the same key. Labels for includeScanResults, link inclusion, zeroShot and the copy plan
        /// are added around the names, so changing any of these options changes the key.
        /// </summary>
        private string BuildScheduleKey(List<ViewSchedule> sups, bool includeScanResults, bool zeroShot = false)
        {
            var names = (sups ?? new List<ViewSchedule>())
                .Select<ViewSchedule, string>(GetViewName)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();
            names.Insert(0, LangM.L(includeScanResults ? "7C06E676D1890816" : "11F138226E2C1096"));
            // A missing IncludeLinksCheck counts as unchecked.
            names.Add(LangM.L(IncludeLinksCheck != null && IncludeLinksCheck.IsChecked == true ? "A9F37E77734AFB56" : "743CB1956123854B"));
            names.Add(zeroShot ? LangM.L(CommonLabel.Zero) : LangM.L("6FD88909E7F1A01A"));
            names.Add(LangM.L("CD77DD80C7029091") + BuildCopyPlanSignature());
            return DistinctIssues(names);
        }

        /// <summary>
        /// Combines the sorted slug and lightweight name lists with labels for scope, links, the
        /// tick counters, the composite mode, the filters and the copy plan. Any option change
        /// yields a different string.
        /// </summary>
        private string BuildSignature(List<string> slugNames, List<string> lightweightNames, bool isZeroShot)
        {
            var names = new List<string> { isZeroShot ? LangM.L(CommonLabel.BuiltIns) : LangM.L("FD90A113133FFE0B") };
            names.AddRange((slugNames ?? new List<string>()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            names.Add(LangM.L("AD150C3B0B673F4D"));
            names.AddRange((lightweightNames ?? new List<string>()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            names.Add(ScopeIsView ? LangM.L("A665007FC985A25A") : LangM.L("FB027939BFF9B345"));
            names.Add(IncludeLinks ? LangM.L("1E16ACE304E77FE1") : LangM.L("3E57F6D22C8F1B26"));
            names.Add(LangM.L("C5B3FD040904CDE5") + BuildCounterSignature());
            // The composite mode contributes its numeric enum value.
            names.Add(LangM.L("D076E9B53B93F3AE") + ((int)CompositeMode).ToString());
            names.Add(LangM.L("40446943D8F76711") + BuildFilterSignature());
            names.Add(LangM.L("CD77DD80C7029091") + BuildCopyPlanSignature());
            return DistinctIssues(names);
        }

        /// <summary>
        /// Plan names are sorted ordinally and target paths case-insensitively, and each group is
        /// joined with "&amp;&amp;". For example, plans "B" and "A" give "A&amp;&amp;B". Ordinal
        /// sorting puts "a" after "B". Without a copy result the N_A label is used.
        /// </summary>
        private string BuildCopyPlanSignature()
        {
            if (copyLinkResult != null)
                return string.Join("&&", copyLinkResult.Plans.Select(p => p.Name).OrderBy(s => s, StringComparer.Ordinal))
                    + LangM.L("PARAM_LINK_SEPARATOR")
                    + string.Join("&&", copyLinkResult.Targets.Select(x => x.FullPath).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            return LangM.L("N_A_LOWER");
        }

        /// <summary>
        /// Field, operator key and value are joined with no separator, in the order
        /// BuildFilterSpecs returns them, so reordering the filters changes the signature. A
        /// failure gives the Off label, which differs from the N_A label used for no filters.
        /// </summary>
        private string BuildFilterSignature()
        {
            try
            {
                var fs = BuildFilterSpecs();
                if (fs == null || fs.Count == 0) return LangM.L("N_A_LOWER");
                return string.Join("&&", fs.Select(f => f.Field + f.OpKey + f.Value));
            }
            catch { return LangM.L(CommonLabel.Off); }
        }

        private string BuildDefaultSignature(List<string> slugNames, List<string> lightweightNames)
        {
            return BuildSignature(slugNames, lightweightNames, true);
        }

        /// <summary>
        /// Both tick counters are included, so any change to either one produces a new signature.
        /// </summary>
        private string BuildCounterSignature()
        {
            try
            {
                return LastUpdateTicks.ToString() + LangM.L("PARAM_LINK_SEPARATOR") + LastCheckTicks.ToString();
            }
            catch { return LangM.L(CommonLabel.Loading); }
        }

        /// <summary>
        /// The discard flag is one-shot. The first call after it is set removes that key's entry,
        /// clears the flag and returns null. Otherwise the cached entry is returned and left in the
        /// cache.
        /// </summary>
        private PreloadEntry TakePreloaded(string key)
        {
            if (discardNextPreload)
            {
                discardNextPreload = false;
                _preload.Remove(key);
                return null;
            }
            PreloadEntry entry;
            if (!_preload.TryGetValue(key, out entry)) return null;
            return entry;
        }

        /// <summary>
        /// Ignores an empty name or a null table. Before inserting, it evicts entries while the
        /// count is 16 or more, taking dirty entries first (oldest LoadedAt first) and then any
        /// entry by age. It also removes each victim's Path from _preloadedProfiles. Any exception
        /// is swallowed, so a failure to cache does not reach the caller.
        /// </summary>
        private void PreloadSchedule(string vname, DataTable dt, int hostRows, int linkedRows, int totalRows)
        {
            if (string.IsNullOrEmpty(vname) || dt == null) return;
            try
            {
                PreloadEntry data;
                while (_preload.Count >= 16)
                {
                    KeyValuePair<string, PreloadEntry>? oldest = _preload
                        .Where(kv => kv.Value != null && kv.Value.IsDirty)
                        .OrderBy(kv => kv.Value.LoadedAt)
                        .Concat(_preload.OrderBy(kv => kv.Value.LoadedAt))
                        .Select(kv => (KeyValuePair<string, PreloadEntry>?)kv)
                        .FirstOrDefault();
                    // The loop stops if no candidate is found.
                    if (!oldest.HasValue) break;
                    var victim = oldest.Value;
                    _preload.Remove(victim.Key);
                    if (victim.Value != null && victim.Value.Path != null)
                        _preloadedProfiles.Remove(victim.Value.Path);
                }
                // DataTable.Copy stores the data separately, so later edits to the caller's table
                // do not change the cached one. LoadedAt takes the current time, which decides the
                // eviction order.
                data = BuildPreloadEntry(vname, dt.Copy(), hostRows, linkedRows, totalRows, DateTime.Now);
                data.Path = activeProfileKey;
                // The indexer replaces any existing entry with the same view name.
                _preload[vname] = data;
            }
            catch { }
        }
    }
}
