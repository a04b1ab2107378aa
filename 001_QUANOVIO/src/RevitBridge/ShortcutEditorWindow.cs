/*
 * Builds a window listing every non-group catalog command by panel, each with a text box for its
 * shortcut, and writes the edited shortcut map back through ShortcutRegistry when Save is clicked.
 * The constructor loads stored shortcuts and a tag index of profile entries, then builds one row
 * per command and keeps its box, conflict line and entry together in a ShortcutRow. Each keystroke
 * in any box reruns Refresh, which checks every row's keys against the profile index and against
 * the other rows and updates the footer summary. The filter box only hides or shows rows. Nothing
 * is stored until Save or Factory Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Favorites;
using QUANOVIO.Shared;

namespace RevitBridge
{
    internal sealed class ShortcutEditorWindow : Window
    {
        /// <summary>
        /// Theme helper that creates every styled control and supplies the colours.
        /// </summary>
        private readonly ThemeBuilder pal;
        /// <summary>
        /// One ShortcutRow per command row, in display order; Refresh and SaveClick read the
        /// current box texts from here.
        /// </summary>
        private readonly List<ShortcutRow> bindings = new List<ShortcutRow>();
        /// <summary>
        /// Footer summary line; Refresh uses its null state to tell that the constructor has not
        /// finished building the window yet.
        /// </summary>
        private readonly TextBlock conflicts;
        private readonly TextBox query;
        /// <summary>
        /// Row borders kept apart from the section headings so that ApplyFilter only toggles
        /// command rows and never the headings.
        /// </summary>
        private readonly List<Border> rows = new List<Border>();
        /// <summary>
        /// Profile entries grouped by tag, as built in the constructor; Refresh looks up each typed
        /// key here and treats every hit as an occupied slot.
        /// </summary>
        private readonly Dictionary<string, List<ProfileStore.ProfileEntry>> slotIndex;
        /// <summary>
        /// True when no App instance exists, when paid features are unlocked, or when reading the
        /// flag throws, so failing to read the licence state never locks any rows.
        /// </summary>
        private static bool PaidNow
        {
            get { try { return QUANOVIO.App.Instance == null || QUANOVIO.App.Instance.PaidUnlocked; } catch { return true; } }
        }
        /// <summary>
        /// A row can be edited and saved only if it is a real command that can run, and if it is
        /// either free or paid features are unlocked.
        /// </summary>
        private static bool RowEnabled(CommandEntry e)
        {
            return e != null && !e.IsGroup && e.CanRun && (PaidNow || !e.Paid);
        }

        public ShortcutEditorWindow()
        {
            pal = ThemeBuilder.CreateForWindow("Favorites & Shortcuts");
            pal.ConfigureWindow(this, Lang.T("Favoriten & Tastenzuweisungen", "Favorites & Shortcuts"), 460);
            // Half of the usable screen height minus a margin, but never less than 440; for
            // example, a work area 1040 high gives (1040 - 80) / 2 = 480.
            Height = Math.Max(440, (SystemParameters.WorkArea.Height - 80) / 2.0);
            MinHeight = 360;
            MinWidth = 400;

            // Migration runs before LoadShortcuts further down, so the map that fills the boxes is
            // already in the migrated form.
            ShortcutRegistry.MigrateShortcuts();
            // Case-insensitive set of the catalog's non-empty command ids, used only to filter the
            // profile entries below.
            HashSet<string> commandIds = new HashSet<string>(
                CommandCatalog.All.Select(c => c.CommandId).Where(i => !string.IsNullOrEmpty(i)),
                StringComparer.OrdinalIgnoreCase);
            // Keeps only entries that are not enabled and whose Kind is empty or names no catalog
            // command. These are then grouped by tag to form the slot index.
            slotIndex = ProfileStore.GroupByTag(ProfileStore.LoadEntries()
                .Where(s => !ProfileStore.IsEnabled(s) && (string.IsNullOrEmpty(s.Kind) || !commandIds.Contains(s.Kind)))
                .ToList());

            Dictionary<string, string> map = ShortcutRegistry.LoadShortcuts();

            Grid panel = new Grid { Margin = new Thickness(14, 12, 14, 12) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Titel
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Suche
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Buttons

            StackPanel header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            header.Children.Add(pal.CreateTitle("★  "
                + Lang.T("Favoriten & Tastenzuweisungen", "Favorites & Shortcuts"), 18));
            // The lock notice appears only when paid features are not unlocked; the affected rows
            // themselves are marked in Row.
            if (!PaidNow)
            {
                header.Children.Add(new TextBlock {
                    Text = Lang.T("Ohne Kauf weitere Favoriten/Shortcuts freigeschaltet — diese sind sichtbar, aber nicht aktiv.",
                                  "Without purchase extra favorites/shortcuts are locked — visible but inactive."),
                    FontSize = 11.5, Foreground = pal.ToBrush(pal.MutedTextColor), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0) });
            }
            Grid.SetRow(header, 0);
            panel.Children.Add(header);

            query = pal.CreateTextBox(null);
            query.TextChanged += QueryChanged;
            Grid filter = pal.CreateFloatingLabelBox(query, Lang.T("🔍  Filtern", "🔍  Filter"));
            filter.Margin = new Thickness(0, 0, 0, 6);
            Grid.SetRow(filter, 1);
            panel.Children.Add(filter);

            StackPanel list = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
            // Groups are dropped and a panel with no commands left gets no heading; the first
            // heading is created with 0 as its second argument, later ones with 10.
            foreach (KeyValuePair<string, List<CommandEntry>> section in CommandCatalog.ByPanel())
            {
                List<CommandEntry> cmds = section.Value.Where(c => !c.IsGroup).ToList();
                if (cmds.Count == 0) continue;
                TextBlock secHead = pal.CreateLabel(section.Key.ToUpperInvariant(), list.Children.Count == 0 ? 0 : 10);
                list.Children.Add(secHead);
                foreach (CommandEntry entry in cmds)
                {
                    string value;
                    // When no shortcut is stored, value stays null, and Row turns that into an
                    // empty box.
                    map.TryGetValue(entry.Key, out value);
                    Border row = Row(entry, value);
                    list.Children.Add(row);
                    rows.Add(row);
                }
            }
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = list
            };
            Grid.SetRow(scroll, 2);
            panel.Children.Add(scroll);

            Grid footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            conflicts = new TextBlock
            {
                Foreground = pal.ToBrush(pal.MutedTextColor),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(conflicts, 0);
            footer.Children.Add(conflicts);

            StackPanel buttonsStack = new StackPanel { Orientation = Orientation.Horizontal };
            Button reset = pal.CreateSecondaryButton(Lang.T("Auf Standard", "Factory Default"), ResetClick, 0);
            Button save = pal.CreatePrimaryButton(Lang.T("Speichern", "Save"), SaveClick, 92);
            save.Margin = new Thickness(8, 0, 0, 0);
            Button cancel = pal.CreateSecondaryButton(Lang.T("Abbrechen", "Cancel"), CancelClick, 72);
            cancel.Margin = new Thickness(8, 0, 0, 0);
            buttonsStack.Children.Add(reset);
            buttonsStack.Children.Add(save);
            buttonsStack.Children.Add(cancel);
            Grid.SetColumn(buttonsStack, 1);
            footer.Children.Add(buttonsStack);

            Grid.SetRow(footer, 3);
            panel.Children.Add(footer);

            Content = panel;

            // Row attaches BoxChanged only after it fills each box, so no Refresh ran while the
            // rows were built; this call produces the first conflict state and summary.
            Refresh();
            // When no command can run, the restricted-mode note overwrites the summary that
            // Refresh just wrote. The next keystroke makes Refresh write its normal summary again.
            if (!bindings.Any(b => b.Entry.CanRun))
                conflicts.Text = Lang.T("Eingeschränkter Modus — nur Favoriten änderbar, Kurzbefehle nicht.",
                    "Restricted mode — only favorites can be changed, shortcuts excluded.");
        }

        /// <summary>
        /// Builds one command row: icon, label with a hidden conflict line, and a 100-wide shortcut
        /// box. It registers the row in bindings and returns the border, whose Tag holds the entry
        /// for filtering.
        /// </summary>
        private Border Row(CommandEntry entry, string value)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

            if (entry.Icon != null)
            {
                Image img = new Image
                {
                    Source = entry.Icon, Width = 18, Height = 18,
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(img, 0);
                grid.Children.Add(img);
            }

            // Locked means runnable but excluded by RowEnabled, which in practice is a paid
            // command while paid features are locked; groups never reach this method.
            bool locked = entry.CanRun && !RowEnabled(entry);
            StackPanel labelStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labelStack.Children.Add(new TextBlock {
                Text = locked ? entry.Label + "   (commercial model — not purchased yet)" : entry.Label,
                FontSize = 12.5, Foreground = pal.ToBrush(locked ? pal.MutedTextColor : pal.PrimaryTextColor)
            });
            TextBlock conflict = new TextBlock
            {
                FontSize = 11,
                Foreground = pal.ToBrush(Color.FromRgb(198, 106, 30)),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            labelStack.Children.Add(conflict);
            Grid.SetColumn(labelStack, 1);
            grid.Children.Add(labelStack);

            TextBox text = pal.CreateTextBox(null);
            // A locked row shows an empty box even when a shortcut is stored, and SaveClick later
            // keeps that stored value. A row that cannot run is not locked here and still shows
            // its stored text.
            text.Text = !locked ? (value ?? "") : "";
            text.Height = 24;
            text.MaxLength = 24;
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextAlignment = TextAlignment.Center;
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);

            // savedValue records the text as loaded, with null turned into an empty string.
            ShortcutRow binding = new ShortcutRow { Entry = entry, input = text, conflictText = conflict, savedValue = value ?? "" };
            text.TextChanged += BoxChanged;
            bindings.Add(binding);

            // CanRun=false = nicht verfügbar → Box sperren. locked (Einzelkauf) = kein Shortcut.
            if (!entry.CanRun)
            {
                text.IsEnabled = false;
                text.Opacity = 0.45;
                text.ToolTip = Lang.T("Befehl im Revit-Menüband nicht vorhanden — kann nicht belegt werden.", "Command missing from Revit ribbon — cannot be bound.");
            }
            else if (locked)
            {
                text.IsEnabled = false;
                text.Opacity = 0.45;
                text.ToolTip = Lang.T("Einzelkauf-Befehl — Kurzbefehl noch nicht möglich.", "Commercial-model command — shortcut not available yet.");
            }
            else
            {
                text.ToolTip = entry.CommandId;
            }

            Border band = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 2, 0, 0),
                CornerRadius = new CornerRadius(6),
                Background = pal.ToBrush(pal.CardColor),
                BorderBrush = pal.ToBrush(pal.BorderColor),
                BorderThickness = new Thickness(1),
                Child = grid,
                Tag = entry
            };
            return band;
        }

        /// <summary>
        /// Recomputes the conflict line of every row and the footer summary from the current box
        /// texts. A box may hold several keys separated by '#', and each is normalised through
        /// ShortcutRegistry.NormalizeKey; tokens that normalise to empty are skipped.
        /// </summary>
        private void Refresh()
        {
            // While the constructor runs, conflicts is still null, so any early text change does
            // nothing here.
            if (conflicts == null) return;
            Dictionary<string, List<ShortcutRow>> byCommand = new Dictionary<string, List<ShortcutRow>>(
                StringComparer.OrdinalIgnoreCase);
            // First pass: a case-insensitive index from each normalised key to the rows using it,
            // so the second pass can spot keys shared between rows. Rows with disabled boxes still
            // count with whatever text they show.
            foreach (ShortcutRow binding in bindings)
            {
                foreach (string token in (binding.input.Text ?? "").Split('#'))
                {
                    string k = ShortcutRegistry.NormalizeKey(token);
                    if (k.Length == 0) continue;
                    List<ShortcutRow> bucket;
                    if (!byCommand.TryGetValue(k, out bucket)) byCommand[k] = bucket = new List<ShortcutRow>();
                    bucket.Add(binding);
                }
            }
            int total = 0, conflicting = 0;
            foreach (ShortcutRow binding in bindings)
            {
                List<string> msgs = new List<string>();
                foreach (string token in (binding.input.Text ?? "").Split('#'))
                {
                    string k = ShortcutRegistry.NormalizeKey(token);
                    if (k.Length == 0) continue;
                    List<ProfileStore.ProfileEntry> slots;
                    // A key present in the slot index is reported along with up to three distinct,
                    // non-empty display names of the matching profile entries, or without names if
                    // none have one.
                    if (slotIndex.TryGetValue(k, out slots) && slots.Count > 0)
                    {
                        string days = string.Join(" · ", slots.Select(s => ProfileStore.GetDisplayName(s))
                            .Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(3));
                        msgs.Add(days.Length > 0
                            ? Lang.T("Slot " + k + " belegt bereits den Zeitplan " + days
                                     + " (dort mehrfache/überlappende Slots) — eine Eingabevorgabe ist hier nicht möglich.",
                                     "Slot " + k + " occupied by the scheduler " + days
                                     + " (there multiple/overlapping slots) — a manual entry is not possible here.")
                            : Lang.T("Slot " + k + " belegt bereits den Zeitplan (dort mehrfache/überlappende Slots) "
                                     + "— eine Eingabevorgabe ist hier nicht möglich.",
                                     "Slot " + k + " occupied by the scheduler (multiple/overlapping slots there) "
                                     + "— a manual entry is not possible here."));
                    }
                    List<ShortcutRow> sharing;
                    // The same key in more than one row is reported in each of those rows, listing
                    // up to three other rows' labels.
                    if (byCommand.TryGetValue(k, out sharing) && sharing.Count > 1)
                    {
                        string dups = string.Join(" · ", sharing.Where(r => r != binding).Select(r => r.Entry.Label).Distinct().Take(3));
                        msgs.Add(Lang.T("Slot " + k + " zusätzlich belegt vom Favoriten " + dups + " (teilen sich eine ID, beide Befehle starten).",
                                        "Slot " + k + " also used by favorite " + dups + " (share one ID, both commands start)."));
                    }
                    // Keys without '+' are also checked as prefixes of longer keys. For example,
                    // "W" in one row and "WA" in another makes the "W" row report that WA starts
                    // with the same key. Slot index keys are checked the same way.
                    if (k.IndexOf('+') < 0)
                    {
                        string prefix = k;
                        List<string> longerSlots = slotIndex.Keys
                            .Where(s => s.IndexOf('+') < 0 && s.Length > prefix.Length && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            .Take(3).ToList();
                        if (longerSlots.Count > 0)
                            msgs.Add(Lang.T("Zusätzlich belegt durch " + string.Join(" · ", longerSlots) + ".",
                                            "Also bound in " + string.Join(" · ", longerSlots) + "."));
                        List<string> longerKeys = byCommand.Keys
                            .Where(s => s.Length > prefix.Length && s.IndexOf('+') < 0 && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            .Take(3).ToList();
                        if (longerKeys.Count > 0)
                            msgs.Add(Lang.T("Slot " + string.Join(" · ", longerKeys) + " beginnt mit demselben Kürzel.",
                                            "Slot " + string.Join(" · ", longerKeys) + " starts with the same key."));
                    }
                }
                binding.conflictText.Text = string.Join("  ", msgs);
                binding.conflictText.Visibility = msgs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // conflicting counts rows with at least one message, not individual messages;
                // total counts rows whose box is not blank.
                if (msgs.Count > 0) conflicting++;
                if ((binding.input.Text ?? "").Trim().Length > 0) total++;
            }
            TextBlock label = conflicts;
            label.Text = conflicting <= 0
                ? Lang.T("Keine Konflikte — " + total + " Kurzbefehl(e) belegt.",
                         total + " shortcut(s) assigned, no conflicts.")
                : Lang.T("Keine Freigabe — " + total + " Kurzbefehl(e) belegt, Konflikte in " + conflicting + " Befehl(en) — Slots / gleiche ID doppelt prüfen.",
                         total + " shortcut(s) assigned, conflicts in " + conflicting + " command(s) — check slots / duplicated ID.");
        }

        private void QueryChanged(object sender, TextChangedEventArgs e) { ApplyFilter(); }

        /// <summary>
        /// Case-insensitive substring match on each row's label; an empty or blank query shows
        /// every row again. Section headings always stay visible.
        /// </summary>
        private void ApplyFilter()
        {
            string typed = (query.Text ?? "").Trim();
            foreach (Border band in rows)
            {
                CommandEntry entry = band.Tag as CommandEntry;
                bool visible = typed.Length == 0 || (entry != null
                    && entry.Label.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0);
                band.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Stores the enabled rows' non-blank shortcuts keyed by entry Key. An enabled row left
        /// blank is dropped from the stored map.
        /// </summary>
        private void SaveClick(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> mapping = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (ShortcutRow binding in bindings)
            {
                if (!RowEnabled(binding.Entry)) continue;
                string wanted = (binding.input.Text ?? "").Trim();
                if (wanted.Length > 0) mapping[binding.Entry.Key] = wanted;
            }
            // Zuweisungen gesperrter Zeilen (Einzelkauf) bleiben unberührt.
            foreach (KeyValuePair<string, string> kv in ShortcutRegistry.LoadShortcuts())
            {
                if (mapping.ContainsKey(kv.Key)) continue;
                CommandEntry ex = CommandCatalog.Find(kv.Key);
                if (ex != null && ex.IsGroup) continue;
                if (ex != null && !RowEnabled(ex)) mapping[kv.Key] = kv.Value;
            }
            ShortcutRegistry.SaveShortcuts(mapping);
            foreach (ShortcutRow binding in bindings)
                binding.savedValue = (binding.input.Text ?? "").Trim();

            Refresh();
            // The count in the message includes the entries that were carried over, not just the
            // edited rows.
            Msg.Show(this, mapping.Count == 0
                ? Lang.T("Alle Favoriten und Tastenzuweisungen entfernt.", "All favorites and shortcuts removed.")
                : string.Format(Lang.T("{0} Favorit(en) gespeichert — der neue Paletten-Kurzbefehl/Punkt im AddIns-Menüband nach einem Neustart von Revit wirksam.",
                                       "{0} favorite(s) saved — the new palette shortcut/ribbon entry in AddIns takes effect after a Revit restart."),
                    mapping.Count), Lang.T("Favoriten & Tastenzuweisungen", "Favorites & Shortcuts"));
        }

        private void ResetClick(object sender, RoutedEventArgs e)
        {
            // Anything other than Yes leaves the boxes and the stored shortcuts untouched.
            if (Msg.Show(this, Lang.T(
                    "Alle Favoriten und Tastenzuweisungen entfernen?\n(Die Sheets-, Super- und Hatch-Speicherkacheln bleiben.)",
                    "Remove all favorites and shortcuts?\n(The Sheets/Super/Hatch startup tiles stay.)"),
                Lang.T("Favoriten & Tastenzuweisungen", "Favorites & Shortcuts"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes) return;
            // Clearing each box fires BoxChanged, so Refresh runs once per row before the store is
            // cleared.
            foreach (ShortcutRow binding in bindings) binding.input.Text = "";
            ShortcutRegistry.ClearShortcuts();
            foreach (ShortcutRow binding in bindings) binding.savedValue = "";
            Refresh();
        }

        /// <summary>
        /// Closing without saving discards every edit, because only Save and Factory Default write
        /// to the store.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Each keystroke in any row rechecks every row, because a change in one box can create or
        /// resolve a conflict in another.
        /// </summary>
        private void BoxChanged(object sender, TextChangedEventArgs e) { Refresh(); }

        /// <summary>
        /// Holds the controls of one command row. It is created in Row and read by Refresh,
        /// SaveClick and ResetClick.
        /// </summary>
        private sealed class ShortcutRow
        {
            public CommandEntry Entry;
            public TextBox input;
            public TextBlock conflictText;
            public string savedValue;
        }
    }
}
