using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using QUANOVIO.CopyParameter.Models;

namespace QUANOVIO.CopyParameter.Services
{
    /// <summary>
    /// Copy-to-Project-Parameters 的纯逻辑层（对话框里的数据采集 / 单文档应用）。
    /// 不含 UI；所有方法降级返回值而非抛出（Revit API 调用可能因状态而失败）。
    /// </summary>
    public static class CopyParamService
    {
        // ─────────────────────────────── 数据采集 ───────────────────────────────

        /// <summary>
        /// 枚举当前文档中「已绑定」的共享参数。
        /// 按名称匹配 SharedParameterElement；找不到对应共享参数元素的绑定（项目参数）忽略。
        /// </summary>
        public static List<SharedParamItem> CollectBoundShared(Document doc)
        {
            var list = new List<SharedParamItem>();
            if (doc == null) return list;

            // 1) 一次性建立「参数名 → SharedParameterElement」索引（避免逐个参数 FindSharedParameter 的反复全表扫描）
            var byName = new Dictionary<string, SharedParameterElement>(StringComparer.Ordinal);
            try
            {
                foreach (SharedParameterElement spe in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                {
                    try
                    {
                        InternalDefinition d = spe.GetDefinition();
                        if (d != null && !byName.ContainsKey(d.Name)) byName[d.Name] = spe;
                    }
                    catch { }
                }
            }
            catch { }

            // 2) 遍历绑定表
            try
            {
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    ElementBinding binding = it.Current as ElementBinding;
                    if (def == null || binding == null) continue;
                    if (!byName.TryGetValue(def.Name, out SharedParameterElement spe)) continue; // 非共享参数，忽略

                    var catNames = new List<string>();
                    var catIds = new HashSet<int>();
                    try
                    {
                        foreach (Category c in binding.Categories)
                        {
                            if (c == null) continue;
                            catNames.Add(c.Name);
                            try
                            {
                                var bic = (int)ElementIdHelper.GetValue(c.Id);
                                if (bic < 0) catIds.Add(bic); // 过滤自定义族类别
                            }
                            catch { }
                        }
                    }
                    catch { }
                    catNames.Sort(StringComparer.CurrentCulture);

                    list.Add(new SharedParamItem
                    {
                        Guid = spe.GuidValue,
                        Name = def.Name,
                        TypeName = GetTypeName(doc, def),
                        RevitGroup = GetGroupName(def),
                        IsInstance = binding is InstanceBinding,
                        SourceCategories = catNames.Count == 0 ? "?" : string.Join("，", catNames.ToArray()),
                        SourceCategoryIds = catIds,
                        SourceIndex = list.Count
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// 参数组显示名（本地化标签，取不到标签时退回 TypeId）。
        /// </summary>
        private static string GetGroupName(Definition d)
        {
            try
            {
                ForgeTypeId group = d.GetGroupTypeId();
                if (group == null || group.Empty()) return string.Empty;
                string label = LabelUtils.GetLabelForGroup(group);
                return string.IsNullOrEmpty(label) ? group.TypeId : label;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// 参数类型显示名：GetDataType → GetLabelForSpec，取不到标签时退回 TypeId。
        /// </summary>
        private static string GetTypeName(Document doc, Definition def)
        {
            try
            {
                ForgeTypeId spec = def.GetDataType();
                string label = LabelUtils.GetLabelForSpec(spec);
                return string.IsNullOrEmpty(label) ? spec.TypeId : label;
            }
            catch { return "（未知）"; }
        }

        /// <summary>枚举可绑定的 Category（AllowsBoundParameters），按名称排序供对话框选择。</summary>
        public static List<CategoryPick> CollectCategories(Document doc)
        {
            var list = new List<CategoryPick>();
            if (doc == null) return list;
            try
            {
                // doc.Settings.Categories 是文档全部类别（含模型/注释/模式/分析模型/import 等），
                // 比只枚举 Model 类别更贴近 Revit「项目参数 → 添加到类别」对话框的覆盖面。
                CategoryNameMap cats = doc.Settings.Categories;
                foreach (Category c in cats)
                {
                    if (c == null) continue;
                    bool ok;
                    try { ok = c.AllowsBoundParameters; } catch { continue; }
                    if (!ok) continue;

                    // 过滤自定义族类别：BIC 小于 0 的为系统内置类别（Walls/Floors 为 -2000011 等负值），
                    // 自定义 Family 类别才是正值。
                    int bic;
                    try { bic = (int)ElementIdHelper.GetValue(c.Id); } catch { continue; }
                    if (bic >= 0) continue;

                    list.Add(new CategoryPick { Name = c.Name, Bic = bic });
                }
            }
            catch { }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return list;
        }

        // ─────────────────────────────── 应用前 / 应用后检测 ───────────────────────────────

        /// <summary>
        /// 选中参数 + 类别 + 模式 是否已在目标文档中「完全匹配」 —— 用于禁用「一键创建」按钮。
        /// 严格语义：
        ///   全部 plan 在 target 都绑定；Skip 模式下只要求已绑定；
        ///   其他模式下实例/类型与选中一致、参数组与选中一致、选中类别 ⊆ 目标类别（Overwrite 时须相等）。
        /// plan.Group 为 null 时跳过 group 比对（caller 未做 CaptureGroups）。
        /// </summary>
        public static bool AlreadyApplied(Document doc, List<ParamPlan> plans, ExistingParamMode mode)
        {
            try
            {
                BindingMap bindings = doc.ParameterBindings;
                foreach (ParamPlan p in plans)
                {
                    SharedParameterElement spe = SharedParameterElement.Lookup(doc, p.Guid);
                    if (spe == null) return false;
                    InternalDefinition def = spe.GetDefinition();
                    ElementBinding b = def != null ? bindings[def] as ElementBinding : null;
                    if (b == null) return false;

                    if (mode != ExistingParamMode.Skip)
                    {
                        if ((b is InstanceBinding) != p.IsInstance) return false;
                        if (p.Group != null && !EqualGroup(def.GetGroupTypeId(), p.Group)) return false;

                        var targetIds = new HashSet<long>();
                        foreach (Category c in b.Categories)
                            if (c != null) targetIds.Add(ElementIdHelper.GetValue(c.Id));

                        var selectedIds = new HashSet<long>();
                        foreach (int bic in p.Categories)
                        {
                            Category c = null;
                            try { c = Category.GetCategory(doc, (BuiltInCategory)(long)bic); } catch { }
                            if (c != null) { bool ok; try { ok = c.AllowsBoundParameters; } catch { continue; } if (ok) selectedIds.Add(ElementIdHelper.GetValue(c.Id)); }
                        }

                        if (!selectedIds.IsSubsetOf(targetIds)) return false;
                        if (mode == ExistingParamMode.Overwrite && !targetIds.SetEquals(selectedIds)) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // ─────────────────────────────── 单文档应用 ───────────────────────────────

        /// <summary>
        /// 把 plans 中的参数按 defFile 里的同名定义绑定到目标文档 target。
        /// 同名参数已绑定但 GUID 不一致时跳过；已有绑定按 mode 跳过 / 合并 / 覆盖。
        /// 调用方应在本方法前用 CaptureGroups 从源文档捕获 plan.Group。
        /// 返回应用摘要（添加/更新/跳过/失败）。本方法为每个参数自行开/提交 Transaction；调用方负责 target 的 TransactionGroup。
        /// </summary>
        public static ApplyResult ApplyTo(Document target, DefinitionFile defFile, List<ParamPlan> plans, ExistingParamMode mode)
        {
            var result = new ApplyResult();
            if (target == null || defFile == null || plans == null) return result;

            var defs = new Dictionary<string, ExternalDefinition>(StringComparer.Ordinal);
            foreach (DefinitionGroup g in defFile.Groups)
                foreach (Definition d in g.Definitions)
                {
                    var ed = d as ExternalDefinition;
                    if (ed != null && !defs.ContainsKey(ed.Name)) defs[ed.Name] = ed;
                }

            Autodesk.Revit.Creation.Application creApp = target.Application.Create;
            BindingMap bindings = target.ParameterBindings;
            var existingNames = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DefinitionBindingMapIterator it = bindings.ForwardIterator();
                while (it.MoveNext())
                {
                    string name = it.Key?.Name;
                    if (string.IsNullOrEmpty(name) || existingNames.ContainsKey(name)) continue;
                    var guid = Guid.Empty;
                    try
                    {
                        if (it.Key is InternalDefinition id)
                        {
                            var spe = target.GetElement(id.Id) as SharedParameterElement;
                            if (spe != null) guid = spe.GuidValue;
                        }
                    }
                    catch { }
                    existingNames[name] = guid;
                }
            }
            catch { }

            foreach (ParamPlan p in plans)
            {
                try
                {
                    if (existingNames.TryGetValue(p.Name ?? string.Empty, out Guid existingGuid) && existingGuid != p.Guid)
                    {
                        result.Skipped++;
                        result.Notes.Add(p.Name + Lang.T("：同名参数已绑定但 GUID 不一致（例如项目参数或不同来源），已跳过。", ": a parameter with this name is already bound but has a different GUID (for example, a project parameter or another source); skipped."));
                        continue;
                    }
                    if (!defs.TryGetValue(p.Name, out ExternalDefinition def))
                    {
                        result.Failed++;
                        result.Notes.Add(p.Name + Lang.T("：共享参数文件中未找到该共享参数（共享参数文件路径和包含的参数可能未正确设置或缺失）。", ": the shared parameter was not found in the shared parameter file (the shared parameter file path or available shared parameters may not be configured correctly or are missing)."));
                        continue;
                    }

                    // 已有绑定：Skip 模式直接跳过；Merge / Overwrite 在下方写入时处理
                    Binding existing = null;
                    try { existing = bindings[def]; } catch { }
                    if (existing != null && mode == ExistingParamMode.Skip)
                    {
                        result.Skipped++;
                        result.Notes.Add(p.Name + Lang.T("：目标文档已有同名绑定，已跳过。", ": the target document already has a binding with this name; skipped."));
                        continue;
                    }

                    // 无绑定但目标文档已有同 GUID 的共享参数元素 → 先删除该元素，再重新插入绑定
                    if (existing == null) TryRebindOnTypeMismatch(target, p, result);

                    using (var tx = new Transaction(target, "一键复制参数：" + p.Name))
                    {
                        // 吞掉 failure 弹窗，让返回值作为成败依据
                        QuietFailures quiet = QuietFailures.Attach(tx);
                        tx.Start();
                        var cats = creApp.NewCategorySet();
                        foreach (int bic in p.Categories)
                        {
                            Category c = null;
                            try { c = Category.GetCategory(target, (BuiltInCategory)(long)bic); } catch { }
                            if (c != null) { bool ok; try { ok = c.AllowsBoundParameters; } catch { continue; } if (ok) cats.Insert(c); }
                        }
                        // Merge 模式：把目标文档现有绑定的类别并到 cats，跨文档 / 同文档 都生效
                        if (existing != null && mode == ExistingParamMode.Merge)
                        {
                            if (existing is ElementBinding existingEb)
                            {
                                foreach (Category c in existingEb.Categories)
                                    if (c != null && !cats.Contains(c)) cats.Insert(c);
                            }
                        }
                        if (cats.IsEmpty)
                        {
                            // 该参数的所有类别在目标文档都不可用 → 无法绑定，跳过
                            TxCheck.RollBackIfOpen(tx);
                            result.Skipped++;
                            result.Notes.Add(p.Name + Lang.T("：其在所有原始文档中绑定的类别在本项目中都不存在（或不可绑定），已跳过。", "：none of the categories that this parameter was bound to in the original documents exist (or can be bound) in this project; skipped."));
                            continue;
                        }
                        Binding bnd = p.IsInstance ? creApp.NewInstanceBinding(cats) : creApp.NewTypeBinding(cats);
                        bool ok2 = existing != null
                            ? ReInsert(bindings, def, bnd, p)
                            : BindDefinition(bindings, def, bnd, p);
                        if (ok2)
                        {
                            string groupWarning = TryApplyGroup(target, p, bindings, def, bnd);
                            if (groupWarning != null) result.Notes.Add(p.Name + "：" + groupWarning);
                        }

                        TransactionStatus st = tx.Commit();
                        if (st != TransactionStatus.Committed)
                        {
                            result.Failed++;
                            result.Notes.Add(p.Name + Lang.T("：写入事务未成功提交（", ": the write transaction did not commit (") + (quiet.Error != null ? "原因：" + quiet.Error : string.Empty));
                            continue;
                        }
                        if (!ok2)
                        {
                            result.Failed++;
                            result.Notes.Add(p.Name + Lang.T("：创建共享参数绑定失败。", ": failed to create the shared parameter binding."));
                        }
                        else if (existing != null) result.Updated++;
                        else result.Added++;
                    }
                }
                catch (Exception e)
                {
                    result.Failed++;
                    result.Notes.Add(p.Name + "：" + e.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// 目标文档中已有同 GUID 的共享参数元素（但没有绑定）时，先删除该元素，
        /// 让后续 Insert 重新创建共享参数绑定。删除牵连其他元素时放弃。
        /// </summary>
        private static void TryRebindOnTypeMismatch(Document doc, ParamPlan p, ApplyResult result)
        {
            try
            {
                SharedParameterElement spe = SharedParameterElement.Lookup(doc, p.Guid);
                if (spe == null) return;
                using (var tx = new Transaction(doc, "一键复制参数（重建绑定）"))
                {
                    // 同上：吞掉 failure 弹窗
                    QuietFailures.Attach(tx);
                    tx.Start();
                    ICollection<ElementId> deleted = null;
                    try { deleted = doc.Delete(spe.Id); } catch { }
                    if (deleted == null || deleted.Count != 1)
                    {
                        // 删除被拒或会连带删除其他元素时放弃，让后续 Insert 走正常路径
                        TxCheck.RollBackIfOpen(tx);
                        return;
                    }
                    if (tx.Commit() == TransactionStatus.Committed) result.Recreated++;
                }
            }
            catch { }
        }

        /// <summary>插入新绑定；有捕获的参数组时一并指定。</summary>
        private static bool BindDefinition(BindingMap bindings, ExternalDefinition def, Binding bnd, ParamPlan p)
        {
            if (p.Group == null) return bindings.Insert(def, bnd);
            return bindings.Insert(def, bnd, p.Group);
        }

        /// <summary>
        /// 确保参数在目标文档中属于源文档捕获的参数组。
        /// 无法设定时返回提示文本，否则返回 null。
        /// </summary>
        private static string TryApplyGroup(Document doc, ParamPlan p, BindingMap bindings, ExternalDefinition def, Binding bnd)
        {
            if (p.Group == null) return null; // 该 plan 未捕获过目标组

            try
            {
                InternalDefinition GetDefinition() => SharedParameterElement.Lookup(doc, p.Guid)?.GetDefinition();
                InternalDefinition target = GetDefinition();
                if (target == null) return null;
                if (EqualGroup(target.GetGroupTypeId(), p.Group)) return null;

                // 某些 Definition 路径会返回旧实例；重绑一次并重新查定义。
                try { ReInsert(bindings, def, bnd, p); } catch { }
                target = GetDefinition() ?? target;
                if (EqualGroup(target.GetGroupTypeId(), p.Group)) return null;

                try
                {
                    target.SetGroupTypeId(p.Group.Empty() ? new ForgeTypeId(string.Empty) : p.Group);
                }
                catch { }
                if (EqualGroup(target.GetGroupTypeId(), p.Group)) return null;

                // 组为空时最后保底：再用空 ForgeTypeId 设置一次，仍不行则经 reflection 把枚举型属性写成 -1。
                if (p.Group.Empty())
                {
                    try
                    {
                        target.SetGroupTypeId(new ForgeTypeId());
                    }
                    catch { }
                    if (EqualGroup(target.GetGroupTypeId(), p.Group)) return null;

                    try
                    {
                        PropertyInfo prop = typeof(InternalDefinition).GetProperty("GroupTypeId");
                        if (prop != null && prop.CanWrite && prop.PropertyType.IsEnum)
                            prop.SetValue(target, Enum.ToObject(prop.PropertyType, -1));
                    }
                    catch { }
                    if (EqualGroup(target.GetGroupTypeId(), p.Group)) return null;
                }

                return Lang.T($"参数组未能设为「{GroupLabel(p.Group)}」（当前为「{GroupLabel(target.GetGroupTypeId())}」）", $"the parameter group could not be set to \"{GroupLabel(p.Group)}\" (currently \"{GroupLabel(target.GetGroupTypeId())}\")");
            }
            catch { return null; }
        }

        private static bool EqualGroup(ForgeTypeId a, ForgeTypeId b)
        {
            string ta = a?.TypeId ?? string.Empty, tb = b?.TypeId ?? string.Empty;
            return string.Equals(ta, tb, StringComparison.Ordinal);
        }

        private static string GroupLabel(ForgeTypeId g)
        {
            try { return g == null || g.Empty() ? Lang.T("(无)", "(None)") : LabelUtils.GetLabelForGroup(g); }
            catch { return g?.TypeId ?? string.Empty; }
        }

        private static bool ReInsert(BindingMap bindings, ExternalDefinition def, Binding bnd, ParamPlan p)
        {
            if (p.Group == null) return bindings.ReInsert(def, bnd);
            return bindings.ReInsert(def, bnd, p.Group);
        }

        // ─────────────────────────────── 参数组捕获 ───────────────────────────────

        /// <summary>
        /// 给每个 <see cref="ParamPlan"/> 填上源文档中该参数当前所属的参数组（ForgeTypeId）。
        /// </summary>
        public static void CaptureGroups(Document src, List<ParamPlan> plans)
        {
            if (src == null || plans == null) return;
            foreach (ParamPlan p in plans)
            {
                try
                {
                    SharedParameterElement spe = SharedParameterElement.Lookup(src, p.Guid);
                    InternalDefinition id = spe == null ? null : spe.GetDefinition();
                    if (id == null) continue;
                    p.Group = id.GetGroupTypeId() ?? new ForgeTypeId(string.Empty);
                }
                catch { }
            }
        }

        // ─────────────────────────────── 临时 SharedParameterFile / DefinitionFile 流程 ───────────────────────────────

        /// <summary>
        /// 在 app 上临时指向一个含选中共享参数定义的文件，用后由 Dispose 还原 + 删除临时文件。
        /// 必须由调用方来 Dispose（using），否则 Application 上的 SharedParametersFilename 会被卡在临时文件路径。
        /// </summary>
        public class SharedFileScope : IDisposable
        {
            private readonly Autodesk.Revit.ApplicationServices.Application _app;
            private readonly string _originalPath;   // 原始 SharedParametersFilename（可能为 null）
            private readonly string _tempPath;
            /// <summary>临时共享参数文件经 OpenSharedParameterFile 打开得到的 DefinitionFile。</summary>
            public DefinitionFile File { get; private set; }
            /// <summary>失败原因（成功时为 null）。</summary>
            public string Error { get; private set; }

            public SharedFileScope(Autodesk.Revit.ApplicationServices.Application app, Document src, IEnumerable<ParamPlan> plans)
            {
                _app = app;
                try { _originalPath = app.SharedParametersFilename; } catch { _originalPath = null; }
                try
                {
                    _tempPath = Path.Combine(Path.GetTempPath(), "CopyParam_" + Guid.NewGuid().ToString("N") + ".txt");
                    // 写入共享参数文件模板（UTF-8 无 BOM）。
                    System.IO.File.WriteAllText(_tempPath, BuildTemplate(), new UTF8Encoding(false));
                    app.SharedParametersFilename = _tempPath;
                    File = app.OpenSharedParameterFile();
                    if (File == null) { Error = Lang.T("无法打开共享参数临时文件", "Unable to open the temporary shared parameter file"); return; }
                    DefinitionGroup grp = File.Groups.Create("CopyParameters");
                    foreach (ParamPlan p in plans)
                    {
                        try { CreateDef(grp, src, p); } catch { }
                    }
                }
                catch (Exception e) { Error = e.Message; }
            }

            /// <summary>
            /// 共享参数文件模板：文件头 + META 版本行 + GROUP / PARAM 表头，具体参数定义由后续 Definitions.Create 追加。
            /// 头注释第一行必须是 "# This is a Revit shared parameter file."，否则 Revit 不识别为共享参数文件。
            /// </summary>
            private static string BuildTemplate()
            {
                return "# This is a Revit shared parameter file.\r\n"
                     + "# Do not edit manually.\r\n"
                     + "*META\tVERSION\tMINVERSION\r\n"
                     + "META\t2\t1\r\n"
                     + "*GROUP\tID\tNAME\r\n"
                     + "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEFROMEXISTING\r\n";
            }

            private static void CreateDef(DefinitionGroup grp, Document src, ParamPlan p)
            {
                SharedParameterElement spe = SharedParameterElement.Lookup(src, p.Guid);
                if (spe == null) return;
                InternalDefinition id = spe.GetDefinition();
                if (id == null) return;
                var opt = new ExternalDefinitionCreationOptions(string.IsNullOrWhiteSpace(p.Name) ? id.Name : p.Name, id.GetDataType());
                opt.GUID = p.Guid;
                grp.Definitions.Create(opt);
            }

            public void Dispose()
            {
                try { if (_originalPath != null) _app.SharedParametersFilename = _originalPath; } catch { }
                try { if (_tempPath != null && System.IO.File.Exists(_tempPath)) System.IO.File.Delete(_tempPath); } catch { }
            }
        }

        // ─────────────────────────────── 警告预处理 ───────────────────────────────

        /// <summary>
        /// 删除事务中全部 WARNING 类 failure 的预处理器。
        /// </summary>
        private class DeleteWarningsPreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                try
                {
                    foreach (FailureMessageAccessor msg in a.GetFailureMessages())
                        if (msg.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(msg);
                }
                catch { }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
