/*
 * Collects Revit elements and appends them to one stored issue group when an external event runs.
 * Execute reads the active document, finds the group whose Id equals TargetGroupId through
 * DataPersistenceService, and builds IssueElement records from one of three paths chosen by
 * Source: an interactive host pick, an interactive linked-model pick, or the InputIds list
 * resolved against the host or a single link instance. Records already in the group are counted as
 * duplicates, and the group is saved only when something new was appended. The caller sets the
 * properties before raising the event and receives the counts through GroupChanged, while the pick
 * paths bracket the selection with OnRequestHide and OnRequestShow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;

namespace QUANOVIO.IssueRecord.Services.Handlers
{
    /// <summary>
    /// 要素を対象グループに追加する外部イベントハンドラ。
    /// 取り込むのは対象グループの要素のみで、新規追加があれば DataPersistenceService へ Save する。
    /// </summary>
    public class AddElementsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Compared by string equality against each stored group's Id; when nothing matches,
        /// Execute returns without saving or raising GroupChanged.
        /// </summary>
        private string targetGroupId;

        /// <summary>追加先グループの Id。</summary>
        public string TargetGroupId
        {
            get { return targetGroupId; }
            set { targetGroupId = value; }
        }

        private AddSource source;

        /// <summary>取り込み経路。</summary>
        public AddSource Source
        {
            get { return source; }
            set { source = value; }
        }

        /// <summary>
        /// Read only by the ById path; the pick paths take the link instance Id from each picked
        /// reference instead.
        /// </summary>
        private long linkInstanceId;

        /// <summary>
        /// 提示モードの対象 Element Id。0 はホストモデル要素、
        /// 0 以外は該当リンク（LinkInstance）の Element Id。
        /// </summary>
        public long LinkInstanceId
        {
            get { return linkInstanceId; }
            set { linkInstanceId = value; }
        }

        /// <summary>
        /// A null or empty list gives an empty result, so GroupChanged still fires with zero added
        /// and zero duplicates.
        /// </summary>
        private List<long> inputIds;

        /// <summary>
        /// 提示モードに渡す Element Id 群。<see cref="LinkInstanceId"/> が 0 ならホストモデル要素 ID、
        /// それ以外は LinkInstance 内のリンク先要素 ID。
        /// </summary>
        public List<long> InputIds
        {
            get { return inputIds; }
            set { inputIds = value; }
        }

        /// <summary>
        /// Passed unchanged to Composites.Expand, once for a host pick and once per reference for a
        /// linked pick.
        /// </summary>
        private Composites.Mode compositeMode;

        /// <summary>
        /// ピック（<see cref="AddSource.HostPick"/> / <see cref="AddSource.LinkedPick"/>）時の複合要素の展開方法。
        /// <see cref="AddSource.ById"/> では使われない。
        /// </summary>
        public Composites.Mode CompositeMode
        {
            get { return compositeMode; }
            set { compositeMode = value; }
        }

        /// <summary>
        /// 要素取り込み完了時に呼ばれるコールバック。第2引数は新規追加件数、第3引数は重複（取り込み済みで
        /// 新規追加なしだった）件数。
        /// </summary>
        public event Action<IssueGroup, int, int> GroupChanged;

        /// <summary>
        /// Invoked before a pick starts, while OnRequestShow runs in a finally block, so the show
        /// callback also fires after ESC or an exception.
        /// </summary>
        public System.Action OnRequestHide;

        public System.Action OnRequestShow;

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                // Without an open document nothing happens and no callback is raised.
                if (uidoc == null) return;

                Document doc = uidoc.Document;
                string documentKey = DataPersistenceService.GetDocumentKey(doc);
                IEnumerable<IssueGroup> groups = DataPersistenceService.Instance.GetGroups(documentKey);

                IssueGroup targetGroup = groups.FirstOrDefault(g => g.Id == TargetGroupId);
                if (targetGroup == null) return;

                List<IssueElement> targetElements;
                switch (Source)
                {
                    case AddSource.HostPick:
                        targetElements = AddFromHostPick(uidoc, doc);
                        break;
                    case AddSource.LinkedPick:
                        targetElements = AddFromLinkedPick(uidoc, doc);
                        break;
                    case AddSource.ById:
                        targetElements = AddFromIds(doc);
                        break;
                    default:
                        targetElements = null;
                        break;
                }

                // Null means the pick was cancelled or Source had no matching case; the group is
                // left untouched and GroupChanged is not raised.
                if (targetElements == null) return;

                // ElementId + IsLinked + LinkInstanceId が完全一致する要素は重複として除外する
                int added = 0;
                int dup = 0;
                // Each appended record becomes part of targetGroup.Elements before the next check,
                // so repeats inside one batch also count as duplicates. For example, if the group
                // holds host element 101 and the batch is 101, 202, 202, the result is added 1 and
                // dup 2.
                foreach (var te in targetElements)
                {
                    bool already =
                        targetGroup.Elements.Any(e =>
                            e.IsLinked == te.IsLinked &&
                            e.LinkInstanceId == te.LinkInstanceId &&
                            e.ElementId == te.ElementId);
                    if (already)
                    {
                        dup++;
                        continue;
                    }
                    targetGroup.Elements.Add(te);
                    added++;
                }

                // GroupChanged is still raised when every record was a duplicate, but nothing is
                // written.
                if (added > 0)
                {
                    DataPersistenceService.Instance.SaveGroup(documentKey, targetGroup);
                }

                GroupChanged?.Invoke(targetGroup, added, dup);
            }
            catch (Exception ex)
            {
                // Exceptions other than pick cancellation end here, so GroupChanged is skipped and
                // the user sees the exception type and message.
                Msg.Notify(
                    string.Format(
                        Lang.T("添付要素要素の取得中にエラーが発生しました。\n\nError: {0}\n{1}", global::Resources.Strings.bwP()),
                        ex.GetType().Name,
                        ex.Message),
                    global::Resources.Strings.In(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private List<IssueElement> AddFromHostPick(UIDocument uidoc, Document doc)
        {
            OnRequestHide?.Invoke();
            try
            {
                var uiDoc = uidoc;
                // PickObjects throws OperationCanceledException when the user presses ESC, and the
                // catch below turns that into a null result.
                var picked = uiDoc.Selection.PickObjects(ObjectType.Element, Lang.T("添付する要素を選択（Ctrl/Shift + クリックで複数選択）", global::Resources.Strings.bwQ()));
                var list = new List<IssueElement>();
                if (picked == null) return list;

                // Ids that resolve to no element make BuildHostIssueElement return null and are
                // dropped without being counted.
                var elementIds = Composites.Expand(doc, picked.Select(r => r.ElementId), CompositeMode);

                foreach (var elemId in elementIds)
                {
                    var ie = BuildHostIssueElement(doc, elemId);
                    if (ie != null)
                        list.Add(ie);
                }
                return list;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;                  // ピック途中でのESC、何もしないで終了
            }
            finally
            {
                OnRequestShow?.Invoke();
            }
        }

        private List<IssueElement> AddFromLinkedPick(UIDocument uidoc, Document doc)
        {
            OnRequestHide?.Invoke();
            try
            {
                var uiDoc = uidoc;
                var picked = uiDoc.Selection.PickObjects(ObjectType.LinkedElement, Lang.T("リンクモデル要素を選択（Ctrl/Shift + クリックで複数選択）", global::Resources.Strings.bwR()));
                var list = new List<IssueElement>();
                if (picked == null) return list;

                foreach (var r in picked)
                {
                    // For a linked reference, ElementId is the host-side link instance and
                    // LinkedElementId is the element inside the linked document. References whose
                    // link is not an instance or is not loaded are skipped.
                    var link = doc.GetElement(r.ElementId) as RevitLinkInstance;
                    if (link == null) continue;
                    var linkedDoc = link.GetLinkDocument();
                    if (linkedDoc == null) continue;

                    foreach (var linkedId in Composites.Expand(linkedDoc, new[] { r.LinkedElementId }, CompositeMode))
                    {
                        var elem = linkedDoc.GetElement(linkedId);
                        if (elem == null) continue;
                        // The link instance Id is stored with each record, so the same linked
                        // element reached through two instances produces two distinct entries.
                        list.Add(BuildLinkedIssueElement(linkedDoc, elem, ElementIdHelper.GetValue(r.ElementId)));
                    }
                }
                return list;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;                  // ピック途中でのESC、何もしないで終了
            }
            finally
            {
                OnRequestShow?.Invoke();
            }
        }

        /// <summary>
        /// 提示モードが返した Element Id 群を取得。
        /// LinkInstanceId==0 はホストモデル要素 ID、LinkInstanceId!=0 は
        /// LinkInstance 内のリンク先要素 ID として扱う（Source=ById の場合）。
        /// </summary>
        private List<IssueElement> AddFromIds(Document doc)
        {
            var list = new List<IssueElement>();
            if (InputIds == null || InputIds.Count == 0) return list;

            if (LinkInstanceId == 0)
            {
                // ホストモデル要素: 渡された Id をそのまま追加する
                foreach (var idValue in InputIds)
                {
                    var ie = BuildHostIssueElement(doc, ElementIdHelper.Create(idValue));
                    if (ie != null) list.Add(ie);
                }
            }
            else
            {
                // If the Id does not name a loaded RevitLinkInstance, an empty list is returned
                // and no ids are resolved.
                var linkInstance = doc.GetElement(ElementIdHelper.Create(LinkInstanceId)) as RevitLinkInstance;
                var linkedDoc = linkInstance?.GetLinkDocument();
                if (linkedDoc == null) return list;

                foreach (var linkedElementId in InputIds)
                {
                    var elem = linkedDoc.GetElement(ElementIdHelper.Create(linkedElementId));
                    if (elem != null)
                        list.Add(BuildLinkedIssueElement(linkedDoc, elem, LinkInstanceId));
                }
            }
            return list;
        }

        /// <summary>
        /// ホストモデル要素を要素化する。要素が存在しない場合は null。
        /// </summary>
        private static IssueElement BuildHostIssueElement(Document doc, ElementId elementId)
        {
            // Returns null for missing elements so that callers can filter them out.
            Element elem = doc.GetElement(elementId);
            if (elem == null) return null;

            // A detached document has no path, so the file name falls back to the document Title.
            // For a path ending in Model.rvt, the file name becomes Model.rvt.
            string path = doc.IsDetached ? string.Empty : doc.PathName;
            string fileName = string.IsNullOrEmpty(path) ? doc.Title : global::System.IO.Path.GetFileName(path);

            return new IssueElement
            {
                ElementId = ElementIdHelper.GetValue(elementId),
                Category = elem.Category != null ? elem.Category.Name : "(無印)",
                FamilyType = GetFamilyTypeName(doc, elem),
                Name = elem.Name ?? string.Empty,
                RevitFileName = fileName,
                RevitFilePath = path,
                IsLinked = false,
                LinkInstanceId = 0
            };
        }

        /// <summary>
        /// リンク先要素を要素化する。
        /// linkInstanceId はホスト側の RevitLinkInstance の Element Id。
        /// </summary>
        internal static IssueElement BuildLinkedIssueElement(Document linkedDoc, Element elem, long linkInstanceId)
        {
            // Unlike the host builder, there is no detached check here, and a null PathName
            // becomes empty so that the Title fallback applies.
            string path = linkedDoc.PathName ?? string.Empty;
            string fileName = string.IsNullOrEmpty(path) ? linkedDoc.Title : global::System.IO.Path.GetFileName(path);

            return new IssueElement
            {
                ElementId = ElementIdHelper.GetValue(elem.Id),
                Category = elem.Category != null ? elem.Category.Name : "(無印)",
                FamilyType = GetFamilyTypeName(linkedDoc, elem),
                Name = elem.Name ?? string.Empty,
                RevitFileName = fileName,
                RevitFilePath = path,
                IsLinked = true,
                LinkInstanceId = linkInstanceId
            };
        }

        /// <summary>要素のタイプ名（取得できない場合は要素のクラス名）</summary>
        private static string GetFamilyTypeName(Document doc, Element elem)
        {
            // A missing or invalid type Id, or any exception during the lookup, falls through to
            // the element's runtime class name, for example Wall.
            try
            {
                var typeId = elem.GetTypeId();
                if (typeId != null && ElementIdHelper.IsValid(typeId))
                {
                    var type = doc.GetElement(typeId);
                    if (type != null)
                        return type.Name;
                }
            }
            catch { }
            return elem.GetType().Name;
        }

        /// <summary>
        /// Fixed identifier returned to Revit for this external event handler.
        /// </summary>
        public string GetName()
        {
            return "AddElementsHandler";
        }
    }
}
