/*
 * Works out why elements of a workshared Revit model cannot be edited and turns those reasons into
 * messages. GetWorksharingStatus reads an element's live checkout and central-model update state.
 * BusyTracker keeps state across calls: CheckOutElements tries to check out requested elements and
 * their types and stores per-document failure reasons. TryTrackElement prefers a stored reason
 * over the live status and counts each distinct blocked element by reason, and BuildSummary and
 * BuildBusyMessage format the results. Stored reasons reach TryTrackElement only when
 * CheckOutElements ran earlier on the same tracker.
 */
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
        public sealed class BusyTracker
        {
            /// <summary>
            /// Distinct blocked elements as path-plus-id keys; Count and the summary total come
            /// from this set.
            /// </summary>
            private readonly HashSet<string> trackedKeys = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// For each reason text, how many distinct tracked elements gave it.
            /// </summary>
            private readonly Dictionary<string, int> reasonCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            /// <summary>
            /// Reasons from failed check-outs, keyed by document path ignoring case, then by
            /// element id.
            /// </summary>
            private readonly Dictionary<string, Dictionary<ElementId, string>> failuresByDocument = new Dictionary<string, Dictionary<ElementId, string>>(StringComparer.OrdinalIgnoreCase);

            public int Count => trackedKeys.Count;

            /// <summary>
            /// Set by the last check-out that hit a central-model exception, and never cleared.
            /// </summary>
            public string BusyText { get; private set; }

            public string LastWhy { get; private set; }

            private static string GetDocumentKey(Document doc)
            {
                try
                {
                    // Documents whose path is null or cannot be read all share this one fallback
                    // key.
                    return doc.PathName ?? Resources.Strings.p();
                }
                catch
                {
                    return Resources.Strings.p();
                }
            }

            public void CheckOutElements(Document doc, IEnumerable<ElementId> ids)
            {
                try
                {
                    // Nothing is attempted for non-workshared, linked or read-only documents, or
                    // while the document is modifiable.
                    if (doc == null || ids == null || !doc.IsWorkshared || doc.IsLinked || doc.IsModifiable || doc.IsReadOnly)
                    {
                        return;
                    }
                    HashSet<ElementId> toCheckOut = new HashSet<ElementId>();
                    foreach (ElementId id in ids)
                    {
                        if (id == null || id == ElementId.InvalidElementId)
                        {
                            continue;
                        }
                        Element element = null;
                        try
                        {
                            element = doc.GetElement(id);
                        }
                        catch
                        {
                        }
                        if (element == null)
                        {
                            continue;
                        }
                        // Ids the current user already owns are left out. The element's type is
                        // added under the same rule, so one id can bring two into the set.
                        if (!IsOwnedByCurrentUser(doc, id))
                        {
                            toCheckOut.Add(id);
                        }
                        try
                        {
                            ElementId typeId = element.GetTypeId();
                            if (typeId != null && typeId != ElementId.InvalidElementId && !IsOwnedByCurrentUser(doc, typeId))
                            {
                                toCheckOut.Add(typeId);
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (toCheckOut.Count == 0)
                    {
                        return;
                    }
                    Dictionary<ElementId, string> reasons = new Dictionary<ElementId, string>();
                    try
                    {
                        // Ids missing from the returned set were not checked out; each gets its
                        // live status as reason, or a generic text when that status is null.
                        HashSet<ElementId> checkedOut = new HashSet<ElementId>(WorksharingUtils.CheckoutElements(doc, toCheckOut));
                        foreach (ElementId id in toCheckOut)
                        {
                            if (!checkedOut.Contains(id))
                            {
                                reasons[id] = GetWorksharingStatus(doc.GetElement(id)) ?? Lang.T(Resources.Strings.cHf(), Resources.Strings.cHG());
                            }
                        }
                    }
                    catch (CentralModelContentionException)
                    {
                        // Contention, access-denied and other central-model errors each set
                        // BusyText and give every requested id one shared reason. Any other
                        // exception returns without recording anything.
                        BusyText = Lang.T(Resources.Strings.cHg(), Resources.Strings.cHH());
                        foreach (ElementId id in toCheckOut)
                        {
                            reasons[id] = Lang.T(Resources.Strings.cHh(), Resources.Strings.cHI());
                        }
                    }
                    catch (CentralModelAccessDeniedException)
                    {
                        BusyText = Lang.T(Resources.Strings.cHi(), Resources.Strings.cHJ());
                        foreach (ElementId id in toCheckOut)
                        {
                            reasons[id] = Lang.T(Resources.Strings.cHj(), Resources.Strings.cHK());
                        }
                    }
                    catch (CentralModelException)
                    {
                        BusyText = Lang.T(Resources.Strings.cHk(), Resources.Strings.cHL());
                        foreach (ElementId id in toCheckOut)
                        {
                            reasons[id] = Lang.T(Resources.Strings.cHl(), Resources.Strings.cHM());
                        }
                    }
                    catch
                    {
                        return;
                    }
                    // Reasons merge into the document's map, and a later failure for the same id
                    // overwrites the earlier reason.
                    string key = GetDocumentKey(doc);
                    if (!failuresByDocument.TryGetValue(key, out var docReasons))
                    {
                        docReasons = (failuresByDocument[key] = new Dictionary<ElementId, string>());
                    }
                    foreach (KeyValuePair<ElementId, string> reason in reasons)
                    {
                        docReasons[reason.Key] = reason.Value;
                    }
                }
                catch
                {
                }
            }

            private static bool IsOwnedByCurrentUser(Document doc, ElementId id)
            {
                try
                {
                    // A status query that throws counts as not owned, so the id is still sent to
                    // check-out.
                    return WorksharingUtils.GetCheckoutStatus(doc, id) == CheckoutStatus.OwnedByCurrentUser;
                }
                catch
                {
                    return false;
                }
            }

            public bool TryTrackElement(Element element)
            {
                string reason = null;
                try
                {
                    // A stored check-out reason wins; the live status is read only when none is
                    // stored.
                    if (element != null && failuresByDocument.Count > 0 && failuresByDocument.TryGetValue(GetDocumentKey(element.Document), out var docReasons))
                    {
                        docReasons.TryGetValue(element.Id, out reason);
                    }
                }
                catch
                {
                }
                if (reason == null)
                {
                    reason = GetWorksharingStatus(element);
                }
                // LastWhy is overwritten on every call, with null when the element is not blocked.
                LastWhy = reason;
                if (reason == null)
                {
                    return false;
                }
                string trackedKey;
                try
                {
                    // If the key cannot be built, a random GUID is used, so that element counts as
                    // new on each call.
                    trackedKey = element.Document?.PathName + Resources.Strings.gS() + element.Id;
                }
                catch
                {
                    trackedKey = Guid.NewGuid().ToString();
                }
                // An element adds to its reason's count only the first time; later calls still
                // return true without counting it again. Two elements owned by one user and one
                // updated in central give counts 2 and 1 and a total of 3.
                if (trackedKeys.Add(trackedKey))
                {
                    reasonCounts[reason] = (reasonCounts.TryGetValue(reason, out var count) ? (count + 1) : 1);
                }
                return true;
            }

            public string BuildSummary()
            {
                if (trackedKeys.Count == 0)
                {
                    return Resources.Strings.p();
                }
                List<string> lines = new List<string>();
                // Lines follow the dictionary's enumeration order, one per reason with its count.
                foreach (KeyValuePair<string, int> reasonCount in reasonCounts)
                {
                    lines.Add(reasonCount.Key + Resources.Strings.gI() + reasonCount.Value);
                }
                return Lang.T(Resources.Strings.cHm() + trackedKeys.Count + Resources.Strings.cHN(), trackedKeys.Count + Resources.Strings.cHn()) + string.Join(Resources.Strings.om(), lines);
            }
        }

        public static string GetWorksharingStatus(Element element)
        {
            try
            {
                if (element == null)
                {
                    return null;
                }
                Document document = element.Document;
                if (document == null || !document.IsWorkshared)
                {
                    return null;
                }
                // Ownership by another user is checked first, so an element both held elsewhere
                // and changed in central reports the owner, named in the text when known.
                if (WorksharingUtils.GetCheckoutStatus(document, element.Id, out var owner) == CheckoutStatus.OwnedByOtherUser)
                {
                    return string.IsNullOrEmpty(owner) ? Lang.T(Resources.Strings.bMe(), Resources.Strings.ayi()) : Lang.T(owner + Resources.Strings.bMd(), Resources.Strings.bME() + owner);
                }
                ModelUpdatesStatus modelUpdatesStatus = WorksharingUtils.GetModelUpdatesStatus(document, element.Id);
                // An element changed or deleted in central gives the out-of-date text. Any other
                // update state, for an element owned by the current user or by nobody, falls
                // through to null.
                if (modelUpdatesStatus == ModelUpdatesStatus.DeletedInCentral || modelUpdatesStatus == ModelUpdatesStatus.UpdatedInCentral)
                {
                    return Lang.T(Resources.Strings.bMF(), Resources.Strings.bMf());
                }
            }
            catch
            {
            }
            // Null also covers a null element, a non-workshared document and any exception from
            // the queries.
            return null;
        }

        /// <summary>
        /// tracker may be null. Without BusyText, the generic second line is used.
        /// </summary>
        public static string BuildBusyMessage(BusyTracker tracker)
        {
            string header = Lang.T(Resources.Strings.bMG(), Resources.Strings.bMg());
            string busyText = tracker?.BusyText;
            if (!string.IsNullOrEmpty(busyText))
            {
                return header + Resources.Strings.aC() + busyText;
            }
            return header + Resources.Strings.aC() + Lang.T(Resources.Strings.bMH(), Resources.Strings.bMh());
        }
    }
}
