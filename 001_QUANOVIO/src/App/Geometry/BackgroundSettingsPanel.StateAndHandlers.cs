/*
 * Keeps the panel's per-scene state in lists and dictionaries, turns it into one packed
 * colour-and-weight buffer per scene part, builds a scrollable card view of labelled help rows,
 * and wires UI handlers. ApplyColorBuffer merges several colour sources in a fixed precedence and
 * hands the bytes to sceneHost. Reload shows the order the rebuild steps must run in, with the
 * colour buffer computed after group, count and override data are refreshed. Handlers that need
 * Revit build a small job object, set its Owner to this panel and queue its callback with
 * SceneManager.Post; SyncWithRevit and ReadRevitState then hand their results back through
 * PostToUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Resources;
using QUANOVIO.Shared;

namespace App.Geometry
{
        internal sealed partial class BackgroundSettingsPanel
        {
                private readonly List<Border> leftButtons;
                private readonly List<Border> headerBorders;
                private readonly List<UIElement> panelElements;
                /// <summary>
                /// Set once per instance from ThemeFileDiffers() when the panel is constructed.
                /// </summary>
                private bool isDarkTheme = ThemeFileDiffers();
                private string currentKey;
                private static readonly Thickness scrollPadding = new Thickness(0d, 0d, 10d, 0d);
                /// <summary>
                /// Six presets filled by the static constructor: the first item is a localized
                /// label from Lang.T and the other two are raw strings.
                /// </summary>
                private static readonly Tuple<string, string, string>[] backgroundPresets;
                /// <summary>
                /// Static, so every panel instance shares it; the static constructor initializes it
                /// from LoadSavedIndex.
                /// </summary>
                private static int selectedBackground;
                private readonly Dictionary<string, HashSet<string>> linkedNames;
                private SortedDictionary<string, SortedDictionary<string, int>> nestedCounts;
                private readonly HashSet<string> seenNames;
                private List<CheckPair> checks;
                private readonly Dictionary<string, int> indexByName;
                private List<RowItem> rowItems;
                private readonly List<KeyValuePair<string, CameraState>> cacheEntries;
                private readonly List<CheckBox> checkBoxes;
                private int selectedIndex;
                /// <summary>
                /// Colour chosen per part name; ApplyColorBuffer reads it first, and a missing name
                /// yields a null colour.
                /// </summary>
                private readonly Dictionary<string, Color?> colorByName;
                /// <summary>
                /// Weight per part name; a missing name reads as 0 in ApplyColorBuffer, which
                /// counts as "no weight" when entry weights fill gaps.
                /// </summary>
                private readonly Dictionary<string, int> sliderValueByName;
                private readonly List<Border> actionButtons;
                private readonly List<GroupRow> groupRows;
                private readonly HashSet<string> collapsedNames;
                private int focusIndex;
                /// <summary>
                /// Colours keyed by the label GetNodeLabel returns for a scene source; used only as
                /// a fallback for parts with no other colour.
                /// </summary>
                private readonly Dictionary<string, Color> colorByKey;
                /// <summary>
                /// Order matters in ApplyColorBuffer: for each part, the entry with the lowest list
                /// index that sets a colour (or weight) wins.
                /// </summary>
                private readonly List<EntryState> entries;
                private double scrollBarWidth = SystemParameters.VerticalScrollBarWidth;
                private readonly List<KeyValuePair<ScrollViewer, FrameworkElement>> scrollPairs;
                private readonly Dictionary<string, Color> colorOverridesByKey;
                /// <summary>
                /// Colours keyed by part index; applied last in ApplyColorBuffer, so they beat
                /// every other source, including the idMap state colours.
                /// </summary>
                private readonly Dictionary<int, Color> colorOverridesByIndex;
                /// <summary>
                /// Fourteen strings set in the static constructor; three of them are also parsed
                /// into the state colours below.
                /// </summary>
                private static readonly string[] fieldNames;
                /// <summary>
                /// Parsed from the same string as fieldNames[5]; used for parts whose idMap state
                /// is 0.
                /// </summary>
                private static readonly Color neutralColor;
                /// <summary>
                /// Parsed from the same string as fieldNames[0]; used for idMap state 1.
                /// </summary>
                private static readonly Color activeColor;
                /// <summary>
                /// Parsed from the same string as fieldNames[2]; used for any idMap state other
                /// than 0 or 1.
                /// </summary>
                private static readonly Color inactiveColor;
                private HashSet<int> lastSelection;
                /// <summary>
                /// When false, ApplyColorBuffer ignores idMap entirely, so no state colours are
                /// painted and no weight boost happens.
                /// </summary>
                private bool isFilterActive = true;
                /// <summary>
                /// With a non-empty active idMap, parts not listed in it get their weight raised to
                /// at least 85.
                /// </summary>
                private bool forceMinAlpha = true;
                /// <summary>
                /// Builds four bytes per scene part (R, G, B, then a flag-and-weight byte) and
                /// sends them with sceneHost.SetItemColors. Each part's colour comes from, in
                /// rising priority: the source colour, per-name and entry values (the order between
                /// those two depends on isFlagChecked), the idMap state colour, then
                /// colorOverridesByIndex. Nothing is sent when there is no scene.
                /// </summary>
                private void ApplyColorBuffer()
                {
                        MeshModel scene = sceneHost.Scene;
                        if (scene == null)
                        {
                                return;
                        }
                        // Sized from Bounds.Count but never below four bytes, so a scene with zero
                        // parts still sends one all-zero slot instead of an empty array.
                        byte[] buffer = new byte[Math.Max(1, scene.Bounds.Count) * 4];
                        Dictionary<int, int> idColors = (isFilterActive ? idMap : null);
                        // The boost applies only when filtering is on, idMap has at least one
                        // entry and forceMinAlpha is set.
                        bool boostWeight = idColors != null && idColors.Count > 0 && forceMinAlpha;
                            int count = scene.Bounds.Count;
                            Color?[] entryColors = null;
                            int[] entryWeights = null;
                            // Flattens entries into per-part arrays once, so the part loop below
                            // can do plain index lookups instead of scanning every entry for every
                            // part.
                            if (entries.Count > 0)
                            {
                                entryColors = new Color?[count];
                                entryWeights = new int[count];
                                for (int i = 0; i < count; i++)
                                {
                                    // -1 marks "no entry weight", which keeps it apart from a real
                                    // weight and lets the part loop test with >= 0.
                                    entryWeights[i] = -1;
                                }
                                // Walks backwards so that lower-index entries write last and
                                // overwrite higher ones. Colour and weight are written
                                // independently: entry 0 may set the colour while entry 3 still
                                // supplies the weight.
                                for (int entryIndex = entries.Count - 1; entryIndex >= 0; entryIndex--)
                                {
                                        EntryState entry = entries[entryIndex];
                                        // An entry with no colour and a weight of 0 or less
                                        // contributes nothing, so its indexes are not visited.
                                        if (!entry.OverrideColor.HasValue && entry.OverrideWeight <= 0)
                                        {
                                                continue;
                                        }
                                        foreach (int index in entry.Indexes)
                                        {
                                                // Indexes outside the current part range are dropped
                                                // silently; they can come from an entry built
                                                // against a different scene.
                                                if (index < 0 || index >= count)
                                                {
                                                        continue;
                                                }
                                                if (entry.OverrideColor.HasValue)
                                                {
                                                        entryColors[index] = entry.OverrideColor;
                                                }
                                                if (entry.OverrideWeight > 0)
                                                {
                                                        entryWeights[index] = entry.OverrideWeight;
                                                }
                                        }
                                }
                            }
                            Color?[] sourceColors = null;
                            // Only built when there are keyed colours. Sources whose label has no
                            // key stay null in the array.
                            if (colorByKey.Count > 0)
                            {
                                sourceColors = new Color?[scene.Sources.Count];
                                for (int sourceIndex = 0; sourceIndex < scene.Sources.Count; sourceIndex++)
                                {
                                        Color sourceColor;
                                        if (colorByKey.TryGetValue(GetNodeLabel(scene.Sources[sourceIndex]), out sourceColor))
                                        {
                                                sourceColors[sourceIndex] = sourceColor;
                                        }
                                }
                            }
                            for (int partIndex = 0; partIndex < count; partIndex++)
                            {
                                // A part with a null Name falls back to Strings.p() so the
                                // dictionary lookups never receive null.
                                string name = scene.Bounds[partIndex].Name ?? Strings.p();
                                Color? color;
                                // TryGetValue leaves color null and weight 0 when the name is
                                // absent, and those defaults are what the gap-filling tests below
                                // check.
                                colorByName.TryGetValue(name, out color);
                                int weight;
                                sliderValueByName.TryGetValue(name, out weight);
                                if (entryColors != null)
                                {
                                        // When isFlagChecked is set, per-name values win and entry
                                        // values only fill gaps: a null colour, or a weight of 0
                                        // or less when an entry weight exists. Otherwise any entry
                                        // value replaces the per-name one.
                                        if (isFlagChecked)
                                        {
                                                if (!color.HasValue)
                                                {
                                                        color = entryColors[partIndex];
                                                }
                                                if (weight <= 0 && entryWeights[partIndex] >= 0)
                                                {
                                                        weight = entryWeights[partIndex];
                                                }
                                        }
                                        else
                                        {
                                                if (entryColors[partIndex].HasValue)
                                                {
                                                        color = entryColors[partIndex];
                                                }
                                                if (entryWeights[partIndex] >= 0)
                                                {
                                                        weight = entryWeights[partIndex];
                                                }
                                        }
                                }
                                // The source fallback indexes by the part's PartIndex, not by
                                // partIndex, so parts that share a source share its colour.
                                if (!color.HasValue && sourceColors != null)
                                {
                                        color = sourceColors[scene.Bounds[partIndex].PartIndex];
                                }
                                // A part listed in idMap gets a fixed state colour and weight 0,
                                // replacing anything chosen above. Example: state 1 gives
                                // activeColor and weight 0.
                                if (idColors != null && idColors.TryGetValue(partIndex, out int state))
                                {
                                        color = (state == 0 ? neutralColor : (state == 1 ? activeColor : inactiveColor));
                                        weight = 0;
                                }
                                else if (boostWeight)
                                {
                                        // Example: a part with slider weight 20 and no idMap entry
                                        // ends with weight 85 while the boost is on; a weight of
                                        // 90 is left as is.
                                        weight = Math.Max(weight, 85);
                                }
                                Color overrideColor;
                                if (colorOverridesByIndex.TryGetValue(partIndex, out overrideColor))
                                {
                                        color = overrideColor;
                                }
                                // Without a colour the RGB bytes stay at the array's zero default.
                                if (color.HasValue)
                                {
                                        buffer[partIndex * 4] = color.Value.R;
                                        buffer[partIndex * 4 + 1] = color.Value.G;
                                        buffer[partIndex * 4 + 2] = color.Value.B;
                                }
                                // Bit 128 marks "has colour" and the low bits carry the weight
                                // capped at 100, which fits under 128 so the two never overlap.
                                // Example: colour present, weight 85 gives 128 | 85 = 213; no
                                // colour, weight 150 gives 100.
                                buffer[partIndex * 4 + 3] = (byte)(((!color.HasValue) ? 0 : 128) | Math.Min(100, weight));
                            }
                        sceneHost.SetItemColors(buffer);
                }
                /// <summary>
                /// Rebuilds all derived state for the current scene in dependency order. idMap is
                /// cleared before ReloadColorOverrides and ApplyColorBuffer, so state colours from
                /// before the reload are never painted, and filters are refreshed last, after the
                /// buffer is sent.
                /// </summary>
                private void Reload(MeshModel scene)
                {
                        LoadPages();
                        RefreshPageList();
                        RebuildGroups();
                        RebuildCounts();
                        idMap = null;
                        ReloadColorOverrides();
                        ApplyColorBuffer();
                        RefreshFilters();
                }
                /// <summary>
                /// Builds a vertical stack of cards, each made by BuildSection from title/body
                /// pairs, and wraps it in a ScrollViewer whose scroll bar appears only when the
                /// content overflows.
                /// </summary>
                private UIElement BuildSettingsPanel()
                {
                        StackPanel panel = new StackPanel();
                        LabelPair[] navigation = new LabelPair[9]
                        {
                                new LabelPair(Lang.T(Strings.CQg(), Strings.CQH()), Lang.T(Strings.CQh(), Strings.CQI())),
                                new LabelPair(Lang.T(Strings.CQi(), Strings.CQJ()), Lang.T(Strings.CQj(), Strings.CQK())),
                                new LabelPair(Lang.T(Strings.CQk(), Strings.CQL()), Lang.T(Strings.CQl(), Strings.CQM())),
                                new LabelPair(Lang.T(Strings.CQm(), Strings.CQN()), Lang.T(Strings.CQn(), Strings.CQO())),
                                new LabelPair(Lang.T(Strings.CQo(), Strings.CQP()), Lang.T(Strings.CQp(), Strings.CQQ())),
                                new LabelPair(Lang.T(Strings.CQq(), Strings.CQR()), Lang.T(Strings.Pd(), Strings.CQr())),
                                new LabelPair(Lang.T(Strings.CQS(), Strings.CQs()), Lang.T(Strings.CQT(), Strings.CQt())),
                                new LabelPair(Lang.T(Strings.CQU(), Strings.CQu()), Lang.T(Strings.Cnj(), Strings.CQV())),
                                new LabelPair(Lang.T(Strings.CQv(), Strings.CQW()), Lang.T(Strings.CQw(), Strings.CQX()))
                        };
                        // The first card lists nine localized rows; the next two cards follow in
                        // fixed order.
                        panel.Children.Add(BuildSection(Lang.T(Strings.CQx(), Strings.CQY()), navigation));
                        panel.Children.Add(BuildSection(Lang.T(Strings.CQy(), Strings.CQZ()), new LabelPair[1]
                        {
                                new LabelPair(Lang.T(Strings.CQz(), Strings.CqA()), Lang.T(Strings.Cqa(), Strings.CqB()))
                        }));
                        panel.Children.Add(BuildSection(Lang.T(Strings.Cqb(), Strings.CqC()), new LabelPair[5]
                        {
                                new LabelPair(Strings.Cqc(), Lang.T(Strings.CqD(), Strings.PG())),
                                new LabelPair(Strings.Cqd(), Lang.T(Strings.CqE(), Strings.Cqe())),
                                new LabelPair(Strings.CqF(), Lang.T(Strings.Cqf(), Strings.CqG())),
                                new LabelPair(Lang.T(Strings.Cqg(), Strings.CqH()), Lang.T(Strings.Cqh(), Strings.CqI())),
                                new LabelPair(Strings.Cqi(), Lang.T(Strings.CqJ(), Strings.Cqj()))
                        }));
                            // The shortcut rows show the current key text for each letter group,
                            // followed by two fixed rows. With no keyBindings only the two fixed
                            // rows are collected.
                            List<LabelPair> shortcuts = new List<LabelPair>();
                            if (keyBindings != null)
                            {
                                // The same seven group/label pairs appear in DescribeLabels, so a
                                // change to one list needs the same change in the other.
                                foreach (KeyValuePair<LetterGroup, string> pair in new KeyValuePair<LetterGroup, string>[7]
                                {
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.Alpha, Lang.T(Strings.CnL(), Strings.Cnl())),
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.AlphaLower, Lang.T(Strings.rD(), Strings.rd())),
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.Beta, Lang.T(Strings.CnO(), Strings.Cno())),
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.BetaLower, Lang.T(Strings.Cnq(), Strings.CnR())),
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.Gamma, Lang.T(Strings.CnT(), Strings.Cnt())),
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.GammaLower, Lang.T(Strings.Cld(), Strings.CqK())),
                                        new KeyValuePair<LetterGroup, string>(LetterGroup.Delta, Lang.T(Strings.Cnj(), Strings.CnK()))
                                })
                                {
                                        // The key text from KeysFor has Strings.aNv() replaced by
                                        // Strings.gt() before it is shown as the row title.
                                        shortcuts.Add(new LabelPair(keyBindings.KeysFor(pair.Key).Replace(Strings.aNv(), Strings.gt()), pair.Value));
                                }
                            }
                            shortcuts.Add(new LabelPair(Strings.Cqi(), Lang.T(Strings.Cqk(), Strings.CqL())));
                            shortcuts.Add(new LabelPair(Strings.aee(), Lang.T(Strings.Cql(), Strings.CqM())));
                            // The shortcut card and the card after it are added only when
                            // SceneManager.HasRevit is true. Otherwise the shortcut list is still
                            // built but never displayed.
                            if (SceneManager.HasRevit)
                            {
                                panel.Children.Add(BuildSection(Lang.T(Strings.Tg(), Strings.rX()), shortcuts.ToArray()));
                                panel.Children.Add(BuildSection(Lang.T(Strings.Cqm(), Strings.CqN()), new LabelPair[1]
                                {
                                        new LabelPair(Strings.Cqn(), Lang.T(Strings.CqO(), Strings.Cqo()))
                                }));
                            }
                        // scrollPadding adds 10 units on the right only and is shared by every
                        // instance as a static field.
                        ScrollViewer scrollViewer = new ScrollViewer
                        {
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                Padding = scrollPadding,
                                Content = panel
                        };
                        return scrollViewer;
                }
                /// <summary>
                /// Builds one card: a heading from CreateHeading, then one two-column grid per
                /// pair, with a rounded badge holding the title and wrapped text holding the body.
                /// The result is wrapped by CreateCard. An empty rows array gives a card with just
                /// the heading.
                /// </summary>
                private Border BuildSection(string title, LabelPair[] rows)
                {
                        StackPanel stack = new StackPanel();
                        stack.Children.Add(CreateHeading(title));
                            LabelPair[] items = rows;
                            foreach (LabelPair row in items)
                            {
                                Grid grid = new Grid
                                {
                                        Margin = new Thickness(0d, 3d, 0d, 3d)
                                };
                                // The first column is a fixed 124 units, so badges line up across
                                // rows and cards; long titles wrap inside it.
                                grid.ColumnDefinitions.Add(new ColumnDefinition
                                {
                                        Width = new GridLength(124d)
                                });
                                // The description takes all remaining width.
                                grid.ColumnDefinitions.Add(new ColumnDefinition
                                {
                                        Width = new GridLength(1d, GridUnitType.Star)
                                });
                                Border badge = new Border
                                {
                                        Background = ToBrush(badgeBackground),
                                        CornerRadius = new CornerRadius(4d),
                                        Padding = new Thickness(7d, 2d, 7d, 3d),
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                        VerticalAlignment = VerticalAlignment.Top,
                                        Child = new TextBlock
                                        {
                                                Text = row.Title,
                                                Foreground = ToBrush(textColor),
                                                FontSize = 11.5,
                                                FontWeight = FontWeights.SemiBold,
                                                TextWrapping = TextWrapping.Wrap
                                        }
                                };
                                Border badgeBorder = badge;
                                grid.Children.Add(badgeBorder);
                                TextBlock description = new TextBlock
                                {
                                        Text = row.Body,
                                        Foreground = ToBrush(detailForeground),
                                        FontSize = 12.0,
                                        TextWrapping = TextWrapping.Wrap,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Margin = new Thickness(8d, 1d, 0d, 0d)
                                };
                                // Placed in the second column; the badge stays in column 0 by
                                // default.
                                Grid.SetColumn(description, 1);
                                grid.Children.Add(description);
                                stack.Children.Add(grid);
                            }
                        return CreateCard(stack);
                }
                /// <summary>
                /// Returns one string with a "keys + label" item per letter group, each built by
                /// FormatLabel and joined with Strings.aC(). Returns Strings.p() when there are no
                /// key bindings, which also keeps FormatLabel from calling KeysFor on null.
                /// </summary>
                private string DescribeLabels()
                {
                        if (keyBindings == null)
                        {
                                return Strings.p();
                        }
                        KeyValuePair<LetterGroup, string>[] labels = new KeyValuePair<LetterGroup, string>[7]
                        {
                                new KeyValuePair<LetterGroup, string>(LetterGroup.Alpha, Lang.T(Strings.CnL(), Strings.Cnl())),
                                new KeyValuePair<LetterGroup, string>(LetterGroup.AlphaLower, Lang.T(Strings.rD(), Strings.rd())),
                                new KeyValuePair<LetterGroup, string>(LetterGroup.Beta, Lang.T(Strings.CnO(), Strings.Cno())),
                                new KeyValuePair<LetterGroup, string>(LetterGroup.BetaLower, Lang.T(Strings.Cnq(), Strings.CnR())),
                                new KeyValuePair<LetterGroup, string>(LetterGroup.Gamma, Lang.T(Strings.CnT(), Strings.Cnt())),
                                new KeyValuePair<LetterGroup, string>(LetterGroup.GammaLower, Lang.T(Strings.Cld(), Strings.CqK())),
                                new KeyValuePair<LetterGroup, string>(LetterGroup.Delta, Lang.T(Strings.Cnj(), Strings.CnK()))
                        };
                        return string.Join(Strings.aC(), labels.Select(FormatLabel).ToArray());
                }
                /// <summary>
                /// Queues a ReloadHandler on the Revit side. Force is true when there is no scene
                /// or the scene is not valid, and that flag also picks which status text is shown.
                /// </summary>
                private void RunSceneToggle()
                {
                        ReloadHandler handler = new ReloadHandler();
                        handler.Owner = this;
                        handler.Force = !(sceneHost.Scene?.IsValid ?? false);
                        // The content is disabled before the post, so the user cannot act on the
                        // panel while the queued work is pending.
                        contentBorder.IsEnabled = false;
                        SetStatus(handler.Force ? Lang.T(Strings.CqQ(), Strings.Cqq()) : Lang.T(Strings.CqP(), Strings.Cqp()));
                        SceneManager.Post(new Action<Autodesk.Revit.UI.UIApplication>(handler.Load));
                }
                /// <summary>
                /// Makes scene the current one: stores its name, resets through Initialize, hands
                /// the scene to sceneHost, styles the content by validity, then runs the full
                /// Reload and RefreshDetails.
                /// </summary>
                internal void LoadScene(MeshModel scene)
                {
                        resultText = scene.Name;
                        Initialize();
                        sceneHost.SetScene(scene, true);
                        // Any exception from the styling step is swallowed, so a failure there
                        // never stops the reload below.
                        try
                        {
                                if (contentBorder != null)
                                {
                                        ApplySelectionStyle(contentBorder, scene.IsValid);
                                }
                        }
                        catch
                        {
                        }
                        Reload(scene);
                        RefreshDetails();
                }
                /// <summary>
                /// Snapshots the current selection into a new list, so later selection changes do
                /// not alter the job. An empty selection only sets a status and posts nothing.
                /// </summary>
                private void ColorSelection()
                {
                        SelectionColorJob job = new SelectionColorJob();
                        job.Owner = this;
                        job.Indexes = sceneHost.Selection.ToList();
                        if (job.Indexes.Count == 0)
                        {
                                SetStatus(Lang.T(Strings.CqR(), Strings.Cqr()));
                                return;
                        }
                        // The scene is captured at posting time, together with the index list it
                        // refers to.
                        job.Scene = sceneHost.Scene;
                        SetStatus(Lang.T(Strings.CqS(), Strings.Cqs()));
                        SceneManager.Post(new Action<Autodesk.Revit.UI.UIApplication>(job.Run));
                }
                /// <summary>
                /// Captures the current scene (possibly null) at the moment of posting and queues
                /// its export on the Revit side.
                /// </summary>
                private void ExportScene()
                {
                        SceneExportJob job = new SceneExportJob();
                        job.Owner = this;
                        job.Scene = sceneHost.Scene;
                        SetStatus(Lang.T(Strings.CqT(), Strings.Cqt()));
                        SceneManager.Post(new Action<Autodesk.Revit.UI.UIApplication>(job.Run));
                }
                /// <summary>
                /// The status is set first; ReadRevitState then runs later with a Revit
                /// UIApplication.
                /// </summary>
                private void RefreshFromRevit()
                {
                        SetStatus(Lang.T(Strings.CqU(), Strings.Cqu()));
                        SceneManager.Post(new Action<Autodesk.Revit.UI.UIApplication>(ReadRevitState));
                }
                /// <summary>
                /// Creates every collection up front, so the other methods can use them without
                /// null checks. selectedIndex and focusIndex start at -1 to mean "nothing selected
                /// or focused".
                /// </summary>
                public BackgroundSettingsPanel()
                {
                        leftButtons = new List<Border>();
                        headerBorders = new List<Border>();
                        panelElements = new List<UIElement>();
                        currentKey = Strings.p();
                        linkedNames = new Dictionary<string, HashSet<string>>();
                        nestedCounts = new SortedDictionary<string, SortedDictionary<string, int>>();
                        seenNames = new HashSet<string>();
                        checks = new List<CheckPair>();
                        indexByName = new Dictionary<string, int>();
                        rowItems = new List<RowItem>();
                        cacheEntries = new List<KeyValuePair<string, CameraState>>();
                        checkBoxes = new List<CheckBox>();
                        selectedIndex = -1;
                        colorByName = new Dictionary<string, Color?>();
                        sliderValueByName = new Dictionary<string, int>();
                        actionButtons = new List<Border>();
                        groupRows = new List<GroupRow>();
                        collapsedNames = new HashSet<string>();
                        focusIndex = -1;
                        colorByKey = new Dictionary<string, Color>();
                        entries = new List<EntryState>();
                        scrollPairs = new List<KeyValuePair<ScrollViewer, FrameworkElement>>();
                        colorOverridesByKey = new Dictionary<string, Color>();
                        colorOverridesByIndex = new Dictionary<int, Color>();
                        lastSelection = new HashSet<int>();
                }
                /// <summary>
                /// Runs once per type before first use and fills the static presets, saved
                /// background index, field names and the three state colours used by
                /// ApplyColorBuffer.
                /// </summary>
                static BackgroundSettingsPanel()
                {
                        backgroundPresets = new Tuple<string, string, string>[6]
                        {
                                Tuple.Create(Lang.T(Strings.CqV(), Strings.Cqv()), Strings.CqW(), Strings.Cqw()),
                                Tuple.Create(Lang.T(Strings.CqX(), Strings.Cqx()), Strings.CqY(), Strings.CqY()),
                                Tuple.Create(Lang.T(Strings.Cqy(), Strings.CqZ()), Strings.Cqz(), Strings.CRA()),
                                Tuple.Create(Lang.T(Strings.CRa(), Strings.CRB()), Strings.CRb(), Strings.CRC()),
                                Tuple.Create(Lang.T(Strings.CRc(), Strings.CRD()), Strings.BH(), Strings.BH()),
                                Tuple.Create(Lang.T(Strings.CRd(), Strings.CRE()), Strings.CRe(), Strings.CRF())
                        };
                        selectedBackground = LoadSavedIndex();
                        fieldNames = new string[14]
                        {
                                Strings.CRf(), Strings.CRG(), Strings.Bq(), Strings.CRg(), Strings.CRH(), Strings.boe(), Strings.bJM(), Strings.CRh(),
                                Strings.aiL(), Strings.afH(), Strings.CRI(), Strings.CRi(), Strings.Bo(), Strings.CRJ()
                        };
                        // These parses reuse strings also stored in fieldNames.
                        neutralColor = ParseColor(Strings.boe());
                        activeColor = ParseColor(Strings.CRf());
                        inactiveColor = ParseColor(Strings.Bq());
                }
                /// <summary>
                /// Brings a minimized window back to Normal before Activate, then starts the poll
                /// timer.
                /// </summary>
                internal void RestoreWindow()
                {
                        if (ownerWindow.WindowState == WindowState.Minimized)
                        {
                                ownerWindow.WindowState = WindowState.Normal;
                        }
                        ownerWindow.Activate();
                        StartPollTimer();
                }
                /// <summary>
                /// Exceptions from Close are swallowed, so calling this on an already closed window
                /// does not throw to the caller.
                /// </summary>
                internal void CloseWindow()
                {
                        try
                        {
                                ownerWindow.Close();
                        }
                        catch
                        {
                        }
                }
                /// <summary>
                /// Clears the measurement in the scene host and resets the header text.
                /// </summary>
                private void ClearStatus()
                {
                        sceneHost.ClearMeasurement();
                        headerText.Text = Lang.T(Strings.CnZ(), Strings.Cnz());
                }
                /// <summary>
                /// Every change to the filter text rebuilds the whole list.
                /// </summary>
                private void OnFilterChanged(object sender, TextChangedEventArgs e)
                {
                        RebuildList();
                }
                /// <summary>
                /// Both helpers go through SetVisibleChecked with a fixed value.
                /// </summary>
                private void CheckAll()
                {
                        SetVisibleChecked(true);
                }
                private void UncheckAll()
                {
                        SetVisibleChecked(false);
                }
                private void OnRefreshClick(object sender, RoutedEventArgs e)
                {
                        RebuildCounts();
                }
                /// <summary>
                /// Unless allowClose is set, the close is cancelled and resultsWindow is hidden
                /// instead, so the window can be shown again later.
                /// </summary>
                private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
                {
                        if (!allowClose)
                        {
                                e.Cancel = true;
                                resultsWindow.Hide();
                        }
                }
                /// <summary>
                /// Dismiss and reset do the same thing: both rebuild the rows.
                /// </summary>
                private void OnDismissClick(object sender, RoutedEventArgs e)
                {
                        RebuildRows();
                }
                private void OnResetClick(object sender, RoutedEventArgs e)
                {
                        RebuildRows();
                }
                /// <summary>
                /// Acts only when exactly one row is selected; with several or none, the scene
                /// selection is left alone.
                /// </summary>
                private void OnPageSelected(object sender, SelectionChangedEventArgs e)
                {
                        if (resultsGrid.SelectedItems.Count != 1)
                        {
                                return;
                        }
                        RowItem row = resultsGrid.SelectedItem as RowItem;
                        if (row != null)
                        {
                                // SetSelection receives the row element's FirstIndex and SecondIndex
                                // as a two-element array.
                                sceneHost.SetSelection(new int[2] { row.Element.FirstIndex, row.Element.SecondIndex }, true);
                        }
                }
                /// <summary>
                /// Only a ListBoxItem whose Tag is a string is handled; the Tag is the key passed
                /// to LoadSavedCheck.
                /// </summary>
                private void OnCategoryClicked(object sender, MouseButtonEventArgs e)
                {
                        ListBoxItem item = categoryList.SelectedItem as ListBoxItem;
                        if (item != null && item.Tag is string key)
                        {
                                LoadSavedCheck(key);
                        }
                }
                /// <summary>
                /// Relies on pageList items being in the same order as cacheEntries. The stored
                /// camera state goes through UnoffsetRect before it is restored.
                /// </summary>
                private void OnSceneSelected(object sender, SelectionChangedEventArgs e)
                {
                        if (pageList.SelectedItems.Count != 1)
                        {
                                return;
                        }
                        int index = pageList.SelectedIndex;
                        // Guards against an index past the cache, for example when the list has
                        // more items than cached entries.
                        if (index >= 0 && index < cacheEntries.Count)
                        {
                                sceneHost.RestoreCamera(UnoffsetRect(cacheEntries[index].Value));
                        }
                }
                /// <summary>
                /// These set every tracked box, unlike CheckAll and UncheckAll, which go through
                /// SetVisibleChecked.
                /// </summary>
                private void CheckAllBoxes()
                {
                        foreach (CheckBox box in checkBoxes)
                        {
                                box.IsChecked = true;
                        }
                }
                private void UncheckAllBoxes()
                {
                        foreach (CheckBox box in checkBoxes)
                        {
                                box.IsChecked = false;
                        }
                }
                /// <summary>
                /// A group row counts as hidden when its Key is in collapsedNames.
                /// </summary>
                private bool IsNameHidden(GroupRow row)
                {
                        return collapsedNames.Contains(row.Key);
                }
                /// <summary>
                /// Runs with a Revit UIApplication: it gathers the filter infos there, then queues
                /// command.ApplyOptions back onto the UI through PostToUi.
                /// </summary>
                private void SyncWithRevit(Autodesk.Revit.UI.UIApplication app)
                {
                        RefreshCommand command = new RefreshCommand();
                        command.View = this;
                        command.Options = SceneManager.GetFilterInfos(app);
                        PostToUi(new Action(command.ApplyOptions));
                }
                /// <summary>
                /// Looks for a match by id first and only falls back to a match by name when no
                /// entry matches by id; returns null when neither matches.
                /// </summary>
                private EntryState FindEntry(ItemRecord record)
                {
                        ItemMatcher matcher = new ItemMatcher();
                        matcher.Target = record;
                        return entries.FirstOrDefault(new System.Func<EntryState, bool>(matcher.MatchesId)) ?? entries.FirstOrDefault(new System.Func<EntryState, bool>(matcher.MatchesName));
                }
                /// <summary>
                /// The indexes are positions in entries. Each touched entry gets its suppression
                /// flag and checkbox set from visible, plus a fresh Stamp from the incremented
                /// pageSize counter, so later changes always carry higher stamps.
                /// </summary>
                private void RemoveFilters(List<int> indexes, bool visible)
                {
                        foreach (int index in indexes)
                        {
                                EntryState entry = entries[index];
                                entry.IsSuppressed = !visible;
                                entry.Toggle.IsChecked = visible;
                                entry.Stamp = ++pageSize;
                        }
                        // Visibility is applied before the check states and rows are synced, so
                        // those two steps see the updated entries.
                        ApplyFilterVisibility();
                        SyncCheckStates();
                        RefreshRows();
                }
                /// <summary>
                /// Builds prefix, key text, separator, then the label. keyBindings must be non-null
                /// here, which DescribeLabels checks before calling.
                /// </summary>
                private string FormatLabel(KeyValuePair<LetterGroup, string> pair)
                {
                        return Strings.aG() + keyBindings.KeysFor(pair.Key) + Strings.oZ() + pair.Value;
                }
                /// <summary>
                /// Runs with a Revit UIApplication: it rebuilds the state there with
                /// SceneManager.Rebuild, then queues applier.Apply back onto the UI through
                /// PostToUi.
                /// </summary>
                private void ReadRevitState(Autodesk.Revit.UI.UIApplication app)
                {
                        RevitStateApplier applier = new RevitStateApplier();
                        applier.Owner = this;
                        applier.State = SceneManager.Rebuild(app);
                        PostToUi(new Action(applier.Apply));
                }
                /// <summary>
                /// One row shown in resultsGrid. Element carries the FirstIndex and SecondIndex
                /// that OnPageSelected passes to the scene selection.
                /// </summary>
                internal sealed class RowItem
                {
                        public int Number { get; set; }
                        public string Kind { get; set; }
                        public string Percent { get; set; }
                        public long FirstId { get; set; }
                        public string FirstCategory { get; set; }
                        public string AType { get; set; }
                        public long SecondId { get; set; }
                        public string SecondCategory { get; set; }
                        public string BType { get; set; }
                        public CheckPair Element;
                }
                /// <summary>
                /// UI controls for one group; Key is tested against collapsedNames, and
                /// MemberIndexes lists the group's members.
                /// </summary>
                private sealed class GroupRow
                {
                        public string Key;
                        public List<int> MemberIndexes;
                        public Grid RowGrid;
                        public CheckBox RowCheck;
                        public Border RowBorder;
                        public Slider RowSlider;
                }
                /// <summary>
                /// One entry used by ApplyColorBuffer: Indexes are part positions in scene.Bounds,
                /// a null OverrideColor means "no colour", and an OverrideWeight of 0 or less means
                /// "no weight".
                /// </summary>
                private sealed class EntryState
                {
                        public List<int> Indexes = new List<int>();
                        public long ElementId;
                        public string Name;
                        public Color? OverrideColor;
                        public int OverrideWeight;
                        public bool IsSuppressed;
                        public int Stamp;
                        public CheckBox Toggle;
                        public Border Frame;
                        public HashSet<string> Tags = new HashSet<string>();
                }
                /// <summary>
                /// A title and body pair; BuildSection shows Title in the badge and Body as the
                /// description.
                /// </summary>
                private sealed class LabelPair
                {
                        public string Title;
                        public string Body;
                        public LabelPair(string title, string body)
                        {
                                Title = title;
                                Body = body;
                        }
                }
        }
}
