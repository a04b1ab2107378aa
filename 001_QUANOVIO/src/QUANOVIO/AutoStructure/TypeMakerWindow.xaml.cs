/*
 * Collects settings for creating structural family types, either from one picked CAD file or from
 * a set of chosen drawing-frame files, and hands all document work to a shared TypeMakerHandler
 * through a Revit external event. Each user action writes its settings onto the handler and raises
 * that event with an action value. The handler answers through its events, which this window moves
 * onto the UI thread before touching controls. The usual chain is: families load, the first family
 * loads its types, the first type loads its length parameters, Analyze fills the candidate list,
 * and Create sends the ticked candidates. Before creating, the handler calls back into
 * ConfirmCreation. The chosen files are held in a static list, so a reopened window still has
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.AutoStructure;

/// <summary>Modeless type creator UI: select CAD or drawing-frame files → analyze → create family types.</summary>
public partial class TypeMakerWindow : Window
{
    /// <summary>
    /// Dialogs, hiding and reshowing all target the owner window when one has been assigned, and
    /// this window otherwise, so picking in CAD hides whichever window the user actually sees.
    /// </summary>
    private Window HostWindow => ownerWindow ?? this;

    /// <summary>
    /// Raised by Raise; the window never runs handler work directly, it only sets fields on the
    /// handler and queues this event.
    /// </summary>
    private readonly Autodesk.Revit.UI.ExternalEvent externalEvent;
    /// <summary>
    /// Shared with the code that created the window; every setting and result passes through its
    /// fields, so values written here stay until the next write.
    /// </summary>
    private readonly TypeMakerHandler handler;
    /// <summary>
    /// Assigned from outside this class; while null, HostWindow falls back to this window.
    /// </summary>
    internal Window ownerWindow;
    /// <summary>
    /// When true, the next ShowCandidates still fills the list but skips the status text and the
    /// empty-result notice; it is cleared there and in OnError.
    /// </summary>
    private bool suppressNextAnalyzeReport;
    /// <summary>
    /// Set while ShowParams swaps the group combo's items, so OnDimensionGroupChanged skips its
    /// refill; ShowParams then calls FillParamCombos once itself.
    /// </summary>
    private bool updatingDimensionGroups;

    /// <summary>
    /// Color choices 0–9 for the combos; the combos bind by SelectedValue, which the constructor
    /// sets and CollectSettings reads as a short.
    /// </summary>
    private static readonly List<ColorOption> ColorOptions = new List<ColorOption>
    {
        new ColorOption { Value = 0, Display = Strings.akQ(), ColorHex = Strings.uB() },
        new ColorOption { Value = 1, Display = Lang.T("Blue (default)", "青"), ColorHex = Strings.akr() },
        new ColorOption { Value = 2, Display = Lang.T("Red", "赤"), ColorHex = Strings.akT() },
        new ColorOption { Value = 3, Display = Lang.T("Orange", "橙"), ColorHex = Strings.aku() },
        new ColorOption { Value = 4, Display = Lang.T("Yellow", "黄"), ColorHex = Strings.akW() },
        new ColorOption { Value = 5, Display = Lang.T("Green", "緑"), ColorHex = Strings.akx() },
        new ColorOption { Value = 6, Display = Lang.T("Purple", "紫"), ColorHex = Strings.akZ() },
        new ColorOption { Value = 7, Display = Strings.akz(), ColorHex = Strings.afS() },
        new ColorOption { Value = 8, Display = Lang.T("Light Blue", "空"), ColorHex = Strings.aLB() },
        new ColorOption { Value = 9, Display = Lang.T("Gray", "灰"), ColorHex = Strings.uA() },
    };

    /// <summary>
    /// Same list with a -1 entry in front; -1 means no separate color: a leader color of -1 pushes
    /// the leader flag as 0, a steel color of -1 is pushed as-is, and a level color of -1 leaves
    /// the floor out of the name preview.
    /// </summary>
    private static readonly List<ColorOption> ColorOptionsWithSame = new[] { new ColorOption { Value = -1, Display = Lang.T("Same as Leader", "明示的"), ColorHex = Strings.aJh() } }
        .Concat(ColorOptions)
        .ToList();

    /// <summary>
    /// Static, so the chosen drawing-frame files outlive this window; the first file's folder also
    /// seeds the file dialog's starting directory.
    /// </summary>
    private static List<string> scheduleFiles = new List<string>();
    /// <summary>
    /// Appended as the last group entry; when it is selected FillParamCombos does not filter
    /// parameters by group at all.
    /// </summary>
    private static readonly string AllGroupsLabel = Lang.T("(DimensionG-In)", "(DimensionG-In)");

    /// <summary>
    /// Fixed amber color that does not change with the theme; the route table and section-figure
    /// headings use it in both light and dark mode.
    /// </summary>
    private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));

    public TypeMakerWindow(Autodesk.Revit.UI.ExternalEvent ev, TypeMakerHandler h)
    {
        // InitializeComponent must run first, because the combos seeded below are created by it.
        InitializeComponent();
        externalEvent = ev;
        handler = h;
        // Every handler event is bound here; each bound method marshals onto the UI thread before
        // it reads handler data.
        handler.FamiliesLoaded += OnFamiliesLoaded;
        handler.TypesLoaded += OnTypesLoaded;
        handler.ParamsLoaded += OnParamsLoaded;
        handler.CadPicked += OnCadPicked;
        handler.Analyzed += OnAnalyzed;
        handler.Created += OnCreated;
        handler.ErrorOccurred += OnError;
        // The handler calls this delegate with the planned rows and gets true only when the user
        // presses the confirm button.
        handler.ConfirmPlan = ConfirmCreation;

        // Defaults: text color 7, line and structural colors 2, and -1 (no separate color) for the
        // leader, steel and level combos.
        textColorCombo.ItemsSource = ColorOptions;
        textColorCombo.SelectedValue = (short)7;
        lineColorCombo.ItemsSource = ColorOptions;
        lineColorCombo.SelectedValue = (short)2;
        structColorCombo.ItemsSource = ColorOptions;
        structColorCombo.SelectedValue = (short)2;
        leaderColorCombo.ItemsSource = ColorOptionsWithSame;
        leaderColorCombo.SelectedValue = (short)-1;
        steelColorCombo.ItemsSource = ColorOptionsWithSame;
        steelColorCombo.SelectedValue = (short)-1;
        levelColorCombo.ItemsSource = ColorOptionsWithSame;
        levelColorCombo.SelectedValue = (short)-1;
        // Index 0 is the no-override entry, so its empty Tag leaves ShapeOverride null.
        shapeOverrideCombo.SelectedIndex = 0;

        // The theme is applied before WindowOptionStore.Apply, and UpdateOptionVisibility runs
        // last, so the visible controls match whatever radio states are in place after options are
        // restored.
        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        WindowOptionStore.Apply(this);
        // Options are captured on Closing, so they are saved even when the window is closed from
        // the title bar.
        Closing += OnClosingSaveOptions;
        UpdateOptionVisibility();
    }

    internal void RequestLoadFamilies()
    {
        // Lets the creating code start the first family load once the window exists.
        Raise(TypeMakerAction.LoadFamilies);
    }

    // ---------------- selection helpers ----------------

    private TypeMemberKind Kind
        => beamRadio.IsChecked == true ? TypeMemberKind.Beam
            : wallRadio.IsChecked == true ? TypeMemberKind.Wall
            : footingRadio.IsChecked == true ? TypeMemberKind.Footing
            : TypeMemberKind.Column;

    private void Raise(TypeMakerAction action)
    {
        // Action and Kind are plain fields on the shared handler, so each Raise overwrites the
        // values from the previous one; the kind is read from the radios at the moment of raising.
        handler.Action = action;
        handler.Kind = Kind;
        SafeEvent.RaiseQueued(externalEvent);
    }

    // ---------------- theme ----------------

    private void OnThemeToggleClick(object sender, RoutedEventArgs e)
    {
        // The toggle flips the stored theme for this window; the brushes are then rebuilt and the
        // toggle button is synced to the new state.
        ThemeManager.ToggleWindow(this);
        ApplyTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
    }

    private void ApplyTheme(bool dark)
    {
        // Replaces brush entries in this window's resource dictionary by key, so any control that
        // refers to these keys dynamically, such as sourceLabel through SetResourceReference,
        // repaints without being rebuilt.
        if (dark)
        {
            SetBrush("WindowBackgroundBrush", Strings.Dz());
            SetBrush("CardBackgroundBrush", Strings.da());
            SetBrush("BorderBrush", Strings.dc());
            SetBrush("TextPrimaryBrush", Strings.dd());
            SetBrush("TextSecondaryBrush", Strings.ek());
            SetBrush("TextMutedBrush", Strings.ek());
            SetBrush("PrimaryBrush", Strings.db());
            SetBrush("PrimaryDarkBrush", Strings.uA());
            SetBrush("ErrorBrush", Strings.ua());
            SetBrush("ControlBackgroundBrush", Strings.uB());
            SetBrush("ControlForegroundBrush", Strings.db());
            SetBrush("TitleBarBrush", Strings.dc());
            SetBrush("TitleBarForegroundBrush", Strings.db());
            // Dark values are complete at this point; returning skips the light set below.
            return;
        }
        SetBrush("WindowBackgroundBrush", Strings.Bj());
        SetBrush("CardBackgroundBrush", Strings.BH());
        SetBrush("BorderBrush", Strings.uC());
        SetBrush("TextPrimaryBrush", Strings.Bp());
        SetBrush("TextSecondaryBrush", Strings.uc());
        SetBrush("TextMutedBrush", Strings.uc());
        SetBrush("PrimaryBrush", Strings.BK());
        SetBrush("PrimaryDarkBrush", Strings.uD());
        SetBrush("ErrorBrush", Strings.ud());
        SetBrush("ControlBackgroundBrush", Strings.uE());
        SetBrush("ControlForegroundBrush", Strings.BH());
        SetBrush("TitleBarBrush", Strings.uC());
        SetBrush("TitleBarForegroundBrush", Strings.dP());
    }

    private void SetBrush(string key, string hex)
    {
        // Parses the color string and stores a new brush under the key, replacing any earlier
        // entry with that key.
        base.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    // ---------------- family / type selection ----------------

    private void OnKindChecked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still building the tree, before
        // handler or the later controls exist; these guards skip that early call.
        if (handler == null || titleLabel == null)
        {
            return;
        }
        // Every list that depends on the old member kind is emptied, so no family, template or
        // parameter from another kind can be analyzed or created.
        UpdateOptionVisibility();
        candidateList.ItemsSource = null;
        familyCombo.ItemsSource = null;
        templateCombo.ItemsSource = null;
        widthParamCombo.ItemsSource = null;
        depthParamCombo.ItemsSource = null;
        // Resetting the shape override to its first entry clears ShapeOverride through
        // OnShapeOverrideChanged.
        shapeOverrideCombo.SelectedIndex = 0;
        // Families are reloaded for the new kind; ShowFamilies then selects the first family, and
        // the rest of the load chain follows from that.
        Raise(TypeMakerAction.LoadFamilies);
    }

    private void OnWallStyleChecked(object sender, RoutedEventArgs e)
    {
        // The wall style only changes which options are shown and how candidates would be read, so
        // candidates are cleared but no family reload is needed.
        if (handler == null || titleLabel == null || singleLineCheck == null)
        {
            return;
        }
        UpdateOptionVisibility();
        candidateList.ItemsSource = null;
    }

    private void OnSingleLineChanged(object sender, RoutedEventArgs e)
    {
        // Only enables or disables the structural color controls through UpdateOptionVisibility.
        if (handler == null || structColorCombo == null)
        {
            return;
        }
        UpdateOptionVisibility();
    }

    /// <summary>
    /// True when the architectural wall style is chosen; it only matters for walls.
    /// </summary>
    private bool Arch => archRadio.IsChecked == true;
    /// <summary>
    /// Beams always count as schedule-based, whatever the source radio says.
    /// </summary>
    private bool Sched => Kind == TypeMemberKind.Beam || schedRadio.IsChecked == true;

    private void OnSourceChecked(object sender, RoutedEventArgs e)
    {
        // A new source makes any listed candidates stale, so they are dropped until the next
        // Analyze.
        if (handler == null || titleLabel == null || candidateList == null)
        {
            return;
        }
        UpdateOptionVisibility();
        candidateList.ItemsSource = null;
    }

    private void OnScheduleModeChecked(object sender, RoutedEventArgs e)
    {
        // Switching between schedule modes changes SchedShape, which changes both the labels and
        // how names are built, so old candidates are dropped.
        if (handler == null || titleLabel == null || candidateList == null)
        {
            return;
        }
        UpdateOptionVisibility();
        candidateList.ItemsSource = null;
    }

    private void OnLevelColorChanged(object sender, SelectionChangedEventArgs e)
    {
        // A level color of 0 or more adds a sample floor to the name preview, so the preview is
        // rebuilt.
        if (handler == null || namePreviewLabel == null)
        {
            return;
        }
        UpdateNamePreview();
    }

    // ---------------- option visibility ----------------

    private bool SchedShape => Sched && schedShapeRadio.IsChecked == true;

    private void UpdateOptionVisibility()
    {
        // Kind is read once here, but Sched is read only after the beam rule below, so
        // fromSchedule already reflects a forced schedule radio.
        var kind = Kind;
        var isWall = kind == TypeMemberKind.Wall;
        // The beam-only radio is hidden when beams are chosen and shown for every other kind.
        beamOnlyRadio.Visibility = kind == TypeMemberKind.Beam ? Visibility.Collapsed : Visibility.Visible;
        if (kind == TypeMemberKind.Beam && schedRadio.IsChecked != true)
        {
            schedRadio.IsChecked = true;  // beams always read from the schedule
        }
        var fromSchedule = Sched;
        var isBuilding = SchedShape;
        // Round shape only affects columns; for the other kinds the handler's round flag is
        // ignored here.
        var isRound = kind == TypeMemberKind.Column && handler.IsRound;
        schedGrid.Visibility = fromSchedule ? Visibility.Visible : Visibility.Collapsed;
        UpdateCadLabel();
        // The shape override is offered for columns and beams; items A and B inside it are shown
        // only for columns.
        shapeOverrideCombo.Visibility = kind == TypeMemberKind.Column || (kind == TypeMemberKind.Beam) ? Visibility.Visible : Visibility.Collapsed;
        shapeItemA.Visibility = shapeItemB.Visibility = kind == TypeMemberKind.Column ? Visibility.Visible : Visibility.Collapsed;
        // The same label is reused for two meanings, drawing frame in schedule mode and maximum
        // CAD dimension otherwise.
        textColorLabel.Text = fromSchedule ? Lang.T("Drawing frame", "図枠") : Lang.T("CAD 寸法の最大径", "ＣＡＤ寸法の最大径");
        levelColorLabel.Visibility = levelColorCombo.Visibility = fromSchedule ? Visibility.Visible : Visibility.Collapsed;
        wallOptionsPanel.Visibility = isWall ? Visibility.Visible : Visibility.Collapsed;
        // The leader color is only used for walls read from CAD, matching CollectSettings, which
        // forces -1 in every other case.
        leaderColorLabel.Visibility = leaderColorCombo.Visibility = isWall && !fromSchedule ? Visibility.Visible : Visibility.Collapsed;
        // Single-line controls appear only for architectural walls read from CAD, and the
        // structural color can be edited only while the single-line box is ticked.
        var single = isWall && Arch && !fromSchedule ? Visibility.Visible : Visibility.Collapsed;
        singleLineCheck.Visibility = structColorLabel.Visibility = structColorCombo.Visibility = single;
        structColorCombo.IsEnabled = structColorLabel.IsEnabled = singleLineCheck.IsChecked == true;

        // Web and flange thickness pickers appear for columns and beams when the handler reports
        // an H section; SRC steel size pickers follow the handler's SRC flag.
        var sect = (kind == TypeMemberKind.Column || kind == TypeMemberKind.Beam) && handler.IsHSection ? Visibility.Visible : Visibility.Collapsed;
        webThicknessLabel.Visibility = webThicknessCombo.Visibility = flangeThicknessLabel.Visibility = flangeThicknessCombo.Visibility = sect;
        var src = (kind == TypeMemberKind.Column || kind == TypeMemberKind.Beam) && handler.IsSrc ? Visibility.Visible : Visibility.Collapsed;
        steelDepthLabel.Visibility = steelDepthCombo.Visibility = steelWidthLabel.Visibility = steelWidthCombo.Visibility = src;
        var steelColor = kind == TypeMemberKind.Column || kind == TypeMemberKind.Beam;
        steelColorLabel.Visibility = steelColorCombo.Visibility = steelColor ? Visibility.Visible : Visibility.Collapsed;

        // The first matching case wins: for example, a beam with schedShapeRadio unchecked is
        // schedule-based but not building-shaped, so it takes the first title even though
        // steelColor is also true for beams.
        titleLabel.Text = fromSchedule && !isBuilding ? Lang.T(Strings.CUt(), Strings.CUU())
            : steelColor ? Lang.T(Strings.Cin(), Strings.CiO())
            : isBuilding && kind == TypeMemberKind.Wall ? Lang.T(Strings.CUT(), Strings.CUr())
            : kind == TypeMemberKind.Footing ? Lang.T(Strings.CUQ(), Strings.CUq())
            : kind == TypeMemberKind.Wall ? (Arch ? Lang.T(Strings.CUS(), Strings.CUs()) : Lang.T(Strings.CUR(), Strings.CUr()))
            : Lang.T(Strings.CUP(), Strings.CUp());
        // The tooltip is only set in schedule mode, with one text for the building-shape mode and
        // another for the rest.
        lineColorCombo.ToolTip = !fromSchedule ? null : isBuilding ? Lang.T("やり方は Y is d(y)", "上記「柱(2階・3階用)」のY軸は d(Y)") : Lang.T("(Y is dy)", "但於【柱(2階・3階用)】の Y軸は dy");

        // Walls are built from a copied base type rather than from sized parameters, so width,
        // depth, family and dimension group are hidden and the template picker is shown instead.
        var isCompound = kind == TypeMemberKind.Wall;
        var compVis = isCompound ? Visibility.Collapsed : Visibility.Visible;
        widthLabel.Visibility = widthParamCombo.Visibility = compVis;
        dimensionGroupLabel.Visibility = dimensionPanel.Visibility = compVis;
        // Round columns have a single diameter, so depth is hidden for them as well as for walls.
        depthLabel.Visibility = depthParamCombo.Visibility = isCompound || isRound ? Visibility.Collapsed : Visibility.Visible;
        familyLabel.Visibility = familyCombo.Visibility = compVis;
        templateLabel.Visibility = templateCombo.Visibility = isCompound ? Visibility.Visible : Visibility.Collapsed;

        // The width caption differs for beams and round members, while the depth caption only
        // distinguishes beams.
        widthLabel.Text = kind == TypeMemberKind.Beam ? Lang.T(Strings.CUy(), Strings.CUX()) : isRound ? Lang.T(Strings.CUx(), Strings.CUY()) : Lang.T(Strings.CUw(), Strings.CUX());
        depthLabel.Text = kind == TypeMemberKind.Beam ? Lang.T(Strings.CuA(), Strings.Cua()) : Lang.T(Strings.CUZ(), Strings.CUz());

        // Picks the caption for the name source; building shape comes first, then round members,
        // then the schedule and CAD branches, each checking SRC before H section.
        nameSourceLabel.Text = isBuilding ? Lang.T(Strings.CuO(), Strings.Cuo())
            : fromSchedule && isRound ? Lang.T(Strings.CuN(), Strings.Cun())
            : !fromSchedule && isRound ? Lang.T(Strings.CuM(), Strings.Cum())
            : fromSchedule
                ? (kind == TypeMemberKind.Beam && handler.IsSrc ? Lang.T(Strings.CuL(), Strings.Cul())
                    : kind == TypeMemberKind.Beam && handler.IsHSection ? Lang.T(Strings.CuK(), Strings.Cuk())
                    : kind == TypeMemberKind.Beam ? Lang.T(Strings.CuJ(), Strings.Cuj())
                    : isWall ? Lang.T(Strings.CuI(), Strings.Cui())
                    : kind == TypeMemberKind.Column && handler.IsSrc ? Lang.T(Strings.CuH(), Strings.Cuh())
                    : kind == TypeMemberKind.Column && handler.IsHSection ? Lang.T(Strings.CuG(), Strings.Cug())
                    : Lang.T(Strings.CuF(), Strings.Cuf()))
            : kind == TypeMemberKind.Wall ? Lang.T(Strings.CuE(), Strings.Cue())
            : kind == TypeMemberKind.Column && handler.IsSrc ? Lang.T(Strings.CuD(), Strings.Cud())
            : kind == TypeMemberKind.Column && handler.IsHSection ? Lang.T(Strings.CuC(), Strings.Cuc())
            : Lang.T(Strings.CuB(), Strings.Cub());
        // Refreshing the preview here keeps it in step with every kind or shape change.
        UpdateNamePreview();
    }

    private void OnNamingChanged(object sender, RoutedEventArgs e)
    {
        // floorTextBox is checked because naming controls can raise this event during
        // InitializeComponent, before that box exists.
        if (handler == null || namePreviewLabel == null || floorTextBox == null)
        {
            return;
        }
        // The handler's naming fields are refreshed first, since BuildName reads them.
        ApplyNamingOptions();
        UpdateNamePreview();
        // Candidates are renamed in place without a new analysis, and nothing more happens if no
        // list has been analyzed yet.
        var list = candidateList.ItemsSource as List<TypeCandidate>;
        if (list == null)
        {
            return;
        }
        // Re-render generation/clash with current naming strategy, so list matches Analyze logic.
        var compound = Kind == TypeMemberKind.Wall;
        foreach (var candidate in list)
        {
            // Walls pass a height of 0, the same compound rule Analyze uses, so a renamed wall
            // keeps the same name form.
            candidate.NewName = handler.BuildName(candidate.Label, candidate.Width, compound ? 0 : candidate.Height, candidate.WebThickness, candidate.FlangeThickness, candidate.SectionHeight, candidate.SectionBreadth, candidate.Floor, candidate.Round);
            // Existence is checked against the names the handler found in the last analysis; a
            // Blocked message replaces the status text whatever the existence result.
            candidate.Exists = handler.LastExisting.Contains(candidate.NewName);
            candidate.Status = candidate.Blocked ?? (candidate.Exists ? Lang.T("Already exists → Skip", "既存、スキップ") : Lang.T("Will be created", "作成予定"));
        }
        // The candidate objects were changed in place, so the list is refreshed to make the rows
        // read their new values.
        candidateList.Items.Refresh();
    }

    private void ApplyNamingOptions()
    {
        // Sets the separator and the multiplication sign used between sizes.
        handler.NameSep = separatorRadio.IsChecked == true ? "_" : "-";
        handler.NameX = nameXRadio.IsChecked == true ? "×" : "x";
        // Both flags are true when their radio is not checked, so an unchecked spacesRadio means
        // NameSpaces is true.
        handler.NameSpaces = spacesRadio.IsChecked != true;
        handler.NameSize = sizeRadio.IsChecked != true;
        // A null floor means no floor is added to names; the floor box text is used only while
        // floorCheck is ticked.
        handler.NameFloor = floorCheck.IsChecked == true ? floorTextBox.Text : null;
        handler.NameFloorFront = floorFrontRadio.IsChecked == true;
        if (otherFloorCombo != null)
        {
            // Index 1 maps to Erase, index 2 to Move, and any other index, including -1 for no
            // selection, to Include.
            handler.OtherFloor = otherFloorCombo.SelectedIndex == 1 ? OtherFloorMode.Erase : otherFloorCombo.SelectedIndex == 2 ? OtherFloorMode.Move : OtherFloorMode.Include;
        }
    }

    private void OnOtherFloorChanged(object sender, RoutedEventArgs e)
    {
        if (handler == null)
        {
            return;
        }
        // Only stores the choice; the preview and the candidate list are not rebuilt here.
        ApplyNamingOptions();
    }

    private void UpdateNamePreview()
    {
        if (handler == null || namePreviewLabel == null)
        {
            return;
        }
        ApplyNamingOptions();
        var kind = Kind;
        // The floor shown in the preview is only a sample string, used when the member is
        // schedule-based and a level color of 0 or more is chosen.
        string floor = ((Sched && levelColorCombo.SelectedValue is short v && v >= 0) ? Strings.CuP() : null);
        // Sample sizes for the preview: footing 1500×1500, wall 200 with height 0, beam 400×700,
        // round column 600×600, other columns 500×500.
        var baseName = kind == TypeMemberKind.Footing
            ? handler.BuildName("X1-C1", 1500, 1500, 0, 0, 0, 0, floor, false)
            : kind == TypeMemberKind.Wall
                ? handler.BuildName(Strings.CuQ(), 200, 0, 0, 0, 0, 0, floor, false)
                : kind == TypeMemberKind.Beam
                    ? handler.BuildName(Strings.Bvn(), 400, 700, 0, 0, 0, 0, floor, false)
                    : handler.IsRound
                        ? handler.BuildName(Strings.Cup(), 600, 600, 0, 0, 0, 0, floor, true)
                        : handler.BuildName(Strings.Cup(), 500, 500, 0, 0, 0, 0, floor, false);
        // Only the preview text changes here; no candidate is renamed.
        namePreviewLabel.Text = Lang.T("Name to be created: ", "作成される名称: ") + baseName;
    }

    private void OnPickFilesClick(object sender, RoutedEventArgs e)
    {
        // In schedule mode the files are chosen locally; nothing is sent to the handler until
        // Analyze or Create copies the list across.
        if (Sched)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Lang.T("Select design drawing frame", "図枠ファイル"),
                Filter = Strings.Cus(),
                Multiselect = true
            };
            if (scheduleFiles.Count > 0)
            {
                // A path that GetDirectoryName cannot handle just leaves the dialog's default
                // starting folder in place.
                try { dialog.InitialDirectory = System.IO.Path.GetDirectoryName(scheduleFiles[0]); } catch { }
            }
            // Cancel keeps the earlier file list unchanged.
            if (dialog.ShowDialog(HostWindow) != true)
            {
                return;
            }
            // The new selection replaces the stored list as a whole, and the candidates are
            // cleared because they came from the old files.
            scheduleFiles = dialog.FileNames.ToList();
            candidateList.ItemsSource = null;
            UpdateCadLabel();
            return;
        }

        // The CAD pick runs through the handler, so the visible window is hidden first;
        // ShowAfterCadPick or OnError shows it again.
        HostWindow.Hide();
        Raise(TypeMakerAction.PickCAD);
    }

    private void UpdateCadLabel()
    {
        // Can run through UpdateOptionVisibility during start-up, before sourceLabel exists or the
        // handler is assigned.
        if (sourceLabel == null || handler == null)
        {
            return;
        }
        var building = Sched;
        pickFilesButton.Content = building ? Lang.T("Add…", "複数選択可…") : Lang.T("Change CAD", "ＣＡＤ変更…");

        string t = null;
        if (building && scheduleFiles.Count > 0)
        {
            // One file shows its name; several files show the first name with the count of the
            // rest, so three files show the first name and 2.
            t = scheduleFiles.Count == 1 ? System.IO.Path.GetFileName(scheduleFiles[0]) : Lang.T($"{System.IO.Path.GetFileName(scheduleFiles[0])}{Strings.aGf()}{scheduleFiles.Count - 1}{Strings.Tb()}", $"{System.IO.Path.GetFileName(scheduleFiles[0])}{Strings.ul()}{scheduleFiles.Count - 1}{Strings.dy()}");
        }
        else if (!building && handler.HasCad)
        {
            // In CAD mode the label shows the handler's current CAD file name, if a file has been
            // picked.
            t = handler.CadFileName;
        }
        if (t != null)
        {
            sourceLabel.Text = t;
            // The tooltip lists every schedule path, one per line; in CAD mode there is none.
            sourceLabel.ToolTip = building ? string.Join("\n", scheduleFiles) : null;
            // SetResourceReference makes the label follow later brush swaps from ApplyTheme.
            sourceLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            return;
        }
        sourceLabel.Text = Lang.T("(CAD 未選択)", "(CAD 未選択)");
        sourceLabel.ToolTip = null;
        sourceLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
    }

    private void OnFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection is cleared, for example when OnKindChecked sets the
        // items to null.
        if (familyCombo.SelectedItem is not NamedId item)
        {
            return;
        }

        handler.FamilyId = item.Id;
        candidateList.ItemsSource = null;
        // ShowTypes will select the first type, which fires OnTemplateChanged and, for every kind
        // except walls, loads the parameters.
        Raise(TypeMakerAction.LoadTypes);
    }

    private void OnShapeOverrideChanged(object sender, SelectionChangedEventArgs e)
    {
        if (handler == null || shapeOverrideCombo == null)
        {
            return;
        }

        var si = shapeOverrideCombo.SelectedItem as ComboBoxItem;
        // The override comes from the item's Tag string; an item with no Tag or an empty Tag means
        // no override.
        var val = si?.Tag as string;
        handler.ShapeOverride = string.IsNullOrEmpty(val) ? null : val;
        candidateList.ItemsSource = null;
        // Only columns and beams have shape-dependent parameters, and they are reloaded only when
        // a template is already chosen.
        if (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam)
        {
            if (templateCombo.SelectedItem != null)
            {
                Raise(TypeMakerAction.LoadParams);
            }
        }
    }

    private void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (templateCombo.SelectedItem is not NamedId item)
        {
            return;
        }

        handler.TemplateId = item.Id;
        // Walls are created by copying the base type, so they need no parameter list.
        if (Kind != TypeMemberKind.Wall)
        {
            Raise(TypeMakerAction.LoadParams);
        }
    }

    private void OnReloadClick(object sender, RoutedEventArgs e)
    {
        // The status shows until ShowFamilies or a later SetStatus replaces it.
        SetStatus(Lang.T("Reloading types", "タイプ一覧更新中..."));
        Raise(TypeMakerAction.LoadFamilies);
    }

    // ---------------- analyze / create ----------------

    private bool CollectSettings()
    {
        // Checks and copies every setting onto the handler, returning false after a notice at the
        // first missing item: the source first, then the template, then the width parameter for
        // every kind except walls.
        if (Sched ? scheduleFiles.Count == 0 : !handler.HasCad)
        {
            Msg.Notify(HostWindow, Lang.T("Select a design drawing frame", "図枠を選択してください。"), Strings.CTz());
            return false;
        }
        // The handler gets its own copy, so later dialog picks do not change a list that is
        // already in use.
        handler.ScheduleFiles = scheduleFiles.ToList();

        if (templateCombo.SelectedItem == null)
        {
            Msg.Notify(HostWindow, Kind == TypeMemberKind.Wall ? Lang.T("Select the template type against which the control marker is copied", "複製するベースタイプを選択してください。") : Lang.T("Select the schedule template for naming colors", "表記設定する型式（柱型){}の型式を選択してください。"), Strings.CTz());
            return false;
        }
        ApplyNamingOptions();
        if (Kind != TypeMemberKind.Wall && SelectedParam(widthParamCombo) == null)
        {
            Msg.Notify(HostWindow, Lang.T("Select a copy destination parameter for Width", "Width（Width）入力パラメータを選択してください。"), Strings.CTz());
            return false;
        }

        // A null selection falls back to the constructor's defaults, 7 for text and 2 for lines.
        handler.TextColor = (short)(textColorCombo.SelectedValue ?? (short)7);
        handler.LineColor = (short)(lineColorCombo.SelectedValue ?? (short)2);
        handler.WidthParam = SelectedParam(widthParamCombo);
        handler.DepthParam = SelectedParam(depthParamCombo);
        // Thickness and steel-size parameters are sent only when the section type uses them, and
        // null otherwise.
        var sect = (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam) && handler.IsHSection;
        handler.TwParam = sect ? SelectedParam(webThicknessCombo) : null;
        handler.TfParam = sect ? SelectedParam(flangeThicknessCombo) : null;
        var src = (Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam) && handler.IsSrc;
        handler.SteelDepthParam = src ? SelectedParam(steelDepthCombo) : null;
        handler.SteelWidthParam = src ? SelectedParam(steelWidthCombo) : null;
        var steelColorKind = Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam;
        handler.SteelColor = steelColorKind ? (short)(steelColorCombo.SelectedValue ?? (short)-1) : (short)-1;
        // A steel color equal to the line color gives nothing separate to show, so it is stored as
        // -1.
        if (handler.SteelColor == handler.LineColor)
        {
            handler.SteelColor = -1;
        }

        var isWall = Kind == TypeMemberKind.Wall;
        handler.FromSchedule = Sched;
        handler.SchedShape = SchedShape;
        handler.LevelColor = Sched ? (short)(levelColorCombo.SelectedValue ?? (short)-1) : (short)-1;
        // Schedule mode skips every CAD-only color rule: single-line is off, the leader is -1, and
        // only steel colors are pushed, for columns and beams.
        if (Sched)
        {
            handler.SingleLine = false;
            handler.LeaderColor = -1;
            if (steelColorKind)
            {
                PushSteelColors(null);
            }
            return true;
        }

        // Single-line applies only to architectural walls read from CAD with the box ticked.
        handler.SingleLine = isWall && Arch && singleLineCheck.IsChecked == true;
        handler.StructColor = (short)(structColorCombo.SelectedValue ?? (short)2);
        handler.LeaderColor = isWall ? (short)(leaderColorCombo.SelectedValue ?? (short)-1) : (short)-1;
        if (handler.SingleLine && handler.StructColor == handler.LineColor)
        {
            Msg.Notify(HostWindow, Lang.T("Structural line color must be different from wide lines.", "単一仕様では構造線色を平面線色と別にしてください。"), Strings.CTz());
            return false;
        }
        // A leader color of -1 is never checked; otherwise it must differ from the line color and,
        // with single-line on, from the structural color.
        if (handler.LeaderColor >= 0 && (handler.LeaderColor == handler.LineColor || (handler.SingleLine && handler.LeaderColor == handler.StructColor)))
        {
            Msg.Notify(HostWindow, Lang.T("Leader color must differ from the other modeling colors.", "引出線色は他の平面線・構造線色と別にしてください。"), Strings.CTz());
            return false;
        }
        PushModelingColors();
        return true;
    }

    private void PushModelingColors()
    {
        var kind = Kind;
        // The group key is used here only for walls and footings; columns and beams are pushed
        // inside PushSteelColors under their own key.
        var colorType = kind == TypeMemberKind.Beam ? "LIB" : kind == TypeMemberKind.Wall ? "ARCSK" : kind == TypeMemberKind.Footing ? "COLFTY" : "COLOLI";
        var param = new Dictionary<string, short>();
        // Architectural walls send their full plan color set; a leader color of 0 or more sets the
        // leader flag to 1 and adds the leader color.
        if (kind == TypeMemberKind.Wall && Arch)
        {
            param["COLPLI"] = 1;
            param["COLPLA"] = handler.LineColor;
            param["COLPTE"] = handler.TextColor;
            param[Strings.CIM()] = (short)(handler.SingleLine ? 1 : 0);
            if (handler.SingleLine)
            {
                param["COLPST"] = handler.StructColor;
            }
            param["COLUSD"] = (short)(handler.LeaderColor >= 0 ? 1 : 0);
            if (handler.LeaderColor >= 0)
            {
                param["COLPIS"] = handler.LeaderColor;
            }
        }
        else
        {
            // Every other kind sends only the line and text colors, and non-architectural walls
            // also send one extra flag set to 1.
            if (kind == TypeMemberKind.Wall)
            {
                param[Strings.CIK()] = 1;
            }
            param["COLPIN"] = handler.LineColor;
            param["COLSPEA"] = handler.TextColor;
        }
        if (kind == TypeMemberKind.Column || kind == TypeMemberKind.Beam)
        {
            PushSteelColors(param);
        }
        else
        {
            ModelingColorSync.Push(colorType, param);
        }
    }

    private void PushSteelColors(Dictionary<string, short> values)
    {
        // Schedule mode passes null, so a fresh dictionary holds only the steel entries.
        values = values ?? new Dictionary<string, short>();
        values["COLSTEE"] = handler.SteelColor;
        // && binds tighter than ||, so this is IsSrc, or a steel color with no H section; for
        // example, IsSrc false, SteelColor 3 and no H section gives true.
        var hasSrc = handler.IsSrc || handler.SteelColor >= 0 && !handler.IsHSection;
        if (Kind == TypeMemberKind.Column)
        {
            // Columns add the SRC flag only when hasSrc is true; beams below ignore hasSrc and
            // always add their own flag.
            if (hasSrc)
            {
                values["COLSRC"] = 1;
            }
            ModelingColorSync.Push("COLOLI", values);
            return;
        }

        values[Strings.Cim()] = 1;
        ModelingColorSync.Push("LIB", values);
    }

    private static string SelectedParam(ComboBox combo)
    {
        // Index 0 is the placeholder that FillParamCombos puts first, so it and any item that is
        // not a string both give null.
        var text = combo.SelectedItem as string;
        return text != null && combo.SelectedIndex != 0 ? text : null;
    }

    private void OnAnalyzeClick(object sender, RoutedEventArgs e)
    {
        // Analyze runs only when CollectSettings has stored every setting on the handler.
        if (!CollectSettings())
        {
            return;
        }
        SetStatus(Lang.T("Analyzing...", "解析中・・・"));
        Raise(TypeMakerAction.Analyze);
    }

    private void OnCreateClick(object sender, RoutedEventArgs e)
    {
        // Only ticked rows are sent, and an empty or missing list counts as zero rows.
        var list = (candidateList.ItemsSource as IEnumerable<TypeCandidate>)?.Where(c => c.Selected).ToList() ?? new List<TypeCandidate>();
        if (list.Count == 0)
        {
            Msg.Notify(HostWindow, Lang.T("Select at least one created （or confirm it already exists and thus cannot be created) type.", "作成する（または既存で作成できない）の型式を一つ以上選択してください。"), Strings.CTz());
            return;
        }
        // Settings are collected again so creation uses the current options, even if they changed
        // after Analyze.
        if (!CollectSettings())
        {
            return;
        }
        // ToCreate must be set before the raise, because the handler reads it when the Create
        // action runs.
        handler.ToCreate = list;
        SetStatus(Lang.T("Creating...", "作成中・・・"));
        Raise(TypeMakerAction.Create);
    }

    // ---------------- lifecycle ----------------

    private void OnClosingUnsubscribe(object sender, CancelEventArgs e)
    {
        // Detaches the same seven handler events that the constructor attaches.
        handler.FamiliesLoaded -= OnFamiliesLoaded;
        handler.TypesLoaded -= OnTypesLoaded;
        handler.ParamsLoaded -= OnParamsLoaded;
        handler.CadPicked -= OnCadPicked;
        handler.Analyzed -= OnAnalyzed;
        handler.Created -= OnCreated;
        handler.ErrorOccurred -= OnError;
    }

    private void OnClosingSaveOptions(object sender, CancelEventArgs e)
    {
        // Stores the current option state so WindowOptionStore.Apply can restore it in a later
        // window.
        WindowOptionStore.Capture(this);
    }

    private void OnFamiliesLoaded()
    {
        // Dispatcher.Invoke runs the update on the UI thread and waits for it to finish before
        // returning to the handler.
        Dispatcher.Invoke(ShowFamilies);
    }

    private void OnTypesLoaded()
    {
        Dispatcher.Invoke(ShowTypes);
    }

    private void OnParamsLoaded()
    {
        Dispatcher.Invoke(ShowParams);
    }

    private void ShowFamilies()
    {
        // The active level fills the floor box only while the box is empty, so text the user typed
        // is kept.
        if (string.IsNullOrWhiteSpace(floorTextBox.Text) && !string.IsNullOrEmpty(handler.ActiveLevelName))
        {
            floorTextBox.Text = handler.ActiveLevelName;
        }
        familyCombo.ItemsSource = handler.Families;
        if (handler.Families.Count > 0)
        {
            // Choosing index 0 fires OnFamilyChanged, which carries on with the type load.
            familyCombo.SelectedIndex = 0;
            return;
        }
        SetStatus(Lang.T(Strings.CvN(), Strings.Cvn()));
    }

    private void ShowTypes()
    {
        templateCombo.ItemsSource = handler.Types;
        if (handler.Types.Count > 0)
        {
            templateCombo.SelectedIndex = 0;
            return;
        }
        // Walls only report here when types are found, so no status text is set for walls without
        // types.
        if (Kind != TypeMemberKind.Wall)
        {
            SetStatus(Lang.T(Strings.CvO(), Strings.Cvo()));
        }
    }

    private void ShowParams()
    {
        // The handler's preferred group sorts first because GroupOrder gives it 0, the rest follow
        // alphabetically, and the all-groups label is always last.
        var groups = handler.ParamGroup.Values.Distinct().OrderBy(GroupOrder).ThenBy(g => g).ToList();
        groups.Add(AllGroupsLabel);
        updatingDimensionGroups = true;
        dimensionGroupCombo.ItemsSource = groups;
        // The preferred group is reselected if it exists and is not empty; otherwise the filter
        // falls back to all groups.
        dimensionGroupCombo.SelectedItem = groups.Contains(handler.DimensionGroupLabel) && !string.IsNullOrEmpty(handler.DimensionGroupLabel) ? handler.DimensionGroupLabel : AllGroupsLabel;
        updatingDimensionGroups = false;
        // Called directly because the guard above stopped the selection change from doing it.
        FillParamCombos();
    }

    private int GroupOrder(string group)
    {
        // Sort key: 0 for the handler's preferred group, 1 for any other group.
        return group == handler.DimensionGroupLabel ? 0 : 1;
    }

    // ---------------- dimension parameters ----------------

    private void OnDimensionGroupChanged(object sender, SelectionChangedEventArgs e)
    {
        // The guard flag and the null checks stop refills while ShowParams rebuilds the list and
        // during start-up.
        if (updatingDimensionGroups || handler == null || widthParamCombo == null)
        {
            return;
        }
        FillParamCombos();
    }

    private void FillParamCombos()
    {
        var match = dimensionGroupCombo.SelectedItem as string;
        // With no group or the all-groups label selected, every length parameter is kept;
        // otherwise only those whose group matches.
        var usable = handler.LengthParams
            .Where(p => match == null || match == AllGroupsLabel || (handler.ParamGroup.TryGetValue(p, out var g) && g == match))
            .ToList();
        var first = new List<string>
        {
            Lang.T("Properly screened.(Item-n)", "Properly basted.(Item-n)")
        };
        first.AddRange(usable);
        // The width combo gets the list itself and every other combo gets its own copy, but all
        // copies have the same order, so IndexOf on first or srcFirst gives the right index for
        // each.
        widthParamCombo.ItemsSource = first;
        depthParamCombo.ItemsSource = first.ToList();

        var kind = Kind;
        var widthOrder = new[] { Strings.Csc(), Strings.Cfq(), Strings.CfR(), Strings.BcV(), Strings.CVg(), Strings.CVH(), Strings.CUh(), Strings.CVh(), Strings.BEM(), Strings.buN(), Strings.CVI(), Strings.CVi() };
        var depthOrder = kind == TypeMemberKind.Footing
            ? new[] { Strings.CrB(), Strings.abw(), Strings.CKr(), Strings.CVJ(), Strings.BEN(), Strings.Cra(), Strings.abX() }
            : kind == TypeMemberKind.Beam
                ? new[] { Strings.CKr(), Strings.CVJ(), Strings.CVK(), Strings.Bhe(), Strings.abX(), Strings.CUi(), Strings.tB(), Strings.CVj() }
                : new[] { Strings.CKr(), Strings.CVJ(), Strings.Bhe(), Strings.abX(), Strings.CfS(), Strings.BEN(), Strings.CVj(), Strings.tB(), Strings.CVK(), Strings.CrB() };
        // Depth is searched after width and excludes the width match, so one parameter is never
        // picked for both; round columns get no depth role.
        var widthRole = FindRole(usable, widthOrder, null);
        var depthRole = kind == TypeMemberKind.Column && handler.IsRound
            ? null
            : FindRole(usable, depthOrder, widthRole);
        // With no width role found, the first real parameter (index 1) is chosen if there is one;
        // depth falls back to the placeholder at 0.
        widthParamCombo.SelectedIndex = widthRole != null ? first.IndexOf(widthRole) : (first.Count > 1 ? 1 : 0);
        depthParamCombo.SelectedIndex = depthRole != null ? first.IndexOf(depthRole) : 0;

        webThicknessCombo.ItemsSource = first.ToList();
        flangeThicknessCombo.ItemsSource = first.ToList();
        // Flange thickness excludes the web-thickness match, the same one-parameter-per-role rule
        // as width and depth.
        var twRole = FindRole(usable, new[] { Strings.CSs(), Strings.CST(), Strings.CSt(), Strings.CSU(), Strings.CSu(), Strings.CSV(), Strings.CSv() }, null);
        var tfRole = FindRole(usable, new[] { Strings.CSW(), Strings.CSw(), Strings.CSX(), Strings.CSx(), Strings.CSY(), Strings.CSy(), Strings.CSZ() }, twRole);
        webThicknessCombo.SelectedIndex = twRole != null ? first.IndexOf(twRole) : 0;
        flangeThicknessCombo.SelectedIndex = tfRole != null ? first.IndexOf(tfRole) : 0;

        var srcFirst = new List<string>
        {
            Lang.T("Properly screened.(Item-n)", "Properly basted.(Item-n)")
        };
        // The steel-size lists hold every length parameter, ignoring the group filter.
        srcFirst.AddRange(handler.LengthParams);
        steelDepthCombo.ItemsSource = srcFirst.ToList();
        steelWidthCombo.ItemsSource = srcFirst.ToList();
        if (handler.IsSrc)
        {
            // SRC steel roles are searched only among parameters not already chosen by the width,
            // depth or thickness roles.
            var excluded = new[] { widthRole, depthRole, twRole, tfRole };
            var remaining = handler.LengthParams.Where(p => !excluded.Contains(p)).ToList();
            var srcDepthRole = FindRole(remaining, new[] { Strings.abX(), Strings.CKr(), Strings.CVk(), Strings.CVL(), Strings.CSz(), Strings.CsA(), Strings.Csa(), Strings.CfS() }, null);
            var srcWidthRole = FindRole(remaining, new[] { Strings.buN(), Strings.BcV(), Strings.CVl(), Strings.CVM(), Strings.CVI(), Strings.CsB(), Strings.Csb(), Strings.CsC() }, srcDepthRole);
            steelDepthCombo.SelectedIndex = srcDepthRole != null ? srcFirst.IndexOf(srcDepthRole) : 0;
            steelWidthCombo.SelectedIndex = srcWidthRole != null ? srcFirst.IndexOf(srcWidthRole) : 0;
        }
        else
        {
            steelDepthCombo.SelectedIndex = 0;
            steelWidthCombo.SelectedIndex = 0;
        }

        // Visibility is rebuilt after the combos are filled, because it reads the handler's
        // section flags for the new family.
        UpdateOptionVisibility();
        if (handler.LengthParams.Count == 0)
        {
            SetStatus(Lang.T(Strings.CVm(), Strings.CVN()));
            return;
        }
        SetStatus(Strings.p());
    }

    /// <summary>
    /// Two passes over the roles in priority order: first an exact ordinal match, then a
    /// case-insensitive prefix match. For example, with names ["Bx", "B"] and role "B" the exact
    /// pass returns "B"; with only ["Bx"] the prefix pass returns "Bx". A name equal to exclude is
    /// never returned, and null means no role matched.
    /// </summary>
    private static string FindRole(List<string> names, string[] roles, string exclude)
    {
        foreach (var role in roles)
        {
            var res = names.FirstOrDefault(n => n != exclude && string.Equals(n, role, StringComparison.Ordinal));
            if (res != null)
            {
                return res;
            }
        }
        foreach (var role in roles)
        {
            var res = names.FirstOrDefault(n => n != exclude && n.StartsWith(role, StringComparison.OrdinalIgnoreCase));
            if (res != null)
            {
                return res;
            }
        }
        return null;
    }

    // ---------------- analysis / creation results ----------------

    private void OnCadPicked()
    {
        // Marshals the CAD pick result onto the UI thread and waits for it.
        Dispatcher.Invoke(ShowAfterCadPick);
    }

    private void OnAnalyzed()
    {
        Dispatcher.Invoke(ShowCandidates);
    }

    private void ShowAfterCadPick()
    {
        UpdateCadLabel();
        // Unlike ShowFamilies, the CAD's level name replaces whatever is in the floor box.
        if (handler.HasCad && !string.IsNullOrEmpty(handler.CadLevelName))
        {
            floorTextBox.Text = handler.CadLevelName;
        }
        // Reverses the Hide done in OnPickFilesClick.
        HostWindow.Show();
        HostWindow.Activate();
    }

    private void ShowCandidates()
    {
        foreach (var candidate in handler.Candidates)
        {
            // Every row without a Blocked message starts ticked; blocked rows start unticked.
            candidate.Selected = candidate.Blocked == null;
        }
        candidateList.ItemsSource = handler.Candidates;
        // Counts every row that does not exist yet, blocked rows included.
        var newCount = handler.Candidates.Count(c => !c.Exists);
        if (suppressNextAnalyzeReport)
        {
            suppressNextAnalyzeReport = false;
            return;
        }
        // An empty result also shows the handler's Diag text in a notice.
        if (handler.Candidates.Count == 0)
        {
            SetStatus(Lang.T(Strings.CvP(), Strings.Cvp()));
            Msg.Notify(HostWindow, Lang.T(Strings.CvQ(), Strings.Cvq()) + handler.Diag, Strings.CTz());
            return;
        }
        SetStatus(Lang.T(
            $"{handler.Candidates.Count}{Strings.CvR()}{newCount}{Strings.aI()}",
            $"{Strings.Cvr()}{handler.Candidates.Count}{Strings.CvS()}{newCount}{Strings.Cvs()}"));
    }

    private void OnCreated(string message)
    {
        // BeginInvoke queues the update and returns at once, so the handler does not wait for the
        // message box shown below.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (message == null)
            {
                SetStatus(Lang.T("Creation complete (no types to create).", "作成完了（作成なし）"));
                return;
            }
            // The status shows only the first line of the message; the full text appears in the
            // notice.
            SetStatus(message.Split('\n')[0]);
            try
            {
                // Demote newly created rows to existing, preventing accidental re-creation.
                var made = handler.LastMade;
                // Rows whose names were just created are marked existing and unticked, so a second
                // Create does not send them again; for example, if "A" and "B" were made, both
                // rows turn to the skip status.
                if (made != null && made.Count > 0 && handler.Candidates != null)
                {
                    foreach (var c in handler.Candidates)
                    {
                        if (c.NewName != null && made.Contains(c.NewName))
                        {
                            c.Exists = true;
                            c.Selected = false;
                            c.Status = Lang.T("Already exists → Skip", "既存、スキップ");
                        }
                    }
                    candidateList.Items.Refresh();
                }
            }
            catch { }
            Msg.Notify(HostWindow, message, Strings.CTz());
        }));
    }

    private void OnError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            // Clears the suppress flag, shows the window again in case a CAD pick had hidden it,
            // and reports the message.
            suppressNextAnalyzeReport = false;
            HostWindow.Show();
            HostWindow.Activate();
            SetStatus(Lang.T("Error: " + message, "エラー: " + message));
            Msg.Notify(HostWindow, message, Lang.T("Notification", "表示メッセージ"));
        });
    }

    // ---------------- dedicated generation confirmation dialog ----------------

    private bool ConfirmCreation(List<TypePlanRow> rows)
    {
        // Builds a borderless modal window that lists the plan rows and returns true only when
        // Create is pressed; closing it any other way returns false.
        var dark = ThemeManager.ForWindow(this);
        Func<string, Brush> b = (hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        var bg = b(dark ? Strings.aRB() : Strings.BH());
        var fg = b(dark ? Strings.dd() : Strings.Bp());
        var accent = b(dark ? Strings.ek() : Strings.uc());
        var border = b(dark ? Strings.aRc() : Strings.aRC());
        var highlight = b(dark ? Strings.aRd() : Strings.aRD());

        var w = new Window
        {
            Title = Strings.CTz(),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily(Strings.BJ()),
        };
        // The dialog is owned by the host only while the host is visible; otherwise it is centered
        // on the screen.
        try { w.Owner = HostWindow.IsVisible ? HostWindow : null; } catch { }
        if (w.Owner == null)
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var panel = new Grid { Margin = new Thickness(24, 20, 24, 18) };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // DragMove throws if the left button is no longer down, so that case is ignored.
        panel.MouseLeftButtonDown += (sender, args) => { try { w.DragMove(); } catch { } };
        // Rows are counted by comparing their Action text with two known action strings, and any
        // other action counts as dropped; for example, 10 rows with 6 creates and 3 existing give
        // 1 dropped.
        var creates = rows.Count(r => r.Action == Lang.T(Strings.cMr(), Strings.bYJ()));
        var exists = rows.Count(r => r.Action == Lang.T(Strings.aiH(), Strings.aih()));
        var drops = rows.Count - creates - exists;
        panel.Children.Add(new TextBlock
        {
            Text = Lang.T($"{Strings.CVn()}{creates}{Strings.Tb()}", $"{Strings.CVO()}{creates}{Strings.CVo()}")
                + (exists > 0 ? Lang.T($"{Strings.CVP()}{exists}{Strings.Tb()}", $"{Strings.Bz()}{exists}{Strings.CVp()}") : Strings.p())
                + (drops > 0 ? Lang.T($"{Strings.CVQ()}{drops}{Strings.Tb()}", $"{Strings.CVq()}{drops}") : Strings.p()),
            FontSize = 14.5,
            FontWeight = FontWeights.Bold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var table = new Grid { Margin = new Thickness(0) };
        // Three fixed columns of 230, 110 and 50 plus an auto-sized action column at least 80
        // wide.
        foreach (var cw in new double[] { 230, 110, 50 })
        {
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cw) });
        }
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 80 });

        // Header cells use the accent and highlight brushes; every cell has a bottom border only,
        // so the rows read as horizontal lines.
        Action<int, int, string, bool> addCell = (row, col, text, head) =>
        {
            var tb = new TextBlock
            {
                Text = text ?? Strings.p(),
                FontSize = head ? 11.5 : 12.5,
                FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = head ? accent : fg,
                Margin = new Thickness(6, 5, 6, 5),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var cell = new Border { Child = tb, BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1), Background = head ? highlight : Brushes.Transparent };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            table.Children.Add(cell);
        };

        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        addCell(0, 0, Lang.T("Type", "新規タイプ"), true);
        addCell(0, 1, Lang.T("Base", "元タイプ"), true);
        addCell(0, 2, Lang.T("N", "式N"), true);
        addCell(0, 3, Lang.T("Action", "処理"), true);
        // Data rows start at grid row 1, below the header in row 0.
        for (int i = 0; i < rows.Count; i++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            addCell(i + 1, 0, rows[i].Name, false);
            addCell(i + 1, 1, rows[i].Size, false);
            addCell(i + 1, 2, rows[i].Count.ToString(), false);
            addCell(i + 1, 3, rows[i].Action, false);
        }

        var scroller = new ScrollViewer
        {
            Content = table,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height * 0.6),
            Margin = new Thickness(0, 0, 0, 18),
        };
        Grid.SetRow(scroller, 1);
        panel.Children.Add(scroller);

        bool confirmed = false;

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault lets Enter confirm; on the cancel button IsCancel lets Esc close without
        // confirming.
        var confirmButton = new Button { Content = Lang.T("Create", "作る"), Style = (Style)FindResource("PrimaryButtonStyle"), IsDefault = true };
        confirmButton.Click += (sender, args) => { confirmed = true; w.Close(); };
        var cancelButton = new Button { Content = Lang.T("Cancel", "キャンセル"), Style = (Style)FindResource("SecondaryButtonStyle"), IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        cancelButton.Click += (sender, args) => { w.Close(); };
        buttonRow.Children.Add(confirmButton);
        buttonRow.Children.Add(cancelButton);
        Grid.SetRow(buttonRow, 2);
        panel.Children.Add(buttonRow);

        var border2 = new Border
        {
            Background = bg,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = panel
        };
        // The host's resources are merged in so brush keys and styles used inside the dialog
        // resolve the same way as in this window.
        w.Resources.MergedDictionaries.Add(base.Resources);
        w.Content = Msg.WithShadow(border2, 14, dark);
        // ShowDialog blocks until the dialog closes, so confirmed is final when it is returned.
        w.ShowDialog();
        return confirmed;
    }

    /// <summary>About panel: what the feature does and the section-figure legend. Modal.</summary>
    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        // Uses the same theme-dependent brushes and window setup as ConfirmCreation, plus canvas,
        // line and accent brushes for the figures.
        var dark = ThemeManager.ForWindow(this);
        Func<string, Brush> b = (hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        var bg = b(dark ? Strings.aRB() : Strings.BH());
        var fg = b(dark ? Strings.dd() : Strings.Bp());
        var muted = b(dark ? Strings.ek() : Strings.uc());
        var border = b(dark ? Strings.aRc() : Strings.aRC());
        var canvasBackground = b(dark ? Strings.CVu() : Strings.bRx());
        var lineBrush = b(dark ? Strings.CVv() : Strings.CVV());
        var highlight = b(Strings.CRf());
        var accent = b(dark ? Strings.CVW() : Strings.apQ());

        var w = new Window
        {
            Title = Strings.CTz(),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily(Strings.BJ()),
        };
        try { w.Owner = HostWindow.IsVisible ? HostWindow : null; } catch { }
        if (w.Owner == null)
        {
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(new TextBlock
        {
            Text = Lang.T("What Generate‑Structure Types does", "柱型ｅ作成 の主な機能"),
            FontSize = 14.5,
            FontWeight = FontWeights.Bold,
            Foreground = fg,
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(new FrameworkElement { Height = 8 });

        var cols = new StackPanel { Orientation = Orientation.Horizontal };
        // The left figure is marked recommended when schedShapeRadio is unchecked and the right
        // one when it is checked, so exactly one of the two carries the recommended tag.
        cols.Children.Add(BuildSectionFigure(false, schedShapeRadio.IsChecked != true, fg, muted, border, canvasBackground, lineBrush, highlight, accent));
        cols.Children.Add(BuildSectionFigure(true, schedShapeRadio.IsChecked == true, fg, muted, border, canvasBackground, lineBrush, highlight, accent));
        panel.Children.Add(cols);

        panel.Children.Add(BuildRouteTable(fg, muted, border, canvasBackground, lineBrush, highlight, accent));
        // The OK button is both default and cancel, so Enter and Esc both close the panel.
        var ok = new Button { Content = Lang.T("OK", "OK"), Style = (Style)FindResource("SecondaryButtonStyle"), IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        ok.Click += (s, args) => { w.Close(); };
        panel.Children.Add(ok);
        panel.MouseLeftButtonDown += (s, args) => { try { w.DragMove(); } catch { } };

        var card = new Border { Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = panel };
        w.Resources.MergedDictionaries.Add(base.Resources);
        w.Content = Msg.WithShadow(card, 14, dark);
        w.ShowDialog();
    }

    /// <summary>Lower part of the About panel: a table of dimension routes per column.</summary>
    private static FrameworkElement BuildRouteTable(Brush title, Brush note, Brush frame, Brush canvasBackground, Brush lineBrush, Brush highlight, Brush accent)
    {
        // Draws a 488×86 grid on a canvas with column edges at 0, 120, 280, 400 and 488 and row
        // lines at 26 and 56.
        var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0), Width = 488 };
        panel.Children.Add(new TextBlock { Text = Lang.T("Screening routes by size parameters (definition dimension)", "屈折規寸法による受け入れ規制（定義寸法）"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = title, Margin = new Thickness(0, 0, 0, 6) });

        var colEdge = new[] { 0.0, 120, 280, 400, 488 };
        var rowY = new[] { 0.0, 26, 56, 86 };

        var canvas = new Canvas { Width = 488, Height = 86, Background = canvasBackground };
        Action<double, double, double, double> line = (x1, y1, x2, y2) =>
        {
            canvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = lineBrush, StrokeThickness = 1 });
        };
        // The header rule spans the full width, but the middle rule starts at x 120, because the
        // first column's body cell covers both body rows.
        line(0, rowY[1], 488, rowY[1]);
        line(colEdge[1], rowY[2], 488, rowY[2]);
        // Vertical dividers at 120, 280 and 400; the outer edges come from the surrounding border.
        foreach (var c in colEdge.Skip(1).Take(3))
        {
            line(c, 0, c, 86);
        }

        Action<string, double, double, double, double, Brush, bool> cap = (t, left, right, top, bottom, paint, bold) =>
        {
            // Each caption is centered across its cell by width, and vertically by assuming about
            // 16 px of text height: the header row 0–26 puts the text top at 5, and the merged
            // cell 26–86 puts it at 48.
            var tb = new TextBlock { Text = t, Foreground = paint, FontSize = 12, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Width = right - left, TextAlignment = TextAlignment.Center };
            Canvas.SetLeft(tb, left);
            Canvas.SetTop(tb, top + (bottom - top - 16) / 2);
            canvas.Children.Add(tb);
        };

        cap("W", colEdge[0], colEdge[1], rowY[0], rowY[1], note, false);
        cap(Lang.T("Width", "帳"), colEdge[1], colEdge[2], rowY[0], rowY[1], note, false);
        cap(Lang.T("Depth", "奥"), colEdge[2], colEdge[3], rowY[0], rowY[1], note, false);
        cap(Lang.T("Height", "高"), colEdge[3], colEdge[4], rowY[0], rowY[1], note, false);

        cap(Strings.CVz(), colEdge[0], colEdge[1], rowY[1], rowY[3], accent, true);
        cap(Strings.CvA(), colEdge[1], colEdge[2], rowY[1], rowY[2], AccentBrush, true);
        cap(Strings.Cva(), colEdge[2], colEdge[3], rowY[1], rowY[2], highlight, true);
        cap(Strings.CvB(), colEdge[3], colEdge[4], rowY[1], rowY[2], lineBrush, false);
        cap(Strings.Cvb(), colEdge[1], colEdge[2], rowY[2], rowY[3], AccentBrush, true);
        cap(Strings.CvC(), colEdge[2], colEdge[3], rowY[2], rowY[3], highlight, true);
        cap(Strings.CvB(), colEdge[3], colEdge[4], rowY[2], rowY[3], lineBrush, false);

        // ClipToBounds keeps the square canvas corners inside the rounded border.
        var strokeGrid = new Border { BorderBrush = frame, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = canvas, ClipToBounds = true };
        panel.Children.Add(strokeGrid);
        panel.Children.Add(new TextBlock { Text = Lang.T("Single-width: W or64% Width; if both follow directions, derived sizes already in subject × Width addition", "加工案配線の場合はＷを貸きとも Width×設幅 の選ぶ方（帳）。"), FontSize = 11.5, Foreground = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        return panel;
    }

    /// <summary>Small cross-section reference figure shown beside the create options:
    /// outline, measured routes and their labels.</summary>
    private static FrameworkElement BuildSectionFigure(bool emphasized, bool preferred, Brush foreground, Brush muted, Brush frame, Brush canvasBackground, Brush lineBrush, Brush highlight, Brush accent)
    {
        // Draws on a 236×180 canvas; the emphasized figure draws the member outline thicker in the
        // highlight brush and swaps the dimension-mark brush with the plain one.
        var w = 236.0;
        var h = 180.0;
        var canvas = new Canvas { Width = w, Height = h, Background = canvasBackground };
        canvas.ClipToBounds = true;

        Action<double, double, double, double, Brush, double> line = (x1, y1, x2, y2, stroke, thickness) =>
        {
            canvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thickness });
        };

        Action<string, double, double, Brush, double, bool, double> label = (t, left, top, paint, size, bold, angle) =>
        {
            var tb = new TextBlock { Text = t, Foreground = paint, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
            if (angle != 0)
            {
                tb.RenderTransform = new RotateTransform(angle);
            }
            Canvas.SetLeft(tb, left);
            Canvas.SetTop(tb, top);
            canvas.Children.Add(tb);
        };

        line(0, 1, w, 1, lineBrush, 1);
        var heading = new TextBlock { FontSize = 13, FontWeight = FontWeights.Bold };
        heading.Inlines.Add(new Run(Strings.Cvd()) { Foreground = AccentBrush });
        heading.Inlines.Add(new Run(Strings.CvE()) { Foreground = accent });
        Canvas.SetLeft(heading, 12);
        Canvas.SetTop(heading, 10);
        canvas.Children.Add(heading);
        if (!emphasized)
        {
            // Only the plain figure shows this side label; the emphasized one shows the ring
            // further down instead.
            label(Strings.Cve(), 10, 96, highlight, 12, true, 0);
        }

        var cornerX = 112.0;
        var cornerY = 50.0;
        var width = 70.0;
        // The outline spans x 112–182 and y 50–170; the dashed inner rectangle is inset 6 on each
        // side, so it measures 58×108.
        var height = 120.0;
        var stroke = emphasized ? highlight : lineBrush;
        var thick = emphasized ? 2.4 : 1.2;
        line(cornerX, cornerY, cornerX + width, cornerY, stroke, thick);
        line(cornerX + width, cornerY, cornerX + width, cornerY + height, stroke, thick);
        line(cornerX + width, cornerY + height, cornerX, cornerY + height, stroke, thick);
        line(cornerX, cornerY + height, cornerX, cornerY, stroke, thick);
        // finely dashed interior
        var inner = new Rectangle { Width = width - 12, Height = height - 12, Stroke = emphasized ? highlight : lineBrush, StrokeThickness = 0.8 };
        inner.StrokeDashArray = new DoubleCollection { 3, 2 };
        inner.Opacity = 0.7;
        Canvas.SetLeft(inner, cornerX + 6);
        Canvas.SetTop(inner, cornerY + 6);
        canvas.Children.Add(inner);

        var tickBrush = emphasized ? lineBrush : highlight;
        // The top dimension line sits at y 34, 16 above the outline, and the side one at x 96, 16
        // left of it.
        var opening = cornerY - 16.0;
        var opening2 = cornerX - 16.0;
        line(cornerX, cornerY - 3, cornerX, opening - 4, tickBrush, 0.8);
        line(cornerX + width, cornerY - 3, cornerX + width, opening - 4, tickBrush, 0.8);
        line(cornerX - 4, opening, cornerX + width + 4, opening, tickBrush, 1);
        // Short diagonal ticks, 3 px each way, mark where each dimension line meets an extension
        // line.
        line(cornerX - 3, opening + 3, cornerX + 3, opening - 3, tickBrush, 1.4);
        line(cornerX + width - 3, opening + 3, cornerX + width + 3, opening - 3, tickBrush, 1.4);
        // The top label is centered near the outline's middle: 112 + 35 − 11 gives x 136, and the
        // y is 16.
        label(Strings.CvF(), cornerX + width / 2 - 11, opening - 18, tickBrush, 12.5, !emphasized, 0);

        line(cornerX - 3, cornerY, opening2 - 4, cornerY, tickBrush, 0.8);
        line(cornerX - 3, cornerY + height, opening2 - 4, cornerY + height, tickBrush, 0.8);
        line(opening2, cornerY - 4, opening2, cornerY + height + 4, tickBrush, 1);
        line(opening2 - 3, cornerY + 3, opening2 + 3, cornerY - 3, tickBrush, 1.4);
        line(opening2 - 3, cornerY + height + 3, opening2 + 3, cornerY + height - 3, tickBrush, 1.4);
        // The side label is turned by -90 degrees around its top-left point at x 78, y 124, so it
        // reads upward beside the vertical dimension.
        label(Strings.Cvf(), opening2 - 18, cornerY + height / 2 + 14, tickBrush, 12.5, !emphasized, -90);

        if (emphasized)
        {
            var ring = new Ellipse { Width = 34, Height = 34 };
            ring.Stroke = highlight;
            ring.StrokeThickness = 2.2;
            Canvas.SetLeft(ring, 196);
            Canvas.SetTop(ring, 128);
            canvas.Children.Add(ring);
        }
        else
        {
            label(Strings.CvG(), 190, 136, highlight, 12, true, 0);
        }

        var cap = new TextBlock { Text = emphasized ? Lang.T("L = axis", "Ｌ = 長辺") : Lang.T("S = lengthwise", "Ｓ = 短辺"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = foreground, Margin = new Thickness(0, 0, 0, 6) };
        if (preferred)
        {
            // The recommended suffix and a thicker 1.5 border mark the figure that matches the
            // current schedule mode.
            cap.Text += Lang.T(" == recommended", " == 推奨");
        }
        var note = new TextBlock { Text = emphasized ? Lang.T("Long side × width relation passes; short width and thicker axis become set attributes. Preferred orientation used [2↓]", "axis、纶axis×帳Width1... ７ より")
            : Lang.T("Width × long side relation passes; axis and thicker width become set attributes.", "騎帳、axis×satisfaction帳 a 選ンドル材"),
            FontSize = 11.5, Foreground = muted, TextWrapping = TextWrapping.Wrap, Width = 236, Margin = new Thickness(0, 8, 0, 0) };

        var card = new Border { BorderBrush = preferred ? muted : frame, BorderThickness = new Thickness(preferred ? 1.5 : 1), CornerRadius = new CornerRadius(6), Child = canvas, ClipToBounds = true };
        // Only the left, plain figure gets the right margin of 16 that separates the two figures.
        var controls = new StackPanel { Margin = new Thickness(0, 0, emphasized ? 0 : 16, 0) };
        controls.Children.Add(cap);
        controls.Children.Add(card);
        controls.Children.Add(note);
        return controls;
    }

    private void SetStatus(string text)
    {
        // The same area shows ordinary progress and errors; a null or empty text hides the border.
        errorText.Text = text;
        errorBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
