/*
 * Carries out tag requests inside Revit's API context when its external event fires, reading the
 * public Action, Kind, Options and TagIds fields set beforehand. Selection actions fill TagIds and
 * Kind and report through OnSelected. Editing actions resolve the stored ids, falling back to the
 * current Revit selection, and pass a TagAlignOutcome to OnRun. Interactive picking hides and then
 * reshows the calling window through OnRequestHide and OnRequestShow. Failures reach the caller as
 * outcomes with Error set; nothing is rethrown to Revit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace QUANOVIO.AutoTag
{
    public class TagAlignEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Picks the branch in Execute; any value not matched explicitly ends in Align.
        /// </summary>
        public TagAlignAction Action;
        /// <summary>
        /// Records which element type TagIds holds; Resolve filters with it, and Mixed accepts
        /// tags, room tags and text notes together.
        /// </summary>
        public SelKind Kind;
        public TagAlignOptions Options = new TagAlignOptions();
        /// <summary>
        /// Persists across event runs, so a later align or spread acts on the last pick.
        /// </summary>
        public List<ElementId> TagIds = new List<ElementId>();

        // Kendin seç penceresiyle ekrandan tag seçildi (sayı, uyarı, SEÇİM TÜRÜ).
        public Action<int, string, SelKind> OnSelected;

        public Action OnRequestHide;
        public Action OnRequestShow;
        public Action<TagAlignOutcome> OnRun;
        /// <summary>
        /// The open filter window, if any; a new filter request closes it first, and its Closed
        /// event clears this field.
        /// </summary>
        private System.Windows.Window pop;

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument ui = app.ActiveUIDocument;
                // With no active document the method returns without invoking any callback, so the
                // caller gets no result.
                if (ui == null) return;
                Document doc = ui.Document;

                // The three pick actions differ only in the SelKind stored and the selection
                // filter used.
                if (Action == TagAlignAction.Pick)
                {
                    Pick(ui, doc, SelKind.Tags, new IndependentTagFilter());
                    return;
                }

                if (Action == TagAlignAction.SelectRoomTags)
                {
                    Pick(ui, doc, SelKind.RoomTags, new SpatialElementTagFilter());
                    return;
                }

                if (Action == TagAlignAction.SelectTextNotes)
                {
                    Pick(ui, doc, SelKind.TextNotes, new TextNoteFilter());
                    return;
                }

                if (Action == TagAlignAction.FilterSelect)
                {
                    PickByFilter(app, ui, doc);
                    return;
                }

                // Checked before the general resolve so an empty selection gets its own message;
                // the whole resolved list is passed, not only IndependentTags.
                if (Action == TagAlignAction.PinRoomAnchors)
                {
                    List<Element> anchorSel = Resolve(ui, doc);
                    if (anchorSel.Count == 0)
                    {
                        OnRun?.Invoke(new TagAlignOutcome
                        {
                            Error = Shared.Lang.T(Resources.Strings.AtPinNoRooms, Resources.Strings.AtPinNoRoomsEn)
                        });
                        return;
                    }
                    OnRun?.Invoke(TagAlignService.PinRoomAnchors(doc, anchorSel));
                    return;
                }

                List<Element> sel = Resolve(ui, doc);
                if (sel.Count == 0)
                {
                    OnRun?.Invoke(new TagAlignOutcome
                    {
                        Error = Shared.Lang.T(Resources.Strings.AtSelectNone, Resources.Strings.AtSelectNoneEn)
                    });
                    return;
                }
                // Spread and OrderMatch see only IndependentTags, while Landing and Align get
                // every resolved element. Example: a Mixed selection of 3 tags and 2 text notes
                // gives Spread 3 elements and Align 5.
                List<IndependentTag> tags = sel.OfType<IndependentTag>().ToList();

                TagAlignOutcome o;
                switch (Action)
                {
                    case TagAlignAction.Spread:
                        o = TagAlignService.Spread(doc, tags, Options);
                        break;
                    case TagAlignAction.OrderMatch:
                        o = TagAlignService.OrderMatch(doc, tags, Options);
                        break;
                    case TagAlignAction.Landing:
                        o = TagAlignService.Landing(doc, sel, Options);
                        break;
                    default:
                        o = TagAlignService.Align(doc, sel, Options);
                        break;
                }
                OnRun?.Invoke(o);
            }
            catch (Exception ex)
            {
                OnRun?.Invoke(new TagAlignOutcome
                {
                    Error = Shared.Lang.T(Resources.Strings.AtError, Resources.Strings.AtErrorEn) + ex.Message
                });
            }
        }

        /// <summary>
        /// Kayitli TagIds'i aktif belgede cozer ve Kind turune uyanlari alir;
        /// hicbiri uymazsa mevcut Revit secimine duser.
        /// </summary>
        private List<Element> Resolve(UIDocument ui, Document doc)
        {
            // Like MatchesKind but with a Mixed case; MatchesKind would treat Mixed as plain tags.
            Func<Element, bool> rightKind;
            switch (Kind)
            {
                case SelKind.RoomTags:
                    rightKind = d => d is SpatialElementTag;
                    break;
                case SelKind.TextNotes:
                    rightKind = d => d is TextNote;
                    break;
                case SelKind.Mixed:
                    rightKind = d => d is IndependentTag || d is SpatialElementTag || d is TextNote;
                    break;
                default:
                    rightKind = d => d is IndependentTag;
                    break;
            }
            // Revit's GetElement gives null for ids not in this document, so deleted elements drop
            // out here.
            List<Element> byId = TagIds
                .Select(id => doc.GetElement(id))
                .Where(d => d != null && rightKind(d))
                .ToList();
            // The fallback runs only when no stored id survives. Example: if 2 of 5 stored ids
            // still match, only those 2 are used and the Revit selection is ignored.
            if (byId.Count > 0) return byId;
            return ui.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(d => d != null && rightKind(d))
                .ToList();
        }

        /// <summary>
        /// Aktif gorunumdeki etiketleri, oda etiketlerini ve metinleri filtre
        /// penceresinde sunar; uygulanan secimi TagIds'e yazar.
        /// </summary>
        private void PickByFilter(UIApplication app, UIDocument ui, Document doc)
        {
            View view = doc.ActiveView;
            // Reports zero with a warning and leaves TagIds and Kind as they were.
            if (view == null)
            {
                OnSelected?.Invoke(0,
                    Shared.Lang.T(Resources.Strings.AtFltNoView, Resources.Strings.AtFltNoViewEn), SelKind.Tags);
                return;
            }

            List<ElementId> tagSets = new List<ElementId>();
            List<ElementId> roomDebug = new List<ElementId>();
            List<ElementId> textDebug = new List<ElementId>();
            // Each collector is limited to the active view, so only elements in that view are
            // offered.
            using (FilteredElementCollector col = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag)))
                tagSets = col.ToElementIds().ToList();
            using (FilteredElementCollector colr = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(SpatialElementTag)))
                roomDebug = colr.ToElementIds().ToList();
            using (FilteredElementCollector colt = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(TextNote)))
                textDebug = colt.ToElementIds().ToList();
            List<ElementId> all = tagSets.Concat(roomDebug).Concat(textDebug).ToList();
            if (all.Count == 0)
            {
                OnSelected?.Invoke(0,
                    Shared.Lang.T(Resources.Strings.AtFltNoTag, Resources.Strings.AtFltNoTagEn),
                    SelKind.Tags);
                return;
            }

            // Holds only the IndependentTag ids; Apply uses it to choose between Tags and Mixed.
            HashSet<ElementId> allowed = new HashSet<ElementId>(tagSets);
            List<FilterPlus.Models.CategoryNode> catalog = FilterPlus.Services.ElementDataService.Collect(
                doc, FilterPlus.Models.CollectScope.Selection, all, false);
            if (catalog == null || catalog.Count == 0)
            {
                OnSelected?.Invoke(0,
                    Shared.Lang.T(Resources.Strings.AtFltNoCat, Resources.Strings.AtFltNoCatEn),
                    SelKind.Tags);
                return;
            }

            FilterPlus.ViewModels.FilterPlusViewModel vm =
                new FilterPlus.ViewModels.FilterPlusViewModel(catalog,
                    FilterPlus.Models.CollectScope.Selection, all.Count, null);

            // Closing errors are ignored because the earlier window may already be closing.
            try { pop?.Close(); } catch { }
            pop = null;

            FilterPlus.Views.FilterPlusWindow win = new FilterPlus.Views.FilterPlusWindow(vm);

            // Runs on the view model's ApplyRequested event. With nothing selected it shows a
            // status message and keeps the window and TagIds unchanged.
            void Apply()
            {
                ICollection<ElementId> raw = vm.GetSelectedElementIds();
                List<ElementId> list = raw == null ? null : raw.ToList();
                if (list == null) list = new List<ElementId>();
                if (list.Count == 0)
                {
                    vm.SetStatus(Shared.Lang.T(Resources.Strings.AtFltNone, Resources.Strings.AtFltNoneEn));
                    return;
                }

                TagIds = list;
                // Kind becomes Tags only if every picked id is an IndependentTag; one room tag or
                // text note makes it Mixed. Example: 4 tags plus 1 text note gives Mixed, and
                // Spread later acts on the 4 tags alone.
                bool selectedTextTags = list.All(id => allowed.Contains(id));
                Kind = selectedTextTags ? SelKind.Tags : SelKind.Mixed;
                OnSelected?.Invoke(list.Count, null, Kind);
                // The status is set before the window is closed.
                vm.SetStatus(string.Format(Shared.Lang.T(Resources.Strings.AtFltSelected, Resources.Strings.AtFltSelectedEn),
                    list.Count));
                try { win.Close(); } catch { }
            }

            win.MinWidth = 520; win.MinHeight = 440;
            win.Width = 620; win.Height = 560;
            win.Title = Shared.Lang.T(Resources.Strings.AtFltTitle, Resources.Strings.AtFltTitleEn);
            win.HideLevelFilter();

            IntPtr owner = app.MainWindowHandle;
            System.Windows.Interop.WindowInteropHelper helper =
                new System.Windows.Interop.WindowInteropHelper(win);
            helper.EnsureHandle();
            helper.Owner = owner;
            // Both handlers are attached before Show. Clearing pop on Closed stops a later request
            // from closing a window that is already gone.
            vm.ApplyRequested += Apply;
            win.Closed += (s, e) => { pop = null; };
            pop = win;
            win.Show();
        }

        private void Pick(UIDocument ui, Document doc, SelKind kind, ISelectionFilter filter)
        {
            // A matching Revit selection is taken as it is, with no prompt. Non-matching elements
            // in it are ignored.
            List<ElementId> existing = SelectedByKind(ui, doc, kind);
            if (existing.Count > 0)
            {
                TagIds = existing;
                Kind = kind;
                OnSelected?.Invoke(existing.Count, null, kind);
                return;
            }

            // The window is hidden so the user can click in the view; the finally block reshows it
            // even when picking fails.
            OnRequestHide?.Invoke();
            bool cancelled = false;
            try
            {
                IList<Reference> refs = ui.Selection.PickObjects(
                    ObjectType.Element, filter,
                    Shared.Lang.T(Resources.Strings.AtPickPrompt, Resources.Strings.AtPickPromptEn));
                // A null result from PickObjects becomes an empty list, which triggers the no-pick
                // warning below.
                TagIds = refs?.Select(r => r.ElementId).ToList() ?? new List<ElementId>();
                Kind = kind;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                cancelled = true;   // Esc: eski secimi koru
            }
            catch { }
            finally
            {
                OnRequestShow?.Invoke();
            }
            // After Esc, the previous TagIds and Kind are reported again with no warning. Other
            // swallowed errors also keep them, but the warning appears when the count is zero.
            if (cancelled)
            {
                OnSelected?.Invoke(TagIds.Count, null, Kind);
                return;
            }
            OnSelected?.Invoke(TagIds.Count,
                TagIds.Count == 0
                    ? Shared.Lang.T(Resources.Strings.AtPickNone, Resources.Strings.AtPickNoneEn)
                    : null,
                Kind);
        }

        private static List<ElementId> SelectedByKind(UIDocument ui, Document doc, SelKind kind)
        {
            return ui.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(d => d != null && MatchesKind(d, kind))
                .Select(d => d.Id)
                .ToList();
        }

        /// <summary>
        /// Has no Mixed case, so Mixed falls through to IndependentTag.
        /// </summary>
        private static bool MatchesKind(Element element, SelKind kind)
        {
            switch (kind)
            {
                case SelKind.RoomTags:
                    return element is SpatialElementTag;
                case SelKind.TextNotes:
                    return element is TextNote;
                default:
                    return element is IndependentTag;
            }
        }

        public string GetName() => Resources.Strings.AtHandlerName;

        /// <summary>
        /// AllowReference returns false so only whole elements can be picked; the other two filters
        /// work the same way for their types.
        /// </summary>
        private class IndependentTagFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is IndependentTag;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        private class SpatialElementTagFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is SpatialElementTag;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        private class TextNoteFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is TextNote;
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
