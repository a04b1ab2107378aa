/*
 * Exports issue groups to a slide deck from inside a Revit external event. Execute calls Run,
 * which resolves each IssueElement to a host or linked Revit element, splits the groups into slide
 * assignments according to Grouping, produces images for each assignment and writes the deck to
 * OutPath, then reports back through OnDone. Images come first from a shared MeshModel scene:
 * three surface angles, plus a plan slice drawn by PlanRenderer. When those fail, CaptureElement
 * and CapturePlan export temporary Revit views as PNG instead. Temporary views are created inside
 * a TransactionGroup that is rolled back at the end, and image files live in a per-run temporary
 * folder that is deleted afterwards. Run reads the properties only when Execute runs, so they must
 * be set before then.
 */
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.Shared;
using App.Failures;
using App.Geometry;
using CheckBoxSelection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Color = System.Windows.Media.Color;

namespace QUANOVIO.IssueRecord.Services.Handlers
{
    /// <summary>
    /// Export settings are held as mutable properties that Run reads when Execute runs.
    /// </summary>
    public class ExportPptHandler : IExternalEventHandler
    {
        private List<IssueGroup> _groups;
        private PptGrouping _grouping;
        /// <summary>
        /// The image, cover and plan options all default to on.
        /// </summary>
        private bool _images = true, _cover = true, _plan = true;
        private string _outPath;
        /// <summary>
        /// Called as (output path, error message or null, warning text or null) once Run finishes
        /// or fails.
        /// </summary>
        private Action<string, string, string> _onDone;

        public List<IssueGroup> Groups
        {
            get => _groups; set => _groups = value;
        }
        public PptGrouping Grouping
        {
            get => _grouping; set => _grouping = value;
        }
        public bool Images
        {
            get => _images; set => _images = value;
        }
        public bool Cover
        {
            get => _cover; set => _cover = value;
        }
        public bool Plan
        {
            get => _plan; set => _plan = value;
        }
        public string OutPath
        {
            get => _outPath; set => _outPath = value;
        }
        public Action<string, string, string> OnDone
        {
            get => _onDone; set => _onDone = value;
        }

        // ---------- Execute ----------
        public void Execute(UIApplication app)
        {
            // Run's exceptions become the error argument instead of escaping the handler, so
            // OnDone is invoked on success and on failure alike. The result holds Run's warning
            // text, which is null when no capture failure was counted.
            string err = null; string result = null;
            try { result = Run(app); }
            catch (Exception ex) { err = ex.Message; }
            try
            {
                // Exceptions thrown by the callback are swallowed, so a failing listener cannot
                // surface through Execute.
                OnDone?.Invoke(OutPath, err, result);
            } catch { }
        }

        /// <summary>
        /// One issue element resolved for export: the Revit element if it was found, the link
        /// transform when it came from a link, and display strings read once up front. Slide
        /// building and the cover tables use these strings and do not query Revit for them again.
        /// </summary>
        private sealed class ExportRow
        {
            public IssueElement Issue;
            public Element RevitElement;            // 호스트는 Document, 링크는 링크문서의 Element
            public Autodesk.Revit.DB.Transform LinkTransform; // 링크면 호스트좌표로 바꾸는 변환
            public string FileName, Category, FamilyType, Label, LevelName;
            /// <summary>
            /// True only for an element found in the active document. Linked or unresolved rows are
            /// false, and this gates the color overrides in the capture views and the scene rebuild
            /// check in EnsureRender3D.
            /// </summary>
            public bool Host
            {
                get => RevitElement != null && LinkTransform == null;
            }
        }

        /// <summary>
        /// Builds all slides and writes the deck. It returns a warning when some image captures
        /// failed, or null otherwise. It throws when there is no active document or no non-null
        /// group, and Execute turns that into the error argument.
        /// </summary>
        private string Run(UIApplication app)
        {
            Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document
                ?? throw new InvalidOperationException(Lang.T("C4olQVzDa3Wg9gFlPUQR3aJoS6ih6PGW", null));

            // A null Groups is treated as empty and null entries are dropped, so the empty check
            // below also covers a list that holds only nulls.
            List<IssueGroup> groups = (Groups ?? new List<IssueGroup>()).Where(g => g != null).ToList();
            if (groups.Count == 0) throw new InvalidOperationException(Lang.T("K73ht1tIUjurC6nAUL5kjNln7KD7zndD", null));

            // The grid locator and label options are built once and reused for every element's
            // grid label.
            var loc = GridLocator.Build(doc, null);
            var labelOpts = new GridFillOptions();
            // An unsaved or unreadable document path leaves self empty. IsHost then never matches,
            // so non-linked issues stay unresolved.
            string self = "";
            try { self = doc.PathName ?? ""; } catch { }

            var infoByGroup = new Dictionary<IssueGroup, List<ExportRow>>();
            var linkCache = new Dictionary<long, Tuple<Autodesk.Revit.DB.Document, Autodesk.Revit.DB.Transform>>(); // 링크인스턴스 → (문서, 변환)
            foreach (var g in groups)
            {
                var list = new List<ExportRow>();
                // A null Elements list counts as an empty group. Each issue yields one row even
                // when its element cannot be found, and the row keeps the issue's stored file,
                // category and type strings.
                foreach (var er in g.Elements ?? new List<IssueElement>())
                {
                    var info = new ExportRow { Issue = er };
                    info.FileName   = er.RevitFileName ?? "";
                    info.Category   = er.Category ?? "";
                    info.FamilyType = er.FamilyType ?? "";
                    try
                    {
                        if (er.IsLinked)
                        {
                            Tuple<Autodesk.Revit.DB.Document, Autodesk.Revit.DB.Transform> link;
                            // Null is cached too when the link instance or its document is
                            // missing. Later issues in the same link then skip the lookup and stay
                            // unresolved.
                            if (!linkCache.TryGetValue(er.LinkInstanceId, out link))
                            {
                                var inst = doc.GetElement(ElementIdHelper.Create(er.LinkInstanceId)) as RevitLinkInstance;
                                Autodesk.Revit.DB.Document ld = inst?.GetLinkDocument();
                                link = ld != null ? new Tuple<Autodesk.Revit.DB.Document, Autodesk.Revit.DB.Transform>(ld, inst.GetTotalTransform()) : null;
                                linkCache[er.LinkInstanceId] = link;
                            }
                            if (link != null)
                            {
                                info.RevitElement = link.Item1.GetElement(ElementIdHelper.Create(er.ElementId));
                                // The transform is kept only when the element was found, so a
                                // missing linked element leaves both fields null and Host false.
                                info.LinkTransform = info.RevitElement != null ? link.Item2 : null;
                            }
                        }
                        else if (IsHost(er, self))
                        {
                            // Issues whose file is neither a link nor the active document get no
                            // element and are exported with their stored strings only.
                            info.RevitElement = doc.GetElement(ElementIdHelper.Create(er.ElementId));
                        }

                        // 라벨/레벨은 찾았을 때만 읽는다(못 찾은 건 조회 자체를 건너뜀)
                        if (info.RevitElement != null && loc.IsValid)
                            info.Label = loc.GetLabel(info.RevitElement, labelOpts, info.LinkTransform) ?? "";
                        if (info.RevitElement != null)
                            info.LevelName = TypeOnlyMatch.LevelName(info.RevitElement) ?? "";
                    }
                    catch { }
                    // Any exception during the lookup leaves the row partly filled instead of
                    // aborting the export. Rows whose element is in an annotation or one of the
                    // listed datum or spatial categories are dropped, while unresolved rows are
                    // kept.
                    if (info.RevitElement == null || !IsHiddenCategory(info.RevitElement)) list.Add(info);
                }
                infoByGroup[g] = list;
            }

            // 슬라이드별 부품 묶음
            // (그룹, 부품들, 전체그룹에서의 순번, 그룹 부품 수) — 부품 분류(그룹 분할) 때만 287/690처럼 표시
            var assignments = new List<Tuple<IssueGroup, List<ExportRow>, int, int>>();
            foreach (var g in groups)
            {
                List<ExportRow> infos = infoByGroup[g];
                // A group whose elements were all dropped gets no slide. A group that had no
                // elements at all still gets one summary slide with an empty list.
                if (infos.Count == 0 && g.Elements != null && g.Elements.Count > 0) continue;
                // Each gives one slide per row with index 1..n of n, so 3 rows become "Name
                // (1/3)", "Name (2/3)" and "Name (3/3)" in MakeSlide. Representative gives one
                // slide with the first resolved row, or else the first row, at index -1.
                // Otherwise, or for an empty list, index 0 selects the full group summary with its
                // table.
                if (Grouping == PptGrouping.Each && infos.Count > 0)
                    for (int i = 0; i < infos.Count; i++)
                        assignments.Add(Tuple.Create(g, new List<ExportRow> { infos[i] }, i + 1, infos.Count));
                else if (Grouping == PptGrouping.Representative && infos.Count > 0)
                    assignments.Add(Tuple.Create(g, new List<ExportRow> { infos.FirstOrDefault(x => x.RevitElement != null) ?? infos[0] }, -1, infos.Count));
                else
                    assignments.Add(Tuple.Create(g, infos, 0, infos.Count));
            }

            // A fresh folder is made per run, unique through a GUID, so repeated exports never
            // share image files. It is removed in the outer finally after the deck is written.
            string tmpRoot = Path.Combine(Path.GetTempPath(), "IssueRecord",
                "hfxlNLYVqQjakuw3wVr7Cu" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpRoot);
            var slides = new List<MiniPptx.Slide>();
            // Counts slides for which Images was requested but no image at all could be produced.
            int failCount = 0;

            // Cover slides are added first so they lead the deck. They read infoByGroup, so they
            // reflect the rows after hidden categories were dropped.
            if (Cover) AddCover(doc, groups, infoByGroup, slides);

            MeshModel r = null;
            // The scene is built only when some image is needed. Any failure leaves r null, which
            // disables the surface gallery and PlanRenderer and leaves only the Revit view
            // captures.
            if (Images || Plan)
                try { r = EnsureRender3D(app, doc, infoByGroup.Values.SelectMany(x => x).ToList()); } catch { r = null; }

            // PlanRenderer reads the grids once in its constructor and caches visibility filters,
            // so one instance serves every slide.
            PlanRenderer p = (r != null && Plan) ? new PlanRenderer(doc, r) : null;

            try
            {
                // The progress window and the transaction group share one name. The group wraps
                // every temporary view that the captures commit, and rolling it back in the
                // finally undoes them.
                using (var wp = ProgressWindow.Create("7u6GyA8PuE5dONpefLkqnG7AqnhSdnwj", true, null, false))
                using (var tg = new TransactionGroup(doc, "7u6GyA8PuE5dONpefLkqnG7AqnhSdnwj"))
                {
                    tg.Start();
                    try
                    {
                        int done = 0;
                        foreach (var asg in assignments)
                        {
                            // A false return from WaitWhilePaused ends the loop early, and the
                            // slides built so far are still written below.
                            if (wp != null && !wp.WaitWhilePaused()) break;

                            done++;
                            // Progress is reported as done-1 of the total before this slide's work
                            // starts.
                            wp?.ReportProgress(Lang.T(asg.Item1.Name + "qwfqLbJPzyTHDjgylJQlstSdfE8OlFp7", null),
                                done - 1, assignments.Count, null);

                            string galleryImg = null, planImg = null;
                            List<string> galleryList = null;
                            // 격리·색칠된 요소 집합 — 갤러리 여러 각도와 평면 이미지가 같은 집합을 공유
                            var pickRfa = r != null ? PickRfa(r, asg.Item2) : new HashSet<int>();
                            Color color = ColorOf(asg.Item1.ColorHex);

                            // The surface gallery is tried only when the scene matched at least
                            // one part. Otherwise CaptureElement builds a single image from a
                            // temporary 3D view.
                            if (Images)
                            {
                                if (pickRfa.Count > 0)
                                {
                                    galleryList = new List<string>();
                                    foreach (double ele in new[] { 1.0, 0.5, 0.0 })   // 등각 / 중간 / 평면 순
                                    {
                                        string one = null;
                                        // Each angle is attempted separately and a failure stores
                                        // null, so the list always has three slots in the order of
                                        // the captions below. The elevation appears in the file
                                        // name as 100, 50 or 0.
                                        try { one = SurfaceRenderer.RenderSurfaceToFile(r, pickRfa, color, ele, Path.Combine(tmpRoot, done.ToString() + "KdwQmPNKYpxihKmlGwJkFHFI4d0laH" + (int)(ele * 100) + "UobSIvwJiPfq71Hp6TMaG08TUAUREln")); }
                                        catch { }
                                        galleryList.Add(one);
                                    }
                                    // The middle angle is preferred as the main image, then the
                                    // isometric, then the plan angle.
                                    galleryImg = galleryList[1] ?? galleryList[0] ?? galleryList[2];
                                }
                                if (galleryImg == null)   // 격리 실패·임시뷰 폴백 등 단일 이미지
                                {
                                    // Each capture gets its own folder under tmpRoot named with
                                    // the slide counter. This matters because the capture methods
                                    // return the newest PNG found in their folder.
                                    try { galleryImg = CaptureElement(doc, asg.Item1, asg.Item2, Path.Combine(tmpRoot, done.ToString() + "RxhIAsvWHZj31ezjk45uveqYFU")); } catch { }
                                }
                                // A failure is counted only when both the surface gallery and the
                                // 3D view capture produced nothing.
                                if (galleryImg == null) failCount++;
                            }
                            if (Plan)
                            {
                                wp?.ReportProgress(Lang.T(asg.Item1.Name + "z4r6EFZ0SzuhbEYL9B2OvxsQGSCZOd0p", null),
                                    done - 1, assignments.Count, null);
                                // 1) 평면도: 3D 곡면 렌더에서 슬라이스 격리·색칠
                                if (pickRfa.Count > 0 && p != null)
                                {
                                    try { planImg = p.RenderPlanImage(pickRfa, asg.Item2, color, Path.Combine(tmpRoot, done.ToString() + "h1TFyJEwCYzTZXtQyUAIQN2Gjn54xK")); }
                                    catch { planImg = null; }
                                }
                                // 2) 폴백: 임시 평면뷰(평행투영)
                                if (planImg == null)
                                {
                                    try { planImg = CapturePlan(doc, asg.Item1, asg.Item2, Path.Combine(tmpRoot, done.ToString() + "EZrOCsAH2ODiuMxvXGpfvpFzJYCB")); }
                                    catch { }
                                }
                            }

                            // A plan image, when present, becomes the slide's main image.
                            // Otherwise the gallery or 3D capture is used, and the image is null
                            // when none exists.
                            var sl = MakeSlide(asg.Item1, asg.Item2, asg.Item3, asg.Item4, planImg ?? galleryImg);
                            if (Cover) { sl.TableRows = null; sl.TableHeader = null; }   // 표지로 표 내역 슬라이드 대체: Cover 때 표 없는 순수 이미지 슬라이드
                            // When the plan image is the main picture, the gallery image is kept
                            // in PlanImagePath. Without a plan image this field stays null,
                            // because the gallery image is already the main image.
                            sl.PlanImagePath = planImg != null ? galleryImg : null;
                            // The gallery is attached when at least one of the three angles
                            // rendered. Null entries stay in place so each image keeps its caption
                            // position.
                            if (galleryList != null && galleryList.Any(x => x != null))
                            {
                                sl.Gallery = galleryList;
                                sl.GalleryCaptions = new List<string> { Lang.T("oINWH5SPPJwNxrATNLEhPNcx9GDrCXc", "Isometric View"), Lang.T("WYtN9AOaRuq4c6oKj1OdkBmQmdJ7C8k", "Mid-height View"), Lang.T("LBceL5h9V0k4oIcBgSYlCbLfy12xRz8", "Plan View") };
                                sl.GalleryTitle = sl.Title + " — Conditions Gallery";
                            }
                            slides.Add(sl);
                        }
                    }
                    finally { try { TxCheck.RollBackIfOpen(tg); } catch { } }
                }

                // The deck is written after the transaction group is rolled back and before the
                // temporary folder is deleted, so the image files still exist when Write runs.
                MiniPptx.LogoPath = ImageLoader.SymbolPath;
                MiniPptx.Write(slides, OutPath);
            }
            finally { try { Directory.Delete(tmpRoot, true); } catch { } }

            // The warning includes the failure count, so 2 failures give a message containing 2.
            // Null means no failure was counted.
            return failCount > 0 ? Lang.T($"3eHlZpjgbYP8btKQFDdKRLIfw9FNdhL5{failCount}", $"{failCount} image capture(s) failed — placeholder used") : null;
        }

        /// <summary>
        /// Returns the scene to render from: the open window's current scene when a window exists,
        /// otherwise a newly built one.
        /// </summary>
        private static MeshModel EnsureRender3D(UIApplication uiapp, Autodesk.Revit.DB.Document doc, List<ExportRow> elements)
        {
            bool hasWin = SceneManager.Window != null;
            MeshModel cur = hasWin ? SceneManager.CurrentScene : null;
            if (cur == null) cur = SceneManager.BuildScene(uiapp, doc, false, false);
            // With a window open, its scene is returned as is, even if some elements are missing
            // from it.
            if (cur == null || hasWin) return cur;
            // If any host row cannot be found in the built scene, the scene is rebuilt with the
            // first flag set, and a null rebuild keeps the first scene. Linked and unresolved rows
            // never trigger the rebuild.
            if (elements.Any(x => x.Host && PickRfa(cur, new List<ExportRow> { x }).Count == 0))
                cur = SceneManager.BuildScene(uiapp, doc, true, false) ?? cur;
            return cur;
        }

        // ---------- 격리 ----------
        /// <summary>그룹 요소가 렌더 맵의 RFA 집합 중 어디에 들었는지.</summary>
        private static HashSet<int> PickRfa(MeshModel r, List<ExportRow> infos)
        {
            var result = new HashSet<int>();
            // A null scene yields an empty set, which callers treat as no match.
            if (r == null) return result;

            // The lookup from "PartIndex|FirstKey" to the bounds index is built on first use and
            // stored in r.Tag, so later calls on the same scene reuse it. A non-null Tag is
            // assumed to be this dictionary.
            if (r.Tag == null)
            {
                var map = new Dictionary<string, int>();
                for (int i = 0; i < r.Bounds.Count; i++)
                    map[r.Bounds[i].PartIndex.ToString() + "|" + r.Bounds[i].FirstKey.ToString()] = i;
                r.Tag = map;
            }
            Dictionary<string, int> lut = (Dictionary<string, int>)r.Tag;
            foreach (ExportRow info in infos)
            {
                IssueElement issue = info.Issue;
                var cands = new List<int>();
                // For a non-linked issue, the candidates are every source flagged IsHidden. For a
                // linked issue, they are the sources not flagged IsHidden whose Timestamp equals
                // the issue's LinkInstanceId.
                for (int i = 0; i < r.Sources.Count; i++)
                {
                    PartInfo source = r.Sources[i];
                    if (!issue.IsLinked)
                    {
                        if (source.IsHidden) cands.Add(i);
                    }
                    else if (!source.IsHidden && source.Timestamp == issue.LinkInstanceId) cands.Add(i);
                }
                // Sources whose Code matches the issue's file are tried first. OrderBy is stable,
                // so the remaining sources keep their order.
                cands = cands.OrderBy(i => MatchesSourceFile(r.Sources[i], issue) ? 0 : 1).ToList();
                // Only the first candidate with a key hit is taken, so each row adds at most one
                // bounds index. For example, candidates [3, 0] with ElementId 5012 check "3|5012"
                // and then "0|5012".
                foreach (int i in cands)
                {
                    int index;
                    if (lut.TryGetValue(i.ToString() + "|" + issue.ElementId.ToString(), out index))
                    { result.Add(index); break; }
                }
            }
            return result;
        }

        /// <summary>
        /// True when Code equals the issue's full path, or else when Code's file name equals the
        /// issue's file name, both ignoring case. Errors from GetFileName count as no match.
        /// </summary>
        private static bool MatchesSourceFile(PartInfo source, IssueElement issue)
        {
            if (!string.IsNullOrEmpty(source.Code) && !string.IsNullOrEmpty(issue.RevitFilePath)
                && string.Equals(source.Code, issue.RevitFilePath, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                return !string.IsNullOrEmpty(source.Code)
                    && string.Equals(Path.GetFileName(source.Code), issue.RevitFileName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Parses a color string. Blank input uses the default hex, and a parse failure returns RGB
        /// 229, 57, 53, which is that same default written in decimal.
        /// </summary>
        private static Color ColorOf(string hex)
        {
            try
            {
                return (Color)System.Windows.Media.ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? "#E53935" : hex);
            }
            catch
            {
                return Color.FromRgb(229, 57, 53);
            }
        }

        /// <summary>
        /// True for annotation categories and for the listed built-in categories. An element
        /// without a category, or whose category cannot be read, counts as not hidden and is kept.
        /// </summary>
        private static bool IsHiddenCategory(Element element)
        {
            try
            {
                Category category = element.Category;
                if (category == null) return false;
                if (category.CategoryType == CategoryType.Annotation) return true;
                // The category id value is cast to BuiltInCategory; ids of other categories simply
                // match none of the listed values.
                var bic = (BuiltInCategory)ElementIdHelper.GetValue(category.Id);
                return bic == BuiltInCategory.OST_Rooms || bic == BuiltInCategory.OST_Areas || bic == BuiltInCategory.OST_MEPSpaces
                    || bic == BuiltInCategory.OST_Grids || bic == BuiltInCategory.OST_Levels || bic == BuiltInCategory.OST_VolumeOfInterest
                    || bic == BuiltInCategory.OST_RoomSeparationLines || bic == BuiltInCategory.OST_AreaSchemeLines;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches by full path first, then by file name alone against the active document's file
        /// name. An empty host path matches nothing.
        /// </summary>
        private static bool IsHost(IssueElement issue, string hostPath)
        {
            if (!string.IsNullOrEmpty(issue.RevitFilePath) && string.Equals(issue.RevitFilePath, hostPath, StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrEmpty(hostPath)
                && string.Equals(issue.RevitFileName, Path.GetFileName(hostPath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a content slide whose layout depends on index: 0 is the group summary with an
        /// element table, a negative index is a representative slide, and a positive index is one
        /// element out of total.
        /// </summary>
        private static MiniPptx.Slide MakeSlide(IssueGroup group, List<ExportRow> rows, int index, int total, string imagePath)
        {
            var slide = new MiniPptx.Slide
            {
                ImagePath = imagePath,
                Corner = Lang.T("Exported: ", "Exported: ") + DateTime.Now.ToString("yyyy-MM-dd")
            };
            // A CreatedAt of DateTime.MinValue counts as unknown and prints as empty.
            string created = group.CreatedAt > DateTime.MinValue ? group.CreatedAt.ToString("yyyy-MM-dd") : "";
            string name = string.IsNullOrWhiteSpace(group.Name) ? "Group" : group.Name;
            // Null values become empty strings, so every info row has a value.
            Action<string, string> addInfo = (key, value) => slide.Info.Add(new KeyValuePair<string, string>(key, value ?? ""));

            if (index == 0)
            {
                slide.Title = name;
                addInfo(Lang.T("Group", "Group"), name);
                addInfo(Lang.T("Note", "Note"), group.Note);
                addInfo(Lang.T("Created", "Created"), created);
                addInfo(Lang.T("Elements", "Elements"), rows.Count.ToString());
                // The lists are capped through JoinDistinct at 4 files, 6 levels, 6 grid labels
                // and 4 categories, with "+n" for the rest.
                addInfo(Lang.T("File", "File"), JoinDistinct(rows.Select(x => x.FileName), 4));
                addInfo(Lang.T("Level", "Level"), JoinDistinct(rows.Select(x => x.LevelName), 6));
                addInfo(Lang.T("Grid", "Grid"), JoinDistinct(rows.Select(x => x.Label), 6));
                addInfo(Lang.T("Category", "Category"), JoinDistinct(rows.Select(x => x.Category), 4));
                // The table is built only for a non-empty row list, and Run clears it again when a
                // cover was generated.
                if (rows.Count > 0)
                {
                    slide.TableTitle = name + Lang.T(" — Elements", " — Elements");
                    slide.TableHeader = new List<string>
                    {
                        "No.", Lang.T("File", "File"), Lang.T("Level", "Level"), Lang.T("Grid", "Grid"),
                        Lang.T("Category", "Category"), Lang.T("Family/Type", "Family/Type"), "ElementId"
                    };
                    slide.TableRows = new List<string[]>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        ExportRow row = rows[i];
                        // The No. column is 1-based within this group.
                        slide.TableRows.Add(new[] { (i + 1).ToString(), row.FileName, row.LevelName ?? "", row.Label ?? "", row.Category, row.FamilyType, row.Issue.ElementId.ToString() });
                    }
                }
                return slide;
            }

            ExportRow first = rows.Count > 0 ? rows[0] : null;
            bool representative = index < 0;
            // The "index/total" suffix appears only on per-element slides of groups with more than
            // one row; index 2 of 5 gives "Name (2/5)".
            slide.Title = !representative && total > 1 ? name + " (" + index.ToString() + "/" + total.ToString() + ")" : name;
            addInfo(Lang.T("Group", "Group"), name);
            addInfo(Lang.T("Note", "Note"), group.Note);
            addInfo(Lang.T("Created", "Created"), created);
            // Representative slides state how many rows they stand for, but only when there is
            // more than one.
            if (representative && total > 1)
                addInfo(Lang.T("Elements", "Elements"), Lang.T($"{total} (representative)", $"Representative of {total}"));
            if (first != null)
            {
                addInfo(Lang.T("File", "File"), first.FileName);
                addInfo(Lang.T("Level", "Level"), first.LevelName);
                addInfo(Lang.T("Grid", "Grid"), first.Label);
                addInfo(Lang.T("Category", "Category"), first.Category);
                addInfo(Lang.T("Family/Type", "Family/Type"), first.FamilyType);
                addInfo("ElementId", first.Issue.ElementId.ToString());
            }
            return slide;
        }

        /// <summary>
        /// Adds a title slide, a table of groups, and a table of all rows listed under per-group
        /// header rows. The last table is added only when at least one row exists.
        /// </summary>
        private static void AddCover(Autodesk.Revit.DB.Document doc, List<IssueGroup> groups, Dictionary<IssueGroup, List<ExportRow>> infoByGroup, List<MiniPptx.Slide> slides)
        {
            string title = "";
            // Falls back to doc.Title when the path is empty or cannot be read.
            try { title = Path.GetFileNameWithoutExtension(doc.PathName); } catch { }
            if (string.IsNullOrWhiteSpace(title)) title = doc.Title;

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The total counts exported rows, after hidden categories were removed, not the raw
            // number of issues.
            int total = groups.Sum(g => infoByGroup[g].Count);
            slides.Add(new MiniPptx.Slide
            {
                Cover = true,
                Title = title + Lang.T(" Issue Report", " Issue Report"),
                Lines = new List<string>
                {
                    Lang.T("Exported: ", "Date: ") + today,
                    Lang.T($"Groups {groups.Count} · Elements {total}", $"{groups.Count} groups · {total} elements")
                }
            });

            var groupRows = new List<string[]>();
            // Every group gets a row here, even a group with no exported rows. Levels and
            // categories are capped at 3 each.
            for (int i = 0; i < groups.Count; i++)
            {
                IssueGroup group = groups[i];
                List<ExportRow> rows = infoByGroup[group];
                groupRows.Add(new[]
                {
                    (i + 1).ToString(),
                    group.Name ?? "",
                    JoinDistinct(rows.Select(x => x.LevelName), 3),
                    JoinDistinct(rows.Select(x => x.Category), 3),
                    rows.Count.ToString(),
                    group.CreatedAt > DateTime.MinValue ? group.CreatedAt.ToString("yyyy-MM-dd") : ""
                });
            }
            slides.Add(new MiniPptx.Slide
            {
                TableOnly = true,
                Title = Lang.T("Issue Groups", "Issue Groups"),
                Corner = Lang.T("Exported: ", "Exported: ") + today,
                TableHeader = new List<string>
                {
                    "No.", Lang.T("Group", "Group"), Lang.T("Level", "Level"), Lang.T("Category", "Category"),
                    Lang.T("Elements", "Elements"), Lang.T("Created", "Created")
                },
                TableRows = groupRows
            });

            // elementRows mixes two-cell group header rows with seven-cell element rows.
            // groupRowIndices records the header positions and is passed as TableGroupRows.
            var elementRows = new List<string[]>();
            var groupRowIndices = new HashSet<int>();
            for (int i = 0; i < groups.Count; i++)
            {
                IssueGroup group = groups[i];
                List<ExportRow> rows = infoByGroup[group];
                // Groups with no rows get neither a header nor element rows in this table.
                if (rows.Count == 0) continue;
                groupRowIndices.Add(elementRows.Count);
                elementRows.Add(new[]
                {
                    (i + 1).ToString(),
                    group.Name + " " + Lang.T($"Elements {rows.Count}", $"{rows.Count} elements")
                });
                for (int j = 0; j < rows.Count; j++)
                {
                    ExportRow row = rows[j];
                    // Element numbers combine group and row, so "2-3" is the third row of the
                    // second group.
                    elementRows.Add(new[]
                    {
                        (i + 1).ToString() + "-" + (j + 1).ToString(),
                        TypeLabel(row),
                        row.Category ?? "",
                        row.LevelName ?? "",
                        row.Label ?? "",
                        row.Issue != null ? row.Issue.ElementId.ToString() : "",
                        row.FileName ?? ""
                    });
                }
            }
            // The element table is omitted when no group has any row.
            if (elementRows.Count > 0)
            {
                slides.Add(new MiniPptx.Slide
                {
                    TableOnly = true,
                    Title = Lang.T("Issue Elements", "Issue Elements"),
                    Corner = Lang.T("Exported: ", "Exported: ") + today,
                    TableHeader = new List<string>
                    {
                        "No.", Lang.T("Family/Type", "Family/Type"), Lang.T("Category", "Category"), Lang.T("Level", "Level"),
                        Lang.T("Grid", "Grid"), "ElementId", Lang.T("File", "File")
                    },
                    TableRows = elementRows,
                    TableGroupRows = groupRowIndices
                });
            }
        }

        /// <summary>
        /// Takes the text after the last " : " in FamilyType, so "Basic Wall : Generic 200" gives
        /// "Generic 200". An empty result falls back to Category.
        /// </summary>
        private static string TypeLabel(ExportRow row)
        {
            string type = row.FamilyType ?? "";
            int cut = type.LastIndexOf(" : ", StringComparison.Ordinal);
            if (cut >= 0) type = type.Substring(cut + 3);
            type = type.Trim();
            if (type.Length > 0) return type;
            return row.Category ?? "";
        }

        /// <summary>
        /// Drops blank values, removes duplicates ignoring case while keeping the first spelling,
        /// and joins at most max values. For example, [A, a, B, C, D] with max 3 gives "A, B, C
        /// +1".
        /// </summary>
        private static string JoinDistinct(IEnumerable<string> values, int max)
        {
            List<string> list = values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0) return "";
            if (list.Count > max)
            {
                int rest = list.Count - max;
                return string.Join(", ", list.Take(max)) + Lang.T($" +{rest}", $" +{rest}");
            }
            return string.Join(", ", list);
        }

        // ---------- 렌더 ----------
        private static string CapturePlan(Autodesk.Revit.DB.Document doc, IssueGroup group, List<ExportRow> rows, string folder)
        {
            // Fallback plan image: duplicates a plan view of the group's main level, crops it,
            // highlights host elements, frames the group and exports a PNG. Returns null when no
            // element is found, no level or plan view fits, or duplication fails.
            List<ExportRow> found = rows.Where(x => x.RevitElement != null).ToList();
            if (found.Count == 0) return null;

            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // The most frequent level name among the found rows picks the level.
            string targetName = found.Select(x => x.LevelName).Where(x => !string.IsNullOrEmpty(x))
                .GroupBy(x => x).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
            Level matchedLevel = levels.FirstOrDefault(l => string.Equals(l.Name, targetName, StringComparison.OrdinalIgnoreCase));

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            double targetElevation = double.MaxValue;
            // Extents are taken in host coordinates, with linked boxes mapped through
            // LinkTransform. The lowest corner Z is kept for the level fallback.
            foreach (ExportRow row in found)
            {
                BoundingBoxXYZ box = null;
                try { box = row.RevitElement.get_BoundingBox(null); } catch { }
                if (box == null) continue;
                foreach (XYZ corner in Corners(box))
                {
                    XYZ pt = row.LinkTransform != null ? row.LinkTransform.OfPoint(corner) : corner;
                    minX = Math.Min(minX, pt.X);
                    minY = Math.Min(minY, pt.Y);
                    maxX = Math.Max(maxX, pt.X);
                    maxY = Math.Max(maxY, pt.Y);
                    targetElevation = Math.Min(targetElevation, pt.Z);
                }
            }
            // A value still at MaxValue means no found element had a bounding box.
            if (minX == double.MaxValue) return null;

            // Without a name match, the level whose ProjectElevation is closest to the lowest
            // corner is used.
            if (matchedLevel == null && levels.Count > 0)
                matchedLevel = levels.OrderBy(l => Math.Abs(l.ProjectElevation - targetElevation)).First();
            if (matchedLevel == null) return null;

            // Engineering plans are preferred over floor plans on that level, and templates are
            // excluded.
            ViewPlan source = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == matchedLevel.Id
                    && (v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.FloorPlan))
                .OrderBy(v => v.ViewType != ViewType.EngineeringPlan ? 1 : 0)
                .FirstOrDefault();
            if (source == null) return null;

            ViewPlan plan;
            using (var tx = new Transaction(doc, "Issue Plan Capture"))
            {
                tx.Start();
                // Working on a duplicate leaves the source view untouched. The duplicate itself is
                // undone when Run rolls back its transaction group.
                plan = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as ViewPlan;
                if (plan == null)
                {
                    TxCheck.RollBackIfOpen(tx);
                    return null;
                }
                try { plan.ViewTemplateId = ElementId.InvalidElementId; } catch { }

                double gridMinX = double.MaxValue, gridMinY = double.MaxValue;
                double gridMaxX = double.MinValue, gridMaxY = double.MinValue;
                // Grid endpoints give an extent that is merged with the elements' extent, so the
                // crop shows the whole grid and the group.
                foreach (Grid grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    try
                    {
                        Curve curve = grid.Curve;
                        foreach (XYZ end in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                        {
                            gridMinX = Math.Min(gridMinX, end.X);
                            gridMinY = Math.Min(gridMinY, end.Y);
                            gridMaxX = Math.Max(gridMaxX, end.X);
                            gridMaxY = Math.Max(gridMaxY, end.Y);
                        }
                    }
                    catch { }
                }
                // Cropping happens only when the grids span a positive range in both X and Y;
                // otherwise the duplicate keeps its own crop.
                if (gridMinX < gridMaxX && gridMinY < gridMaxY)
                {
                    gridMinX = Math.Min(gridMinX, minX);
                    gridMinY = Math.Min(gridMinY, minY);
                    gridMaxX = Math.Max(gridMaxX, maxX);
                    gridMaxY = Math.Max(gridMaxY, maxY);
                    // The margin is 6% of the larger side, so a 200 by 120 extent gives 12 on each
                    // side.
                    double margin = 0.06 * Math.Max(gridMaxX - gridMinX, gridMaxY - gridMinY);
                    try
                    {
                        BoundingBoxXYZ crop = plan.CropBox;
                        // CropBox coordinates are in the view's own frame. The model-space corners
                        // are therefore mapped through the inverse transform and re-sorted into
                        // min and max, while the crop keeps its original Z range.
                        Autodesk.Revit.DB.Transform inverse = crop.Transform.Inverse;
                        XYZ low = inverse.OfPoint(new XYZ(gridMinX - margin, gridMinY - margin, 0));
                        XYZ high = inverse.OfPoint(new XYZ(gridMaxX + margin, gridMaxY + margin, 0));
                        crop.Min = new XYZ(Math.Min(low.X, high.X), Math.Min(low.Y, high.Y), crop.Min.Z);
                        crop.Max = new XYZ(Math.Max(low.X, high.X), Math.Max(low.Y, high.Y), crop.Max.Z);
                        plan.CropBox = crop;
                        plan.CropBoxActive = true;
                        plan.CropBoxVisible = false;
                    }
                    catch { }
                }

                OverrideGraphicSettings highlight = OverrideColorHandler.BuildOverrideSettings(doc, group.ColorHex);
                // Only host rows are overridden, because a linked element's id belongs to the link
                // document.
                foreach (ExportRow row in found.Where(x => x.Host))
                {
                    try { plan.SetElementOverrides(row.RevitElement.Id, highlight); } catch { }
                }

                // Frame padding is 15% of the larger extent side, never below 4.92, so a 40 by 10
                // extent gives 6.
                double pad = Math.Max(4.921259842519685, 0.15 * Math.Max(maxX - minX, maxY - minY));
                var frame = new OverrideGraphicSettings();
                frame.SetProjectionLineColor(new Autodesk.Revit.DB.Color(229, 57, 53));
                frame.SetProjectionLineWeight(10);
                // Candidate Z values are tried in order until four detail lines can be created.
                // The first success breaks out, and if all of them fail the plan has no frame.
                foreach (double z in new[] { plan.Origin.Z, matchedLevel.ProjectElevation, matchedLevel.Elevation, 0.0 })
                {
                    try
                    {
                        XYZ[] pts =
                        {
                            new XYZ(minX - pad, minY - pad, z),
                            new XYZ(maxX + pad, minY - pad, z),
                            new XYZ(maxX + pad, maxY + pad, z),
                            new XYZ(minX - pad, maxY + pad, z)
                        };
                        var ids = new List<ElementId>();
                        // Each side joins corner i to corner (i+1)%4, which closes the rectangle
                        // back at the first corner.
                        for (int i = 0; i < 4; i++)
                            ids.Add(doc.Create.NewDetailCurve(plan, Line.CreateBound(pts[i], pts[(i + 1) % 4])).Id);
                        foreach (ElementId id in ids)
                            plan.SetElementOverrides(id, frame);
                        break;
                    }
                    catch { }
                }
                // The view is regenerated and committed before export so the image includes the
                // crop, overrides and frame.
                doc.Regenerate();
                TxCheck.CommitOrThrow(tx);
            }

            Directory.CreateDirectory(folder);
            // Only this view is exported, fitted to 1600 pixels horizontally, as PNG.
            var options = new ImageExportOptions
            {
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 1600,
                FitDirection = FitDirectionType.Horizontal,
                FilePath = Path.Combine(folder, "plan"),
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ExportRange = ExportRange.SetOfViews
            };
            options.SetViewsAndSheets(new List<ElementId> { plan.Id });
            doc.ExportImage(options);
            // The newest PNG in the folder is this export, because the folder belongs to this
            // slide alone.
            return Directory.GetFiles(folder, "*.png").OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
        }

        private static string CaptureElement(Autodesk.Revit.DB.Document doc, IssueGroup group, List<ExportRow> rows, string folder)
        {
            // Fallback single image: an isometric 3D view with a section box around the group and
            // host elements highlighted, exported as PNG. Returns null when no element or bounding
            // box is found or no 3D view type exists.
            List<ExportRow> found = rows.Where(x => x.RevitElement != null).ToList();
            if (found.Count == 0) return null;

            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (ExportRow row in found)
            {
                BoundingBoxXYZ box = null;
                try { box = row.RevitElement.get_BoundingBox(null); } catch { }
                if (box == null) continue;
                foreach (XYZ corner in Corners(box))
                {
                    XYZ pt = row.LinkTransform != null ? row.LinkTransform.OfPoint(corner) : corner;
                    minX = Math.Min(minX, pt.X);
                    minY = Math.Min(minY, pt.Y);
                    minZ = Math.Min(minZ, pt.Z);
                    maxX = Math.Max(maxX, pt.X);
                    maxY = Math.Max(maxY, pt.Y);
                    maxZ = Math.Max(maxZ, pt.Z);
                    any = true;
                }
            }
            if (!any) return null;

            // Padding is 30% of the largest extent on any axis, never below 3.28, so a 20 by 5 by
            // 10 extent gives 6.
            double pad = Math.Max(3.2808398950131235, 0.3 * Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)));
            View3D view;
            using (var tx = new Transaction(doc, "Issue View Capture"))
            {
                tx.Start();
                // The first 3D view family type in the document is used.
                ViewFamilyType family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (family == null)
                {
                    TxCheck.RollBackIfOpen(tx);
                    return null;
                }
                view = View3D.CreateIsometric(doc, family.Id);
                // A random 8-character suffix gives the view a distinct name; if the rename fails,
                // the default name is kept.
                try { view.Name = "IssueCapture_" + Guid.NewGuid().ToString("N").Substring(0, 8); } catch { }
                view.SetSectionBox(new BoundingBoxXYZ
                {
                    Min = new XYZ(minX - pad, minY - pad, minZ - pad),
                    Max = new XYZ(maxX + pad, maxY + pad, maxZ + pad)
                });
                view.IsSectionBoxActive = true;
                try { view.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }
                try { view.DetailLevel = ViewDetailLevel.Fine; } catch { }

                OverrideGraphicSettings highlight = OverrideColorHandler.BuildOverrideSettings(doc, group.ColorHex);
                // As in CapturePlan, only host rows get the group color.
                foreach (ExportRow row in found.Where(x => x.Host))
                {
                    try { view.SetElementOverrides(row.RevitElement.Id, highlight); } catch { }
                }
                doc.Regenerate();
                TxCheck.CommitOrThrow(tx);
            }

            Directory.CreateDirectory(folder);
            var options = new ImageExportOptions
            {
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 1600,
                FitDirection = FitDirectionType.Horizontal,
                FilePath = Path.Combine(folder, "view"),
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ExportRange = ExportRange.SetOfViews
            };
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            doc.ExportImage(options);
            // The newest PNG in this slide's own folder is the view just exported.
            return Directory.GetFiles(folder, "*.png").OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
        }

        /// <summary>
        /// Yields the eight corners of the box in model coordinates. Bits 1, 2 and 4 of i select
        /// Max over Min for X, Y and Z, so i = 5 gives (Max.X, Min.Y, Max.Z). A null Transform
        /// counts as identity.
        /// </summary>
        private static IEnumerable<XYZ> Corners(BoundingBoxXYZ box)
        {
            Autodesk.Revit.DB.Transform transform = box.Transform ?? Autodesk.Revit.DB.Transform.Identity;
            for (int i = 0; i < 8; i++)
            {
                yield return transform.OfPoint(new XYZ(
                    (i & 1) == 0 ? box.Min.X : box.Max.X,
                    (i & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (i & 4) == 0 ? box.Min.Z : box.Max.Z));
            }
        }

        /// <summary>
        /// Returns the same name used for the progress window and the transaction group in Run.
        /// </summary>
        public string GetName()
        {
            return "7u6GyA8PuE5dONpefLkqnG7AqnhSdnwj";
        }

        /// <summary>
        /// Draws plan slices from the shared scene. It keeps grid lines in scene coordinates, finds
        /// the level and cut range for each slide, and builds per-view visibility filters that drop
        /// parts the Revit plan would not show.
        /// </summary>
        private sealed class PlanRenderer
        {
            private readonly Autodesk.Revit.DB.Document _doc;
            private readonly MeshModel _scene;
            private List<LinkedDocRef> _links;
            /// <summary>
            /// The grid lists are filled once in the constructor and shared by every render.
            /// </summary>
            private readonly List<SurfaceRenderer.LabeledSegment> _segments = new List<SurfaceRenderer.LabeledSegment>();
            private readonly List<double> _verticalGridX = new List<double>();
            private readonly List<double> _horizontalGridY = new List<double>();
            /// <summary>
            /// Visibility filters are cached by plan UniqueId.
            /// </summary>
            private readonly Dictionary<string, Func<int, bool>> _filters = new Dictionary<string, Func<int, bool>>();

            public PlanRenderer(Autodesk.Revit.DB.Document doc, MeshModel scene)
            {
                _doc = doc;
                _scene = scene;
                // Only straight grids are kept. Their coordinates are shifted by the scene origin
                // so they share the scene's frame.
                foreach (Grid grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    try
                    {
                        Line line = grid.Curve as Line;
                        if (line == null) continue;
                        XYZ start = line.GetEndPoint(0);
                        XYZ end = line.GetEndPoint(1);
                        _segments.Add(new SurfaceRenderer.LabeledSegment
                        {
                            Label = grid.Name,
                            StartX = start.X - scene.OriginX,
                            StartY = start.Y - scene.OriginY,
                            EndX = end.X - scene.OriginX,
                            EndY = end.Y - scene.OriginY
                        });
                        double dx = Math.Abs(end.X - start.X);
                        double dy = Math.Abs(end.Y - start.Y);
                        // A grid counts as vertical when its X change is under 5% of its Y change,
                        // and as horizontal in the reverse case. For example, (10, 0) to (10.3,
                        // 40) is vertical at X 10.15 minus OriginX. Slanted grids are drawn but
                        // not used for sizing the window.
                        if (dx < dy * 0.05)
                            _verticalGridX.Add((start.X + end.X) / 2 - scene.OriginX);
                        else if (dy < dx * 0.05)
                            _horizontalGridY.Add((start.Y + end.Y) / 2 - scene.OriginY);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Renders the plan slice for the selected parts and returns the file path, or null
            /// when none of the parts has bounds.
            /// </summary>
            public string RenderPlanImage(HashSet<int> parts, List<ExportRow> rows, Color color, string path)
            {
                MeshModel scene = _scene;
                double minX = double.MaxValue, minY = double.MaxValue, minElevation = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (int index in parts)
                {
                    PartBounds bounds = scene.Bounds[index];
                    // Bounds with MaxX below MinX are empty and are skipped.
                    if (bounds.MaxX < bounds.MinX) continue;
                    minX = Math.Min(minX, bounds.MinX);
                    minY = Math.Min(minY, bounds.MinY);
                    minElevation = Math.Min(minElevation, bounds.MinZ);
                    maxX = Math.Max(maxX, bounds.MaxX);
                    maxY = Math.Max(maxY, bounds.MaxY);
                }
                if (minX == double.MaxValue) return null;

                // The most frequent level name among the rows selects the elevation from
                // scene.Statistics.
                string levelName = rows.Select(x => x.LevelName).Where(x => !string.IsNullOrEmpty(x))
                    .GroupBy(x => x).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
                List<KeyValuePair<string, double>> levels = scene.Statistics;
                double elevation = double.NaN;
                foreach (KeyValuePair<string, double> level in levels)
                {
                    if (string.Equals(level.Key, levelName, StringComparison.OrdinalIgnoreCase))
                    {
                        elevation = level.Value;
                        break;
                    }
                }
                // Without a name match, the last listed level at or below the lowest part plus 0.5
                // is used, or the first level if there is none. The chosen name also replaces
                // levelName for the title and the view lookup.
                if (double.IsNaN(elevation) && levels.Count > 0)
                {
                    List<KeyValuePair<string, double>> below = levels.Where(x => x.Value <= minElevation + 0.5).ToList();
                    KeyValuePair<string, double> chosen = below.Count > 0 ? below.Last() : levels[0];
                    elevation = chosen.Value;
                    levelName = chosen.Key;
                }
                // With no levels at all, the slice starts at the lowest part.
                if (double.IsNaN(elevation)) elevation = minElevation;

                ViewPlan plan = FindLevelPlan(levelName);
                // The default cut range is 3.94 above and 0.98 below the elevation. It is replaced
                // by the plan's top clip and view depth planes when a matching plan view exists,
                // shifted by OriginZ into scene coordinates.
                double top = elevation + 3.9370078740157477;
                double bottom = elevation - 0.9842519685039369;
                if (plan != null)
                {
                    double topElevation;
                    if (TryGetPlaneElevation(plan, PlanViewPlane.TopClipPlane, out topElevation))
                        top = topElevation - scene.OriginZ;
                    double depthElevation;
                    if (TryGetPlaneElevation(plan, PlanViewPlane.ViewDepthPlane, out depthElevation))
                        bottom = depthElevation - scene.OriginZ;
                }

                double centerX = (minX + maxX) / 2;
                double centerY = (minY + maxY) / 2;
                double margin = 4.921259842519685;
                double minHalf = 8.202099737532809;
                double gridReach = 49.21259842519685;
                double gridPad = 1.6404199475065617;
                // Example: parts 4 wide give a half width of 2 + 4.92 = 6.92, which is raised to
                // the 8.20 minimum. A vertical grid 12 from the center is within 49.2, so halfX
                // becomes 12 + 1.64 = 13.64 and that grid line is in view.
                double halfX = Math.Max((maxX - minX) / 2 + margin, minHalf);
                double halfY = Math.Max((maxY - minY) / 2 + margin, minHalf);
                double nearestX = _verticalGridX.Count > 0 ? _verticalGridX.Min(x => Math.Abs(x - centerX)) : double.NaN;
                double nearestY = _horizontalGridY.Count > 0 ? _horizontalGridY.Min(y => Math.Abs(y - centerY)) : double.NaN;
                if (!double.IsNaN(nearestX) && nearestX < gridReach)
                    halfX = Math.Max(halfX, nearestX + gridPad);
                if (!double.IsNaN(nearestY) && nearestY < gridReach)
                    halfY = Math.Max(halfY, nearestY + gridPad);

                // A filter is attached only when a matching plan view exists; otherwise every
                // selected part in the Z range is drawn.
                var plot = new SurfaceRenderer.PlotData
                {
                    MinX = centerX - halfX,
                    MinY = centerY - halfY,
                    MaxX = centerX + halfX,
                    MaxY = centerY + halfY,
                    MaxZ = top,
                    MinZ = bottom,
                    Title = levelName + Lang.T(" Plan", " Plan"),
                    Segments = _segments,
                    Filter = plan != null ? GetVisibilityFilter(plan) : null
                };
                // With one row, parts are labeled by FamilyType or else Category; with several
                // rows, by the 1-based row number. A part shared by several rows keeps the first
                // label.
                for (int i = 0; i < rows.Count; i++)
                {
                    foreach (int part in PickRfa(scene, new List<ExportRow> { rows[i] }))
                    {
                        if (!plot.Labels.ContainsKey(part))
                            plot.Labels[part] = rows.Count == 1
                                ? (string.IsNullOrEmpty(rows[i].FamilyType) ? rows[i].Category : rows[i].FamilyType)
                                : (i + 1).ToString();
                    }
                }
                return SurfaceRenderer.RenderPlotToFile(scene, parts, color, plot, path);
            }

            /// <summary>
            /// Finds the level by name, ignoring case, and returns its first non-template plan,
            /// engineering plans first. Returns null when the name is empty or nothing matches.
            /// </summary>
            private ViewPlan FindLevelPlan(string levelName)
            {
                if (string.IsNullOrEmpty(levelName)) return null;
                Level level = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                    .FirstOrDefault(l => string.Equals(l.Name, levelName, StringComparison.OrdinalIgnoreCase));
                if (level == null) return null;
                return new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == level.Id
                        && (v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.FloorPlan))
                    .OrderBy(v => v.ViewType != ViewType.EngineeringPlan ? 1 : 0)
                    .FirstOrDefault();
            }

            /// <summary>
            /// The elevation of a view-range plane is its level's ProjectElevation plus the plane
            /// offset. A level id of Current resolves to the plan's own level. Any other id that is
            /// not a level, or any exception, returns false so the caller keeps its default.
            /// </summary>
            private bool TryGetPlaneElevation(ViewPlan plan, PlanViewPlane plane, out double elevation)
            {
                elevation = 0;
                try
                {
                    PlanViewRange range = plan.GetViewRange();
                    ElementId levelId = range.GetLevelId(plane);
                    Level level = _doc.GetElement(levelId) as Level;
                    if (level == null && levelId == PlanViewRange.Current)
                        level = plan.GenLevel;
                    if (level == null) return false;
                    elevation = level.ProjectElevation + range.GetOffset(plane);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Builds, once per plan, a function that tells whether a scene bounds index would be
            /// visible in that plan. Returns null when the view filter cannot be created, which
            /// leaves the render unfiltered.
            /// </summary>
            private Func<int, bool> GetVisibilityFilter(ViewPlan plan)
            {
                Func<int, bool> filter;
                if (_filters.TryGetValue(plan.UniqueId, out filter)) return filter;

                ViewVisibilityFilter elementFilter;
                try
                {
                    elementFilter = new ViewVisibilityFilter(_doc, plan);
                }
                catch
                {
                    return null;
                }
                // Links are collected on the first filter and kept for later plans. A failure
                // leaves an empty list, and linked parts are then never hidden.
                if (_links == null)
                {
                    try { _links = LinkTree.Collect(_doc, null); }
                    catch { _links = new List<LinkedDocRef>(); }
                }

                // Both caches belong to this filter, so per-part results and per-source link
                // lookups are computed once per plan.
                var linkCache = new Dictionary<int, Tuple<Autodesk.Revit.DB.Document, ViewVisibilityFilter.VisibilityFilter>>();
                var visibilityCache = new Dictionary<int, bool>();
                MeshModel scene = _scene;
                Autodesk.Revit.DB.Document document = _doc;
                filter = index =>
                {
                    bool visible;
                    if (visibilityCache.TryGetValue(index, out visible)) return visible;
                    visible = true;
                    try
                    {
                        PartBounds bounds = scene.Bounds[index];
                        PartInfo source = scene.Sources[bounds.PartIndex];
                        // Sources flagged IsHidden are looked up in the active document, as in
                        // PickRfa. Other sources are linked parts, found by matching the host
                        // instance id to Timestamp and the link path to Code.
                        if (source.IsHidden)
                        {
                            Element element = document.GetElement(ElementIdHelper.Create(bounds.FirstKey));
                            // An element that cannot be found counts as visible.
                            visible = element == null || elementFilter.IsElementVisible(element);
                        }
                        else
                        {
                            Tuple<Autodesk.Revit.DB.Document, ViewVisibilityFilter.VisibilityFilter> link;
                            if (!linkCache.TryGetValue(bounds.PartIndex, out link))
                            {
                                link = null;
                                LinkedDocRef linked = _links.FirstOrDefault(x => x.Document != null
                                    && ElementIdHelper.GetValue(x.HostInstanceId) == source.Timestamp
                                    && string.Equals(GetPathName(x.Document), source.Code ?? "", StringComparison.OrdinalIgnoreCase));
                                if (linked != null)
                                {
                                    var instance = document.GetElement(linked.HostInstanceId) as RevitLinkInstance;
                                    // A link hidden in this plan is cached as a (null, null)
                                    // tuple, which marks every part of that source invisible.
                                    if (instance != null && !elementFilter.IsLinkVisible(instance))
                                        link = Tuple.Create<Autodesk.Revit.DB.Document, ViewVisibilityFilter.VisibilityFilter>(null, null);
                                    else
                                        link = Tuple.Create(linked.Document, elementFilter.CreateVisibilityFilter(linked.Transform, linked.Document));
                                }
                                // A source with no matching link caches null, and its parts stay
                                // visible.
                                linkCache[bounds.PartIndex] = link;
                            }
                            if (link != null)
                            {
                                if (link.Item1 == null)
                                {
                                    visible = false;
                                }
                                else
                                {
                                    Element element = link.Item1.GetElement(ElementIdHelper.Create(bounds.FirstKey));
                                    visible = element == null || link.Item2.IsVisible(element, element.Category);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any error counts as visible, so a failing check never removes geometry
                        // from the slice.
                        visible = true;
                    }
                    visibilityCache[index] = visible;
                    return visible;
                };
                _filters[plan.UniqueId] = filter;
                return filter;
            }

            /// <summary>
            /// Returns an empty string when the path is null or cannot be read, so comparisons with
            /// Code do not throw.
            /// </summary>
            private static string GetPathName(Autodesk.Revit.DB.Document doc)
            {
                try
                {
                    return doc.PathName ?? "";
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
