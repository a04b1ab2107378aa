using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using QUANOVIO.Shared;
namespace App.Failures
{
    internal static class WorksharingInfo
    {
        /// <summary>
        /// Collects why elements could not be edited in a workshared model. Each distinct element
        /// counts once toward its reason.
        /// </summary>
        public sealed class BusyTracker
        {
            private readonly HashSet<string> trackedKeys = new HashSet<string>(StringComparer.Ordinal);

            private readonly Dictionary<string, int> reasonCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            /// <summary>
            /// Keyed by document path, ignoring case. A document whose PathName is null or
            /// unreadable uses the shared fallback key.
            /// </summary>
            private readonly Dictionary<string, Dictionary<ElementId, string>> failuresByDocument = new Dictionary<string, Dictionary<ElementId, string>>(StringComparer.OrdinalIgnoreCase);

            public int Count => trackedKeys.Count;

            public string BusyText { get; private set; }

            public string LastWhy { get; private set; }

            private static string GetDocumentKey(Document aa)
            {
                try
                {
                    return aa.PathName ?? Resources.Strings.p();
                }
                catch
                {
                    return Resources.Strings.p();
                }
            }

            /// <summary>
            /// Tries to check out the given elements and their types that the current user does not
            /// already own, and records a reason for each one not granted. Does nothing for null
            /// input, non-workshared, linked or read-only documents, or while the document is
            /// modifiable. All failures are swallowed.
            /// </summary>
            public void CheckOutElements(Document aa, IEnumerable<ElementId> ab)
            {
                try
                {
                    if (aa == null || ab == null || !aa.IsWorkshared || aa.IsLinked || aa.IsModifiable || aa.IsReadOnly)
                    {
                        return;
                    }
                    HashSet<ElementId> hashSet = new HashSet<ElementId>();
                    foreach (ElementId item in ab)
                    {
                        if (item == null || item == ElementId.InvalidElementId)
                        {
                            continue;
                        }
                        Element element = null;
                        try
                        {
                            element = aa.GetElement(item);
                        }
                        catch
                        {
                        }
                        if (element == null)
                        {
                            continue;
                        }
                        if (!IsOwnedByCurrentUser(aa, item))
                        {
                            hashSet.Add(item);
                        }
                        try
                        {
                            // The element's type is requested as well, but only when not already
                            // owned.
                            ElementId typeId = element.GetTypeId();
                            if (typeId != null && typeId != ElementId.InvalidElementId && !IsOwnedByCurrentUser(aa, typeId))
                            {
                                hashSet.Add(typeId);
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (hashSet.Count == 0)
                    {
                        return;
                    }
                    Dictionary<ElementId, string> dictionary = new Dictionary<ElementId, string>();
                    try
                    {
                        // CheckoutElements returns the ids it checked out. Any requested id
                        // missing from that result gets its status text, or a generic reason when
                        // there is none.
                        HashSet<ElementId> hashSet2 = new HashSet<ElementId>(WorksharingUtils.CheckoutElements(aa, hashSet));
                        foreach (ElementId item2 in hashSet)
                        {
                            if (!hashSet2.Contains(item2))
                            {
                                dictionary[item2] = GetWorksharingStatus(aa.GetElement(item2)) ?? Lang.T(Resources.Strings.cHf(), Resources.Strings.cHG());
                            }
                        }
                    }
                    catch (CentralModelContentionException)
                    {
                        BusyText = Lang.T(Resources.Strings.cHg(), Resources.Strings.cHH());
                        foreach (ElementId item3 in hashSet)
                        {
                            dictionary[item3] = Lang.T(Resources.Strings.cHh(), Resources.Strings.cHI());
                        }
                    }
                    catch (CentralModelAccessDeniedException)
                    {
                        BusyText = Lang.T(Resources.Strings.cHi(), Resources.Strings.cHJ());
                        foreach (ElementId item4 in hashSet)
                        {
                            dictionary[item4] = Lang.T(Resources.Strings.cHj(), Resources.Strings.cHK());
                        }
                    }
                    catch (CentralModelException)
                    {
                        BusyText = Lang.T(Resources.Strings.cHk(), Resources.Strings.cHL());
                        foreach (ElementId item5 in hashSet)
                        {
                            dictionary[item5] = Lang.T(Resources.Strings.cHl(), Resources.Strings.cHM());
                        }
                    }
                    catch
                    {
                        // Any other failure records nothing for this call.
                        return;
                    }
                    string key = GetDocumentKey(aa);
                    // Reasons merge across calls, and a later reason replaces an earlier one for
                    // the same id.
                    if (!failuresByDocument.TryGetValue(key, out var value))
                    {
                        value = (failuresByDocument[key] = new Dictionary<ElementId, string>());
                    }
                    foreach (KeyValuePair<ElementId, string> item6 in dictionary)
                    {
                        value[item6.Key] = item6.Value;
                    }
                }
                catch
                {
                }
            }

            private static bool IsOwnedByCurrentUser(Document aa, ElementId ab)
            {
                try
                {
                    return WorksharingUtils.GetCheckoutStatus(aa, ab) == CheckoutStatus.OwnedByCurrentUser;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Uses the reason recorded at checkout, otherwise the live status. LastWhy is always
            /// overwritten, even with null. Returns false when there is no reason.
            /// </summary>
            public bool TryTrackElement(Element aa)
            {
                string text = null;
                try
                {
                    if (aa != null && failuresByDocument.Count > 0 && failuresByDocument.TryGetValue(GetDocumentKey(aa.Document), out var value))
                    {
                        value.TryGetValue(aa.Id, out text);
                    }
                }
                catch
                {
                }
                if (text == null)
                {
                    text = GetWorksharingStatus(aa);
                }
                LastWhy = text;
                if (text == null)
                {
                    return false;
                }
                string item;
                try
                {
                    item = aa.Document?.PathName + Resources.Strings.gS() + aa.Id;
                }
                catch
                {
                    // A random key keeps the element counted, but it can never be deduplicated.
                    item = Guid.NewGuid().ToString();
                }
                // A reason is counted only the first time a key is seen.
                if (trackedKeys.Add(item))
                {
                    reasonCounts[text] = (reasonCounts.TryGetValue(text, out var value2) ? (value2 + 1) : 1);
                }
                return true;
            }

            public string BuildSummary()
            {
                // Returns the fallback text when nothing has been tracked.
                if (trackedKeys.Count == 0)
                {
                    return Resources.Strings.p();
                }
                List<string> list = new List<string>();
                foreach (KeyValuePair<string, int> item in reasonCounts)
                {
                    List<string> list2 = list;
                    string key = item.Key;
                    string text = Resources.Strings.gI();
                    int value = item.Value;
                    list2.Add(key + text + value);
                }
                return Lang.T(Resources.Strings.cHm() + trackedKeys.Count + Resources.Strings.cHN(), trackedKeys.Count + Resources.Strings.cHn()) + string.Join(Resources.Strings.om(), list);
            }
        }

        /// <summary>
        /// Returns a reason the element is blocked, or null. Blocked means owned by another user,
        /// or updated or deleted in central. Null also covers non-workshared documents and any API
        /// failure.
        /// </summary>
        public static string GetWorksharingStatus(Element aa)
        {
            try
            {
                if (aa == null)
                {
                    return null;
                }
                Document document = aa.Document;
                if (document == null || !document.IsWorkshared)
                {
                    return null;
                }
                if (WorksharingUtils.GetCheckoutStatus(document, aa.Id, out var owner) == CheckoutStatus.OwnedByOtherUser)
                {
                    // The message names the owner only when Revit reports one.
                    return string.IsNullOrEmpty(owner) ? Lang.T(Resources.Strings.bMe(), Resources.Strings.ayi()) : Lang.T(owner + Resources.Strings.bMd(), Resources.Strings.bME() + owner);
                }
                ModelUpdatesStatus modelUpdatesStatus = WorksharingUtils.GetModelUpdatesStatus(document, aa.Id);
                if (modelUpdatesStatus == ModelUpdatesStatus.DeletedInCentral || modelUpdatesStatus == ModelUpdatesStatus.UpdatedInCentral)
                {
                    return Lang.T(Resources.Strings.bMF(), Resources.Strings.bMf());
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// aa may be null. Without BusyText, the generic second line is used.
        /// </summary>
        public static string BuildBusyMessage(BusyTracker aa)
        {
            string str = Lang.T(Resources.Strings.bMG(), Resources.Strings.bMg());
            string busyText = aa?.BusyText;
            if (!string.IsNullOrEmpty(busyText))
            {
                return str + Resources.Strings.aC() + busyText;
            }
            return str + Resources.Strings.aC() + Lang.T(Resources.Strings.bMH(), Resources.Strings.bMh());
        }
    }
}
