/*
 * Keeps the per-user on/off switch for type-only matching and records matching candidates as issue
 * groups. Enabled caches a flag read once from a file under roaming AppData. Export splits
 * candidate element ids by level, builds rows with ToRows, reuses the Id and colour of a saved
 * group with the same name, saves each group through DataPersistenceService and colours its
 * elements in the active view with Tint. When at least one group was saved it opens or focuses the
 * list window and signals a document change; every failure is swallowed so the calling calculation
 * continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Services;
using QUANOVIO.IssueRecord.Services.Handlers;
using QUANOVIO.IssueRecord.Utils;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// 「型のみ一致」機能の共通部品（設定値と、候補のグループ登録）。
    /// </summary>
    public static partial class TypeOnlyMatch
    {
        /// <summary>「型のみ一致」設定の保存先ファイル。</summary>
        private static readonly string filePath = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.blc());

        /// <summary>設定値のキャッシュ（最初の参照時に一度だけ読む）。</summary>
        private static bool? enabled;

        /// <summary>型のみ一致を有効にするか（既定オフ）。値は設定ファイルに保存する。</summary>
        public static bool Enabled
        {
            get
            {
                // Only the first get reads the file; the result, false included, is kept for the
                // process until the setter replaces it.
                if (enabled == null)
                {
                    try
                    {
                        enabled = File.Exists(filePath)
                            && File.ReadAllText(filePath).Trim() == Resources.Strings.W();
                    }
                    catch { enabled = false; } // ← 読めないときはオフ
                }
                return enabled.Value;
            }
            set
            {
                enabled = value;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    File.WriteAllText(filePath, value ? Resources.Strings.W() : Resources.Strings.v());
                }
                catch { /* 保存できなくても設定は反映済み */ }
            }
        }

        // ──────────────────────────────────────────────
        // 候補グループの登録
        // ──────────────────────────────────────────────

        /// <summary>候補を階ごとのグループとして記録し、アクティブビューで色分けして
        /// 一覧ウィンドウを表示する。同名のグループがあれば Id と色を引き継ぐ。</summary>
        public static void Export(Document doc, string category, IList<KeyValuePair<ElementId, string>> items)
        {
            // A null document, null list or empty list returns without touching storage or the
            // view.
            if (doc == null || items == null || items.Count == 0) return;
            try
            {
                // A detached document yields a blank path, so the title stands in for the file
                // name.
                string path = doc.IsDetached ? string.Empty : doc.PathName;
                string file = string.IsNullOrEmpty(path) ? doc.Title : Path.GetFileName(path);
                // The document key selects both which saved groups are searched and where the new
                // groups are stored.
                string key = DataPersistenceService.GetDocumentKey(doc);
                // Tracks whether any level produced a group; the window is opened and notified
                // only then.
                bool saved = false;
                // 階名ごとにまとめる
                foreach (IGrouping<string, KeyValuePair<ElementId, string>> gr in
                    items.GroupBy(pair => LevelName(doc.GetElement(pair.Key)) ?? Resources.Strings.p()))
                {
                    // Each level becomes one group; elements whose LevelName is null share the
                    // group keyed by a fixed resource string.
                    List<KeyValuePair<ElementId, string>> part = gr.ToList();
                    List<IssueElement> rows = ToRows(doc, part, file, path);
                    // A level whose ids no longer resolve to elements produces no rows and is
                    // skipped without saving.
                    if (rows.Count == 0) continue;
                    // The name is a resource label, separator and category, plus the level wrapped
                    // in resource strings when the level key is non-empty, so the same category
                    // and level give the same name on every run.
                    string name = Lang.T(Resources.Strings.bLZ(), Resources.Strings.bLz())
                        + Resources.Strings.dW() + category
                        + (gr.Key.Length > 0 ? Resources.Strings.Cb() + gr.Key + Resources.Strings.bA() : Resources.Strings.p());
                    // Ordinal name match: re-exporting the same category and level passes the
                    // stored Id and colour on to SaveGroup, so the tint colour stays the same.
                    IssueGroup existing = DataPersistenceService.Instance.GetGroups(key)
                        .FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.Ordinal));
                    // Note, elements and timestamp always come from this run; the note joins a
                    // resource label with the candidates' reason strings, passed with a limit of
                    // 5.
                    IssueGroup group = new IssueGroup
                    {
                        Id = existing != null ? existing.Id
                            : Guid.NewGuid().ToString(),
                        Name = name,
                        Note = Lang.T(Resources.Strings.blA(), Resources.Strings.bla())
                            + ReasonGroup.Text(part.Select(pair => pair.Value),
                                Resources.Strings.aG(), 5),
                        ColorHex = existing != null ? existing.ColorHex
                            : Resources.Strings.blB(),
                        CreatedAt = DateTime.Now,
                        Elements = rows
                    };
                    DataPersistenceService.Instance.SaveGroup(key, group);
                    saved = true;
                    // Tinting runs per group right after saving; its errors are caught inside
                    // Tint, so the remaining groups are still saved.
                    Tint(doc, group);
                }
                if (!saved) return;
                // The window needs a UIApplication, which is built here from the document's
                // application.
                UIApplication app = new UIApplication(doc.Application);
                App.Instance?.ShowOrFocusWindow(app);
                App.Instance?.NotifyDocumentChanged(); // 一覧を見ている場合の反映
            }
            catch { /* 記録の失敗で本計算を止めない */ }
        }

        // 登録した要素をアクティブビューでグループの色に塗る
        // （テンプレートビュー・トランザクション中は何もしない）。
        private static void Tint(Document doc, IssueGroup group)
        {
            try
            {
                View view = doc.ActiveView;
                // Nothing happens for a view template or while a transaction is already open,
                // because a new Transaction cannot start inside it.
                if (view == null || view.IsTemplate || doc.IsModifiable) return;
                // One override built from the group's colour is shared by all of its elements.
                OverrideGraphicSettings settings = OverrideColorHandler.BuildOverrideSettings(doc, group.ColorHex);
                using (Transaction tx = new Transaction(doc, Resources.Strings.blb()))
                {
                    tx.Start();
                    // All overrides go into one transaction; an element that no longer exists or
                    // rejects the override is skipped without undoing the others.
                    foreach (IssueElement ie in group.Elements)
                    {
                        try
                        {
                            // Stored id values are turned back into ElementId; elements deleted
                            // since saving are skipped by the GetElement check.
                            ElementId id = ElementIdHelper.Create(ie.ElementId);
                            if (doc.GetElement(id) != null) view.SetElementOverrides(id, settings);
                        }
                        catch { }
                    }
                    // A failed commit throws into the outer catch, and the tint is dropped without
                    // notice.
                    TxCheck.CommitOrThrow(tx);
                }
            }
            catch { }
        }

        /// <summary>記録用の行を組み立てる（カテゴリ・ファミリー名＋タイプ名・要素名・ファイル）。</summary>
        private static List<IssueElement> ToRows(Document doc,
            IList<KeyValuePair<ElementId, string>> part, string file, string path)
        {
            List<IssueElement> rows = new List<IssueElement>();
            foreach (KeyValuePair<ElementId, string> pair in part)
            {
                // Ids with no element are left out, so there can be fewer rows than pairs.
                Element e = doc.GetElement(pair.Key);
                if (e == null) continue;
                string ft = Resources.Strings.p();
                try
                {
                    // FamilyType is the family name, a resource separator and the type name; it
                    // keeps its default when the element's type cannot be read.
                    if (doc.GetElement(e.GetTypeId()) is ElementType et)
                        ft = et.FamilyName + Resources.Strings.cM() + et.Name;
                }
                catch { }
                // Elements without a category get a resource fallback name, and a null element
                // name becomes empty.
                rows.Add(new IssueElement
                {
                    ElementId = ElementIdHelper.GetValue(pair.Key),
                    Category = e.Category != null ? e.Category.Name : Resources.Strings.blC(),
                    FamilyType = ft,
                    Name = e.Name ?? string.Empty,
                    RevitFileName = file,
                    RevitFilePath = path
                });
            }
            return rows;
        }
    }
}
