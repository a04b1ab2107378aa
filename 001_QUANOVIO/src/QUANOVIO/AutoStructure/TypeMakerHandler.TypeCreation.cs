/*
 * Plans and runs a batch that creates or updates wall types, or family types of the family in
 * FamilyId, from the candidates in ToCreate, inside one Revit transaction. CreateOrUpdateTypes
 * asks how to treat names that already exist, then builds a list of PlanItems. Candidates whose
 * names parse into the same floor-group key are merged into one group head, whose name is rebuilt
 * from the union of their parts. After an optional ConfirmPlan check, each item runs in its own
 * SubTransaction through ApplyCandidate, which duplicates a template type and writes millimetre
 * sizes as feet. Results go to createdHandlers and LastMade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoStructure
{
    /// <summary>成員類型製作外部事件處理器 — 在 Revit API context 內批次製作/更新 standard type。</summary>
    public partial class TypeMakerHandler : IExternalEventHandler
    {
        private void CreateOrUpdateTypes(Document doc)
        {
            // A null ToCreate is handled like an empty list, so the early message below covers
            // both cases.
            var targets = ToCreate ?? new List<TypeCandidate>();
            if (targets.Count == 0) { createdHandlers?.Invoke(Lang.T("TypeMaker：目前沒有可建立或更新的成員類型。", "TypeMaker: No member types to create or update currently.")); return; }

            // Primary is kept only when no target exists, and then it has no effect, because the
            // action is read only for targets with Exists set.
            var action = ExistingTypeAction.Primary;
            int existingCount = targets.Count(t => t.Exists);
            if (existingCount > 0)
            {
                var chosen = AskExistingTypeAction(existingCount);
                // A null callback marks cancellation, and nothing in the document has been touched
                // yet.
                if (chosen == null) { createdHandlers?.Invoke(null); return; }   // 取消：不開交易
                action = chosen.Value;
            }
            heightOverrides = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);  // 準備層高對照
            // Level elevations are keyed by trimmed level name, matched case-insensitively. Any
            // exception is swallowed, so the map can end up partial or empty.
            try { foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level))) heightOverrides[lv.Name.Trim()] = lv.Elevation; } catch { }
            // This set grows as names are planned, so two candidates in one batch can't be given
            // the same name.
            var existing = new HashSet<string>(GetExistingTypeNames(doc), StringComparer.OrdinalIgnoreCase);   // 預算避免同批次重名

            var plan = new List<PlanItem>();
            int skippedExisting = 0, mergeNoOverwrite = 0;
            // Throughout the planning, PlanItem.Status holds the group key and Notes holds the
            // parsed parts. WallElement holds an existing type to edit, and FamilyElement holds an
            // existing type to rename only.
            var otherGroups = new Dictionary<string, PlanItem>(StringComparer.OrdinalIgnoreCase);     // 另樓層候選：樓層鍵 → 母體
            if (OtherFloor != OtherFloorMode.Ask)
            {   // 預掃已在庫中的另樓層類型
                // The first existing type found for each key becomes that group's head. It has no
                // Candidate, and it is kept only when FindTypeByName resolves it for the current
                // Kind.
                foreach (var nm in existing.ToList())
                    if (TryParseFloors(nm, out var pk, out var rest) && !otherGroups.ContainsKey(pk)) { var hit = FindTypeByName(doc, nm); if (hit != null) otherGroups[pk] = new PlanItem { Label = nm, WallElement = hit, Status = pk, Notes = rest }; }
            }
            foreach (var t in targets)
            {
                if (t.Exists && action == ExistingTypeAction.Primary) { skippedExisting++; continue; }  // 不動既有名
                // Only new names merge into a group. Candidates flagged Exists fall through to the
                // normal path below.
                if (!t.Exists && OtherFloor != OtherFloorMode.Ask && TryParseFloors(t.NewName, out var pk, out var rest) && otherGroups.TryGetValue(pk, out var g))
                {
                    // In Skip mode, a match is counted and dropped, and no type is made for it.
                    if (OtherFloor == OtherFloorMode.Skip) { mergeNoOverwrite++; }
                    else
                    {   // 一律併入：樓層聯集
                        // Group parts come first, then this candidate's new parts, with duplicates
                        // removed case-insensitively.
                        var union = g.Notes.Concat(rest).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        string merged = BuildFloorName(g.Status, union);
                        // The rebuilt name equals the head's current label, so this candidate adds
                        // nothing.
                        if (string.Equals(merged, g.Label, StringComparison.OrdinalIgnoreCase)) { mergeNoOverwrite++; }   // 名稱已含：不動、不新
                        else
                        {
                            g.Notes = union;
                            // The head is an existing document type that is not in the plan yet. A
                            // lead item is added that will rename that type, and it replaces the
                            // head, so later merges for this key update the lead.
                            if (g.Candidate == null && g.FamilyElement == null && g.WallElement != null)
                            {   // 母體為既有類型 → 以本列改名該類型
                                existing.Remove(g.Label);
                                // Since FamilyElement is set, execution only renames the type, and
                                // the Candidate sizes are not applied.
                                var lead = new PlanItem { Candidate = t, Label = merged, FamilyElement = g.WallElement, Status = g.Status, Notes = union };
                                otherGroups[pk] = lead; plan.Add(lead); existing.Add(merged);
                            }
                            else { existing.Remove(g.Label); g.Label = merged; existing.Add(merged); }
                        }
                    }
                    // A merged candidate never becomes a plan item of its own.
                    continue;
                }
                var p = new PlanItem { Candidate = t, Label = t.NewName };
                // Secondary edits the existing type in place. If the lookup returns null,
                // ApplyCandidate duplicates the template under the same name.
                if (t.Exists && action == ExistingTypeAction.Secondary) p.WallElement = FindTypeByName(doc, t.NewName);
                else if (t.Exists) p.Label = MakeUniqueName(t.NewName, existing);   // 撞名 → 改名建新
                else if (existing.Contains(p.Label)) p.Label = MakeUniqueName(p.Label, existing);
                existing.Add(p.Label);
                plan.Add(p);
                // The first planned item of each key becomes the group head for later candidates.
                if (OtherFloor != OtherFloorMode.Ask && TryParseFloors(p.Label, out var bp, out var br) && !otherGroups.ContainsKey(bp))
                { p.Status = bp; p.Notes = br; otherGroups[bp] = p; }   // 本批第一筆同族者即母體
            }
            // Dropped and no-change merges are counted together with the skipped existing names.
            skippedExisting += mergeNoOverwrite;
            if (plan.Count == 0) { createdHandlers?.Invoke(Lang.T($"TypeMaker：沒有需要處理的成員類型（另有 {skippedExisting} 個既存類型名未覆寫）。", $"TypeMaker: No member types to process ({skippedExisting} existing type name(s) not overwritten).")); return; }

            if (ConfirmPlan != null)
            {
                var rows = plan.Select(DelegateCache.Instance.CreatePlanRow).ToList();
                // A false answer cancels in the same way as the dialog's Cancel button.
                if (!ConfirmPlan(rows)) { createdHandlers?.Invoke(null); return; }
            }

            var created = new List<string>(); var updated = new List<string>(); var otherMerged = new List<string>();
            var failed = new List<string>();

            // One outer transaction with a SubTransaction per item lets a failing item roll back
            // alone while the others are kept.
            using (var tx = new Transaction(doc, "TypeMaker 製作成員類型"))
            {
                tx.Start();
                foreach (var p in plan)
                {
                    using var st = new SubTransaction(doc);
                    st.Start();
                    string err;
                    try
                    {
                        if (p.FamilyElement != null) { p.FamilyElement.Name = p.Label; err = null; }       // 既有母體 → 直接改名
                        else err = ApplyCandidate(doc, p.Candidate, p.Label, p.WallElement);
                    }
                    catch (Exception ex) { err = ex.Message; }

                    if (err == null)
                    {
                        TxCheck.CommitOrThrow(st);
                        // An item's result class comes from its fields. FamilyElement means merged
                        // by rename, WallElement means updated, and otherwise the type was
                        // created.
                        if (p.FamilyElement != null) otherMerged.Add(p.Label);
                        else if (p.WallElement != null) updated.Add(p.Label);
                        else created.Add(p.Label);
                    }
                    else
                    {
                        TxCheck.RollBackIfOpen(st);
                        failed.Add(p.Label + "：" + err);
                    }
                }

                // The transaction is committed only when at least one item succeeded. Otherwise
                // the whole transaction is rolled back.
                if (created.Count + updated.Count + otherMerged.Count > 0)
                {
                    var status = tx.Commit();
                    // On a failed commit, the method returns before LastMade is set, and no
                    // summary is sent.
                    if (status != TransactionStatus.Committed) { createdHandlers?.Invoke(Lang.T($"TypeMaker：交易未提交（{status}），回復中。", $"TypeMaker: Transaction not committed ({status}), rolling back.")); return; }
                }
                else TxCheck.RollBackIfOpen(tx);
            }

            // LastMade holds every label that succeeded, matched case-insensitively.
            LastMade = new HashSet<string>(created.Concat(updated).Concat(otherMerged), StringComparer.OrdinalIgnoreCase);

            string msg = Lang.T($"TypeMaker 完成：建立 {created.Count} 個", $"TypeMaker complete: created {created.Count}");
            if (updated.Count > 0) msg += Lang.T($"、更新 {updated.Count} 個", $", updated {updated.Count}");
            if (otherMerged.Count > 0) msg += Lang.T($"、併入 {otherMerged.Count} 個（另樓層同族群）", $", merged {otherMerged.Count} (other-floor family)");
            if (skippedExisting > 0) msg += Lang.T($"、改名避撞 {skippedExisting} 個", $", renamed for no collision {skippedExisting}");
            if (failed.Count > 0)
            {
                // Failures are grouped by reason, largest group first.
                var byReason = failed.Select(DelegateCache.Instance.SplitLabelKey).GroupBy(DelegateCache.Instance.GetWhyLine).OrderByDescending(DelegateCache.Instance.CountGroupItems);
                msg += Lang.T($"、失敗 {failed.Count} 個", $", failed {failed.Count}");
                foreach (var grp in byReason)
                {
                    var names = grp.Take(3).Select(DelegateCache.Instance.GetFieldName).ToList();
                    int n = grp.Count();
                    // Up to three names are shown per reason, with an ellipsis when there are
                    // more. Example: 5 failures show 3 names followed by "…".
                    msg += "\n失敗：" + grp.Key + Lang.T($" ×{n} 個", $" ×{n}") + "：" + string.Join("；", names) + (n > 3 ? Lang.T(" …", " …") : "");
                }
            }
            createdHandlers?.Invoke(msg);
        }

        /// <summary>對話框選項 ①②③，取消回 null。</summary>
        private ExistingTypeAction? AskExistingTypeAction(int count)
        {
            // Cancel is the default button and cancellation is allowed, so closing the dialog maps
            // to null.
            var td = new TaskDialog("TypeMaker ─ 既存類型命名相符")
            {
                MainInstruction = Lang.T($"所選成員類型中，有 {count} 個的名稱與現有的類型相同。", $"{count} selected member type(s) share names with existing types."),
                MainContent = Lang.T("要如何處理？（同樣是不同輸出情境的兩類，易生混淆，請留心）", "How to proceed? (Two types of different output contexts, potential confusion, please be careful)"),
                AllowCancellation = true,
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Lang.T("① 依尺寸補/改名並複製成新型", "① Name/copy by size, new type"), Lang.T("既有貨色（超出標準類型）各自一型、各自改名，其中「本系類型顯示值與「應產之類型」不符（尺寸偏差）」且當時為新型者附上理由備註；布子數／檔位不是改型的規準，也不靠它自動分版 (R3、Q5)。", "Existing (non-standard) each gets own type, own name, Remark notes for size deviation; no cross-type merge/deduplication, no auto-split based on holes/zones."));
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Lang.T("② 同名型改大型號（需為一般標準型號）", "② Same-name type change to larger size (requires standard type)"), Lang.T("單一在場族群未改名者保真改為「應產之類型」（寬緩容差 1.5mm，與 R5 對齊）：一般族群→標準型，故意偏差（如 755）→ 依實測 NPS 尺碼表改為新近者；多在場族群無法改名（改不了另一族群的名稱）/ DN 製管類型無名對應 → 大型號以複製新型（原型不動）。", "Same-name, leaving surplus in place → copied as new type. [Standard-size] single resident → faithful size modified to prescribed (lenient ±1.5mm, aligned with R5): standard types: to standardized type; intentional deviations (755) → latest per NPS measured table; multiple residents (Name cannot change other's names)/DN-pipe type no Name mapping → dup new type, original unchanged"));
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, Lang.T("③ 二者結合", "③ Combined two"), Lang.T("① ＋ ② 一起做，本系類需為標準型號的去修改，其列尾註該行。", "① + ② together, standard-type items modified, each marked with Remark: 'Faithful Output'."));
            // Link 1 maps to Secondary (edit in place), link 2 to Primary (skip existing names),
            // and link 3 to Tertiary (create under a suffixed name).
            switch (td.Show())
            {
                case TaskDialogResult.CommandLink1: return ExistingTypeAction.Secondary;
                case TaskDialogResult.CommandLink2: return ExistingTypeAction.Primary;
                case TaskDialogResult.CommandLink3: return ExistingTypeAction.Tertiary;
                default: return null;
            }
        }

        /// <summary>產新型的名稱 = 第一個不與環境同名者（◎_2、◎_3…）。</summary>
        private static string MakeUniqueName(string wanted, HashSet<string> inUse)
        {
            // Suffixes start at 2, and the bare name is never returned. Example: with "B1" and
            // "B1_2" in use, the result is "B1_3". The loop ends because the set is finite.
            for (int i = 2; ; i++)
            {
                string cand = wanted + "_" + i;
                if (!inUse.Contains(cand)) return cand;
            }
        }

        /// <summary>依 Name 找既存類型。</summary>
        private Element FindTypeByName(Document doc, string name)
        {
            // Wall types are searched across the whole document. Other kinds search only the types
            // of the FamilyId family, and get null when it can't be resolved.
            if (Kind == TypeMemberKind.Wall)
                return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => string.Equals(((Element)x).Name, name, StringComparison.OrdinalIgnoreCase));
            var family = FamilyId != null ? doc.GetElement(FamilyId) as Family : null;
            if (family == null) return null;
            return family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).FirstOrDefault(x => string.Equals(((Element)x).Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>依候選尺寸製作/更新一個標準型號。</summary>
        private string ApplyCandidate(Document doc, TypeCandidate t, string name, Element existing)
        {
            // Returns null on success and error text otherwise, which the caller treats as the
            // item's result.
            if (Kind == TypeMemberKind.Wall)
            {
                var wt = existing as WallType;
                if (wt == null)
                {
                    var tpl = TemplateId != null ? doc.GetElement(TemplateId) as WallType : null;
                    if (tpl == null) return Lang.T("找不到複製來源的牆體類別（看果）", "Source wall type not found (leaving boss)");
                    // A new type copies the template's settings, and only the thickness is then
                    // set.
                    wt = ((ElementType)tpl).Duplicate(name) as WallType;
                }
                return ApplyWallThickness(wt, t.Width);
            }

            // Blocked text is returned as the error for non-wall kinds. The wall branch above
            // never reads it.
            if (!string.IsNullOrEmpty(t.Blocked)) return t.Blocked;                     // 不可生成的截面一律跳過
            if (string.IsNullOrEmpty(WidthParam)) return Lang.T("未偵測到鋼梁族群（先按 M1 左下角的「學習裸型態」掃描樣本庫）", "Steel beam family not detected (first click 'Learn Bare Type' bottom-left for library scan)");
            var symbol = existing as FamilySymbol;
            if (symbol == null)
            {
                // Without an existing type, the template symbol is duplicated under the planned
                // name.
                var tpl = TemplateId != null ? doc.GetElement(TemplateId) as FamilySymbol : null;
                if (tpl == null) return Lang.T("找不到複製來源，因本部尺寸不一，故不另建：鋼梁", "Steel beam variant not to be copied; source type not found");
                symbol = ((ElementType)tpl).Duplicate(name) as FamilySymbol;
                if (symbol == null) return Lang.T("複製標準型號失敗：鋼梁", "Failed to duplicate standard type: steel beam");
            }
            if (t.Round)
            {
                // A width parameter whose name matches "diameter" gets the full width, and any
                // other gets half of it. Example: a width of 300 sets 150.
                string rErr = SetDimensionParam(symbol, WidthParam, Regex.IsMatch(WidthParam, "直?[Dd][Ii][Aa][Mm][Ee][Tt][Ee][Rr]") ? t.Width : t.Width / 2.0);
                // For a round section, steel sizes are written only when SectionHeight is
                // positive.
                if (rErr != null || t.SectionHeight <= 0) return rErr;
                if (!string.IsNullOrEmpty(SteelDepthParam))
                    rErr = SetDimensionParam(symbol, SteelDepthParam, t.SectionHeight);
                if (rErr == null && !string.IsNullOrEmpty(SteelWidthParam))
                    rErr = SetDimensionParam(symbol, SteelWidthParam, t.SectionBreadth);
                if (rErr == null && t.WebThickness > 0 && !string.IsNullOrEmpty(TwParam))
                    rErr = SetDimensionParam(symbol, TwParam, t.WebThickness);
                if (rErr == null && t.FlangeThickness > 0 && !string.IsNullOrEmpty(TfParam))
                    rErr = SetDimensionParam(symbol, TfParam, t.FlangeThickness);
                return rErr;
            }

            // Width is always written. Each later size is written only when it is positive and its
            // parameter is configured, and the chain stops at the first error.
            string err = SetDimensionParam(symbol, WidthParam, t.Width);
            if (err == null && t.Height > 0 && !string.IsNullOrEmpty(DepthParam))
                err = SetDimensionParam(symbol, DepthParam, t.Height);
            if (err == null && t.SectionHeight > 0 && !string.IsNullOrEmpty(SteelDepthParam))
                err = SetDimensionParam(symbol, SteelDepthParam, t.SectionHeight);
            if (err == null && t.SectionBreadth > 0 && !string.IsNullOrEmpty(SteelWidthParam))
                err = SetDimensionParam(symbol, SteelWidthParam, t.SectionBreadth);
            if (err == null && t.WebThickness > 0 && !string.IsNullOrEmpty(TwParam))
                err = SetDimensionParam(symbol, TwParam, t.WebThickness);
            if (err == null && t.FlangeThickness > 0 && !string.IsNullOrEmpty(TfParam))
                err = SetDimensionParam(symbol, TfParam, t.FlangeThickness);
            // Fillet sizes are adjusted only when both thicknesses are given and every write
            // before it succeeded. Its failures are not reported.
            if (err == null && t.WebThickness > 0 && t.FlangeThickness > 0) SetSectionParameters(symbol, t);

            return err;
        }

        /// <summary>依腹板／翼板厚度調整型鋼的圓角半徑與相依尺寸（有對應參數時）。</summary>
        private void SetSectionParameters(FamilySymbol symbol, TypeCandidate t)
        {
            Parameter FindWritableParameter(string[] names)
            {
                foreach (var n in names)
                {
                    var p = symbol.LookupParameter(n);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) return p;
                }
                return null;
            }

            try
            {
                // A positive SectionHeight means the steel section sizes apply. Otherwise the
                // outer width and height are used.
                double width = t.SectionHeight > 0 ? t.SectionBreadth : t.Width;
                double depth = t.SectionHeight > 0 ? t.SectionHeight : t.Height;
                if (width <= 0 || depth <= 0) return;
                double tw = t.WebThickness;
                double tf = t.FlangeThickness;
                // The radius is capped at 80% of the smaller clear space, with a floor of 0.5.
                // Example: width 200, depth 400, tw 8 and tf 13 give min(96, 187) × 0.8 = 76.8.
                double maxRadius = Math.Max(0.5, Math.Min(width / 2 - tw / 2, depth / 2 - tf) * 0.8);
                var radiusParam = FindWritableParameter(new[] { "r", "R", "Radius", "Root Radius", "Fillet Radius", "圓角半徑" });
                var kParam = FindWritableParameter(new[] { "k" });
                var k1Param = FindWritableParameter(new[] { "k1" });
                // The current radius is read in mm (feet × 304.8). Parameter k is treated as tf
                // plus the radius, and tf is used when neither parameter exists.
                double radius = radiusParam != null ? radiusParam.AsDouble() * 304.8 : kParam != null ? kParam.AsDouble() * 304.8 - tf : tf;
                // An out-of-range radius falls back to tf, bounded below by 1 and above by
                // maxRadius. Example: 90 becomes 13.
                if (radius <= 0 || radius > maxRadius) radius = Math.Min(maxRadius, Math.Max(tf, 1));
                // Rounds to the nearest 0.5 mm. Example: 12.3 becomes 24.6, rounds to 25, and
                // gives 12.5.
                radius = Math.Round(radius * 2, MidpointRounding.AwayFromZero) / 2;
                radiusParam?.Set(radius / 304.8);
                // With tf 13, tw 8 and radius 13, k becomes 26 mm and k1 becomes 17 mm.
                kParam?.Set((tf + radius) / 304.8);
                k1Param?.Set((tw / 2 + radius) / 304.8);
            }
            catch { }
        }

        /// <summary>設定長度參數（mm），成功回 null，否則回錯誤訊息。</summary>
        private static string SetDimensionParam(FamilySymbol symbol, string param, double mm)
        {
            var p = symbol.LookupParameter(param);
            // Only writable parameters stored as doubles are accepted, and a missing name yields
            // error text rather than an exception.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                return Lang.T("'" + param + "' 參數不存在、唯讀或非長度型別", "Parameter '" + param + "'");
            // Revit stores lengths in feet. Example: 300 mm is written as about 0.984.
            p.Set(mm / 304.8);
            return null;
        }
    }
}
