/*
 * Adds parameter bindings for the selected parameter names across the category filter's
 * categories, all inside one Revit transaction. BindSharedParameters splits the names into two
 * groups. Names already bound in the host go to pending: their binding is replaced, and their
 * prior values are captured first and reapplied afterwards. Names with no host binding go to
 * resolved: their shared parameter definition is found in the host or a linked document and bound
 * by CopyParameterBinding. The static helpers read the binding map, element parameters and
 * worksharing status to decide what is skipped, and each skip adds a note and records the name in
 * seenNames. A summary dialog must be confirmed before the transaction opens, and WhoDidTracker
 * stays paused until it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using QUANOVIO.WhoDid;

namespace QUANOVIO;

/// <summary>
/// 파라미터 필터 생성 외부 이벤트 핸들러.
/// 필터에 사용된 파라미터 각각에 대해 카테고리 필터의 카테고리로 파라미터 바인딩을 생성한다.
/// 호스트에 정의가 없으면 호스트 또는 연계문서의 공유파라미터 정의로 새 바인딩을 만든다.
/// 필드는 필드별 독립 서브트랜잭션으로 등록하여 한 필드 실패가 다른 필드를 막지 않는다.
/// </summary>
public partial class FilterCreationHandler : IExternalEventHandler
{
    /// <summary>
    /// 선택된 각 파라미터에 대해 카테고리 필터와 동일한 카테고리 집합으로
    /// 바인딩을 생성한다. 생성 전에 요약을 보여주고 사용자 확인을 받는다.
    /// </summary>
    /// <param name="doc">현재 문서</param>
    /// <param name="categoryFilterIds">카테고리 필터 전체 카테고리</param>
    private void BindSharedParameters(Document doc, List<ElementId> categoryFilterIds)
    {
        // With no selected names the method returns before any note or dialog.
        if (SelectedParameters == null || SelectedParameters.Count == 0) return;

        Dictionary<string, List<ElementId>> boundParameters = new();
        foreach (string name in SelectedParameters)
        {
            List<ElementId> applicable = new();
            List<string> removed = [];
            foreach (ElementId categoryId in categoryFilterIds)
            {
                try
                {
                    // A category where the name already resolves to a filterable parameter needs
                    // no binding and is skipped silently; an InvalidElementId result counts as not
                    // found.
                    ElementId precursor = FindFilterableParameterId(doc, categoryId, name);
                    if (precursor != null && precursor != ElementId.InvalidElementId) continue;
                    // If any element of the category, or its type, already has a parameter with
                    // this name, the category is refused and its name is listed in the note, so
                    // existing values are not replaced.
                    if (CategoryHasParameter(doc, categoryId, name))
                    {
                        string? catName = Category.GetCategory(doc, categoryId)?.Name;
                        if (!string.IsNullOrEmpty(catName)) removed.Add(catName);
                        continue;
                    }
                    applicable.Add(categoryId);
                }
                catch { /* 무시 */ }
            }
            // There is one note per parameter listing all refused categories. The name also goes
            // into seenNames even when other categories of it remain applicable.
            if (removed.Count > 0)
            {
                this.AddNote(Lang.T($"{name} 필드는 {string.Join(", ", removed)}에서 이미 값을 가저 문제를 방지를 위해 해당 항목을 생성하지 않라헙니다"
                                  , $"{name} field already has values in {string.Join(", ", removed)}. It was not generated to protect existing data."));
                seenNames.Add(name);
            }
            // A name with no applicable category drops out here and gets no note of its own unless
            // some category was refused.
            if (applicable.Count > 0) boundParameters[name] = applicable;
        }

        if (boundParameters.Count == 0) return;

        /* 호스트 문서에 동명 정의가 2개 이상이면 프로젝트 파라미터와 공유 파라미터가 섞인 상태일 수 있다.
         * 이때 바인딩 RHS를 맞추면 다른 정의가 깨질 수 있으므로 혼합 정의 필드는 생성하지 않고 안내한다. */
        foreach (string key in boundParameters.Keys.ToList())
        {
            // Names bound more than once in the host binding map are removed before the split into
            // pending and resolved, so neither path touches them.
            if (CountBindings(doc, key) > 1)
            {
                this.AddNote(Lang.T($"{key} 필드에 연결된 정의가 2개 제거시 깨짐"
                                  , $"{key} field has 2 definitions. Removal could break; field skipped."));
                seenNames.Add(key);
                boundParameters.Remove(key);
            }
        }

        // This is the split point: names with a bound host definition go to pending, and the loop
        // below handles the rest.
        Dictionary<string, List<ElementId>> pending = boundParameters
            .Where(kv => FindDefinition(doc, kv.Key) != null)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        List<LinkedDocRef>? linkDocs = null;
        // Maps each unbound name to the document, shared parameter GUID and categories that
        // CopyParameterBinding binds from.
        Dictionary<string, DocumentContext> resolved = new();
        foreach (KeyValuePair<string, List<ElementId>> kvp in boundParameters.Where(kv => FindDefinition(doc, kv.Key) == null).ToList())
        {
            // A name whose first found parameter has a negative id is treated as built-in and
            // excluded before any link search.
            if (IsBuiltInParameter(doc, kvp.Key))
            {
                this.AddNote(Lang.T($"{kvp.Key} 필드는 호스트 문서의 기존 바인딩 없는 정의에 필요한 준비가 되어 있지 않아 필드를 생성하지 앙았습니다."
                                  , $"{kvp.Key} field was not created because the existing unbound definition in host is not prepared correctly."));
                seenNames.Add(kvp.Key);
                continue;
            }
            // Link documents are collected at most once per call, and only when a name needs them.
            // A failed collection becomes an empty list, so only the host is searched.
            if (linkDocs == null)
            {
                try { linkDocs = LinkTree.Collect(doc, null); }
                catch { linkDocs = new List<LinkedDocRef>(); }
            }
            // The host is searched first, then the links. A null result means no
            // SharedParameterElement of that name was found, so the name is excluded.
            DocumentContext? source = FindSharedParameterSource(doc, linkDocs, kvp.Key);
            if (source == null)
            {
                this.AddNote(Lang.T($"{kvp.Key} 필드는 공유파라미터로 감지되지 않아 제외했습니다"
                                  , $"{kvp.Key} field is not a shared parameter and was excluded"));
                seenNames.Add(kvp.Key);
            }
            else
            {
                // The list is copied into a local so the lambda captures a non-null value.
                // Categories failing HasMatchingElement are dropped, and a name left with no
                // categories is omitted from resolved without a note.
                List<LinkedDocRef> links = linkDocs;
                source.elementIds = kvp.Value.Where(id => HasMatchingElement(doc, links, id, kvp.Key)).ToList();
                if (source.elementIds.Count > 0) resolved[kvp.Key] = source;
            }
        }

        /* 기존 정의가 있는 필드는 편집 차단 여부를 확인하고 대상 카테고리를 추린다 */
        foreach (string key in pending.Keys.ToList())
        {
            // A bound name whose ParameterElement was changed or deleted in central, or is owned
            // by another user, is excluded before anything is modified.
            string? blockReason = GetWorksharingBlockReason(doc, key);
            if (blockReason != null)
            {
                this.AddNote(Lang.T($"{key}: {blockReason} 상태라 필드를 생성하지 않았습니다."
                                  , $"{key}: {blockReason}. The field was not created."));
                seenNames.Add(key);
                pending.Remove(key);
                continue;
            }
            if (linkDocs == null)
            {
                try { linkDocs = LinkTree.Collect(doc, null); }
                catch { linkDocs = new List<LinkedDocRef>(); }
            }
            List<LinkedDocRef> links = linkDocs;
            // Categories are filtered with the same HasMatchingElement test as the resolved path.
            // Each dropped category gets its own note, showing its id when its name cannot be
            // read.
            List<ElementId> kept = pending[key].Where(id => HasMatchingElement(doc, links, id, key)).ToList();
            foreach (ElementId categoryId in pending[key].Where(id => !kept.Contains(id)))
            {
                string? catName = null;
                try { catName = Category.GetCategory(doc, categoryId)?.Name; } catch { /* 무시 */ }
                this.AddNote(Lang.T($"{catName ?? categoryId.ToString()} 카테고리는 {key} 필드 대상에서 제외했습니다."
                                  , $"{catName ?? categoryId.ToString()} category was excluded from the {key} field."));
            }
            // When every category was dropped, the name leaves pending entirely.
            if (kept.Count == 0)
                pending.Remove(key);
            else
                pending[key] = kept;
        }

        // With nothing left in either group, no dialog is shown and nothing changes.
        if (pending.Count == 0 && resolved.Count == 0)
            return;

        StringBuilder report = new();
        report.AppendLine(Lang.T("생성 결과 요약:", "Creation result summary:"));
        report.AppendLine(Lang.T("카테고리 필터", "Category Filter"));
        report.AppendLine();

        // Used by both report sections; a category that GetCategory cannot resolve is shown by its
        // id.
        Func<IEnumerable<ElementId>, string> categoryLabel = ids =>
            string.Join(", ", ids.Select(id => Category.GetCategory(doc, id)?.Name ?? id.ToString()));

        foreach (var kvp in pending)
        {
            report.AppendLine($"  {kvp.Key}: {categoryLabel(kvp.Value)}");
        }
        foreach (KeyValuePair<string, DocumentContext> kvp in resolved)
        {
            report.AppendLine(Lang.T($"  {kvp.Key}: {categoryLabel(kvp.Value.elementIds)} (공유파라미터 정의로 새로 생성)",
                                     $"  {kvp.Key}: {categoryLabel(kvp.Value.elementIds)} (created from shared parameter definition)"));
        }

        report.AppendLine();
        report.AppendLine(Lang.T("이 작업을 수행하려면 문서를 모델 소유(Central)에서 분리해야 합니다.",
                       "This operation requires detaching the document from central."));
        if (doc.IsWorkshared)
        {
            report.AppendLine(Lang.T("분리 후 공유 작업 집합은 비표시 상태로 유지됩니다.",
                           "After detach, sharing worksets remain hidden."));
        }
        /* 필드 생성 작업임을 본문에 명시한다 */
        report.AppendLine();
        report.AppendLine(Lang.T("목록 파라미터 필드를 생성하는 작업입니다.",
                       "This will create list-parameter fields."));
        report.Append(Lang.T("OK를 누르면 생성하고 Esc/닫기를 누르면 취소합니다.",
                      "Press OK to create, or Esc/close to cancel."));

        /* 항상 대화상자로 확정을 받고(예/아니오), 취소 시 작업을 중단한다 */
        MessageBoxResult confirm = Msg.Show(ParentWindow,
            report.ToString(),
            Lang.T("필터 파라미터 생성", "Create filter parameters"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Any answer other than Yes, including closing the dialog, cancels with a note before a
        // transaction is created.
        if (confirm != MessageBoxResult.Yes)
        {
            this.AddNote(Lang.T("작업이 취소되었습니다.", "Creation cancelled."));
            return;
        }

        /* 생성 트랜잭션 동안 WhoDid를 일시 정지하여 사용자 동작 감지를 막는다 */
        WhoDidTracker.SetPaused(true);
        // The finally block resumes WhoDidTracker whatever happens inside, including a failure to
        // start the transaction.
        try
        {
            using Transaction t = new(doc, Lang.T("필터 파라미터 생성", "Create filter parameters"));
            try
            {
                t.Start();

                /* 필드별 독립 서브트랜잭션으로 등록하여 한 필드 실패가 다른 필드를 되돌리지 않도록 한다 */
                foreach (var kvp in pending)
                {
                    // Each name gets its own SubTransaction inside t, so a failure rolls back only
                    // that name's changes and the loop moves on to the next name.
                    SubTransaction st = new(doc);
                    try
                    {
                        try
                        {
                            st.Start();

                            /* 1. 바인딩 추가 전 기존 바인딩 정의 확인 */
                            Definition? preDef = FindDefinition(doc, kvp.Key);

                            /* 2. 바인딩 추가 전 — 기존 바인딩 카테고리와 대상 카테고리 수집 */
                            List<ElementId> addedHidden = GetBindingCategoryIds(doc, kvp.Key).Concat(kvp.Value).Distinct().ToList();

                            /* 3. 기존 값 보관 후 바인딩 교체 */
                            Dictionary<long, ElementBindingInfo> priorValues = CollectParameterValues(doc, addedHidden, kvp.Key, preDef);
                            // Order matters here. priorValues is read through the pre-existing
                            // definition before ReplaceParameterBinding runs, over the union of
                            // old and new categories, and is only applied after Regenerate.
                            ReplaceParameterBinding(doc, kvp.Key, kvp.Value);

                            /* 4. 재생성 */
                            doc.Regenerate();

                            /* 5. 기존 값 복원 */
                            Definition? def = FindDefinition(doc, kvp.Key) ?? preDef;
                            // The definition is looked up again after the replacement. preDef is
                            // used only when no bound definition of that name is found any more.
                            ApplyParameterValues(doc, priorValues, kvp.Key, def);

                            // An exception from CommitOrThrow lands in the catch below. That catch
                            // rolls back only if the subtransaction is still started, then records
                            // a per-name note.
                            TxCheck.CommitOrThrow(st);
                        }
                        catch (Exception ex)
                        {
                            try { if (st.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(st); } catch { }
                            this.AddNote(Lang.T($"{kvp.Key} 바인딩 실패: {ex.Message}",
                                          $"{kvp.Key} binding failed: {ex.Message}"));
                        }
                    }
                    finally
                    {
                        // Dispose errors are swallowed so cleanup of one name cannot end the loop.
                        try { st.Dispose(); } catch { }
                    }
                }

                /* 공유파라미터 정의 기반 필드는 별도 서브트랜잭션에서 바인딩합니다 */
                foreach (KeyValuePair<string, DocumentContext> kvp in resolved)
                {
                    // Resolved names get their own independent subtransactions, all after every
                    // pending name has been processed.
                    SubTransaction st = new(doc);
                    try
                    {
                        try
                        {
                            st.Start();
                            // A non-null string is a failure reason. It rolls back only this
                            // subtransaction and is reported in the same form as an exception.
                            var error = CopyParameterBinding(doc, kvp.Key, kvp.Value);
                            if (error != null)
                            {
                                TxCheck.RollBackIfOpen(st);
                                this.AddNote(Lang.T($"{kvp.Key} 바인딩 실패: {error}",
                                              $"{kvp.Key} binding failed: {error}"));
                            }
                            else
                                TxCheck.CommitOrThrow(st);
                        }
                        catch (Exception ex)
                        {
                            try { if (st.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(st); } catch { }
                            this.AddNote(Lang.T($"{kvp.Key} 바인딩 실패: {ex.Message}",
                                          $"{kvp.Key} binding failed: {ex.Message}"));
                        }
                    }
                    finally
                    {
                        try { st.Dispose(); } catch { }
                    }
                }

                // The outer commit runs once after both loops, so names whose subtransactions
                // committed survive even if others failed. A throw here or at Start rolls back
                // everything in t.
                TxCheck.CommitOrThrow(t);
            }
            catch (Exception ex)
            {
                if (t.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(t);
                this.AddNote(Lang.T($"파라미터 필드 생성 중 오류: {ex.Message}",
                              $"Parameter field creation failed: {ex.Message}"));
            }
        }
        finally
        {
            WhoDidTracker.SetPaused(false);
        }
    }

    /// <summary>
    /// 문서의 SharedParameterElement를 이름으로 찾는다.
    /// 정의가 없으면 null.
    /// </summary>
    private static SharedParameterElement? FindSharedParameter(Document doc, string name)
    {
        // Returns the first SharedParameterElement whose name matches exactly. A collector error
        // is treated the same as not found.
        try
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(pe => pe.Name == name);
        }
        catch { return null; }
    }

    /// <summary>
    /// 호스트 문서, 없으면 연계문서에서 공유파라미터 정의를 찾아 바인딩에 사용할 소스를 결정한다.
    /// 인스턴스/타입 여부는 기존 바인딩에서 가져온다. 찾지 못하면 null.
    /// </summary>
    private static DocumentContext? FindSharedParameterSource(Document host, List<LinkedDocRef>? linkDocs, string name)
    {
        // Linked documents are de-duplicated so a document reached through several links is
        // searched once. Entries without a loaded Document are skipped.
        List<Document> docs = (linkDocs ?? new List<LinkedDocRef>()).Where(l => l.Document != null)
                                      .Select(l => l.Document!)
                                      .Distinct()
                                      .ToList();

        DocumentContext? source = null;
        SharedParameterElement? hostPe = FindSharedParameter(host, name);
        // The host takes priority. A link is used only when the host has no SharedParameterElement
        // of that name, and the first link in list order wins.
        if (hostPe != null)
        {
            source = new DocumentContext
            {
                document = host,
                schemaId = hostPe.GuidValue,
            };
        }
        else
        {
            foreach (Document d in docs)
            {
                SharedParameterElement? pe = FindSharedParameter(d, name);
                if (pe == null) continue;
                source = new DocumentContext
                {
                    document = d,
                    schemaId = pe.GuidValue,
                };
                break;
            }
        }
        if (source == null) return null;

        // The instance/type flag comes from the first document, starting with the source, whose
        // binding map has this name; anything other than a TypeBinding counts as instance. If no
        // document has it, this method leaves enabled unset.
        foreach (Document d in new[]{source.document}.Concat(docs))
        {
            try
            {
                DefinitionBindingMapIterator it = d.ParameterBindings.ForwardIterator();
                bool found = false;
                while (it.MoveNext())
                {
                    if (it.Key != null && string.Equals(it.Key.Name, name, StringComparison.Ordinal))
                    {
                        source.enabled = it.Current is not TypeBinding;
                        found = true;
                        break;
                    }
                }
                if (found) break;
            }
            catch { }
        }

        return source;
    }

    /// <summary>
    /// 소스 문서의 공유파라미터 정의를 임시 공유파라미터 파일로 옮겨 호스트에 바인딩한다.
    /// 성공하면 null, 실패하면 사유를 반환한다.
    /// </summary>
    private static string? CopyParameterBinding(Document host, string name, DocumentContext source)
    {
        // enabled carries the instance flag and schemaId the GUID, both filled in by
        // FindSharedParameterSource.
        ParamPlan plan = new() { Guid = source.schemaId, Name = name, IsInstance = source.enabled };
        // The using block disposes the scope on every return path below, including the early error
        // returns.
        using (CopyParamService.SharedFileScope scope = new(host.Application, source.document, new[] { plan }))
        {
            if (scope.Error != null) return scope.Error;

            ExternalDefinition? boundDefinition = null;
            // Definitions are matched by GUID, not by name. The break leaves only the inner loop,
            // so later groups are still scanned, and a later definition with the same GUID would
            // replace the match.
            foreach (DefinitionGroup group in scope.File.Groups)
            {
                foreach (Definition definition in group.Definitions)
                {
                    if (definition is ExternalDefinition external && external.GUID == source.schemaId)
                    {
                        boundDefinition = external;
                        break;
                    }
                }
            }
            if (boundDefinition == null) return Lang.T("정의를 찾을 수 없습니다", "Definition not found");

            // Categories that no longer resolve in the host, or that do not allow bound
            // parameters, are left out. If none remain, no binding is attempted.
            CategorySet catsSet = host.Application.Create.NewCategorySet();
            foreach (ElementId cid in source.elementIds)
            {
                Category cat = Category.GetCategory(host, cid);
                if (cat != null && cat.AllowsBoundParameters) catsSet.Insert(cat);
            }
            if (catsSet.IsEmpty) return Lang.T("바인딩 가능한 카테고리 없음", "No bindable category");

            // A true source.enabled selects an instance binding; false selects a type binding.
            Binding binding = source.enabled ? host.Application.Create.NewInstanceBinding(catsSet)
                                             : host.Application.Create.NewTypeBinding(catsSet);

            // A false return from Insert becomes a failure reason rather than an exception, so the
            // caller rolls back only this name.
            if (!host.ParameterBindings.Insert(boundDefinition, binding))
                return Lang.T("바인딩 추가 실패", "Binding failed");
        }
        return null;
    }

    /// <summary>
    /// 문서 요소(최대 5000개)에서 이름으로 처음 찾은 파라미터가 내장 파라미터(음수 ID)인지 확인한다.
    /// </summary>
    private static bool IsBuiltInParameter(Document doc, string name)
    {
        try
        {
            // Scans at most 5000 non-type elements and decides from the first element that has the
            // name. If none has it, or the scan throws, the result is false.
            int scanned = 0;
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                Parameter parameter = element.LookupParameter(name);
                if (parameter != null)
                {
                    // Built-in parameter ids are negative, so any negative id returns true and a
                    // positive id, as project and shared parameters have, returns false.
                    return ElementIdHelper.GetValue(parameter.Id) < 0L;
                }
                if (++scanned >= 5000) break;
            }
        }
        catch { /* 무시 */ }
        return false;
    }

    /// <summary>
    /// 카테고리의 인스턴스 또는 그 타입에 같은 이름의 파라미터가 이미 있는지 확인한다.
    /// </summary>
    private static bool CategoryHasParameter(Document doc, ElementId categoryId, string name)
    {
        try
        {
            // Checks every instance of the category and then that instance's type, stopping at the
            // first hit. An empty category, or a query that throws, returns false.
            foreach (Element element in new FilteredElementCollector(doc).OfCategoryId(categoryId).WhereElementIsNotElementType())
            {
                if (element.LookupParameter(name) != null) return true;
                ElementId typeId = element.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    if (doc.GetElement(typeId)?.LookupParameter(name) != null) return true;
                }
            }
        }
        catch { /* 무시 */ }
        return false;
    }

    /// <summary>
    /// 문서의 기존 바인딩 중 이름이 일치하는 정의를 반환한다.
    /// </summary>
    private static Definition? FindDefinition(Document host, string name)
    {
        try
        {
            // Returns the first bound definition whose name matches case-sensitively. A name that
            // exists only as an unbound ParameterElement is not found here.
            DefinitionBindingMapIterator it = host.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                Definition def = it.Key;
                if (def != null && string.Equals(def.Name, name, StringComparison.Ordinal)) return def;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// 호스트 문서에서 같은 이름의 바인딩 등록 횟수를 센다.
    /// 2 이상이면 프로젝트 파라미터와 공유 파라미터가 섞인 상태로 본다.
    /// </summary>
    private static int CountBindings(Document host, string name)
    {
        // Counts every binding map key with exactly this name; the caller skips any name whose
        // count is above 1.
        int count = 0;
        try
        {
            DefinitionBindingMapIterator it = host.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                if (it.Key != null && string.Equals(it.Key.Name, name, StringComparison.Ordinal)) count++;
            }
        }
        catch { }
        return count;
    }

    /// <summary>
    /// 워크셰어링 문서에서 같은 이름의 파라미터 요소의 중심 모델 상태/소유자에 따라 차단 사유를 반환한다.
    /// </summary>
    private static string? GetWorksharingBlockReason(Document doc, string name)
    {
        try
        {
            // A document that is not workshared never blocks.
            if (!doc.IsWorkshared) return null;
            // Every ParameterElement with this name is checked. The first one changed or deleted
            // in central, or owned by another user, supplies the reason, and central status is
            // checked before ownership.
            foreach (ParameterElement pe in new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)).Cast<ParameterElement>())
            {
                if (!string.Equals(pe.Name, name, StringComparison.Ordinal)) continue;
                var status = WorksharingUtils.GetModelUpdatesStatus(doc, pe.Id);
                if (status == ModelUpdatesStatus.UpdatedInCentral || status == ModelUpdatesStatus.DeletedInCentral)
                    return Lang.T("중심 모델의 다른 사용자가 변경 중", "Changed by another user in central model");
                if (WorksharingUtils.GetCheckoutStatus(doc, pe.Id) == CheckoutStatus.OwnedByOtherUser)
                    return Lang.T("다른 사용자가 편집 중", "Checked out by another user");
            }
        }
        catch { /* 무시 */ }
        return null;
    }
}
