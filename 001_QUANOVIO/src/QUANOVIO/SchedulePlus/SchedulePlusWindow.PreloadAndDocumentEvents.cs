/*
 * Keeps a per-document cache of loaded schedule tables and profile names in step with the Revit
 * model. It restores the cache from PreloadStore when a document is loaded into the window, writes
 * it back on save and Save As, and drops entries whose filters touch changed elements or
 * categories. Entries and profile names live in the static DocumentCache, so they outlive a single
 * window. They are tied to one document by a key made from its lower-cased path or, without one,
 * its title. Document events are subscribed at most once while eventsHooked stays set, and
 * refreshes reach the window through DocumentCache.Changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
public partial class SchedulePlusWindow : Window
{
    /// <summary>
    /// Compares column names position by position, ignoring case, after both lists pass the same
    /// filter in GetColumnNames. A null table never matches, so two nulls also give false. Example:
    /// columns A,b against a,B match, but A,B against B,A do not.
    /// </summary>
    private static bool ColumnNamesMatch(DataTable first, DataTable second)
    {
        if (first == null || second == null)
        {
            return false;
        }
        var firstNames = SchedulePlusWindow.GetColumnNames(first);
        var secondNames = SchedulePlusWindow.GetColumnNames(second);
        if (firstNames.Count != secondNames.Count)
        {
            return false;
        }
        for (var index = 0; index < firstNames.Count; index = index + 1)
        {
            if (!string.Equals(firstNames[index], secondNames[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static List<string> GetColumnNames(DataTable table)
    {
        // Keeps column order, which ColumnNamesMatch depends on; the cached selector and predicate
        // decide which names are returned.
        return table.Columns.Cast<DataColumn>().Select(DelegateCache2.Instance.ColumnNameI).Where(DelegateCache2.Instance.IsNotCachedKey).ToList();
    }

    /// <summary>
    /// Profile names share the static DocumentCache key set, so adding or clearing here also
    /// changes what SavePreload writes and what OnDocumentChanged clears.
    /// </summary>
    private HashSet<string> _preloadedProfiles { get { return DocumentCache.Keys; } }

    private void SetLatestEntryProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return;
        }
        _preloadedProfiles.Add(profileName);
        try
        {
            // The newest entry that passes the open-entry predicate, ordered by the cached time
            // selector, gets the profile name as its Path. The name is already added before this
            // lookup, so an error swallowed here still leaves it recorded.
            var latest = _preload.Values.Where(DelegateCache2.Instance.IsOpenCacheEntry).OrderByDescending(DelegateCache2.Instance.CacheEntryTime).FirstOrDefault();
            if (latest != null)
            {
                latest.Path = profileName;
            }
        }
        catch
        {
        }
    }

    private void ClearPreload()
    {
        // Returns early when there is nothing to clear, so the stored copy is not deleted and the
        // list is not refreshed for nothing.
        if (_preload.Count == 0 && _preloadedProfiles.Count == 0)
        {
            return;
        }
        _preload.Clear();
        _preloadedProfiles.Clear();
        try
        {
            // Deleting the stored copy keeps a later LoadPreloadForDocument from bringing the
            // cleared entries back; with no active document, null is passed on.
            PreloadStore.Delete(uiApplication?.ActiveUIDocument?.Document);
        }
        catch
        {
        }
        this.RefreshProfileList();
    }

    private string _preloadDocKey { get { return DocumentCache.DocKey; } }

    /// <summary>
    /// Prefers the lower-cased PathName, so the same file compares equal whatever its casing. An
    /// empty path falls back to the Title as written, an error reading PathName also falls through
    /// to the Title, and an error reading the Title gives null.
    /// </summary>
    private static string GetDocumentKey(Document document)
    {
        if (document == null)
        {
            return null;
        }
        try
        {
            var path = document.PathName;
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path.ToLowerInvariant();
            }
        }
        catch
        {
        }
        try
        {
            return document.Title;
        }
        catch
        {
            return null;
        }
    }

    private void LoadPreloadForDocument(Document document)
    {
        // When ResetIfChanged reports true for this key, only the still-loading status is shown
        // and nothing is read from the store.
        if (DocumentCache.ResetIfChanged(SchedulePlusWindow.GetDocumentKey(document)))
        {
            this.ShowPreloadStatus(true);
            return;
        }
        if (document == null)
        {
            return;
        }
        try
        {
            var bundle = PreloadStore.Load(document);
            // Records are read newest first, so when the cap of 16 is reached the oldest are the
            // ones dropped. The cap also counts entries already in _preload. Records without a
            // table or key are skipped, and a repeated key lets the older record overwrite the
            // newer one.
            foreach (var record in bundle.Records.OrderByDescending(DelegateCache2.Instance.RecordTime))
            {
                if (record == null || record.Table == null || string.IsNullOrEmpty(record.Key))
                {
                    continue;
                }
                if (_preload.Count >= 16)
                {
                    break;
                }
                _preload[record.Key] = this.BuildPreloadEntry(record.Key, record.Table, record.HostRows, record.LinkedRows, record.TableRows, record.At);
            }
            foreach (var profile in bundle.Profiles)
            {
                _preloadedProfiles.Add(profile);
            }
            // A failure anywhere above keeps whatever entries were already added and shows no
            // status.
            this.ShowPreloadStatus(false);
        }
        catch
        {
        }
    }

    private void ShowPreloadStatus(bool stillLoading)
    {
        var count = _preloadedProfiles.Count;
        // Shows nothing when no profile names are known, even if table entries were loaded.
        if (count == 0)
        {
            return;
        }
        string message;
        if (!stillLoading)
        {
            var chinese = ($"已加载 {count} 个报表配置（全部为表格行筛选，行数少、秒开）。");
            var english = ($"Loaded {count} schedule layouts (fast — small row-limited filters).");
            message = Lang.T(chinese, english);
        }
        else
        {
            var chinese = ($"已加载 {count} 个报表配置，数据仍在初始化");
            var english = ($"Loaded {count} schedule layouts; data still initializing");
            message = Lang.T(chinese, english);
        }
        SetMessage(message);
    }

    private void SavePreloadForActiveDocument()
    {
        SchedulePlusWindow.SavePreload(uiApplication?.ActiveUIDocument?.Document);
    }

    private static void SavePreload(Document document)
    {
        try
        {
            if (document == null)
            {
                return;
            }
            // Writes only for the document the cache was built for; otherwise another open
            // document's store would be filled with this cache's entries.
            if (!string.Equals(SchedulePlusWindow.GetDocumentKey(document), DocumentCache.DocKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var bundle = new PreloadStore.Bundle();
            // Each non-null entry with a table becomes one record with its row counts and load
            // time; profile names are written alongside as a separate list.
            foreach (var entry in DocumentCache.Entries.Values)
            {
                if (entry == null || entry.Table == null)
                {
                    continue;
                }
                bundle.Records.Add(new PreloadStore.Record() { Key = entry.Key, Table = entry.Table, HostRows = entry.HostRows, LinkedRows = entry.LinkedRows, TableRows = entry.TableRows, At = entry.LoadedAt });
            }
            bundle.Profiles.AddRange(DocumentCache.Keys);
            PreloadStore.Save(document, bundle);
        }
        catch
        {
        }
    }

    private void HookDocumentEvents()
    {
        // The callback is set on every call, before the already-hooked check, so the current
        // window's QueueRefresh replaces any earlier one.
        DocumentCache.Changed = QueueRefresh;
        if (eventsHooked)
        {
            return;
        }
        try
        {
            var application = uiApplication?.Application;
            if (application == null)
            {
                return;
            }
            // The handlers are static and work only on the static cache, so they need no window
            // instance.
            application.DocumentChanged += OnDocumentChanged;
            application.DocumentSaved += OnDocumentSaved;
            application.DocumentSavedAs += OnDocumentSavedAs;
            eventsHooked = true;
        }
        catch
        {
        }
    }

    private void UnhookDocumentEvents()
    {
        // Only the callback is cleared; the event subscriptions stay in place, and their handlers
        // keep working on the static cache without the window.
        DocumentCache.Changed = null;
    }

    private static void OnDocumentSaved(object sender, DocumentSavedEventArgs args)
    {
        try
        {
            // Exceptions are swallowed here so they do not propagate out of the DocumentSaved
            // handler.
            SchedulePlusWindow.SavePreload(args.Document);
        }
        catch
        {
        }
    }

    private static void OnDocumentSavedAs(object sender, DocumentSavedAsEventArgs args)
    {
        try
        {
            var document = args.Document;
            // Save As changes PathName, so the key must move to the new path first. Otherwise the
            // key check in SavePreload would skip the save. The key moves only when the cache was
            // built for this document.
            var originalPath = args.OriginalPath;
            if (!string.IsNullOrWhiteSpace(originalPath))
            {
                if (!string.Equals(originalPath.ToLowerInvariant(), DocumentCache.DocKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            else
            {
                // Without an original path the cache key may be a title; if another open document
                // still produces that key, the cache belongs to it and is left alone.
                foreach (Document open in document.Application.Documents)
                {
                    if (!open.Equals(document) && string.Equals(SchedulePlusWindow.GetDocumentKey(open), DocumentCache.DocKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            DocumentCache.SetDocKey(SchedulePlusWindow.GetDocumentKey(document));
            SchedulePlusWindow.SavePreload(document);
        }
        catch
        {
        }
    }

    private static void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
    {
        var entries = DocumentCache.Entries;
        // Returns before reading the event when the cache is empty, so each model change costs
        // almost nothing while nothing is cached.
        if (entries.Count == 0)
        {
            return;
        }
        try
        {
            var document = args.GetDocument();
            if (document == null)
            {
                return;
            }
            if (!string.Equals(SchedulePlusWindow.GetDocumentKey(document), DocumentCache.DocKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Modified and deleted elements are tracked by id value, and added and modified
            // elements by category name. Deleted elements are tracked only by id because
            // GetElement can no longer give their category.
            var changedIds = new HashSet<long>();
            foreach (var id in args.GetModifiedElementIds())
            {
                changedIds.Add(QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(id));
            }
            foreach (var id in args.GetDeletedElementIds())
            {
                changedIds.Add(QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(id));
            }
            var changedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in args.GetAddedElementIds())
            {
                SchedulePlusWindow.CollectCategoryName(document, id, changedCategories);
            }
            foreach (var id in args.GetModifiedElementIds())
            {
                SchedulePlusWindow.CollectCategoryName(document, id, changedCategories);
            }
            if (changedIds.Count == 0 && changedCategories.Count == 0)
            {
                return;
            }
            // An entry is stale when its filter is missing or dirty, when ContainsName accepts any
            // changed category, or when ContainsId accepts any changed id. The tests run in that
            // order and stop at the first hit. Example: adding one wall marks stale only entries
            // whose name test accepts the wall's category name.
            var staleKeys = new List<string>();
            foreach (var pair in entries)
            {
                var matcher = new ProfileMatcher();
                matcher.Filter = pair.Value;
                if (matcher.Filter == null || matcher.Filter.IsDirty)
                {
                    staleKeys.Add(pair.Key);
                }
                else if (matcher.Filter.Names != null && changedCategories.Count > 0 && changedCategories.Any(matcher.ContainsName))
                {
                    staleKeys.Add(pair.Key);
                }
                else if (matcher.Filter.ElementIds != null && changedIds.Count > 0 && changedIds.Any(matcher.ContainsId))
                {
                    staleKeys.Add(pair.Key);
                }
            }
            if (staleKeys.Count == 0)
            {
                return;
            }
            foreach (var key in staleKeys)
            {
                entries.Remove(key);
            }
            // Profile names and the stored copy go along with the stale entries, so a later load
            // or save cannot bring back data built before the change.
            DocumentCache.Keys.Clear();
            try
            {
                PreloadStore.Delete(document);
            }
            catch
            {
            }
            DocumentCache.RaiseChanged();
        }
        catch
        {
            // If reading the change fails, the whole cache is cleared rather than keeping tables
            // that may be outdated.
            try
            {
                DocumentCache.Entries.Clear();
                DocumentCache.Keys.Clear();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Adds the element's category name when it has a non-empty one; elements without a category,
    /// or lookup errors, add nothing.
    /// </summary>
    private static void CollectCategoryName(Document document, ElementId id, HashSet<string> categoryNames)
    {
        try
        {
            var element = document.GetElement(id);
            var category = element?.Category;
            if (category != null && !string.IsNullOrEmpty(category.Name))
            {
                categoryNames.Add(category.Name);
            }
        }
        catch
        {
        }
    }

    private void ApplySelectedProfiles(object sender, RoutedEventArgs args)
    {
        // Each selected profile is applied in turn, with successes counted and failure messages
        // collected, so one failing profile does not stop the rest.
        var selected = profileList.SelectedItems.Cast<ScheduleProfileItem>().Where(DelegateCache2.Instance.HasProfileA).ToList();
        if (selected.Count == 0)
        {
            SetMessage(Lang.T("请先选择至少一个报表配置。", "Select at least one schedule layout first."));
            return;
        }
        var startedAt = DateTime.Now;
        var loaded = 0;
        var failures = new List<string>();
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // isApplying and the wait cursor are reset in finally, so an exception outside the
            // per-item try still restores them.
            isApplying = true;
            foreach (var item in selected)
            {
                var chinese = ($"预加载 {(loaded + 1)}/{selected.Count}：{item.Name}");
                var english = ($"Preloading {(loaded + 1)}/{selected.Count}: {item.Name}");
                SetMessage(Lang.T(chinese, english));
                try
                {
                    // activeProfileKey is set only while ApplyScheduleConfig runs and is cleared
                    // in finally even if it throws.
                    activeProfileKey = item.Name;
                    ApplyScheduleConfig(item.Profile);
                    _preloadedProfiles.Add(item.Name);
                    loaded = loaded + 1;
                }
                catch (Exception ex)
                {
                    failures.Add(item.Name + "：" + ex.Message);
                }
                finally
                {
                    activeProfileKey = null;
                }
            }
        }
        finally
        {
            isApplying = false;
            Mouse.OverrideCursor = null;
        }
        this.RefreshProfileList();
        // Elapsed time includes the list refresh. Only the first failure's text is shown, with the
        // total count. Example: with 3 selected and 1 failing, loaded is 2 and the message ends
        // with "1 failed: " and that profile's error.
        var summary = Lang.T($"已预加载 {loaded} 个配置，耗时 {(DateTime.Now - startedAt).TotalSeconds:F1} 秒", $"Preloaded {loaded} profiles in {(DateTime.Now - startedAt).TotalSeconds:F1}s");
        var message = summary;
        message = message + Lang.T("（筛选已应用到 Revit 进程内存，打开 Schedule 将更快）", "(filters are applied in Revit memory for faster schedule opens)");
        if (failures.Count > 0)
        {
            message = message + Lang.T($"；{failures.Count} 个失败：{failures[0]}", $"; {failures.Count} failed: {failures[0]}");
        }
        SetMessage(message);
    }
}
}
