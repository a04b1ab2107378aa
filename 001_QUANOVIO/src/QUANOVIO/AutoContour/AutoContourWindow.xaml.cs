/*
 * A modeless window that collects site GIS files (contours, and optionally building footprints)
 * and build options, then hands the work to an external-event handler. Choosing site files
 * immediately reads and merges them into one SiteDataset; building files are only remembered and
 * are read at build time, filtered against the contour extent. BBuild_Click fills the handler's
 * Dataset, Options and Action and raises the shared ExternalEvent. The handler reports back
 * through the OnDone/OnError callbacks wired in the constructor, which re-enable the Build button.
 * The dataset and the selected file lists are state shared across all of these steps.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using Microsoft.Win32;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoContour
{
    public partial class AutoContourWindow : Window
    {
        /// <summary>
        /// Raised to run the handler's current Action. Both the build and the later ShowMass
        /// request reuse this one event, so the handler's Action must be set before each raise.
        /// </summary>
        private readonly ExternalEvent siteEvent;
        private readonly AutoContourHandler handler;
        private readonly Action onClosed;

        /// <summary>
        /// Merged result of the chosen site files, or null when nothing is loaded or loading
        /// failed. The same object is given to the handler, and building files are added into it at
        /// build time.
        /// </summary>
        private SiteDataset dataset;
        /// <summary>
        /// Names of the site files that produced neither contours nor buildings on the last load;
        /// used only for the status warning.
        /// </summary>
        private List<string> emptySources;
        /// <summary>
        /// Keeps its last value when detection finds nothing, so a belt detected earlier survives a
        /// later selection that has no readable .shp header.
        /// </summary>
        private KoreanTM.Belt detectedBelt = KoreanTM.Belt.Central;

        // ํญ๋ณ: ๊ฑด๋ฌผ GIS(multi-select, dxf/dwg ํฌํจ) + ๋๋ฉด GIS(dxf/dwg ๋ค์ค)
        private readonly List<string> buildingFiles = new List<string>();
        /// <summary>
        /// Replaced as a whole on each pick and re-read at once by LoadGeoRefs, unlike
        /// buildingFiles, which waits for the build.
        /// </summary>
        private readonly List<string> siteFiles = new List<string>();

        /// <summary>
        /// The callback is invoked when the window closes. Options are restored from
        /// WindowOptionStore after the defaults below, so saved values win over them.
        /// </summary>
        public AutoContourWindow(ExternalEvent evt, AutoContourHandler handler, Action onClosed)
        {
            InitializeComponent();
            siteEvent = evt;
            this.handler = handler;
            this.onClosed = onClosed;

            // Item order must match ResolveUnitScale: index 0 = m, 1 = mm, 2 = cm.
            unitsCombo.Items.Add(Lang.T("m", "m"));
            unitsCombo.Items.Add(Lang.T("mm", "mm"));
            unitsCombo.Items.Add(Lang.T("cm", "cm"));
            unitsCombo.SelectedIndex = 0;
            // Item order must match ResolveTerrainStyle and StyleChanged: 0 Smooth, 1 Mesh, 2
            // StackedSlabs.
            styleCombo.Items.Add(Lang.T("๋ถ๋๋ฌ์ด ํ๋ฉด + ๋๋ฝ์", "Smooth surface + step-down floors"));
            styleCombo.Items.Add(Lang.T("๋ฉ์ฌ ๊ฐฑ๊ฐ ํ๋ฉด (๋ฉด์  ๋น๋ก ์ค๋ฆฌ๊ธฐ)", "Faceted mesh (mesh resolution scales with the area)"));
            styleCombo.Items.Add(Lang.T("๋๊บผ์ด ๊ณ์ธต (๊ท ๋ฑ ๊ฐ๊ฒฉ์ผ๋ก ๋์ดํ)", "Thick slabs (equal gap)"));
            styleCombo.SelectedIndex = 0;

            SetHelpVisible(false);
            SetSiteStatus(Lang.T("GIS ํ์ผ(.shp/.dxf/.dwg)์ ๋จผ์ ์ ํํ์ธ์.", "Select a GIS file (.shp/.dxf/.dwg) first."));
            // The handler has a single pair of callbacks, so this window's callbacks replace any
            // set earlier on the same handler instance.
            this.handler.OnDone  = OnSiteDone;
            this.handler.OnError = OnSiteError;
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
            // The mm defaults (3000, 9000, 2000, 5000) equal the meter fallbacks 3, 9, 2 and 5
            // used in BBuild_Click.
            ProjUnits.BindMm(floorHeightBox, 3000, new TextBlock[] { floorHeightUnitLabel });
            ProjUnits.BindMm(defaultHeightBox, 9000, new TextBlock[] { defaultHeightUnitLabel });
            ProjUnits.BindMm(spacingBox, 2000, new TextBlock[] { spacingUnitLabel });
            ProjUnits.BindMm(stepBox, 5000, new TextBlock[] { stepUnitLabel });
            WindowOptionStore.Apply(this);
            Closing += (s, e) => WindowOptionStore.Capture(this);
            Closed  += (s, e) => this.onClosed?.Invoke();
        }

        /// <summary>
        /// Flips this window's theme, then repaints the brushes and the toggle button from the new
        /// state.
        /// </summary>
        private void ThemeToggle_Click(object e, RoutedEventArgs f)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// True selects the light palette (light backgrounds, dark ink); false selects the dark
        /// one. Both branches set the same thirteen keys, so no key is left from the other theme.
        /// </summary>
        private void ApplyTheme(bool e)
        {
            if (e)
            {
                ApplyBrush("PanelBg", "#F0F0F0"); ApplyBrush("ControlBg", "#FFFFFF");
                ApplyBrush("CardBg", "#ECE9E2"); ApplyBrush("ResultBg", "#F5F3F0");
                ApplyBrush("SectionBg", "#E7E3DC"); ApplyBrush("ChildBg", "#E7E3DC");
                ApplyBrush("Border", "#D8D8D8"); ApplyBrush("InputBorder", "#C8C8C8");
                ApplyBrush("Ink", "#1A1A1A"); ApplyBrush("Ink2", "#333333");
                ApplyBrush("Ink3", "#D8D8D8"); ApplyBrush("Accent", "#ECE9E2");
                ApplyBrush("Green", "#D8D8D8");
            }
            else
            {
                ApplyBrush("PanelBg", "#0E1624"); ApplyBrush("ControlBg", "#151E2E");
                ApplyBrush("CardBg", "#18203060"); ApplyBrush("ResultBg", "#0E1826");
                ApplyBrush("SectionBg", "#1B2A3F"); ApplyBrush("ChildBg", "#1B2A3F");
                ApplyBrush("Border", "#223047"); ApplyBrush("InputBorder", "#2E3E56");
                ApplyBrush("Ink", "#E8EEF5"); ApplyBrush("Ink2", "#C3CEDD");
                ApplyBrush("Ink3", "#151E2E"); ApplyBrush("Accent", "#18203060");
                ApplyBrush("Green", "#E8EEF5");
            }
        }

        /// <summary>
        /// Replaces the brush under the key in the window's resources. ColorConverter throws on a
        /// malformed hex string, and eight-digit values such as #18203060 are read with alpha first
        /// (ARGB).
        /// </summary>
        private void ApplyBrush(string k, string h)
        {
            Resources[k] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));
        }

        /// <summary>
        /// An empty or null message collapses the banner instead of showing an empty box. Each call
        /// replaces the previous message.
        /// </summary>
        private void SetSiteStatus(string s)
        {
            messageText.Text = s;
            messageBorder.Visibility = string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Site files are checked before building files. The first .shp whose PeekBelt gives a
        /// value wins; .dxf/.dwg paths are never probed.
        /// </summary>
        private void RunDetectBelt()
        {
            foreach (var p in siteFiles)
                if (!string.IsNullOrEmpty(p) && p.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                {
                    var b = ShapefileReader.PeekBelt(p);
                    if (b != null) { detectedBelt = b.Value; return; }
                }
            foreach (var p in buildingFiles)
                if (!string.IsNullOrEmpty(p) && p.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                {
                    var b = ShapefileReader.PeekBelt(p);
                    if (b != null) { detectedBelt = b.Value; return; }
                }
        }

        /// <summary>
        /// Wraps detectedBelt so both the load and the build read the belt through one place.
        /// </summary>
        private KoreanTM.Belt ResolveBelt() => detectedBelt;

        /// <summary>
        /// Only records the chosen paths and updates the label. The files are parsed in
        /// BBuild_Click, and the status text depends on whether site files are already chosen.
        /// </summary>
        private void BBuilding_Click(object e, RoutedEventArgs f)
        {
            var p = PickFiles(Lang.T("๊ฑด๋ฌผ GIS ํ์ผ ์ ํ (์ฌ๋ฌ ๊ฐ ๊ฐ๋ฅ, .shp/.dxf/.dwg)", "Select building GIS files (multiple, .shp/.dxf/.dwg)"), true);
            // A cancelled dialog returns null, so the previous selection is kept unchanged.
            if (p == null || p.Length == 0) return;
            buildingFiles.Clear();
            foreach (var q in p) buildingFiles.Add(q);
            contourFileLabel.Text = buildingFiles.Count == 1 ? Path.GetFileName(buildingFiles[0])
                                      : string.Format(Lang.T("{0}๊ฐ ํ์ผ", "{0} files"), buildingFiles.Count);
            contourFileLabel.ToolTip = string.Join("\n", buildingFiles.ToArray());
            SetSiteStatus(siteFiles.Count == 0
                ? Lang.T("๊ฑด๋ฌผ GIS ์ ํ๋ฅ๋ฃ. ํ์๋ ๋๋ฉด GIS๊น์ง ์ ํํ ๋์ ์ค์ ๋ฌถ์ ์ ์์ต๋๋ค.", "Building GIS selected. You can also select site GIS to build them together.")
                : Lang.T("건물 GIS 선택 완료. 만들기를 누르면 지형과 함께 만듭니다.", "Building GIS selected. Press Build to create them with the terrain."));
        }

        /// <summary>
        /// A new pick replaces the whole site selection and triggers a full reload, so the dataset
        /// never mixes files from two picks.
        /// </summary>
        private void BGeo_Click(object e, RoutedEventArgs f)
        {
            var p = PickFiles(Lang.T("๋๋ฉด GIS ํ์ผ ์ ํ (์ฌ๋ฌ ๊ฐ ๊ฐ๋ฅ, .shp/.dxf/.dwg)", "Select site GIS files (multiple, .shp/.dxf/.dwg)"), true);
            if (p == null || p.Length == 0) return;
            siteFiles.Clear();
            foreach (var q in p) siteFiles.Add(q);
            sourceFileLabel.Text = siteFiles.Count == 1 ? Path.GetFileName(siteFiles[0])
                                      : string.Format(Lang.T("{0}๊ฐ ํ์ผ", "{0} files"), siteFiles.Count);
            sourceFileLabel.ToolTip = string.Join("\n", siteFiles.ToArray());
            // Belt detection, parsing and the Build button state all follow from this call.
            LoadGeoRefs();
        }

        private void BHelp_Click(object e, RoutedEventArgs f)
        {
            SetHelpVisible(!(detailsPanel.Visibility == Visibility.Visible));
        }

        /// <summary>
        /// Down triangle when expanded, right triangle when collapsed; the label text is rebuilt on
        /// every toggle.
        /// </summary>
        private void SetHelpVisible(bool v)
        {
            detailsPanel.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
            detailsButton.Content = (v ? "\x25BE " : "\x25B8 ")
                          + Lang.T("์ง์ ํ์ผ์ด ์๋ ์ด์ ย ยท ์ฌ์ฉ ๊ฐ์ด๋", "Why a geo reference file?  ยท  User guide");
        }

        /// <summary>
        /// The URL travels in the Hyperlink's Tag. Shell execution opens it with the system
        /// handler, and any failure is silently ignored.
        /// </summary>
        private void BLink_Click(object e, RoutedEventArgs f)
        {
            var link = e as Hyperlink;
            var url = link != null ? link.Tag as string : null;
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns every chosen path, or null when the dialog is cancelled. The filter comes from
        /// SiteReader, so the picker offers the formats the reader accepts.
        /// </summary>
        private string[] PickFiles(string titleKo, bool multi)
        {
            var dlg = new OpenFileDialog
            {
                Filter = SiteReader.Filter,
                Title = titleKo,
                Multiselect = multi
            };
            return dlg.ShowDialog() == true ? dlg.FileNames : null;
        }

        /// <summary>
        /// Rebuilds the dataset from scratch: detect the belt, read each site file with it, merge
        /// all contours and buildings, then refresh the status and Build button.
        /// </summary>
        private void LoadGeoRefs()
        {
            RunDetectBelt();
            var belt = ResolveBelt();
            var merged = new SiteDataset { Belt = belt };
            var names = new List<string>();
            try
            {
                var empty = new List<string>();
                foreach (var path in siteFiles)
                {
                    if (string.IsNullOrEmpty(path)) continue;
                    // No clip bounds are passed, so site files are read in full.
                    var ds = SiteReader.Read(path, belt, null);
                    // A file with nothing usable is still counted in names, so the dataset stays
                    // non-null even if every file was empty.
                    if (ds.Contours.Count == 0 && ds.Buildings.Count == 0)
                        empty.Add(Path.GetFileNameWithoutExtension(path));
                    merged.Contours.AddRange(ds.Contours);
                    merged.Buildings.AddRange(ds.Buildings);
                    names.Add(Path.GetFileNameWithoutExtension(path));
                }
                emptySources = empty;
                merged.Source = string.Join(", ", names);
                // Null only when no non-empty path was chosen.
                dataset = names.Count > 0 ? merged : null;
                RefreshPickerStatus();
            }
            catch (Exception x)
            {
                // A failure in any one file discards the whole merge; files read earlier in the
                // loop are lost as well.
                dataset = null;
                buildButton.IsEnabled = false;
                SetSiteStatus(Lang.T("지형 GIS 파일 읽기 실패: ", "Site GIS file load failed: ") + x.Message);
            }
        }

        /// <summary>
        /// Filter box for extra buildings, taken from the contour points only. With buildings but
        /// no contours it returns null, which disables filtering later.
        /// </summary>
        private SiteBounds BoundsOfCurrent()
        {
            if (dataset == null || dataset.Contours.Count == 0) return null;   // ๊ฑด๋ฌผ๋ง ์๊ณ  ์ง์ ๋์ ์์ผ๋ฉด ์์ง ๋๋ฉด์ ์์
            var b = SiteBounds.FromPoints(dataset.Contours.SelectMany(c => c.Points));
            if (b == null || !b.IsValid) return null;
            // The box is passed to Grow(100) so buildings just outside the contour extent can
            // still pass the filter.
            return b.Grow(100);
        }

        /// <summary>
        /// Runs on a thread-pool task and returns how many .shp files were skipped because their
        /// header box lies wholly outside b.
        /// </summary>
        private System.Threading.Tasks.Task<int> LoadExtraBuildingsAsync(SiteBounds b, KoreanTM.Belt belt)
        {
            // A copy is taken so the background loop does not iterate the live list, which
            // BBuild_Click clears after the await.
            var extras = new List<string>(buildingFiles);
            return System.Threading.Tasks.Task.Run(() =>
            {
                int skipped = 0;
                foreach (var path in extras)
                {
                    // A path already loaded as a site file is skipped, so its buildings are not
                    // added twice.
                    if (string.IsNullOrEmpty(path) || siteFiles.Contains(path)) continue;

                    // Only .shp files have a header box to test; .dxf/.dwg are always read, but
                    // with b as their clip. Example: site box X 0–500 and file box X 600–900 gives
                    // eb.MinX > b.MaxX, so the file is skipped.
                    if (b != null && path.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                    {
                        var eb = ShapefileReader.HeaderBounds(path, belt);
                        if (eb != null && (eb.MaxX < b.MinX || eb.MinX > b.MaxX
                                        || eb.MaxY < b.MinY || eb.MinY > b.MaxY))
                        {
                            skipped++; continue;
                        }
                    }
                    var ds = SiteReader.Read(path, belt, b);
                    // Adds into the same dataset object the handler will receive, under a lock
                    // taken on that object.
                    lock (dataset)
                    {
                        dataset.Buildings.AddRange(ds.Buildings);
                        dataset.Contours.AddRange(ds.Contours);
                    }
                }
                return skipped;
            });
        }

        /// <summary>
        /// Classifies buildings so only the height inputs that matter are enabled, then sets the
        /// banner and the Build button.
        /// </summary>
        private void RefreshPickerStatus()
        {
            if (dataset == null) { SetSiteStatus(Lang.T("GIS ํ์ผ(.shp/.dxf/.dwg)์ ๋จผ์ ์ ํํ์ธ์.", "Select a GIS file (.shp/.dxf/.dwg) first.")); return; }
            // Example: 10 buildings, 6 with Height > 0, 3 with only Floors > 0, 1 with neither
            // gives withMass 6, flat 3, none 1.
            int withMass = dataset.Buildings.Count(b => b.Height.HasValue && b.Height.Value > 0);
            int flat     = dataset.Buildings.Count(b => !(b.Height.HasValue && b.Height.Value > 0)
                                                    && b.Floors.HasValue && b.Floors.Value > 0);
            int none     = dataset.Buildings.Count - withMass - flat;
            // Later status calls overwrite this one, so the warnings below take priority over the
            // plain count.
            SetSiteStatus(string.Format(Lang.T("{0}๊ฑด๋ฌผ ยท {1}๋ฑ๊ณ์  ยท ๋น์ผ๋ค๊ฐฅ", "{0} buildings ยท {1} elevation lines"),
                dataset.Buildings.Count, dataset.Contours.Count));
            if (emptySources != null && emptySources.Count > 0)
                SetSiteStatus(string.Format(Lang.T("๊ฒฝ๊ณ ๋ฒ์ {0}๋ก ์ ์ธ๋ฅต ๊ฑด์ ๊ฑด๋๋ธ๋ค. ๋ฒ๋ ค์ง๋๋ฉด ์ค์ ์ง์ ์ ๋์์ ๋ ๋๋ฅผ ๋ณด์.", "Excluded files outside boundary {0}. If this is unexpected, check the actual site coordinates."), string.Join(", ", emptySources.ToArray())));
            if (withMass == 0 && flat == 0 && dataset.Buildings.Count > 0) SetSiteStatus(Lang.T("๊ฑด๋ฌผ๊ณผ ๊ณ์ ์ ๋ชจ๋ ๋์๊ฐ๋ ์งํฅ ์์. GIS ๊ณผ์ ์์ฑ์ ๊ต์ฒดํด๋ธ๋ค.", "All buildings and elevation lines were rejected as invalid. Replace the GIS off the internet."));
            // Floor height is editable only when some building has floors but no height; default
            // height only when some building has neither.
            floorHeightBox.IsEnabled = flat > 0;
            defaultHeightBox.IsEnabled = none > 0;
            buildButton.IsEnabled = CanBuild();
        }

        /// <summary>
        /// Contours are required; buildings alone cannot be built.
        /// </summary>
        private bool CanBuild() => dataset != null && dataset.Contours.Count > 0;

        /// <summary>
        /// Returns early while the named controls are still unassigned. The step height is editable
        /// only for the thick-slab style (index 2).
        /// </summary>
        private void StyleChanged(object e, SelectionChangedEventArgs f)
        {
            if (stepBox == null || styleDescriptionLabel == null) return;
            int i = styleCombo != null ? styleCombo.SelectedIndex : 0;
            // ๊น๊ฐ ๋์ด๋ ๋๊บผ์ด ๊ณ์ธต ๋ชจ๋์์๋ง ์ฐ๋ค. ๋๋จธ์ง ๋ชจ๋์์๋ ์๊ฐ์ ์ผ๋ก ์จ๋ค.
            stepBox.IsEnabled = (i == 2);
            switch (i)
            {
                case 1: styleDescriptionLabel.Text = Lang.T("๋ฉ์ฌ ๊ฐฑ๊ฐ ํ์ ์บก์ฒ ๋ถ๋๋ฌ์ด ๊ณก๋ฉด๋ก ์ ์งํ๊ณ ๋ฉ์๋ก๋ง ์กฐ์ ํ๋ค. ์ ๋์ ์๊ฐ ๊ฐ๋ฒผ์ด ๊ฒ์ ์๋๋ค.", "Faceted mesh. Mesh resolution scales with area so edge beads stay smooth; does not multiply node count."); break;
                case 2: styleDescriptionLabel.Text = Lang.T("๊ฐ ์ ๋์ ์ ๊ธฐ๋ณ ๋์ด๋ฅผ ํ ์ฅ์ ๋๊บผ์ด ์ฌ๋๋ก ๋ง๋ ๋ค. 176๋ฑ๊ณ์ ์ ๊ฒ\"์ธ์ธ\" ํํ์ด ์๋๋ผ ๊ฐ๋ผ๋ฆฌ ์๋ก ๋ค๋ฅธ ์ฌ๋ฌผ ๊ฐ๊ฐ์ด ๋๋ค.", "Solid slab with its own elevation; reads as distinct steps, not a smooth closed surface."); break;
                default: styleDescriptionLabel.Text = Lang.T("๋จผ์ ์ผ๋ก ๋ถ๋๋ฌ์ด ๋ฉด์ ์ฝค์ ๋ก ๋ง๋ ๋ค. ๊ฐ ๋ฑ๊ณ์ ์ด ์กด์ฌํ๋ฉด ๊ณก๋ฉด์ด ๊ทธ ๋์ด์์ ๋ถ๋๋ฝ๊ฒ ๋๋ค.", "Closed smooth Coons surface; crosses every elevation contour smoothly."); break;
            }
        }

        /// <summary>
        /// Any index other than 1 or 2, including -1 with no selection, falls back to Smooth.
        /// </summary>
        private TerrainStyle ResolveTerrainStyle()
        {
            switch (styleCombo != null ? styleCombo.SelectedIndex : 0)
            {
                case 1: return TerrainStyle.Mesh;
                case 2: return TerrainStyle.StackedSlabs;
                default: return TerrainStyle.Smooth;
            }
        }

        /// <summary>
        /// Factor from one source unit to meters: 1 m = 1, 1 mm = 0.001, 1 cm = 0.01.
        /// </summary>
        private double ResolveUnitScale()
        {
            switch (unitsCombo.SelectedIndex)
            {
                case 1: return 0.001;
                case 2: return 0.01;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Parses as a whole number and clamps to 1000–200000: "500" gives 1000, blank or invalid
        /// gives 60000, "250000" gives 200000.
        /// </summary>
        private int ResolveTerrainMaxPoints()
        {
            int v = (int)Math.Round(ParseD(maxPointsBox.Text, 60000));
            if (v < 1000) v = 1000;
            if (v > 200000) v = 200000;
            return v;
        }

        // ์ฌ์ฉ์ ์ ๋ ฅ๊ฐ(๋จ์ n๋ด ์ค์)์ ์๋ณธ ๋จ์๋ก ํ์ฐ. mm๊ฐ์ด๋ฉด ์ ๋ ์ด ํ๋ก์ ํธ ๋จ์(mm)๋ก ์ฝ์ด ์ด๊น์ง ์ด๋ค.
        private double ReadMetersInput(System.Windows.Controls.TextBox box, double fallback)
        {
            // Reads the field in mm and converts it to source units. Example: 3000 mm with the mm
            // unit gives 3000 / 1000 / 0.001 = 3000; with m it gives 3. An unreadable or
            // non-positive entry uses the meter fallback, so 3 with cm gives 300.
            double unitScale = ResolveUnitScale();
            if (ProjUnits.TryReadMm(box, out double q) && q > 0)
                return q / 1000.0 / unitScale;
            return fallback / unitScale;
        }
        /// <summary>
        /// Accepts any number style in the invariant culture. Zero, negative or unparsable text
        /// returns dv.
        /// </summary>
        private static double ParseD(string s, double dv)
        {
            double v;
            return double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v : dv;
        }

        /// <summary>
        /// The button stays disabled until OnSiteDone or OnSiteError runs, or until loading extra
        /// buildings fails.
        /// </summary>
        private async void BBuild_Click(object e, RoutedEventArgs f)
        {
            if (dataset == null) return;
            // Disabled before the await so a second click cannot start a parallel build.
            buildButton.IsEnabled = false;

            var belt = ResolveBelt();
            // Computed before the extra buildings are merged, so the filter box depends only on
            // the site contours.
            var b    = BoundsOfCurrent();

            if (buildingFiles.Count > 0)
            {
                SetSiteStatus(Lang.T("๋ฉ๋ฆฌ ์๋ ๊ฑด๋ฌผ ๊ฑธ๋ฌ๋ด๋ ์ค...", "Filtering distant buildings..."));
                int skipped;
                try { skipped = await LoadExtraBuildingsAsync(b, belt); }
                catch (Exception x) { buildButton.IsEnabled = true; SetSiteStatus(Lang.T("์ถ๊ฐ ๊ฑด๋ฌผ ํ์ผ ๋ก๋ ์คํจ: ", "Extra building file load failed: ") + x.Message); return; }

                // Cleared after a successful merge, so a later build does not add the same
                // buildings to the dataset again.
                buildingFiles.Clear();
                contourFileLabel.Text = Lang.T("์ ์ทจ๋ฌ ๋๋ฉด ์ค์ ์ ์ฉ", "Applied after visit");
                if (skipped > 0)
                    SetSiteStatus(string.Format(Lang.T("๋๋ฉด ์ง์ ์ ๋ฒ์ด๋ ๊ฑด๋ฌผ GIS {0}๊ฐ ํ์ผ์ ๊ฑด๋๋ธ๋ค.", "Skipped {0} building GIS files outside site boundary."), skipped));
            }

            var o = new SiteOptions();
            o.FloorHeight         = ReadMetersInput(floorHeightBox, 3);
            o.DefaultHeight       = ReadMetersInput(defaultHeightBox, 9);
            o.MergeIntoOneElement = mergeCheckBox.IsChecked == true;
            o.CreateTerrain       = true;
            o.TerrainPointSpacing = ReadMetersInput(spacingBox, 2);
            o.TerrainMaxPoints    = ResolveTerrainMaxPoints();
            o.Style               = ResolveTerrainStyle();
            o.StepHeight          = ReadMetersInput(stepBox, 5);
            o.UnitScale = ResolveUnitScale();
            // The clip is the raw contour extent, without the Grow margin used when filtering
            // buildings.
            o.Clip                = SiteBounds.FromPoints(dataset.Contours.SelectMany(c => c.Points));

            // All three handler fields must be set before raising, because the handler reads them
            // when the event runs.
            handler.Dataset = dataset;
            handler.Options = o;
            handler.Action  = AutoContourHandler.SiteAction.Build;
            SetSiteStatus(Lang.T("๋ง๋ค๋ ์ค... ์ ์์๋ ์๋ฆฌ๋ง๋ ๊ฑธ๋ฆฐ๋ค. ๋ผ์ฆ์ ์ปค์ ์ค์ง๋ฅผ ๋ง์ง ๋ง๋.", "Building... depends on terrain size/contour count and can take from seconds to several minutes. Do not click Revit until the result appears."));
            // The handler answers through OnSiteDone or OnSiteError.
            QUANOVIO.Shared.SafeEvent.RaiseQueued(siteEvent);
        }

        /// <summary>
        /// Moves onto the window's dispatcher thread so the callback can update controls, then
        /// shows a summary built from the result and the dataset.
        /// </summary>
        private void OnSiteDone(SiteBuildResult r)
        {
            Dispatcher.Invoke(() =>
            {
                buildButton.IsEnabled = true;
                SetSiteStatus(Lang.T("์๋ฃ โ ๋ฌธ์ ๋ฉด๋, ๊ฉ๋?ฌ์ ๋, ๋๊บผ๊ฑด์ค ์ค?๊ฒ์  ์กฐ๋ฏผ ๋ฐฉ๋น์ ์ฒ๋ค.", "Done โ manage documents, mesh/document materials, ์ปต?/line styles."));
                var msg = new System.Text.StringBuilder();
                msg.AppendLine(string.Format(Lang.T("๊ฑด๋ฌผ {0}๊ฐ ์์ฑํ๋ค.", "Created {0} buildings."), r.Created));
                if (r.TerrainPoints > 0) msg.AppendLine(string.Format(Lang.T("โ ์ง์ ์งํ ({0}์ )", "โ Site profile ({0} points)"), r.TerrainPoints));
                if (r.TerrainSlabs  > 0) msg.AppendLine(string.Format(Lang.T("โ ์ง์ ์งํ ({0}์ฅ์ ๊ณ์ธต)", "โ Site profile ({0} slabs)"), r.TerrainSlabs));
                // Extents and the contour elevation range are in source units; multiplying by the
                // unit scale reports them in meters.
                if (dataset != null && dataset.Contours.Count > 0)
                {
                    var cb = SiteBounds.FromPoints(dataset.Contours.SelectMany(c => c.Points));
                    if (cb != null && cb.IsValid)
                    {
                        double u = ResolveUnitScale();
                        msg.AppendLine(string.Format(
                            Lang.T("  ํญ ร ๊น {0:F1} ร {1:F1}, ๋ฑ๊ณ  {2:F2}~{3:F2}",
                                    "  SpanX ร ย {0:F1} ร {1:F1}, contour {2:F2}~{3:F2}"),
                            (cb.MaxX - cb.MinX) * u,
                            (cb.MaxY - cb.MinY) * u,
                            dataset.Contours.Min(c => c.Elevation) * u,
                            dataset.Contours.Max(c => c.Elevation) * u));
                    }
                }
                foreach (var n in r.Notes) msg.AppendLine(n);

                // When the result reports hidden masses, the dialog asks Yes/No. Only Yes raises
                // the event again.
                if (r.MassHiddenInView)
                {
                    msg.AppendLine();
                    msg.AppendLine(Lang.T("โ ์ง์คยท๊ฑด๋ฌผ(ใกత่งยท๊จยท่งยท๊ฒยท๊ฑฌยท๊ฑยท่งยท๊จ)์ ๊ฆยท๊จยท๊ฑฌ ๊ผยท๊ฐฅยท๊กยท๊ธยท๊ฃยทྐ.", "โ Zoning and buildings (Zoning, visualize, theist, Multi-), ฒฏยท๊ฑยท ?../, theist's ๊ฆยท lock and Eรผ para."));
                    msg.Append(Lang.T("๊ผยท๊ธยท๐ยฆยท๊กยท๊ท๋? ใกท๊ฅ ?3D ๊จ๊ณยท๊ธยท๊น?./, theist 3D๊ฑฌยท๊ธยท๊ณผ?.๊ธ? No.", "Multi-task from hit to delay. leading 3D Multi-task, theist 3D Multi-task"));
                    if (QUANOVIO.Shared.Msg.Show(this, msg.ToString(), Lang.T("๊ฑฌยท๊ฑ?", ".-๊ฑ?"),
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                    {
                        // Reuses the Dataset and Options already on the handler; only the Action
                        // changes.
                        handler.Action = AutoContourHandler.SiteAction.ShowMass;
                        QUANOVIO.Shared.SafeEvent.RaiseQueued(siteEvent);
                    }
                }
                else
                    QUANOVIO.Shared.Msg.Show(this, msg.ToString().TrimEnd(), Lang.T("๊ฑฌยท๊ฑ?", ".-๊ฑ?"));
            });
        }

        /// <summary>
        /// Re-enables Build only if the dataset can still be built.
        /// </summary>
        private void OnSiteError(string m)
        {
            Dispatcher.Invoke(() => { SetSiteStatus(Lang.T("โ ", "โ ") + m); buildButton.IsEnabled = CanBuild(); });
        }

        /// <summary>
        /// Closing runs the Closing handler, which saves window options, and then the Closed
        /// handler, which invokes the owner's callback.
        /// </summary>
        private void BClose_Click(object e, RoutedEventArgs f)
        {
            Close();
        }
    }
}
