/*
 * Opens a modeless WPF window listing the CAD layers in the active view and keeps one window,
 * ExternalEvent and handler in static fields. A second run refreshes and raises the existing
 * window instead of opening another. CadLayerReader walks the ImportInstances in the view once per
 * CAD category and turns each subcategory into a CadLayerItem, with visibility, colors, halftone
 * and override settings taken from the view. The window's Closed handler disposes the event and
 * clears all three static fields, so the next run takes the creation path again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.CADOnOff
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command; any model change
    /// must open its own.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class CadOnOffCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so the window, event and handler outlive a single Execute call and are shared by
        /// later runs.
        /// </summary>
        private static CadOnOffWindow?          _window;
        private static ExternalEvent?           _extEvent;
        private static CadLayerVisibilityHandler? _handler;

        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            // Any exception ends the command as Failed with the exception text in message.
            try
            {
                UIApplication uiApp = commandData.Application;
                UIDocument? uiDoc   = uiApp.ActiveUIDocument;
                if (uiDoc == null)
                { message = QUANOVIO.Shared.Lang.T("ドキュメントが開かれていません。", "No document is open."); return Result.Failed; }

                // 再表示：既存ウィンドウが有効ならリストを更新して前面に出す
                if (_window?.IsLoaded == true && !QUANOVIO.Shared.DocBinding.ReleaseIfStale(_window))
                {
                    // Reached only when the window is still loaded and DocBinding.ReleaseIfStale
                    // returned false; the layers are read again so the list matches the current
                    // active view.
                    List<CadLayerItem> reRecords = CadLayerReader.ReadLayers(uiDoc);
                    _window.SetData(reRecords, uiDoc.ActiveView.Name);
                    QUANOVIO.Shared.WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }

                // Disposes any earlier event left over when the old window was no longer usable,
                // before replacing it.
                _extEvent?.Dispose();
                _handler  = new CadLayerVisibilityHandler();
                // The handler and its ExternalEvent are created together and both passed to the
                // window.
                _extEvent = QUANOVIO.Shared.SafeEvent.Create(_handler);
                List<CadLayerItem> records = CadLayerReader.ReadLayers(uiDoc);

                // Layers are read before the window exists, so a reader failure leaves the statics
                // without a new window.
                _window = new CadOnOffWindow(uiApp, _extEvent, _handler);
                _window.SetData(records, uiDoc.ActiveView.Name);

                // Revit メインウィンドウをオーナーに設定
                var helper = new WindowInteropHelper(_window);
                // EnsureHandle creates the window handle before Show, so Revit's main window can
                // be set as owner and the list stays above Revit.
                helper.EnsureHandle();
                helper.Owner = uiApp.MainWindowHandle;

                // Windowクローズ時に ExternalEvent を破棄して参照を解放
                _window.Closed += (s, e) =>
                {
                    // Nulling _window makes the next Execute skip the reuse branch and build
                    // everything anew.
                    _extEvent?.Dispose();
                    _extEvent = null;
                    _handler  = null;
                    _window   = null;
                };
                // Show is modeless, so Execute returns Succeeded while the window stays open.
                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message string is handed back to Revit together with Result.Failed.
                message = QUANOVIO.Shared.Lang.T("CAD一覧で予期しないエラー: ", "CAD list unexpected error: ") + ex.Message;
                return Result.Failed;
            }
        }
    }

    // ============================================================
    //  CadLayerReader — インポート済み・リンク済みCADのレイヤー抽出

    public static class CadLayerReader
    {
        /// <summary>
        /// Returns one item per subcategory of each distinct CAD category placed in the active
        /// view, sorted by layer name. Example: two instances of the same DWG share one category,
        /// so its layers appear once, with the file name and halftone of the first instance met.
        /// </summary>
        public static List<CadLayerItem> ReadLayers(UIDocument uiDoc)
        {
            Document doc  = uiDoc.Document;
            View     view = uiDoc.ActiveView;
            var      list = new List<CadLayerItem>();

            // ImportInstance（インポート＋リンク両方含む）を列挙する
            // 同じCategory(CADファイル単位)が複数ImportInstanceに参照される場合があるため
            // 親カテゴリIdで重複除去する
            var seenCatIds = new System.Collections.Generic.HashSet<ElementId>();
            // Passing view.Id limits the collector to instances visible in that view;
            // ImportInstance covers both imported and linked CAD.
            List<ImportInstance> instances = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>()
                .ToList();

            foreach (ImportInstance inst in instances)
            {
                Category? cat = inst.Category;
                // Instances without a category are skipped and produce no rows.
                if (cat == null) continue;

                // 同じCategory（=同じCADファイル）の重複を除去
                if (!seenCatIds.Add(cat.Id)) continue;

                // CADファイル名 → ElementType名で取得
                string fileName = GetCadFileName(doc, inst);
                // Linked or imported is taken from the instance and applies to all its layers.
                bool isLinked   = inst.IsLinked;

                // ImportInstance レベルで Halftone を読む
                // （サブカテゴリレベルではなくインスタンスレベルで半調が当たっている）
                bool instHalftone = false;
                // If the override read throws, halftone stays false.
                try
                {
                    OverrideGraphicSettings instOvr = view.GetElementOverrides(inst.Id);
                    instHalftone = instOvr != null && instOvr.Halftone;
                }
                catch { /* スキップ */ }

                // Each subcategory of a CAD category is one layer of that file.
                foreach (Category sub in cat.SubCategories)
                {
                    if (sub == null) continue;

                    bool isHidden = false;
                    // If the hidden state cannot be read, the layer is treated as visible.
                    try { isHidden = view.GetCategoryHidden(sub.Id); }
                    catch { /* スキップ */ }

                    // Object initializers assign members in written order, so GetOverrideSummary
                    // fills these out locals before HasOverrideColor and the Ov* properties read
                    // them.
                    bool hasOvColor; byte ovR, ovG, ovB;
                    bool hasOvPat;   ElementId ovPatId;
                    list.Add(new CadLayerItem
                    {
                        CadFileName      = fileName,
                        LayerName        = sub.Name,
                        CategoryId       = sub.Id,
                        ParentCategoryId = cat.Id,
                        IsLinked         = isLinked,
                        IsVisible        = !isHidden,
                        ColorBrushes     = GetColorBrushes(view, sub),
                        IsHalftone       = instHalftone,
                        OverrideSummary  = GetOverrideSummary(view, sub,
                                              out hasOvColor, out ovR, out ovG, out ovB,
                                              out hasOvPat, out ovPatId),
                        HasOverrideColor   = hasOvColor,
                        OvColorR           = ovR, OvColorG = ovG, OvColorB = ovB,
                        HasOverridePattern = hasOvPat,
                        OvPatternId        = ovPatId,
                    });
                }
            }

            // Sorts across all files by layer name, ignoring case, using the current culture.
            list.Sort((a, b) => string.Compare(a.LayerName, b.LayerName,
                StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        /// <summary>
        /// 配置されているCADファイル名を取得する。
        /// </summary>
        private static string GetCadFileName(Document doc, ImportInstance inst)
        {
            // ① ElementType から取得
            ElementId typeId = inst.GetTypeId();
            // The type name is preferred; a missing type or empty name falls back to the category
            // name, and a null category to the text from Lang.T("CAD", "CAD").
            if (typeId != ElementId.InvalidElementId)
            {
                Element? type = doc.GetElement(typeId);
                if (type != null && !string.IsNullOrEmpty(type.Name))
                    return type.Name;
            }

            // ② Category名にフォールバック
            return inst.Category?.Name ?? QUANOVIO.Shared.Lang.T("CAD", "CAD");
        }

        /// <summary>
        /// Categoryのオーバーライド設定を文字列サマリーに変換する。
        /// 同時に「線色」「パターン」の有無もフラグで返す。
        /// </summary>
        private static string GetOverrideSummary(
            View view, Category cat,
            out bool hasOverrideColor, out byte ovR, out byte ovG, out byte ovB,
            out bool hasPattern,        out ElementId ovPatternId)
        {
            // All outs get defaults first so every return path, including the catch, leaves them
            // assigned.
            hasOverrideColor = false; ovR = 0; ovG = 0; ovB = 0;
            hasPattern = false;       ovPatternId = ElementId.InvalidElementId;
            try
            {
                OverrideGraphicSettings ovr = view.GetCategoryOverrides(cat.Id);
                // A null override object yields an empty summary with all flags false.
                if (ovr == null) return "";

                var parts = new List<string>();

                // 線色オーバーライド
                Color c = ovr.ProjectionLineColor;
                // Only a valid projection line color counts as a color override.
                if (c != null && c.IsValid)
                {
                    hasOverrideColor = true;
                    ovR = c.Red; ovG = c.Green; ovB = c.Blue;
                    parts.Add(QUANOVIO.Shared.Lang.T(
                        $"色:{c.Red},{c.Green},{c.Blue}",
                        $"Color:{c.Red},{c.Green},{c.Blue}"));
                }

                // 線白（太さ）
                int weight = ovr.ProjectionLineWeight;
                // Only positive weights are added to the summary.
                if (weight > 0)
                    parts.Add(QUANOVIO.Shared.Lang.T($"線白:{weight}", $"Weight:{weight}"));

                // 投影線パターン
                ElementId patId = ovr.ProjectionLinePatternId;
                // The pattern flag is set for any valid id, the solid pattern included.
                if (patId != null && patId != ElementId.InvalidElementId)
                {
                    hasPattern  = true;
                    ovPatternId = patId;
                    // Solid is labeled by text; other patterns use their element name, and a
                    // pattern without a name sets the flag but adds no text.
                    if (patId != LinePatternElement.GetSolidPatternId())
                    {
                        LinePatternElement? lp =
                            view.Document.GetElement(patId) as LinePatternElement;
                        if (lp != null && !string.IsNullOrEmpty(lp.Name))
                            parts.Add(lp.Name);
                    }
                    else
                    {
                        parts.Add(QUANOVIO.Shared.Lang.T("実線", "Solid"));
                    }
                }

                // Parts join in color, weight, pattern order, e.g. "色:255,0,0, 実線" in Japanese.
                return string.Join(", ", parts);
            }
            catch { return ""; }
        }

        /// <summary>
        /// CADレイヤーの元の色とOVERRIDE色のリストを返す。
        /// [0]=元の色, [1]（存在し異なる場合）=OVERRIDE色
        /// </summary>
        private static List<System.Windows.Media.SolidColorBrush> GetColorBrushes(View view, Category cat)
        {
            // Index 0 always holds the layer's own color; an override color is added at index 1
            // only when it differs.
            var brushes = new List<System.Windows.Media.SolidColorBrush>();

            // 元の色（カテゴリデフォルト）
            Color origColor = cat.LineColor;
            // The subcategory's own line color is used as the original color.
            if (origColor != null && origColor.IsValid)
            {
                brushes.Add(ReadLayers2(origColor));
            }
            else
            {
                // フォールバック：白
                var w = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                // White is used when the layer has no valid line color.
                w.Freeze(); brushes.Add(w);
            }

            // ビューオーバーライド色
            try
            {
                OverrideGraphicSettings ovr = view.GetCategoryOverrides(cat.Id);
                Color ovColor = ovr?.ProjectionLineColor;
                if (ovColor != null && ovColor.IsValid)
                {
                    // E.g. original 255,0,0 with override 255,0,0 adds nothing; override 0,0,255
                    // adds a second brush. An invalid original always counts as different.
                    bool differs = origColor == null || !origColor.IsValid
                        || ovColor.Red != origColor.Red
                        || ovColor.Green != origColor.Green
                        || ovColor.Blue != origColor.Blue;
                    if (differs)
                        brushes.Add(ReadLayers2(ovColor));
                }
            }
            catch { /* スキップ */ }

            // Always holds at least one brush, which ColorBrush and ColorRgbText rely on.
            return brushes;
        }

        /// <summary>
        /// Converts a Revit color to a WPF brush with the same red, green and blue values.
        /// </summary>
        internal static System.Windows.Media.SolidColorBrush ReadLayers2(Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue));
            // Freezing makes the brush immutable, so WPF can share it and use it from other
            // threads.
            b.Freeze();
            return b;
        }
    }
}
