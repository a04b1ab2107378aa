/*
 * A WPF window that collects cutting options and passes the work to Revit through an external
 * event and a handler shared with the command. Each button click sets the handler's Action, and a
 * run also sets its Options; the click then raises the queued event. The handler reports back
 * through four callbacks set in the constructor (hide, show, selection result and run result), and
 * each one switches to the window's dispatcher before it touches any control. The profile-method
 * flag and the shape radio buttons choose the title, subtitle and hint texts, and theme switching
 * rewrites brush resources by key. Closing the window invokes the callback given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoOpening;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.AutoOpening;

public partial class AutoOpeningWindow : Window
{
    /// <summary>
    /// Raised through SafeEvent.RaiseQueued only after the handler's Action has been set, because
    /// the handler reads that state when the event runs.
    /// </summary>
    private readonly ExternalEvent _apiEvent;
    private readonly OpeningEventHandler _handler;
    /// <summary>
    /// When true, the profile options panel is hidden, the profile texts are shown whatever shape
    /// is selected, and the flag is copied to the handler on each run.
    /// </summary>
    private readonly bool _profileMethod;
    /// <summary>
    /// Called from the Closed event; the command passes a lambda that clears its static window
    /// reference, so the next command call builds a new window.
    /// </summary>
    private readonly Action _onClosed;

    public AutoOpeningWindow(ExternalEvent apiEvent, OpeningEventHandler handler,
        bool profileMethod, Action onClosed)
    {
        // Named controls exist only after InitializeComponent, so every line below that touches a
        // control has to come after it.
        InitializeComponent();
        // Links the clearance box to its unit label; OnRunClick reads the value back with
        // ProjUnits.TryReadMm.
        ProjUnits.BindMm(ClearanceBox, 0, ClearanceUnitText);
        _apiEvent = apiEvent;
        _handler = handler;
        _profileMethod = profileMethod;
        _onClosed = onClosed;
        // The null check keeps the constructor from throwing if the panel is not present.
        if (profileMethod && ProfileOptionsPanel != null)
            ProfileOptionsPanel.Visibility = Visibility.Collapsed;
        ApplyShapeUi();
        // The handler calls these delegates; each one marshals to the UI thread through
        // Dispatcher.Invoke, because the handler may call from outside it.
        _handler.OnRequestHide = HideForPick;
        _handler.OnRequestShow = ShowAfterPick;
        _handler.OnSelected = OnSelected;
        _handler.OnRun = OnRun;
        // The discards ignore the sender and arguments; _onClosed is null-checked, so a null
        // callback does nothing.
        Closed += (_, _) => _onClosed?.Invoke();
        QUANOVIO.Shared.ThemeManager.Initialize();
        // The stored theme for this window sets both the brushes and the toggle button state, and
        // OnToggleTheme repeats the same two steps.
        ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));
        QUANOVIO.Shared.ThemeManager.SetToggle(ThemeToggleButton, QUANOVIO.Shared.ThemeManager.ForWindow(this));
        // Shows the count of element ids the handler already holds, so the label is correct before
        // any pick.
        UpdateCount(_handler.WallIds.Count);
    }

    /// <summary>Seçili kesici şekli.</summary>
    private OpeningShape SelectedShape
    {
        // Round is tested first, so if both radios were checked Round would win; a missing or
        // unchecked radio falls through to Auto.
        get
        {
            if (RoundShapeRadio != null && RoundShapeRadio.IsChecked == true) return OpeningShape.Round;
            if (RectShapeRadio != null && RectShapeRadio.IsChecked == true) return OpeningShape.Rect;
            return OpeningShape.Auto;
        }
    }

    /// <summary>
    /// The optional parameters let this method serve as a routed event handler and also be called
    /// with no arguments; it returns while HintText does not exist yet.
    /// </summary>
    private void PreviewShape(object? sender = null, RoutedEventArgs? e = null)
    {
        if (HintText == null) return;
        ApplyShapeUi();
    }

    private void ApplyShapeUi()
    {
        // Returns early if the text controls are not created yet. The profile method takes
        // precedence over the shape, and its branch leaves HintText unchanged.
        if (TitleBlock == null || SubtitleText == null) return;
        if (_profileMethod)
        {
            TitleBlock.Text = Lang.T("Otomatik profil oluşturma", "Automatic profile creation");
            SubtitleText.Text = Lang.T(
                "Seçilen projedeki tüm boru profilleri, aydınlatma armatürü yerleştirilmiş duvarlar tonozsuz oluşturulur (profil şekli metodu). Yedekta boru ailesi tipi, bitiş ayarları, beton malzeme seçimleri, yerleştirme ve konumlandırma aynen; SADECE etrafına kütle atılmış null boru kartuşları (btop) atlanır, diğer ölçeklerde aynı.",
                "Tüm boru profilleri in the selected project, walls with a lighting fixture are created VAULTLESS (profile-shape method). Backup keeps pipe family type, end settings, concrete material choices, placement and positioning as-is; ONLY null pipe cartridges (btop) surrounded by a mass are skipped, same at other scales.");
        }
        else if (SelectedShape == OpeningShape.Round)
        {
            TitleBlock.Text = Lang.T("Otomatik ölçü — yuvarlak kesici", "Auto cut — round cutter");
            SubtitleText.Text = Lang.T(
                "Aydınlatma armatürü yerleştirilmiş duvarlar/döşemeler/kolonlar/kirişler seçilir; armatürün kendi çapı dairesel bir girinti kutusu olarak seçilen tarafından birleşik duvarın tam diğer tarafına bakacak şekilde yerleştirilir. Cut = union, pipe = civil rules: braket/tond yüzünden tavan/zemin/iç/dış girintisi kanatlar TURUYLA seçkin kalır — noktalar turdan dışarı (kulucka) öngören alanın üzerinde KENDİ bindirimleri — (yukarı/aşağı/iç/dış), hepsi mesaj kutucuğu sorar; ÇIKMIŞ armatür (yüzüne mesafesi bindirim kadar): HERZAMAN mesaj kutucuğunda sorar (yol gitmez; seçilenlerden kopmuşsa süssüz, eşleşiyorsa birleşik, öteki taraflar KUTUCUKTAN, SEÇKİN yol hariç); birleşik+ters armatürde 5mm dar kesici yuvanın içinde KALIR: giriş BİRLEŞİK duvarın DIŞINA (seçilenlerden KOPMUŞ asıl giriş koyuya compound'da karışmasın), armatür ileride-tarafa BİNDİRİLİR == asıl taban: içeride kesici de boydan BİNDİRİLİR, dışarıya → ileri=tavan/yukarı=içeri=geri, zemin/aşağı/arka hepsi fazla; Çap CUTTER çapı; girinti daima en-dış yüzden grid Offset kadar içeriye girer (varsa...yoksa iç yüzey); jips tavan→jips çapı (yoksa Çap), boru → boru çapı→insulation; marş= taban≥846 EVET/arası atla/hepsi; Taban kesici duvara sokulan yarı derinliği EL SET YÜZEY altına kaçıracak; Grid satırı bütün kayan yüzeyi gösterir; Boy KOME tavan kanatları değil profil",
                    "Walls/floors/columns/beams with a lighting fixture are selected; the fixture's own diameter is placed as a circular opening box by the selected face looking at the other side of the compound wall exactly. Cut = relief, pipe = civil rules: tavan/zemin/iç/dış render openings stay selected WITH each other (wings) — points OUTSIDE relief go over the EGRESS area ON THEIR OWN overlaps — (up/down/inner/outer), presenting the MessageBox: WITH hatch; fixture SOKME yet can't OVERLAP any. Cut height tōl DEĞİL cutter çapı boyu, açıklık dahil. LaBind rende true; OverOpen doğru bildirim = Boy sert render OHeight stepi; refresh sökmez; boru maks hariç. BOY: fixture EARLIER height (grid step) undershoot culprit — CUTTER profil production; diğer tip ölmez; Refresh bilinen döşeme raporlar 0 STEP culprit — boru MAKS hariç, normal boyutta bitiş ayarı changes, root-sızıntı CORE dindirme IZIN YOK; COMPOST locks rapor'da StackTrace WHERE; REVIT LOKASYONUNA GAZLIYOR — grid offset kat IN location and cut depth we climb under LOGICAL; jips tavan→jips çapı (yoksa Çap), boru → boru çapı→insulation; grid Offset de size true PUALAR; OFFSET AYARI KESME BOYUT SIRASINDA DOWNSTAMP; STANDART DUVAR RESULT=false OFFSET=0 BOXES; SS STRUT grid optional (zemin/aşağı/arka hepsi fazla); root cause bavultan fiks duvara sayım; OFFSET NAKLEDİLİYOR plus ve side modification true PU; HATCH GİRİNTİ RESULT OLMUYOR diğer vaka; TAPE steel structure concrete RENDERLI GRID THICKNESS BOX corrected BEFORE profil modification includes +COARSE; VARSA BIND MARŞ ≥846; cap below 758 like upper teması; grid data wins stage overall staging; grid egress hatch sıralı question; relief OVER livening duo decision goes boyu below; bölüm farklı gösterim; Taban grid zemine; grid tavan THKSTEP=false tavanlıkı boy500500 boy500500 BOY KOME tavana upper teması; drywall top 1256,1328 tavan 1200 puan 656/728 PROFİL HESAPLAMASI HEPSİ; CULPRIT TÜMÜ (NULL vs FOUND) NETWORK reads NULL da birleşik lifted 120 diğerları bildir; Boy TAVAN KANATLARI GRID YÜZEYLERİNE GÖRE tavan hataları 500/500 rotated cut grid Z profil production grid absorption SUPPRESSION; Taban grid step skip EŞLEŞİYORSA birleşik wall door tavan submerged SKIP'LE ÖLÇÜ BYTE-DEĞİŞMEZ");
            // The hint is set only in the three shape branches, each with its own pair of
            // localized strings.
            if (HintText != null)
                HintText.Text = Lang.T(Strings.CER(), Strings.CEr());
        }
        else if (SelectedShape == OpeningShape.Rect)
        {
            TitleBlock.Text = Lang.T("Otomatik ölçü (dikdörtgen kesici)", "Auto cut (rectangular cutter)");
            SubtitleText.Text = Lang.T(
                "Em en-dış birleşik duvarin hep iki yanına (dış girinti + iç = taban) olay ve tavan baz duvar gövdesine; cut = difference (grid = duvarda ne varsa cut olur, açıklık tam); cis/marş/taban/işaretle yenidefinin çapı tavanda yandaş + %20 halen (35/sofit/hepsi: 18cm, tavan oyoda 360, tavan 300); icer yenidir kapalı + sofit zemin 10cm; cut CORD tam; DİKDÖRTGEN CUT SOFİT/REALIGN KISIMLARI AİLE PROFİL SOFİT=0 TEPESİ TAVAN-HEIGHT-AKSIS FARK SİFRELER PROFIL knobs offsets specified; REVIT SQUARE MAX REACH offsets kuyu ↔ aydınlatma girinti; giriş iç yüzey + nominal gap, tavan çapı kadar kalınlık; captured boyut tavandan istenen/fazla polycurve duvar büyüklüğü; boyut diğer een-dış yüzden; cut = union, pipe = civil rules: BOŞTA fixture = STANDART yüz (dış +X/iler+Y = girinti Y/iç zıt) — boruda kesici sertçe fixture'ın AÇIK tepe/yüksek AÇIĞINA taşınamıyor (engel bloga `çarpılan fixture + girinti yukarı/dışarı` — Revit yineden kapıyor, #75359 versiyondan taşıp/lifting ile bile), kapalı noktalar turdan dışarı girinti ledlerini da vurursa (wall couplings) HATCH KISIMLARDA DOĞRULAMA da Z-profil-fixture + frame-origin Offset (offset tavandan kablo kanka) tavan/göfil girinti, iç/dış gövde — dahil ÇIKMIŞ kanat darlaç `müsait tarafın -offset-4420`, girinti (bir taraf kısa) hiçbir kısmın sonrası hareketi, taraf (root bavul + 4420 + NEDEN) render'a `offset kablo aileden (opsiyonel), diğer madde`",
                    "Walls with a lighting fixture are selected; the lighting fixture piece is placed in fixture facing the other side of the compound wall along with the selected surface (dış indentation/iç = wall offset) and, DEPTH wall body; cut = difference as-is (grid = everything profile's still cut, exact opening); cut convexity/stair/wall/launch face thickness same diameter as wall drawn with +20% needed (25cm/bottom/hatch S/such as: 18cm, wall firm 360, another 300); cut = CORD side, the box arch 10cm; ARCHES — STANDARD NEGATIVELY PROJECTED CHORD = SCHEMATIC = 0 TANGENT TRAILING EDGE AGORAY FRACTION PROFILE offsets specified (TOP union plus DEFAULT GROUP TOP/BOTTOM aspect mirror) AND CHORD TOPDIR lower; REVIT BOX PECK min AND typical cut AND Y-width SECONDARY COURTYARD skips 100-coarse step within -width + decision apparent (fixture header only, order TO ftol, REVIT dot turned into ROUNDOPENING window limits depth up to dot coefficient); the cut side at least one face protrudes beyond floor/beam/column = `-ftol` (unmeasurable grass), `-Y` UNSAFE (FTOL ENUM-PARSE: initials strip, const(eng) after enum name 100 mm — löylük suppressed; ftol stays numeric but .... `element modification fixture Offset below from frames-origin` chronology logic: rendered output + null XLAUNCH until real surface), pipe smallest problem 18 fixture surface DIRECTLY as-is must HATCH is by box pieces — `same-library cut pieces applied SEQUENTIAL pass measurement, e.g. Yüzünün öteki tarafındaki … (12-item pool by Y)` + Revit opaque reasons folder+summary (from bavul AGORAY/+1cm/1084 test skip + at +1cm effect trace origín) `ftol to unsafe when hatch disabled, by pass order (same pass other-pool by Y or single coarse measurement after tackle still net) she'll peck all axis and issue item body temp wins. OVERSIZE pass ONLY (1920000), 258700 minimize the disabled SMALL — LARGE still survive + DISABLED SMALL SMALLEST SEARCH pass`, glass grid vaultsız İÇEREN why step — pass umbrella spacing scan, solid path UP ambiguity + clip ok, warning `hole taken: its own BINDING ügrid virtual constituent position fixture moved +6518 first change pass plogest part converged LargePipeMod MUST again high-width + coefficient`, grid profile tile + pass pressure control net item plus cut height for fixture : left RULES: ftol threshold knows `offset` copies `results` stays pending nonsense dec `hole below`");
            if (HintText != null)
                HintText.Text = Lang.T(Strings.CEX(), Strings.CEx());
        }
        else
        {
            TitleBlock.Text = Lang.T("Otomatik ölçü", "Auto cut");
            SubtitleText.Text = Lang.T(
                "Aydınlatma armatürü yerleştirilmiş duvarlar/döşemeler/kolonlar/kirişler seçilir; ARMATÜR seçkin yüzeyin iki yanlı boyutlu profile ortaya KIRPILMIŞ tonozsuz duvar + profil oluşturulur (döşeme kolona yuvarlanrsa: 14800 boyunca tavan backdrop kulucka bavul, tavan süreklidir bag NULL. tavan'ı: tavan kesilir ama NÖTR — tavan tavan gövdeden cut SİLEREK pipe'ın kendi positioning'ine ✓, referans bu olmadaki çap, `2030-BLOCK extra step` pipe goof silherus parent artık, defterlar 12.70m byte tavansız `root=59247127` temsilci `data=12950/14720/13090/13860/14080`) — armatürün direktive çapı kolona (modifying = parent@29127139 @-435622) duvar warp'ü drywall/jips ile suppress (boringyüzünden için yukara asıl bakıyorsa Aşağı 0.2m kadar)",
                    "Wallsical lighting fixture is selected; SELECTED lighting fixture face is 64-column SUPER + outer + 180, child frame-aligned brandline + block difference, composite plane margin pipe — profile aspecting (profile single-handed odds ~ unit-yield profile duesc/16898444/14169808; +bor NULL, tek counted) used by same-library differences are applied SEQUENTIAL pass and cuts — e.g. Yüzünün öteki tarafındaki … (12-item pool by Y) — paramarkz 1cm +1cm counterprobe copy DIKDÖRTGEN-SUBKRİT. batch verification 286 glancer cut = difference ✓. profil routine not instantly reduced yet STRONG — profil routine not — lack only warp ~ 2-1 portion script closer to — average backdrop count: track session window + backdrop phase panel rect edge remaining widening root=1119585/part=287150; no broader to high alignment itself request soft frame stratum came another 1 item ends downward reeircle latest 62 N24 pers drywall");
            if (HintText != null)
                HintText.Text = Lang.T(Strings.CEU(), Strings.CEu());
        }
    }

    /// <summary>
    /// Flips the theme stored for this window first, so the ForWindow calls below read the new
    /// value.
    /// </summary>
    private void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        QUANOVIO.Shared.ThemeManager.ToggleWindow(this);
        ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));
        QUANOVIO.Shared.ThemeManager.SetToggle(ThemeToggleButton, QUANOVIO.Shared.ThemeManager.ForWindow(this));
    }

    /// <summary>
    /// Both branches assign the same eleven resource keys, so switching themes replaces every brush
    /// the previous theme set. In the dark branch, two keys share one color string.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        if (dark)
        {
            SetBrush(Strings.DZ(), Strings.Cau());
            SetBrush(Strings.eJ(), Strings.CaV());
            SetBrush(Strings.Uy(), Strings.Cav());
            SetBrush(Strings.pg(), Strings.CaW());
            SetBrush(Strings.qy(), Strings.CEY());
            SetBrush(Strings.UZ(), Strings.CEY());
            SetBrush(Strings.eO(), Strings.CaX());
            SetBrush(Strings.Uz(), Strings.Cax());
            SetBrush(Strings.rH(), Strings.CaY());
            SetBrush(Strings.rh(), Strings.Cay());
            SetBrush(Strings.dG(), Strings.CaZ());
            return;
        }
        SetBrush(Strings.DZ(), Strings.Caz());
        SetBrush(Strings.eJ(), Strings.BH());
        SetBrush(Strings.Uy(), Strings.CBA());
        SetBrush(Strings.pg(), Strings.CBa());
        SetBrush(Strings.qy(), Strings.CBB());
        SetBrush(Strings.UZ(), Strings.CBb());
        SetBrush(Strings.eO(), Strings.CBC());
        SetBrush(Strings.Uz(), Strings.CBc());
        SetBrush(Strings.rH(), Strings.CBD());
        SetBrush(Strings.rh(), Strings.CBd());
        SetBrush(Strings.dG(), Strings.BH());
    }

    private void SetBrush(string key, string color)
    {
        // Writes into this window's own resource dictionary and replaces any brush already stored
        // under the key; ColorConverter throws if the string cannot be parsed as a color.
        Resources[key] = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(color));
    }

    private void OnPickClick(object sender, RoutedEventArgs e)
    {
        // The action is set before the event is raised because the handler reads it only when
        // Revit runs the event.
        _handler.Action = OpeningAction.SelectWalls;
        SetStatus(Lang.T(Strings.CBE(), Strings.CBe()));
        SafeEvent.RaiseQueued(_apiEvent);
    }

    /// <summary>
    /// Receives from the handler the number of elements kept and an optional message. A non-empty
    /// message replaces the default status; otherwise zero or less shows guidance text and a
    /// positive count shows that count, for example "3" followed by a fixed suffix.
    /// </summary>
    private void OnSelected(int kept, string msg)
    {
        Dispatcher.Invoke(() =>
        {
            // The count label is refreshed even when a message then replaces the default status.
            UpdateCount(kept);
            if (!string.IsNullOrEmpty(msg))
            {
                SetStatus(msg);
                return;
            }
            SetStatus(kept <= 0
                ? Lang.T("Tonozsuz profil oluşturmak için: duvar, döşeme, kolon ve/veya kiriş seçilmelidir, aynı cut tonozdan kopukları 0 ölçü = tavan", "To create a vaultless profile: a wall, floor, column and/or beam must be selected — ftol stays glass ones 0 measurement = tavan")
                : Lang.T($"{kept}{Strings.cIV()}", $"{kept}{Strings.cIv()}"));
        });
    }

    private void UpdateCount(int count)
    {
        // Zero or negative shows the empty-selection text. For a count of 3, the first language
        // puts 3 between a prefix and a suffix, and the second puts it before a suffix.
        CountText.Text = count <= 0
            ? Lang.T(Strings.CBF(), Strings.CBf())
            : Lang.T($"{Strings.CBG()}{count}{Strings.Tb()}", $"{count}{Strings.CBg()}");
    }

    private void OnRunClick(object sender, RoutedEventArgs e)
    {
        // Nine checkboxes map one-to-one to built-in categories; the list keeps this fixed order
        // whatever order the boxes were ticked in.
        var categories = new List<BuiltInCategory>();
        if (FirstCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_StructuralFraming);
        if (SecondCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_StructuralColumns);
        if (ThirdCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_Columns);
        if (FourthCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_DuctCurves);
        if (FifthCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_PipeCurves);
        if (SixthCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_CableTray);
        if (SeventhCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_Conduit);
        if (EighthCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_Floors);
        if (NinthCategoryCheck.IsChecked == true) categories.Add(BuiltInCategory.OST_Walls);

        // With no category ticked, the user is notified and the event is not raised, so the
        // handler's Options and Action stay as they were.
        if (categories.Count == 0)
        {
            Msg.Notify(Lang.T(Strings.CEy(), Strings.CEZ()), Lang.T("Otomatik work item", "Otomatik work item"));
            return;
        }

        // Unreadable or negative input falls back to zero; for example "-5" gives 0, while "12"
        // gives 12.
        if (!ProjUnits.TryReadMm(ClearanceBox, out double clearance) || clearance < 0)
            clearance = 0;

        // A new options object replaces the previous one on every run, so no earlier setting
        // carries over.
        _handler.Options = new OpeningOptions
        {
            Categories = categories,
            ClearanceMm = clearance,
            IncludeLinks = IncludeLinksCheck.IsChecked == true,
            Shape = SelectedShape
        };
        // The profile flag and the action are set before the event is raised, because the handler
        // reads them when the event runs.
        _handler.ProfileMethod = _profileMethod;
        _handler.Action = OpeningAction.Run;
        SetStatus(Lang.T(Strings.CBM(), Strings.CBm()));
        SafeEvent.RaiseQueued(_apiEvent);
    }

    /// <summary>
    /// Turns a run outcome into a message box. The status is cleared first, and the extra lines for
    /// info, deleted cutters and skipped existing elements are built before the code chooses
    /// between the error and the success box.
    /// </summary>
    private void OnRun(OpeningCutService.Outcome o)
    {
        Dispatcher.Invoke(() =>
        {
            SetStatus(string.Empty);
            // Info is appended after a separator only when it is non-empty.
            string extra = string.IsNullOrEmpty(o.Info) ? string.Empty : Strings.aC() + o.Info;
            // Positive counts only; for example, Deleted = 2 adds one line ending in "2" followed
            // by the unit word.
            if (o.Deleted > 0) extra += Lang.T("\nÖnceki tonozsuz kesici silindi: ", "\nPrevious tonozsuz cutter deleted: ") + o.Deleted + Lang.T(" adet.", " pcs.");
            if (o.SkippedExisting > 0) extra += Lang.T($"\nZaten tonozsuz kütüphanesi yerleştirilmiş {o.SkippedExisting} duvar lighting cut atlandı.", $"\nAlready full bleed library fixture placed {o.SkippedExisting} wall lighting cut skipped.");
            // A non-empty Error gives a warning box with the error, the extras and the skip
            // summary, and the success text is not shown.
            if (!string.IsNullOrEmpty(o.Error))
            {
                Msg.Notify(o.Error + extra + SkipLine(o), Lang.T("Otomatik work item", "Otomatik work item"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The success line places three counts (openings, cut walls and beam solids) in that
            // order between localized fragments.
            string modeLine = Lang.T(
                $"{Strings.cIz()}{o.Openings}{Strings.ciA()}{o.CutWalls}{Strings.cia()}{o.BeamSolids}{Strings.Tb()}",
                $"{Strings.ciB()}{o.Openings}{Strings.cib()}{o.CutWalls}{Strings.ciC()}{o.BeamSolids}{Strings.cic()}");
            Msg.Notify(modeLine + extra + SkipLine(o), Lang.T("Otomatik work item", "Otomatik work item"), MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>Atlama satırı: sebep sayımları (en çok 8).</summary>
    private static string SkipLine(OpeningCutService.Outcome o)
    {
        // A null outcome or a null skip dictionary gives an empty string, as does a total of zero
        // across all reasons.
        if (o?.Skips == null) return string.Empty;
        int total = o.Skips.Values.Sum();
        if (total == 0) return string.Empty;
        // Reasons are sorted by count from high to low and at most eight are listed, while the
        // total counts every reason. For example, A=5, B=3 and C=1 give a total of 9 and list A
        // first.
        return Lang.T("\nAtlanan: ", "\nSkipped: ") + total + Strings.Cea() +
               string.Join(Strings.aC(), o.Skips.OrderByDescending(kv => kv.Value).Take(8)
                   .Select(kv => $"{Strings.om()}{kv.Key}{Strings.HG()}{kv.Value}{Strings.bA()}"));
    }

    private void SetStatus(string text)
    {
        // An empty text also collapses the border, so no empty status box is left on screen.
        MessageText.Text = text;
        MessageBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void HideForPick()
    {
        // The window is hidden on the UI thread while the handler runs its pick; ShowAfterPick
        // brings it back.
        Dispatcher.Invoke(() => Hide());
    }

    private void ShowAfterPick()
    {
        Dispatcher.Invoke(() =>
        {
            // Activate after Show returns focus to the window once the pick ends.
            Show();
            Activate();
        });
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Close raises Closed, which runs _onClosed, so the command's reference is cleared on this
        // path too.
        Close();
    }
}
